/*
 * Turns a decimal amount into words for a document line. Both Format overloads round the absolute
 * value to cents and split it into a whole part and a two-digit fraction. They then pick a speller
 * from the culture's two-letter language code and prepend a sign word when the original amount is
 * negative. Every speller walks the whole number in three-digit groups from the lowest upward,
 * spells each nonzero group, attaches the matching group noun and inserts the phrase at the front.
 * Plural-form helpers choose both the group nouns and, in the two-argument overload, the currency
 * word.
 */
using System.Globalization;

namespace PrileNix.Contracts.Server;

/// <summary>
/// Spells a decimal amount out in words, followed by a currency clause and the minor units as
/// a fraction of 100. Ukrainian, Belarusian and Polish are spelled in their own grammar; any
/// other language falls back to English.
/// </summary>
public static class AmountInWords
{
    /// <summary>
    /// The amount with an explicit currency clause: "{words} {currency} {fractions:00}/100".
    /// </summary>
    /// <param name="amount">The monetary amount.</param>
    /// <param name="culture">The language the amount is spelled out in.</param>
    /// <param name="currency">The currency name written after the amount.</param>
    public static string Format(decimal amount, CultureInfo culture, string currency)
    {
        // A null currency defers to the overload that writes the zloty name itself, in the plural
        // form matched to the amount.
        if (currency is null) return Format(amount, culture);

        // Rounding is done on the absolute value before splitting, so 12.345 becomes 12.35, giving
        // whole_part 12 and fractions 35; the sign comes from the unrounded amount.
        decimal whole = decimal.Round(decimal.Abs(amount), 2, MidpointRounding.AwayFromZero);
        long whole_part = (long)decimal.Floor(whole);
        // After rounding to two places the remainder times 100 is an integer from 0 to 99, so the
        // cast loses nothing and the :00 format always prints two digits.
        int fractions = (int)((whole - whole_part) * 100);

        string code = culture.TwoLetterISOLanguageName;
        // The language code selects the speller: an entry in the East-Slavic table, the Polish
        // speller for "pl", otherwise English.
        string words = EastSlavic.TryGetValue(code, out SlavicWords slavic)
            ? slavic.Words(whole_part)
            : code == "pl"
                ? Polish(whole_part)
                : English(whole_part);
        // The sign word depends only on whether the language code is a key of the East-Slavic
        // table.
        string magnitude = EastSlavic.ContainsKey(code) ? "мінус " : "minus ";

        return $"{(amount < 0 ? magnitude : "")}{words} {currency} {fractions:00}/100";
    }

    /// <summary>
    /// The amount in words, followed by the zloty name in the plural form that matches it and
    /// the minor units as a fraction of 100.
    /// </summary>
    /// <param name="amount">The monetary amount.</param>
    /// <param name="culture">The language the amount is spelled out in.</param>
    public static string Format(decimal amount, CultureInfo culture)
    {
        decimal whole = decimal.Round(decimal.Abs(amount), 2, MidpointRounding.AwayFromZero);
        long whole_part = (long)decimal.Floor(whole);
        int fractions = (int)((whole - whole_part) * 100);
        bool negative = amount < 0;

        string code = culture.TwoLetterISOLanguageName;
        if (EastSlavic.TryGetValue(code, out SlavicWords slavic))
        {
            string east_words = slavic.Words(whole_part);
            // The currency noun agrees with the whole part through the same plural rule as the
            // group nouns: 1 злотий, 3 злоті, 11 злотих.
            string currency = slavic.Currency[slavic.Form(whole_part)];
            string east_sign = negative ? "мінус " : "";

            return $"{east_sign}{east_words} {currency} {fractions:00}/100";
        }

        bool polish = code == "pl";
        string words = polish ? Polish(whole_part) : English(whole_part);
        // The English fallback only tells exactly one apart from everything else, so 0 and 21 both
        // get "zlotys".
        string word_currency = polish ? PlCurrency[PolishForm(whole_part)] : whole_part == 1 ? "zloty" : "zlotys";
        string sign = negative ? (polish ? "minus " : "minus ") : "";

        return $"{sign}{words} {word_currency} {fractions:00}/100";
    }

    /// <summary>
    /// Polish cardinals with the plural form of each group noun ("tysiąc", "trzy tysiące",
    /// "pięć tysięcy").
    /// </summary>
    private static string Polish(long number)
    {
        if (number == 0) return "zero";

        var phrases = new List<string>();
        // Each pass takes the lowest three digits and then divides by 1000; the scale index picks
        // the group noun, and the loop runs for at most as many groups as PlGroups has.
        for (int scale = 0; number > 0 && scale < PlGroups.Length; number /= 1000, scale++)
        {
            int chunk = (int)(number % 1000);
            // Empty groups add nothing, so 1000000 reads "milion" with no trailing "tysięcy".
            if (chunk == 0) continue;

            // A single thousand, million or billion is written without "jeden".
            string head = chunk == 1 && scale > 0 ? "" : PolishChunk(chunk);
            // The noun agrees with this group's own value, not the whole number: 5000 gives "pięć
            // tysięcy", 22000 gives "dwadzieścia dwa tysiące".
            string noun = PlGroups[scale][PolishForm(chunk)];
            // Blank words are dropped, so the lowest group, whose noun is empty, leaves no
            // trailing space.
            phrases.Insert(0, string.Join(" ", new[] { head, noun }.Where(s => s.Length > 0)));
        }

        return string.Join(" ", phrases);
    }

