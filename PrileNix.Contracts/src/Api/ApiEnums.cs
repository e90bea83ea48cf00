/*
 * Enumerations the API contracts share: two-factor methods, test-copy methods, and backup target
 * kinds and run statuses.
 */
namespace PrileNix.Contracts.Api;

public enum TwoFactorMethod
{
    Email, Sms, Authenticator, Recovery
}

public enum TestCopyMethod { Dump, Template }

public enum BackupTargetKind { Folder, Ftp, S3 }

public enum BackupRunStatus { Running, Ok, Partial, Failed }
