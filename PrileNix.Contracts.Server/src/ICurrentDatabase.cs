using PrileNix.Domain;

namespace PrileNix.Contracts.Server;

/// <summary>
/// The database a request is working against. The host decides which one applies — the session of
/// the connected user, the key the frontend sent, or the switch a test database makes — and exactly
/// one implementation of this interface is present behind the contracts of a standalone database.
/// </summary>
/// <remarks>
/// The interface belongs to the contracts, not to one host, so that a host serving several firms
/// (SyvaRioOnline) and a host serving one in its own enclave (SyvaRioServer) both fulfil it, and a
/// slice never needs to know which of the two it is running in.
/// </remarks>
public interface ICurrentDatabase
{
    /// <summary>The key of the current database. Empty only before a request has been bound to one.</summary>
    string Key { get; }

    /// <summary>Whether this is a test database.</summary>
    bool IsTest { get; }

    /// <summary>
    /// The address test output is redirected to — anything a test database would send beyond its
    /// walls goes here instead. <c>null</c> sends nothing at all, which is the default: a test
    /// database that sent to the production address by chance would be the worst failure mode here.
    /// </summary>
    string? TestEmail => null;
}

/// <summary>The commands slices and hosts share when they must behave differently inside a test database.</summary>
public static class SafeMode
{
    /// <summary>
    /// Refuses the operation inside a test database. These are the operations that take something
    /// out of the real world — sending mail, spending money — and that have no business running
    /// anywhere a test can take them.
    /// </summary>
    public static void EnsureOutside(this ICurrentDatabase database, string code)
    {
        // Only the test flag decides this. A configured TestEmail does not lift the refusal,
        // because these operations are refused, not redirected. Outside a test database this
        // returns without effect.
        if (database.IsTest)
        {
            // The caller's code is passed through unchanged, so each operation chooses its own
            // message.
            throw new DomainException(code);
        }
    }

    /// <summary>
    /// Where output of an operation a test database does not perform belongs: its configured address
    /// when there is one, nothing otherwise. <c>null</c> means the operation is to be skipped
    /// outright, not performed somewhere harmless.
    /// </summary>
    public static string? TestRecipient(this ICurrentDatabase database)
        => database.IsTest && !string.IsNullOrWhiteSpace(database.TestEmail)
            ? database.TestEmail.Trim()
            : null;

    /// <summary>
    /// The subject to send in place of a redirected message, so that a test message is recognisable
    /// in the inbox it lands in and still shows where it was meant to go.
    /// </summary>
    public static string RedirectedSubject(string subject, string originalRecipients)
        => $"[TEST → {originalRecipients}] {subject}";
}