    private static string PolishChunk(int chunk)
    {
        // Index 0 of each table is empty, so a zero digit adds nothing once blanks are filtered at
        // the end; 305 gives "trzysta pięć".
        var parts = new List<string> { PlHundreds[chunk / 100] };
        int rest = chunk % 100;
        // Values 10 to 19 have their own words and take the place of both the tens and the units
        // lookups.
        if (rest is >= 10 and < 20) parts.Add(PlTeens[rest - 10]);
        else
        {
            parts.Add(PlTens[rest / 10]);
            parts.Add(PlUnits[rest % 10]);
        }

        return string.Join(" ", parts.Where(w => w.Length > 0));
    }

    /// <summary>Polish plural category: 0 = one, 1 = few (2–4 outside 12–14), 2 = many.</summary>
    private static int PolishForm(long number)
    {
        // Only exactly 1 takes the singular; 21, 31 or 101 fall into the other two categories by
        // their last digits.
        if (number == 1) return 0;

        long last_two = number % 100;
        long last_one = number % 10;

        // A last digit of 2 to 4 takes the few form unless the last two digits are 12 to 14: 23
        // gives 1, 13 gives 2, 25 gives 2.
        return last_one is >= 2 and <= 4 && last_two is < 12 or > 14 ? 1 : 2;
    }

    private static string English(long number)
    {
        if (number == 0) return "zero";

        var phrases = new List<string>();
        for (int scale = 0; number > 0 && scale < EnGroups.Length; number /= 1000, scale++)
        {
            int chunk = (int)(number % 1000);
            if (chunk == 0) continue;

            var phrase = new System.Text.StringBuilder();
            // For chunk 342, the hundreds digit 3 gives "three hundred" and the rest, 42, gives
            // "forty-two", joined by a space.
            if (chunk >= 100) phrase.Append(EnUnits[chunk / 100]).Append(" hundred");
            int rest = chunk % 100;
            if (rest > 0)
            {
                phrase.Append(phrase.Length > 0 ? " " : "");
                // Below 20 EnUnits holds the word directly, teens included; from 20 up the tens
                // word is hyphenated to a nonzero unit, as in "forty-two", and stands alone for
                // "forty".
                phrase.Append(rest < 20 ? EnUnits[rest] : EnTens[rest / 10] + (rest % 10 > 0 ? "-" + EnUnits[rest % 10] : ""));
            }

            // The empty group name at scale 0 adds no suffix; 1002003 gives "three", then "two
            // thousand", then "one million", read as "one million two thousand three".
            phrases.Insert(0, (phrase + (EnGroups[scale].Length > 0 ? " " + EnGroups[scale] : "")).Trim());
        }

        return string.Join(" ", phrases);
    }

    private static readonly string[] PlUnits = ["", "jeden", "dwa", "trzy", "cztery", "pięć", "sześć", "siedem", "osiem", "dziewięć"];

    private static readonly string[] PlTeens =
    [
        "dziesięć", "jedenaście", "dwanaście", "trzynaście", "czternaście",
        "piętnaście", "szesnaście", "siedemnaście", "osiemnaście", "dziewiętnaście",
    ];

    private static readonly string[] PlTens =
    [
        "", "", "dwadzieścia", "trzydzieści", "czterdzieści",
        "pięćdziesiąt", "sześćdziesiąt", "siedemdziesiąt", "osiemdziesiąt", "dziewięćdziesiąt",
    ];

    private static readonly string[] PlHundreds =
    [
        "", "sto", "dwieście", "trzysta", "czterysta",
        "pięćset", "sześćset", "siedemset", "osiemset", "dziewięćset",
    ];

    private static readonly string[][] PlGroups =
    [
        ["", "", ""],
        ["tysiąc", "tysiące", "tysięcy"],
        ["milion", "miliony", "milionów"],
        ["miliard", "miliardy", "miliardów"],
    ];

    private static readonly string[] PlCurrency = ["złoty", "złote", "złotych"];

