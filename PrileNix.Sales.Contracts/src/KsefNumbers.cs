/*
 * Validates electronic invoice numbers and extracts their parts from fixed positions. IsValid
 * normalizes the text and checks the dashes, the digit and hex parts and a parseable date. It then
 * compares the last two characters with a CRC-8 of the first 32.
 */
using System.Text;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Structure of the number of a structured electronic invoice: a tax id, a date, a hexadecimal part
/// and a closing check byte, separated by dashes.
/// </summary>
public static class KsefNumbers
{
    public const int Length = 35;

    public static string Normalize(string number) => number.Trim().ToUpperInvariant();

    public static bool IsValid(string number)
    {
        if (string.IsNullOrWhiteSpace(number) || Normalize(number) is not { Length: Length } text)
            return false;
        // The dashes sit at indexes 10, 19 and 32, and the tax id may not start with zero.
        if (text[10] != '-' || text[19] != '-' || text[32] != '-'
            || !text[..10].All(char.IsAsciiDigit) || text[0] == '0'
            || !text.Substring(11, 8).All(char.IsAsciiDigit)
            || !text.Substring(20, 12).All(char.IsAsciiHexDigitUpper)
            || !text[33..].All(char.IsAsciiHexDigitUpper) || Date(text) is null)
            return false;
        return Crc8(text[..32]).ToString("X2") == text[33..];
    }

    public static string SellerTaxId(string number) => Normalize(number)[..10];

    public static DateOnly? Date(string number)
    {
        var text = Normalize(number);
        // Returns null when the text is shorter than 19 characters or when indexes 11 to 18 are
        // not a valid yyyyMMdd date.
        return text.Length >= 19 && DateOnly.TryParseExact(text.Substring(11, 8), "yyyyMMdd", out var value)
            ? value
            : null;
    }

    private static byte Crc8(string text)
    {
        byte crc = 0;
        foreach (var raw in Encoding.ASCII.GetBytes(text))
        {
            crc ^= raw;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
        }

        return crc;
    }
}
