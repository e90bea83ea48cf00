namespace PrileNix.Contracts.Menu;

/// <summary>Saving the menu order — one for everyone (no personalization).</summary>
public sealed record SaveMenuOrderRequest(IReadOnlyList<string> Groups);

/// <summary>Menu arrangement: a single global list of branch keys, the same for everyone.</summary>
public static class MenuOrder {
    /// <summary>Bounds of the saved list.</summary>
    public const int MaxGroups = 100;
    public const int MaxKeyLength = 64;

    /// <summary>
    /// Arrangement of the branches: the saved arrangement (first wins on a duplicated key), branches whose key is not
    /// in the saved list — right after the nearest preceding branch in the default order, and the branch with the key
    /// <paramref name="lastKey"/> always last.
    /// </summary>
    public static IReadOnlyList<T> Arrange<T>(
        IEnumerable<T> groups, Func<T, string> key, Func<T, int> order,
        IReadOnlyList<string>? saved, string? lastKey = null) where T : class {
        // The first definition of a key wins, and this sorted list is the default order.
        var defined = groups.DistinctBy(key).OrderBy(order).ToList();
        var defaultIndex = defined.Select((g, i) => (key: key(g), i)).ToDictionary(x => x.key, x => x.i, StringComparer.Ordinal);
        var position = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string k in saved ?? []) {
            // A repeated saved key keeps its first position; saved keys with no branch never
            // match.
            position.TryAdd(k, position.Count);
        }

        // The lastKey branch is held out here and appended at the end.
        var arranged = defined.Where(g => key(g) != lastKey).ToList();
        var known = arranged.Where(g => position.ContainsKey(key(g))).OrderBy(g => position[key(g)]).ToList();
        // In default order, each unsaved branch goes after the nearest earlier placed branch, or
        // first: default A,B,C,D with saved D,A gives D,A,B,C.
        foreach (T group in arranged.Where(g => !position.ContainsKey(key(g)))) {
            int index = defaultIndex[key(group)];
            var after = known.Where(g => defaultIndex[key(g)] < index).MaxBy(g => defaultIndex[key(g)]);
            known.Insert(after is null ? 0 : known.IndexOf(after) + 1, group);
        }
        known.AddRange(defined.Where(g => key(g) == lastKey));
        return known;
    }
}
