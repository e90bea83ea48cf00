using System.Security.Cryptography;
using System.Text;

using Microsoft.Extensions.Configuration;

namespace PrileNix.Infrastructure.Installation;

/// <summary>The setup code that must accompany the creation of the first operator account. Read from
/// <c>System:SetupCode</c>; an absent or short value falls back to a code generated on the spot
/// (<see cref="Value"/>), so a fresh installation cannot be taken over and still sets up without
/// hand-configuration.</summary>
public sealed class OperatorSetupCode
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // no 0/O/1/I — read from a console

    public OperatorSetupCode(IConfiguration configuration)
    {
        var configured = configuration["System:SetupCode"];
        // Configured repeats the length test on the untrimmed text, so it is true exactly when
        // Value comes from configuration rather than from Generate.
        Value = configured is { Length: >= 8 } ? configured.Trim() : Generate();
        Configured = configured is { Length: >= 8 };
    }

    /// <summary>The code that accepts setup — configured or generated.</summary>
    public string Value { get; }

    /// <summary>True once an operator setup code has been configured (<c>System:SetupCode</c>).</summary>
    public bool Configured { get; }

    public bool Matches(string? code) => code is not null && Same(code, Value);

    /// <summary>
    /// Both sides are normalized first. FixedTimeEquals takes the same time for any two inputs of
    /// equal length, so a wrong code does not reveal how many of its leading characters were right.
    /// </summary>
    internal static bool Same(string code, string expected) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(Normalize(code)), Encoding.UTF8.GetBytes(Normalize(expected)));

    internal static string NewCode() => Generate();

    // read as displayed: case, dashes and spaces do not change the code.
    private static string Normalize(string code) => code.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();

    /// <summary>
    /// 16 characters from a 32-symbol alphabet give 32^16 = 2^80 possible codes. They are shown in
    /// four dash-separated groups, such as ABCD-EFGH-JKMN-PQRS.
    /// </summary>
    private static string Generate()
    {
        var chars = RandomNumberGenerator.GetItems<char>(Alphabet, 16);
        return string.Join('-', Enumerable.Range(0, 4).Select(i => new string(chars, i * 4, 4)));
    }
}

/// <summary>The operator-recovery state (<c>System:OperatorRecovery</c>): when the switch is on at
/// startup a one-time code is generated, and a sign-in with it sets a new operator password — never
/// while the setting is off, and never after the code is spent, its attempts are exhausted or its
/// hour is over.</summary>
public sealed class OperatorRecovery
{
    public const string Setting = "OperatorRecovery";
    public const int MaxAttempts = 5;
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    private readonly TimeProvider _clock;
    /// <summary>
    /// Guards _failures and _spent, so concurrent calls cannot both spend the code or push the
    /// attempt count past its limit.
    /// </summary>
    private readonly Lock _lock = new();
    private int _failures;
    private bool _spent;

    public OperatorRecovery(IConfiguration configuration, TimeProvider clock)
    {
        _clock = clock;
        Enabled = bool.TryParse(configuration["System:OperatorRecovery"], out var enabled) && enabled;
        if (!Enabled)
        {
            return;
        }
        Code = OperatorSetupCode.NewCode();
        ExpiresAt = clock.GetUtcNow() + Lifetime;
    }

    public bool Enabled { get; }

    /// <summary>The one-time code; null while the setting is off.</summary>
    public string? Code { get; }

    public DateTimeOffset? ExpiresAt { get; }

    /// <summary>Spends a sign-in attempt's code: true when recovery is switched on, the hour is not
    /// over, the code has not been spent before, attempts are not exhausted, and the code is right.</summary>
    public bool TrySpend(string? code)
    {
        using var scope = _lock.EnterScope();
        // These checks run before the code is compared. After five wrong codes even the right one
        // is refused, and a spent code never works again. ExpiresAt is null only when Enabled is
        // false, which is tested first.
        if (!Enabled || _spent || _failures >= MaxAttempts || _clock.GetUtcNow() >= ExpiresAt)
        {
            return false;
        }
        if (code is not null && OperatorSetupCode.Same(code, Code!))
        {
            _spent = true;
            return true;
        }
        // Only a wrong code counts against MaxAttempts; the refusals above do not.
        _failures++;
        return false;
    }
}
