namespace PrileNix.Contracts.Api;

public enum TwoFactorMethod
{
    Email, Sms, Authenticator, RecoveryCode,
    App = Authenticator, AuthenticatorApp = Authenticator, Recovery = RecoveryCode
}

public enum TestCopyMethod { Dump, Rows, CopyData = Rows }

public enum BackupTargetKind { Folder, Ftp, S3, Local = Folder }

public enum BackupRunStatus { Running, Ok, Partial, Failed }