    private static readonly string[] EnUnits = ["", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"];

    private static readonly string[] EnTens = ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

    private static readonly string[] EnGroups = ["", "thousand", "million", "billion"];

    /// <summary>Spells out East-Slavic amounts — ukrainian and belarusian share this grammar.</summary>
    private static readonly Dictionary<string, SlavicWords> EastSlavic = new()
    {
        ["uk"] = new SlavicWords(
            Units: ["", "один", "два", "три", "чотири", "п'ять", "шість", "сім", "вісім", "дев'ять"],
            FeminineUnits: ["", "одна", "дві"],
            Teens: ["десять", "одинадцять", "дванадцять", "тринадцять", "чотирнадцять", "п'ятнадцять", "шістнадцять", "сімнадцять", "вісімнадцять", "дев'ятнадцять"],
            Tens: ["", "", "двадцять", "тридцять", "сорок", "п'ятдесят", "шістдесят", "сімдесят", "вісімдесят", "дев'яносто"],
            Hundreds: ["", "сто", "двісті", "триста", "чотириста", "п'ятсот", "шістсот", "сімсот", "вісімсот", "дев'ятсот"],
            Groups: [["", "", ""], ["тисяча", "тисячі", "тисяч"], ["мільйон", "мільйони", "мільйонів"], ["мільярд", "мільярди", "мільярдів"]],
            Currency: ["злотий", "злоті", "злотих"],
            Zero: "нуль"),
        ["be"] = new SlavicWords(
            Units: ["", "адзін", "два", "тры", "чатыры", "пяць", "шэсць", "сем", "восем", "дзевяць"],
            FeminineUnits: ["", "адна", "дзве"],
            Teens: ["дзесяць", "адзінаццаць", "дванаццаць", "трынаццаць", "чатырнаццаць", "пятнаццаць", "шаснаццаць", "сямнаццаць", "васямнаццаць", "дзевятнаццаць"],
            Tens: ["", "", "дваццаць", "трыццаць", "сорак", "пяцьдзясят", "шэсцьдзясят", "семдзесят", "восемдзесят", "дзевяноста"],
            Hundreds: ["", "сто", "дзвесце", "трыста", "чатырыста", "пяцьсот", "шэсцьсот", "семсот", "восемсот", "дзевяцьсот"],
            Groups: [["", "", ""], ["тысяча", "тысячы", "тысяч"], ["мільён", "мільёны", "мільёнаў"], ["мільярд", "мільярды", "мільярдаў"]],
            Currency: ["злоты", "злотыя", "злотых"],
            Zero: "нуль"),
    };

    /// <summary>One East-Slavic language's spelling of numbers.</summary>
    private sealed record SlavicWords(
        string[] Units,
        string[] FeminineUnits,
        string[] Teens,
        string[] Tens,
        string[] Hundreds,
        string[][] Groups,
        string[] Currency,
        string Zero)
    {
        /// <summary>The plural form of a noun keyed to the number: 1 злотий, 2 злоті, 5 злотих.</summary>
        public int Form(long number)
        {
            // Last digit 1, except 11, gives 0 (21 злотий). Last digit 2 to 4 outside 12 to 14
            // gives 1. Everything else, including 0, the teens and endings 5 to 9, gives 2.
            long last_two = number % 100;
            long last_one = number % 10;

            return last_one == 1 && last_two != 11 ? 0
                : last_one is >= 2 and <= 4 && last_two is < 12 or > 14 ? 1
                : 2;
        }

        public string Words(long number)
        {
            // Zero needs its own word because the loop below never runs for it and would return an
            // empty string.
            if (number == 0) return Zero;

            var phrases = new List<string>();
            for (int scale = 0; number > 0 && scale < Groups.Length; number /= 1000, scale++)
            {
                int chunk = (int)(number % 1000);
                if (chunk == 0) continue;

                // The group noun follows the group's value: 2000 gives тисячі, 5000 gives тисяч,
                // 21000 gives тисяча.
                string noun = Groups[scale][Form(chunk)];
                // Only the thousands group, scale 1, takes feminine numerals, so 2000 reads "дві
                // тисячі" while 2000000 reads "два мільйони". Unlike the Polish speller, a single
                // thousand keeps its numeral: "одна тисяча".
                phrases.Insert(0, string.Join(" ", new[] { Chunk(chunk, feminine: scale == 1), noun }.Where(w => w.Length > 0)));
            }

            return string.Join(" ", phrases);
        }

        private string Chunk(int chunk, bool feminine)
        {
            var parts = new List<string> { Hundreds[chunk / 100] };
            int rest = chunk % 100;
            // Teens replace both the tens and the units lookups, so 312 gives "триста дванадцять".
            if (rest is >= 10 and < 20) parts.Add(Teens[rest - 10]);
            else
            {
                parts.Add(Tens[rest / 10]);
                int unit = rest % 10;
                // Feminine forms exist only for units 1 and 2, the only filled entries of
                // FeminineUnits; every other unit uses the shared list.
                parts.Add(feminine && unit is 1 or 2 ? FeminineUnits[unit] : Units[unit]);
            }

            return string.Join(" ", parts.Where(w => w.Length > 0));
        }
    }
}
