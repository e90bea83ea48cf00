namespace PrileNix.Contracts.Notifications;

/// <summary>Phone numbers: a single format for SMS — digits without <c>+</c>, <c>48</c> is substituted for Polish.</summary>
public static class PhoneNumbers {
    /// <summary>Polish country code for numbers written in the local way (nine digits).</summary>
    public const string Poland = "48";

    /// <summary>Normalizing to the form without <c>+</c>; <c>null</c> — not a phone number.</summary>
    public static string? Normalize(string? text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return null;
        }
        var trimmed = text.Trim();
        const string Separators = "+-.() /";
        // Only digits, whitespace and the listed separators pass, and a plus only as the first
        // character: "+48 (601) 234-567" passes, "48+601" does not.
        if (trimmed.Any(c => !char.IsAsciiDigit(c) && !char.IsWhiteSpace(c) && !Separators.Contains(c))
            || trimmed.LastIndexOf('+') > 0) {
            return null;
        }
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        if (!trimmed.StartsWith('+')) {
            // Without a country code Poland is assumed.
            if (digits.StartsWith("00", StringComparison.Ordinal)) {
                digits = digits[2..];
            } else if (digits.Length == 9) {
                // "601 234 567" becomes "48601234567"; with a leading plus the digits are kept as
                // written.
                digits = Poland + digits;
            }
        }
        int length = digits.Length;
        // 9 to 15 digits with no leading zero, and anything starting with 48 must be exactly 11
        // digits.
        if (length < 9 || length > 15 || digits[0] == '0'
            || IsPolish(digits) && digits.Length != 11) {
            return null;
        }
        return digits;
    }

    /// <summary>Normalized number; <c>null</c> for a Polish number outside the mobile prefixes. Foreign numbers pass.</summary>
    public static string? Mobile(string? text) {
        string? number = Normalize(text);
        // Polish numbers are always 11 digits here, so Substring(2, 2) is the pair after 48.
        return number is not null && IsPolish(number) && !PolishMobile.Contains(number.Substring(2, 2))
            ? null
            : number;
    }

    /// <summary>Grouping for display; anything but Polish numbers is left as a run.</summary>
    public static string Format(string number) => !IsPolish(number) || number.Length != 11
        ? "+" + number
        : $"+48 {number[2..5]} {number[5..8]} {number[8..]}";

    /// <summary>Hint with a concealed middle.</summary>
    public static string Hint(string number) => "+" + number[..2] + " *** *** " + number[^3..];

    private static bool IsPolish(string digits) => digits.StartsWith(Poland, StringComparison.Ordinal);

    private static readonly HashSet<string> PolishMobile = ["45", "50", "51", "53", "57", "60", "66", "69", "72", "73", "78", "79", "88"];
}
