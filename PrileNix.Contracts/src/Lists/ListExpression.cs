/*
 * Parses a one-line filter rule once into a tree of node records, then evaluates that tree against
 * any number of rows, each row given as a callback from column path to value. Text goes through
 * Tokenize into tokens that end with an End token, then through a recursive-descent Parser that
 * runs from the loosest operator (or) down to Primary, which records every column path it meets.
 * Evaluation walks the nodes with a Context holding the row callback and a caller-given now,
 * converting text constants to the type of the column they meet. Literal and Quote write text that
 * Tokenize reads back, and Describe re-tokenizes the stored text to swap column paths for names
 * the caller chooses.
 */
using System.Globalization;
using System.Text;

namespace PrileNix.Contracts.Lists;

/// <summary>
/// A small, tolerant query language for list folders. It is parsed once and
/// able to give the same verdict for a single row.
///
/// Syntax is a conventional one: paths, comparisons, brackets, `i`/`lub`/`nie`,
/// `jest pusty` and a few functions (`dziś`, `teraz`, `dni(od, do)`,
/// `dodaj_dni(data, n)`, `długość(tekst)`). English aliases exist for the
/// keywords and functions.
/// </summary>
public sealed class ListExpression
{
    /// <summary>
    /// Built once by Parse and only read afterwards, so one instance can evaluate many rows.
    /// </summary>
    private readonly Node _root;

    private ListExpression(string text, Node root, IReadOnlyList<string> paths)
    {
        Text = text;
        _root = root;
        Paths = paths;
    }

    public string Text { get; }

    /// <summary>Paths of all columns read by the expression, without duplicates.</summary>
    public IReadOnlyList<string> Paths { get; }

    /// <summary>
    /// Fails with ListExpressionException on over-long text, an unknown glyph, unclosed text, empty
    /// input or leftover tokens; ExpectEnd is what rejects trailing input such as a second
    /// comparison in a = 1 = 2.
    /// </summary>
    public static ListExpression Parse(string text)
    {
        // A rule is a single line; anything longer is rejected.
        if (text.Length > 500) throw new ListExpressionException("too_long", 500);

        var tokens = Tokenize(text);
        var parser = new Parser(tokens);
        var root = parser.ParseExpression();
        parser.ExpectEnd();

        // Paths come from the parser's case-insensitive set, so cena and Cena appear once, in the
        // spelling met first.
        return new ListExpression(text, root, parser.Paths.ToList());
    }

    /// <summary>
    /// Only ListExpressionException is caught; a null text is read as empty and so fails with the
    /// "empty" error.
    /// </summary>
    public static bool TryParse(string text, out ListExpression expression, out ListExpressionException? error)
    {
        try
        {
            expression = Parse(text ?? "");
            error = null;
            return true;
        }
        catch (ListExpressionException ex)
        {
            expression = null!;
            error = ex;
            return false;
        }
    }

    // Words reserved in either language; they never name a column.
    private static readonly string[] Keywords =
    [
        "i", "and", "lub", "or", "nie", "not", "jest", "is", "pusty", "pusta",
        "puste", "empty", "niepusty", "niepusta", "niepuste", "zawiera", "contains",
        "zaczyna", "starts", "kończy", "ends", "się", "od", "na", "with", "prawda",
        "true", "fałsz", "false"
    ];

    // Functions by their name in each language.
    private static readonly Dictionary<string, (string Canonical, int Arguments)> Functions
        = new(StringComparer.OrdinalIgnoreCase)
        {
            ["dziś"] = ("today", 0),
            ["dzis"] = ("today", 0),
            ["today"] = ("today", 0),
            ["teraz"] = ("now", 0),
            ["now"] = ("now", 0),
            ["dodaj_dni"] = ("add_days", 2),
            ["add_days"] = ("add_days", 2),
            ["dni"] = ("days", 2),
            ["days"] = ("days", 2),
            ["długość"] = ("length", 1),
            ["dlugosc"] = ("length", 1),
            ["length"] = ("length", 1)
        };

