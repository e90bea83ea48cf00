using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Identity;

namespace PrileNix.Sales.Server.Domain;

/// <summary>Kody portalu: jednorazowe kody wysyłane e-mailem/SMS i kody odzyskiwania; przechowywane tylko jako skrót.</summary>
public static class PortalCodes
{
    /// <summary>Znaki kodów odzyskiwania — bez 0/O i 1/I/L, żeby dało się je przepisać z kartki.</summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>Sześciocyfrowy kod do wpisania przy logowaniu.</summary>
    public static string NewNumericCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>Kody odzyskiwania w postaci XXXXX-XXXXX.</summary>
    public static IReadOnlyList<string> NewRecoveryCodes(int count) =>
        [.. Enumerable.Range(0, count).Select(_ =>
            RandomNumberGenerator.GetString(Alphabet, 5) + "-" + RandomNumberGenerator.GetString(Alphabet, 5))];

    /// <summary>Skrót kodu; spacje, myślniki i wielkość liter nie mają znaczenia.</summary>
    public static string Hash(string code)
    {
        var normalized = new string([.. code.Where(c => c is not ('-' or ' ')).Select(char.ToUpperInvariant)]);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }
}

/// <summary>Hasła portalu: skrót PBKDF2 (format ASP.NET Core Identity) i reguły siły hasła.</summary>
public static class PortalPasswords
{
    /// <summary>Najkrótsze dopuszczalne hasło (portal pokazuje tę liczbę w regułach hasła).</summary>
    public const int MinLength = 10;
    public const int MaxLength = 128;

    private static readonly PasswordHasher<object> Hasher = new();
    private static readonly object Nobody = new();
    private static readonly Lazy<string> Dummy = new(() => Hasher.HashPassword(Nobody, "portal-no-account"));

    public static string Hash(string password) => Hasher.HashPassword(Nobody, password);

    /// <summary>Sprawdza hasło; bez skrótu liczy skrót zastępczy, aby czas odpowiedzi był ten sam.</summary>
    public static bool Verify(string? password, string? hash)
    {
        var result = Hasher.VerifyHashedPassword(Nobody, hash ?? Dummy.Value, password ?? "");
        return hash is not null && result != PasswordVerificationResult.Failed;
    }

    /// <summary>Hasło od <see cref="MinLength"/> do <see cref="MaxLength"/> znaków, które nie zawiera loginu (części e-maila przed @).</summary>
    public static bool IsStrong(string? password, string email)
    {
        if (password is null || password.Length is < MinLength or > MaxLength) return false;
        var login = email.Split('@')[0];
        return login.Length < 3 || !password.Contains(login, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Kody TOTP (RFC 6238): HMAC-SHA1, 6 cyfr, krok 30 s, tolerancja jednego kroku w obie strony.</summary>
public static class Totp
{
    private const int Period = 30;

    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(20);

    /// <summary>Adres otpauth:// dla aplikacji uwierzytelniającej (kod QR).</summary>
    public static string Uri(string issuer, string account, byte[] secret)
    {
        var label = System.Uri.EscapeDataString(issuer) + ":" + System.Uri.EscapeDataString(account);
        return $"otpauth://totp/{label}?secret={Base32.Encode(secret)}&issuer={System.Uri.EscapeDataString(issuer)}"
            + $"&algorithm=SHA1&digits=6&period={Period}";
    }

    /// <summary>Krok, którego kod pasuje, albo null; kroki nie późniejsze niż <paramref name="lastStep"/> są odrzucane (jednorazowość).</summary>
    public static long? Verify(byte[] secret, string? code, DateTimeOffset now, long? lastStep)
    {
        var given = code?.Replace(" ", "").Trim();
        if (given is not { Length: 6 } || !given.All(char.IsAsciiDigit)) return null;
        var current = now.ToUnixTimeSeconds() / Period;
        for (var step = current - 1; step <= current + 1; step++)
        {
            if (lastStep is { } last && step <= last) continue;
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(secret, step)), Encoding.ASCII.GetBytes(given)))
                return step;
        }
        return null;
    }

    private static string Code(byte[] secret, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(secret, counter);
        var offset = hash[^1] & 0x0F;
        return ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");
    }
}

/// <summary>Base32 (RFC 4648) bez dopełnienia — zapis sekretu TOTP.</summary>
public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data)
    {
        var text = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0) text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return text.ToString();
    }

    public static byte[] Decode(string text)
    {
        var bytes = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var c in text.Trim().TrimEnd('=').Replace(" ", "").ToUpperInvariant())
        {
            var value = Alphabet.IndexOf(c);
            if (value < 0) throw new FormatException("Invalid Base32 character.");
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return [.. bytes];
    }
}
