/*
 * Resolves dotted column paths against a list schema: each segment before the last follows a
 * relation by name, case-insensitively, from the root entity to its target, and the last segment
 * names a field on the entity reached. FieldOf returns that field, HeaderOf turns the same walk
 * into a localized header, and NearPaths lists the paths at most one relation deep.
 */
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

public static class ListSchemaExtensions
{
    public static ListFieldDto? FieldOf(this ListSchemaDto schema, string path)
    {
        var segments = path.Split('.');
        schema.Entities.TryGetValue(schema.RootEntity, out var entity);

        // A path without dots skips this loop and looks the field up on the root; an unknown
        // relation or missing target nulls entity, so the result is null.
        foreach (var segment in segments[..^1])
        {
            var relation = entity?.Relations.FirstOrDefault(r => string.Equals(r.Name, segment, StringComparison.OrdinalIgnoreCase));
            entity = relation is not null && schema.Entities.TryGetValue(relation.Target, out var target)
                ? target
                : null;
        }

        return entity?.Fields.FirstOrDefault(f => string.Equals(f.Name, segments[^1], StringComparison.OrdinalIgnoreCase));
    }

    public static string HeaderOf(this ListSchemaDto schema, string path, IStringLocalizer localizer)
    {
        var segments = path.Split('.');
        var parts = new List<string>();
        schema.Entities.TryGetValue(schema.RootEntity, out var entity);
        ListFieldDto? field = null;

        foreach (var segment in segments[..^1])
        {
            var relation = entity?.Relations.FirstOrDefault(r => string.Equals(r.Name, segment, StringComparison.OrdinalIgnoreCase));
            if (relation is null)
            {
                // An unknown relation gives up on labels and shows the raw path, while an unknown
                // final field only falls back to its own segment text.
                return path;
            }

            parts.Add(localizer[relation.LabelKey]);
            schema.Entities.TryGetValue(relation.Target, out entity);
        }

        field = entity?.Fields.FirstOrDefault(f => string.Equals(f.Name, segments[^1], StringComparison.OrdinalIgnoreCase));
        parts.Add(field is null ? segments[^1] : FormText.Pick(localizer, field.Labels, field.LabelKey, field.Name));
        // For "owner.email" this yields the owner relation's label, " › ", then the field's label.
        return string.Join(" › ", parts);
    }

    public static IEnumerable<string> NearPaths(this ListSchemaDto schema)
    {
        if (!schema.Entities.TryGetValue(schema.RootEntity, out var root))
        {
            return [];
        }

        return root.Fields.Select(f => f.Name)
            .Concat(root.Relations.SelectMany(r => schema.Entities.TryGetValue(r.Target, out var target)
                ? target.Fields.Select(f => $"{r.Name}.{f.Name}")
                : []));
    }
}