    /// <summary>
    /// Text with the columns named back by the caller — labels change with the
    /// language and may be discarded, so what keeps an expression meaningful in
    /// another culture is the path, not the word it was written with.
    /// </summary>
    public string Describe(Func<string, string> name)
    {
        var result = new StringBuilder();
        var position = 0;

        // Only Word tokens that are recorded paths are replaced; keywords, function names and text
        // constants keep their source. A Word token's value is the exact slice of Text, so
        // position plus length lands where the word ends; "cena > 5" with a name of Price gives
        // "Price > 5".
        foreach (var token in Tokenize(Text).Where(t => t.Kind == Kind.Word && Paths.Contains(t.Value, StringComparer.OrdinalIgnoreCase)))
        {
            result.Append(Text, position, token.Position - position).Append(name(token.Value));
            position = token.Position + token.Value.Length;
        }

        // The tail after the last path is copied unchanged; with no paths the result equals Text.
        return result.Append(Text, position, Text.Length - position).ToString();
    }

    /// <summary>Value of the expression for a row; dates are returned as <see cref="DateTime"/>.</summary>
    public object? Evaluate(Func<string, object?> value, DateTime now) => _root.Evaluate(new Context(value, now));

    /// <summary>Row passes the verdict; an error to run (e.g. a failed date) counts as false.</summary>
    public bool IsTrue(Func<string, object?> value, DateTime now)
    {
        // Only ListExpressionException is turned into false. Non-boolean results pass through
        // Truthy, so an expression that is just a number column passes when the number is nonzero.
        try { return Truthy(Evaluate(value, now)); }
        catch (ListExpressionException) { return false; }
    }

    // ------------------------------------------------------------------
    // Zapis stałych
    // ------------------------------------------------------------------

