/*
 * Reads and updates a key=value file. Read trims each line and skips blank and # lines; a later
 * duplicate key overwrites an earlier one. Set replaces the first line starting with "key=" or
 * appends one, keeping every other line, and writes the result joined by \n.
 */
namespace PrileNix.Updater;

/// <summary>
/// The .env file — key=value, comment by #. Written so that the lines not being set outlive a rewrite.
/// </summary>
public static class EnvFile
{
    public static Dictionary<string, string> Read(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in File.ReadLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
        {
            var index = line.IndexOf('=');
            // index > 0 skips lines with no '=' or a leading '='. The value keeps any further '='
            // signs.
            if (index > 0)
                values[line[..index].Trim()] = line[(index + 1)..].Trim();
        }
        return values;
    }

    public static void Set(string path, IReadOnlyDictionary<string, string> values)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        foreach (var (key, value) in values)
        {
            // Matching is on the raw line, so "KEY =" or an indented "KEY=" is not found and a new
            // line gets appended.
            var index = lines.FindIndex(l => l.StartsWith(key + "=", StringComparison.Ordinal));
            var line = key + "=" + value;
            if (index >= 0)
                lines[index] = line;
            else
                lines.Add(line);
        }
        File.WriteAllText(path, string.Join('\n', lines) + "\n");
    }
}
