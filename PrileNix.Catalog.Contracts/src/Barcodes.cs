using System.Linq;

namespace PrileNix.Catalog.Contracts;

/// <summary>Sdílené pravidlo pro tvary čárových kódů: určení druhu a kontrola platnosti.</summary>
public static class Barcodes
{
    /// <summary>Druh se určuje z platného EAN tvaru (délka a kontrolní číslice): platný EAN-13,
    /// platný EAN-8, jinak <c>Own</c>.</summary>
    public static BarcodeKind Detect(string code) =>
        IsEan(code, 13) ? BarcodeKind.Ean13
        : IsEan(code, 8) ? BarcodeKind.Ean8
        : BarcodeKind.Own;

    /// <summary>EAN-13 a EAN-8 se kontrolují plnou kontrolní číslicí, vše ostatní jen že obsahuje
    /// písmena, číslice a znaky '-', '.', '/'.</summary>
    public static bool IsValid(string code, BarcodeKind kind) =>
        !string.IsNullOrWhiteSpace(code)
            && code.Length <= CatalogRules.MaxBarcodeLength
            && kind switch
            {
                BarcodeKind.Ean13 => IsEan(code, 13),
                BarcodeKind.Ean8 => IsEan(code, 8),
                _ => code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/'),
            };

    private static bool IsEan(string code, int length)
    {
        // A wrong length or any non-ASCII digit fails here, so the arithmetic below only ever sees
        // '0' to '9'.
        if (code.Length != length || !code.All(char.IsAsciiDigit))
        {
            return false;
        }

        var sum = 0;
        for (var i = 0; i < length - 1; i++)
        {
            // Digits are read right to left, starting just before the check digit. That digit gets
            // weight 3, and the weights then alternate 1, 3.
            var d = code[length - 2 - i] - '0';
            sum += i % 2 == 0 ? d * 3 : d;
        }

        // A sum of 89 gives (10 - 9) % 10 = 1. The outer modulo turns a sum ending in 0 into check
        // digit 0 rather than 10.
        var check = (10 - (sum % 10)) % 10;
        return check == code[^1] - '0';
    }
}
