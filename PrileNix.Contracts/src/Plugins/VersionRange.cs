namespace PrileNix.Contracts.Plugins;

/// <summary>
/// A range of versions in the npm form: comparators joined by spaces all have to hold, and
/// alternatives are separated by <c>||</c>. A comparator is <c>&gt;=</c>, <c>&gt;</c>, <c>&lt;=</c>,
/// <c>&lt;</c>, <c>=</c>, <c>^</c> or <c>~</c> before a version, a bare version (exact, or with
/// <c>x</c>/<c>*</c> parts or parts left out a wildcard), <c>*</c> for any version, or
/// <c>A - B</c> for both ends included.
/// </summary>
public static class VersionRange
{
    private enum Op { Ge, Gt, Le, Lt, Eq }

    private sealed record Comparator(Op Op, SemanticVersion Version)
    {
        public bool Test(SemanticVersion v) => Op switch
        {
            Op.Ge => v >= Version,
            Op.Gt => v > Version,
            Op.Le => v <= Version,
            Op.Lt => v < Version,
            _ => v == Version
        };
    }

    /// <summary>Why <paramref name="range"/> is not a valid range, or null when it is.</summary>
    public static string? Validate(string range) => TryParse(range, out _, out var problem) ? null : problem;

    /// <summary>Whether <paramref name="version"/> lies in <paramref name="range"/>; false when either does not parse.</summary>
    public static bool Satisfies(string range, string version)
        => SemanticVersion.TryParse(version, out var parsed) && Satisfies(range, parsed);

    public static bool Satisfies(string range, SemanticVersion version)
        => TryParse(range, out var sets, out _) && sets.Any(set => set.All(c => c.Test(version)));

    private static bool TryParse(string? range, out List<List<Comparator>> sets, out string? problem)
    {
        sets = [];
        problem = null;
        if (range is null)
        {
            problem = "the range is empty";
            return false;
        }
        foreach (var alternative in range.Split("||"))
        {
            var set = new List<Comparator>();
            var tokens = alternative.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (tokens.Count == 3 && tokens[1] == "-")
            {
                if (!Partial(tokens[0], out var low, out problem) || !Partial(tokens[2], out var high, out problem)) return false;
                if (!low.Any) set.Add(new(Op.Ge, low.Floor));
                if (high.Exact) set.Add(new(Op.Le, high.Floor));
                else if (!high.Any) set.Add(new(Op.Lt, high.Next));
                sets.Add(set);
                continue;
            }
            // "1.2.3 - 2" only counts as a hyphen range with spaces on both sides.
            if (tokens.Contains("-"))
            {
                problem = $"'{alternative.Trim()}' is not a valid hyphen range";
                return false;
            }
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                var op = new string(token.TakeWhile(c => c is '<' or '>' or '=' or '^' or '~').ToArray());
                var rest = token[op.Length..];
                // An operator standing apart from its version: ">= 1.2.0".
                if (rest.Length == 0 && op.Length > 0 && i + 1 < tokens.Count) rest = tokens[++i];
                if (op is not ("" or ">=" or ">" or "<=" or "<" or "=" or "^" or "~"))
                {
                    problem = $"'{op}' is not a comparison";
                    return false;
                }
                if (!Partial(rest, out var p, out problem)) return false;
                if (!Add(set, op, p, out problem)) return false;
            }
            sets.Add(set);
        }
        return true;
    }

    private static bool Add(List<Comparator> set, string op, PartialVersion p, out string? problem)
    {
        problem = null;
        switch (op)
        {
            case "" or "=":
                if (p.Any) break;
                if (p.Exact) set.Add(new(Op.Eq, p.Floor));
                else { set.Add(new(Op.Ge, p.Floor)); set.Add(new(Op.Lt, p.Next)); }
                break;
            case ">=":
                if (!p.Any) set.Add(new(Op.Ge, p.Floor));
                break;
            case ">":
                if (p.Any) set.Add(new(Op.Lt, new SemanticVersion(0, 0, 0, "0")));
                else if (p.Exact) set.Add(new(Op.Gt, p.Floor));
                else set.Add(new(Op.Ge, p.Next));
                break;
            case "<":
                set.Add(new(Op.Lt, p.Any ? new SemanticVersion(0, 0, 0, "0") : p.Exact ? p.Floor : Lowest(p.Floor)));
                break;
            case "<=":
                if (p.Any) break;
                if (p.Exact) set.Add(new(Op.Le, p.Floor));
                else set.Add(new(Op.Lt, p.Next));
                break;
            case "~":
                if (p.Any) break;
                set.Add(new(Op.Ge, p.Floor));
                set.Add(new(Op.Lt, p.Parts == 1 ? Upper(p.Floor.Major + 1, 0, 0) : Upper(p.Floor.Major, p.Floor.Minor + 1, 0)));
                break;
            case "^":
                if (p.Any) break;
                set.Add(new(Op.Ge, p.Floor));
                var f = p.Floor;
                set.Add(new(Op.Lt,
                    f.Major > 0 || p.Parts == 1 ? Upper(f.Major + 1, 0, 0)
                    : f.Minor > 0 || p.Parts == 2 ? Upper(0, f.Minor + 1, 0)
                    : Upper(0, 0, f.Patch + 1)));
                break;
        }
        return true;
    }

    // The first prerelease of a version, so that an exclusive upper bound also shuts out its prereleases.
    private static SemanticVersion Upper(int major, int minor, int patch) => new(major, minor, patch, "0");

    private static SemanticVersion Lowest(SemanticVersion v) => new(v.Major, v.Minor, v.Patch, "0");

    /// <summary>A version with some parts given: Parts is how many numbers were given (0 = any).</summary>
    private sealed record PartialVersion(int Parts, SemanticVersion Floor)
    {
        public bool Any => Parts == 0;
        public bool Exact => Parts == 3;

        /// <summary>The first version past every one this partial version stands for.</summary>
        public SemanticVersion Next => Parts == 1
            ? Upper(Floor.Major + 1, 0, 0)
            : Upper(Floor.Major, Floor.Minor + 1, 0);
    }

    private static bool Partial(string text, out PartialVersion partial, out string? problem)
    {
        partial = new PartialVersion(0, new SemanticVersion(0));
        problem = null;
        var s = text.Trim();
        if (s.Length > 0 && s[0] is 'v' or 'V') s = s[1..];
        if (s is "" or "*" or "x" or "X") return true;

        var core = s;
        var suffix = "";
        var cut = s.IndexOfAny(['-', '+']);
        if (cut >= 0) { core = s[..cut]; suffix = s[cut..]; }
        var parts = core.Split('.');
        var given = parts.TakeWhile(p => p is not ("x" or "X" or "*")).Count();
        if (parts.Length > 3 || parts.Skip(given).Any(p => p is not ("x" or "X" or "*")))
        {
            problem = $"'{text}' is not a version";
            return false;
        }
        if (given < 3 && suffix.Length > 0)
        {
            problem = $"'{text}' has a prerelease but not all three numbers";
            return false;
        }
        var numbers = string.Join('.', parts.Take(given));
        if (given == 0) return true;
        if (!SemanticVersion.TryParse(numbers + suffix, out var version))
        {
            problem = $"'{text}' is not a version";
            return false;
        }
        partial = new PartialVersion(given, version);
        return true;
    }
}