    /// <summary>Value as a constant written inside an expression.</summary>
    public static string Literal(object? value) => value switch
    {
        null => "\"\"",
        true => "prawda",
        false => "fałsz",
        decimal or int or long or double => Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("G29", CultureInfo.InvariantCulture),
        DateTime d => Quote(d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
        DateOnly d => Quote(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        _ => Quote(value.ToString() ?? "")
    };

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; in the other order the backslash added
    /// for each quote would be doubled too. Tokenize takes the glyph after any backslash literally,
    /// so any string survives Quote followed by Tokenize unchanged.
    /// </summary>
    public static string Quote(string text) => "\"" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    // ------------------------------------------------------------------
    // Wartości
    // ------------------------------------------------------------------

    private static bool Truthy(object? value) => value switch
    {
        null => false,
        bool b => b,
        decimal d => d != 0,
        string s => s.Length > 0,
        _ => true
    };

    /// <summary>
    /// Only null and the zero-length string are empty; a string of spaces or a zero number is not.
    /// </summary>
    private static bool IsEmpty(object? value) => value is null || value is string { Length: 0 };

    /// <summary>Value taken from text becomes the type of the column it is compared with.</summary>
    private static object? Coerce(object? value, object? like) => (value, like) switch
    {
        (string text, DateTime) when TryDate(text, out var d) => d,
        (string text, decimal) when decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) => n,
        (string text, bool) when TryBool(text, out var flag) => flag,
        _ => value
    };

    /// <summary>
    /// The invariant culture is tried first, so text it accepts reads the same under any current
    /// culture; the current culture is the fallback.
    /// </summary>
    private static bool TryDate(string text, out DateTime date)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date)
           || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out date);

    /// <summary>
    /// Trimmed and lower-cased before matching, so " Tak " is true; anything outside both lists
    /// makes Coerce keep the string.
    /// </summary>
    private static bool TryBool(string text, out bool flag)
    {
        switch (text.Trim().ToLowerInvariant())
        {
            case "true" or "prawda" or "tak" or "yes" or "1": flag = true; return true;
            case "nie" or "false" or "fałsz" or "no" or "0": flag = false; return true;
            default: flag = false; return false;
        }
    }

    /// <summary>Negative, zero, positive — or <c>null</c> when a side is missing.</summary>
    private static int? Compare(object? left, object? right)
    {
        // Only a string side is converted, toward the other side's type, and the right is coerced
        // against the already-coerced left: a decimal column 12 against "10" turns the right into
        // 10 and gives a positive result.
        left = Coerce(left, right);
        right = Coerce(right, left);

        // Matching types compare by value; text that failed to convert or mixed types such as
        // decimal against bool reach the text fallback, so 5 against true compares "5" with
        // "true".
        return (left, right) switch
        {
            (decimal a, decimal b) => a.CompareTo(b),
            (DateTime a, DateTime b) => a.CompareTo(b),
            (bool a, bool b) => a.CompareTo(b),
            (string a, string b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase),
            // Different types after coercing both sides: fall back to text, so that,
            // for instance, number compared against date is at least deterministic.
            (null, _) or (_, null) => null,
            _ => string.Compare(AsText(left), AsText(right), StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Dates always carry hours and minutes here, so text operators and length see a 16-glyph form
    /// even at midnight; decimals use the invariant dot.
    /// </summary>
    private static string AsText(object? value) => value switch
    {
        null => "",
        decimal d => d.ToString(CultureInfo.InvariantCulture),
        DateTime d => d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        _ => value.ToString() ?? ""
    };

    /// <summary>
    /// Used by the date functions; failure reports not_a_date at the argument's position, which
    /// IsTrue turns into false.
    /// </summary>
    private static DateTime AsDate(object? value, int position) => value switch
    {
        DateTime d => d,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        string text when TryDate(text, out var d) => d,
        _ => throw new ListExpressionException("not_a_date", position)
    };

    /// <summary>
    /// int, long and double widen to decimal; text is read with the invariant decimal point,
    /// anything else fails with not_a_number.
    /// </summary>
    private static decimal AsNumber(object? value, int position) => value switch
    {
        decimal n => n,
        int or long or double => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
        string text when decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) => n,
        _ => throw new ListExpressionException("not_a_number", position)
    };

    // ------------------------------------------------------------------
    // Drzewo składni
    // ------------------------------------------------------------------

    private sealed record Context(Func<string, object?> Value, DateTime Now);

    /// <summary>
    /// Each node keeps the source position of its token, so evaluation errors can point back into
    /// the text.
    /// </summary>
    private abstract record Node(int Position)
    {
        public abstract object? Evaluate(Context context);
    }

    private sealed record Constant(int Position, object? Value) : Node(Position)
    {
        public override object? Evaluate(Context context) => Value;
    }

    /// <summary>
    /// Row values are normalised so the evaluator sees decimal for numbers and DateTime for dates:
    /// int, long, double and float become decimal, DateTimeOffset its local time, DateOnly
    /// midnight. Otherwise an int column would miss Truthy's decimal arm and Compare's decimal
    /// pair.
    /// </summary>
    private sealed record Field(int Position, string Path) : Node(Position)
    {
        public override object? Evaluate(Context context)
        {
            // Money stays decimal.
            return context.Value(Path) switch
            {
                int or long or double or float => Convert.ToDecimal(context.Value(Path), CultureInfo.InvariantCulture),
                DateTimeOffset d => d.LocalDateTime,
                DateOnly d => d.ToDateTime(TimeOnly.MinValue),
                var d => d
            };
        }
    }

    /// <summary>
    /// Always yields a bool, so nie applied to a number column is true only for zero or a missing
    /// value.
    /// </summary>
    private sealed record Not(int Position, Node Operand) : Node(Position)
    {
        public override object? Evaluate(Context context) => !Truthy(Operand.Evaluate(context));
    }

    /// <summary>
    /// C# short-circuiting skips the right side once the left decides, so a failing date to the
    /// right of a false i raises no error. The result is always a bool.
    /// </summary>
    private sealed record Logic(int Position, bool And, Node Left, Node Right) : Node(Position)
    {
        public override object? Evaluate(Context context)
            => And ? Truthy(Left.Evaluate(context)) && Truthy(Right.Evaluate(context))
                : Truthy(Left.Evaluate(context)) || Truthy(Right.Evaluate(context));
    }

    /// <summary>
    /// Empty is true for jest pusty and false for the not-empty forms; the node is true when the
    /// operand's emptiness matches it.
    /// </summary>
    private sealed record Emptiness(int Position, Node Operand, bool Empty) : Node(Position)
    {
        public override object? Evaluate(Context context) => IsEmpty(Operand.Evaluate(context)) == Empty;
    }

    private sealed record Comparison(int Position, Op Op, Node Left, Node Right) : Node(Position)
    {
        public override object? Evaluate(Context context)
        {
            // Both sides are evaluated before the operator is considered, so an error on either
            // side raises even for text operators.
            var left = Left.Evaluate(context);
            var right = Right.Evaluate(context);

            // Relies on the order of Op, where the four text operators come last. They compare
            // text forms, so an empty right side always satisfies contains, starts and ends, and
            // never not-contains.
            if (Op is >= Op.Contains)
            {
                var a = AsText(left);
                var b = AsText(right);

                return Op switch
                {
                    Op.Contains => a.Contains(b, StringComparison.OrdinalIgnoreCase),
                    Op.NotContains => !a.Contains(b, StringComparison.OrdinalIgnoreCase),
                    Op.StartsWith => a.StartsWith(b, StringComparison.OrdinalIgnoreCase),
                    _ => a.EndsWith(b, StringComparison.OrdinalIgnoreCase)
                };
            }

            // Equality treats missing and empty text as one value: null = "" is true and null != 5
            // is true. Ordering operators with an empty side are false either way, so such a row
            // fails both a < 5 and a >= 5.
            if (Op is >= Op.Equal and <= Op.NotEqual)
            {
                if (IsEmpty(left) || IsEmpty(right)) return (IsEmpty(left) && IsEmpty(right)) == (Op == Op.Equal);
            }
            else if (IsEmpty(left) || IsEmpty(right)) return false;

            var comparison = Compare(left, right);

            if (comparison is null) return false;

            var c = comparison.Value;
            // The default is GreaterOrEqual, the only operator not returned by an earlier case or
            // the text branch.
            switch (Op)
            {
                case Op.Equal: return c == 0;
                case Op.NotEqual: return c != 0;
                case Op.Less: return c < 0;
                case Op.LessOrEqual: return c <= 0;
                case Op.Greater: return c > 0;
                default: return c >= 0;
            }
        }
    }

    /// <summary>
    /// The left side decides the kind: a date shifts by days, anything else is read as numbers.
    /// </summary>
    private sealed record Arithmetic(int Position, bool Plus, Node Left, Node Right) : Node(Position)
    {
        public override object? Evaluate(Context context)
        {
            var left = Left.Evaluate(context);
            var right = Right.Evaluate(context);

            // A missing side makes the result missing, and a comparison with it then follows the
            // empty rules.
            if (left is null || right is null) return null;

            // Only the left side is checked for a date: in 7 + dziś() the date reaches AsNumber
            // and fails with not_a_number.
            if (left is DateTime date)
            {
                // Days may be fractional: dziś() - 1 is the previous midnight, and adding 0.5 adds
                // twelve hours.
                var days = (double)AsNumber(right, Right.Position);

                return date.AddDays(Plus ? days : -days);
            }

            var a = AsNumber(left, Left.Position);
            var b = AsNumber(right, Right.Position);

            return Plus ? a + b : a - b;
        }
    }

    private sealed record Call(int Position, string Function, IReadOnlyList<Node> Arguments) : Node(Position)
    {
        public override object? Evaluate(Context context)
        {
            // Arguments are evaluated before dispatch; Function has already matched their count to
            // the table, so the indexes below are in range.
            var arguments = Arguments.Select(a => a.Evaluate(context)).ToList();

            switch (Function)
            {
                case "today":
                    // At midnight.
                    return context.Now.Date;
                case "now":
                    return context.Now;
                case "add_days":
                    // A missing date gives null, while a missing day count fails in AsNumber.
                    return arguments[0] is null ? null : AsDate(arguments[0], Arguments[0].Position).AddDays((double)AsNumber(arguments[1], Arguments[1].Position));
                case "days":
                    if (arguments[0] is null || arguments[1] is null) return null;

                    // Whole days from the first argument to the second with times dropped: when b
                    // is three days after a, dni(a, b) is 3 at any hour.
                    return (decimal)(AsDate(arguments[1], Arguments[1].Position).Date - AsDate(arguments[0], Arguments[0].Position).Date).TotalDays;
                default:
                    // Only length remains; it counts the text form, so a missing value gives 0 and
                    // 12.5 gives 4.
                    return (decimal)AsText(arguments[0]).Length;
            }
        }
    }

    // ---------- tokeny ----------

    private enum Kind { Number, Text, Word, Symbol, End }

    /// <summary>
    /// Position is the index of the token's first glyph, the opening quote for text.
    /// </summary>
    private sealed record Token(Kind Kind, string Value, int Position)
    {
        public bool Is(string symbol) => Kind is Kind.Symbol && Value == symbol;
        /// <summary>
        /// Values are lower-cased with the invariant culture before the lookup, so callers pass
        /// lower-case words and Jest matches jest.
        /// </summary>
        public bool IsWord(params string[] words) => Kind is Kind.Word && words.Contains(Value.ToLowerInvariant());
    }

    /// <summary>
    /// One left-to-right pass; the list always ends with an End token at the text length, which the
    /// parser's lookahead relies on.
    /// </summary>
    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        var i = 0;

        while (i < text.Length)
        {
            var c = text[i];

            if (char.IsWhiteSpace(c)) { i++; continue; }

            var start = i;

            // A dot joins a number only when a digit follows, so 1.5 is one token while 1. leaves
            // a dot no rule accepts; numbers carry no sign, the parser handles a leading minus.
            if (char.IsDigit(c))
            {
                while (i < text.Length && (char.IsDigit(text[i]) || (text[i] == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))) i++;

                tokens.Add(new Token(Kind.Number, text[start..i], start));
                continue;
            }

            if (c is '"' or '\'')
            {
                // A backslash keeps a quote inside a constant from ending it.
                var quote = c;
                var value = new StringBuilder();

                // The opening quote is skipped; the value holds neither quote nor escaping
                // backslashes.
                i++;

                while (true)
                {
                    if (i >= text.Length) throw new ListExpressionException("unclosed_text", start);

                    // A backslash as the very last glyph is kept as a glyph, and the loop then
                    // reports unclosed_text.
                    if (text[i] == '\\' && i + 1 < text.Length) { value.Append(text[i + 1]); i += 2; continue; }

                    // Only the same kind of quote closes the text; the other kind inside is an
                    // ordinary glyph.
                    if (text[i] == quote) { i++; break; }

                    value.Append(text[i++]);
                }

                tokens.Add(new Token(Kind.Text, value.ToString(), start));
                continue;
            }

            // A dot stays inside a word only when a letter follows, so a dotted path like
            // klient.adres is one word, while a dot before a digit ends the word.
            if (char.IsLetter(c) || c == '_')
            {
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || (text[i] == '.' && i + 1 < text.Length && char.IsLetter(text[i + 1])))) i++;

                tokens.Add(new Token(Kind.Word, text[start..i], start));
                continue;
            }

            // Two glyphs first, so that two-glyph comparisons read as one token.
            var two = i + 1 < text.Length ? text.Substring(i, 2) : "";

            // A lone & or | falls through to the single-glyph check and is rejected.
            if (two is "==" or "!=" or "<=" or ">=" or "<>" or "&&" or "||") { tokens.Add(new Token(Kind.Symbol, two, start)); i += 2; continue; }

            if (c is '<' or '>' or '(' or ')' or '+' or '-' or ',' or '=' or '!')
            {
                tokens.Add(new Token(Kind.Symbol, c.ToString(), start));
                i++;
                continue;
            }

            // Any other glyph, such as a stray dot or semicolon, stops tokenizing with its
            // position.
            throw new ListExpressionException("unexpected", start, c.ToString());
        }

        tokens.Add(new Token(Kind.End, "", text.Length));
        return tokens;
    }

    // ---------- analiza składniowa ----------

    private sealed class Parser
    {
        private readonly List<Token> _tokens;
        private int _index;

        public Parser(List<Token> tokens)
        {
            _tokens = tokens;
        }

        /// <summary>
        /// Filled by Primary with every column path met, ignoring case.
        /// </summary>
        public HashSet<string> Paths { get; } = new(StringComparer.OrdinalIgnoreCase);

        private Token Current => _tokens[_index];
        /// <summary>
        /// Returns the current token and advances; Primary throws right after taking End, so
        /// nothing reads beyond it.
        /// </summary>
        private Token Next() => _tokens[_index++];

        public void ExpectEnd()
        {
            if (Current.Kind is not Kind.End) throw new ListExpressionException("unexpected", Current.Position, Current.Value);
        }

        /// <summary>
        /// Loosest to tightest: or, and, nie, one comparison, + and -, then constants, brackets,
        /// calls and paths. So nie a = 1 means nie (a = 1), and a lub b i c means a lub (b i c).
        /// </summary>
        public Node ParseExpression()
        {
            if (Current.Kind is Kind.End) throw new ListExpressionException("empty", Current.Position);

            return Or();
        }

        private Node Or()
        {
            var node = And();

            // Left-associative: each further lub wraps the tree built so far.
            while (Current.IsWord("lub", "or") || Current.Is("||"))
            {
                var at = Next().Position;

                node = new Logic(at, false, node, And());
            }

            return node;
        }

        private Node And()
        {
            var node = Negation();

            while (Current.IsWord("i", "and") || Current.Is("&&"))
            {
                var at = Next().Position;

                node = new Logic(at, true, node, Negation());
            }

            return node;
        }

        private Node Negation()
        {
            // Recursion lets negations stack, so nie nie a is a.
            if (Current.IsWord("nie", "not") || Current.Is("!"))
            {
                var at = Next().Position;

                return new Not(at, Negation());
            }

            return Comparison();
        }

        /// <summary>
        /// At most one comparison operator is taken; a second one is left for ExpectEnd or a
        /// closing bracket to reject.
        /// </summary>
        private Node Comparison()
        {
            var left = Sum();
            var token = Current;

            Op? op = token.Kind is Kind.Symbol
                ? token.Value switch
                {
                    "==" or "=" => Op.Equal,
                    "<>" or "!=" => Op.NotEqual,
                    "<" => Op.Less,
                    "<=" => Op.LessOrEqual,
                    ">" => Op.Greater,
                    ">=" => Op.GreaterOrEqual,
                    _ => null
                }
                : null;

            if (op is not null)
            {
                Next();

                return new Comparison(token.Position, op.Value, left, Sum());
            }

            // Accepts jest pusty, jest nie pusty, jest niepusty and jest nie niepusty, plus is
            // empty and is not empty; Empty ends true for the first and fourth.
            if (token.IsWord("jest", "is"))
            {
                Next();

                var negated = false;

                if (Current.IsWord("nie", "not")) { Next(); negated = true; }

                if (Current.IsWord("niepusty", "niepusta", "niepuste")) { Next(); return new Emptiness(token.Position, left, negated); }

                Expect("pusty", "pusta", "puste", "empty");

                return new Emptiness(token.Position, left, !negated);
            }

            // Reading _index + 1 is in range because the current token is a word, so End still
            // follows. A nie without zawiera is left unread and then rejected.
            if (token.IsWord("nie", "not") && _tokens[_index + 1].IsWord("zawiera", "contains"))
            {
                Next();
                Next();

                return new Comparison(token.Position, Op.NotContains, left, Sum());
            }

            if (token.IsWord("zawiera", "contains")) { Next(); return new Comparison(token.Position, Op.Contains, left, Sum()); }

            // się is optional, so zaczyna się od, zaczyna od and starts with all parse.
            if (token.IsWord("zaczyna", "starts"))
            {
                Next();
                SkipWord("się");
                Expect("od", "with");

                return new Comparison(token.Position, Op.StartsWith, left, Sum());
            }

            if (token.IsWord("kończy", "ends"))
            {
                Next();
                SkipWord("się");
                Expect("na", "with");

                return new Comparison(token.Position, Op.EndsWith, left, Sum());
            }

            return left;
        }

        /// <summary>
        /// Left-associative, so a - b + c is (a - b) + c; each operand is a single primary, so a -
        /// -1 parses but a - -b does not.
        /// </summary>
        private Node Sum()
        {
            var node = Primary();

            while (Current.Is("+") || Current.Is("-"))
            {
                var token = Next();

                node = new Arithmetic(token.Position, token.Value == "+", node, Primary());
            }

            return node;
        }

        private Node Primary()
        {
            // A token is always consumed before deciding, so errors point at it.
            var token = Next();

            switch (token.Kind)
            {
                case Kind.Number:
                    return new Constant(token.Position, ParseNumber(token));

                case Kind.Text:
                    return new Constant(token.Position, token.Value);

                case Kind.Symbol:
                    // Brackets restart at Or rather than ParseExpression, so () fails on the
                    // closing bracket as unexpected.
                    if (token.Value == "(")
                    {
                        var node = Or();
                        Expect(")");

                        return node;
                    }

                    // Only a minus directly before a number literal is a sign; -(1) and -cena are
                    // rejected.
                    if (token.Value == "-" && Current.Kind is Kind.Number) return new Constant(token.Position, -ParseNumber(Next()));

                    break;

                case Kind.Word:
                    if (token.IsWord("prawda", "true")) return new Constant(token.Position, true);
                    if (token.IsWord("fałsz", "false")) return new Constant(token.Position, false);

                    // Any word reaching here that is followed by a bracket is a call, and unknown
                    // names fail in Function. Without brackets a name like dziś is not in Keywords
                    // and is read as a column path.
                    if (Current.Is("(")) return Function(token);

                    // Keywords are checked lower-cased, so Lub cannot name a column either; a = i
                    // is rejected here.
                    if (!Keywords.Contains(token.Value.ToLowerInvariant()))
                    {
                        Paths.Add(token.Value);

                        return new Field(token.Position, token.Value);
                    }

                    break;

                case Kind.End:
                    throw new ListExpressionException("unexpected_end", token.Position);
            }

            throw new ListExpressionException("unexpected", token.Position, token.Value);
        }

        private Node Function(Token name)
        {
            // Lookup ignores case; both languages and plain-letter spellings map to the canonical
            // name that Call switches on.
            if (!Functions.TryGetValue(name.Value, out var function)) throw new ListExpressionException("unknown_function", name.Position, name.Value);

            Next(); // the bracket

            var arguments = new List<Node>();

            if (!Current.Is(")"))
            {
                // Arguments are full expressions, so calls nest, as in dni(a, dodaj_dni(b, 1)).
                arguments.Add(Or());

                while (Current.Is(",")) { Next(); arguments.Add(Or()); }
            }

            Expect(")");

            // The count is checked after the closing bracket, so dziś(1) fails with "arguments"
            // rather than a syntax error.
            if (arguments.Count != function.Arguments) throw new ListExpressionException("arguments", name.Position, name.Value);

            return new Call(name.Position, function.Canonical, arguments);
        }

        /// <summary>
        /// Number tokens hold only digits and inner dots, so this fails for a second dot such as
        /// 1.2.3 or a value beyond decimal range.
        /// </summary>
        private static decimal ParseNumber(Token token)
            => decimal.TryParse(token.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
                ? number
                : throw new ListExpressionException("unexpected", token.Position, token.Value);

        /// <summary>
        /// An optional word, consumed only when present.
        /// </summary>
        private void SkipWord(string word)
        {
            if (Current.IsWord(word)) Next();
        }

        /// <summary>
        /// Symbols must match exactly, words ignoring case; the match is consumed, and reaching End
        /// reports unexpected_end instead of unexpected.
        /// </summary>
        private void Expect(params string[] values)
        {
            var token = Current;

            if (token.Kind is Kind.End) throw new ListExpressionException("unexpected_end", token.Position);

            if (token.Kind is Kind.Symbol ? !values.Contains(token.Value) : !token.IsWord(values))
                throw new ListExpressionException("unexpected", token.Position, token.Value);

            Next();
        }
    }

    /// <summary>
    /// Order matters: Comparison.Evaluate tests Op &gt;= Contains and Equal through NotEqual, so
    /// the text operators must stay last and the two equality operators first.
    /// </summary>
    private enum Op { Equal, NotEqual, Less, LessOrEqual, Greater, GreaterOrEqual, Contains, NotContains, StartsWith, EndsWith }
}
