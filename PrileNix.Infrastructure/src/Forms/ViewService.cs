/*
 * Resolves which screen layout a user sees for a registered form and stores or removes the layouts
 * behind that result. Each view is built in layers: a factory view derived from the form
 * registration and its active custom fields, then a group or application layout, then the user's
 * personal layout. Every public method first resolves the form through the key dictionary, which
 * throws for unknown keys. Layouts are kept as JSON in ViewLayouts rows keyed by form plus either
 * a user, a group, or neither (the application layout). Import only creates missing custom fields
 * and returns a preview; it does not save a layout.
 */
namespace PrileNix.Infrastructure.Forms;

using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

public sealed class ViewService(
    IEnumerable<FormRegistration> forms,
    CoreDbContext db,
    CustomFieldService customFields,
    IUserDirectory directory,
    TimeProvider clock)
{
    /// <summary>
    /// When several registrations share a key, DistinctBy keeps the first one; lookups then ignore
    /// case, so "Orders" and "orders" find the same form.
    /// </summary>
    private readonly Dictionary<string, FormRegistration> _forms = forms
        .DistinctBy(f => f.Key)
        .ToDictionary(f => f.Key, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Builds a new list sorted by key on every read.
    /// </summary>
    public IReadOnlyList<FormInfo> Forms => _forms.Values.OrderBy(f => f.Key).Select(f => new FormInfo(f.Key, f.TitleKey, f.EntityKey, f.HasPage)).ToList();

    /// The view the user sees: the inherited view (group or application layout over the factory view),
    /// with the user's own layout applied on top when one is saved.
    public async Task<FormViewDto> GetForUserAsync(string formKey, Guid userId, CancellationToken cancellationToken)
    {
        var form = Form(formKey);
        var factory = await FactoryAsync(form, cancellationToken);
        var inherited = await InheritedAsync(form, factory, userId, cancellationToken);
        var own = await MineAsync(form, userId, cancellationToken);
        // Without a saved personal layout the inherited view is returned unchanged; otherwise the
        // personal layout is normalized against both factory and inherited views before it is laid
        // over the inherited one.
        return own is null ? inherited : FormViewComposer.ApplyOwn(inherited, FormViewComposer.NormalizeOwn(factory, inherited, own));
    }

    /// The user's own view version: factory (original), inherited (base of personal changes) and the
    /// user's own layout applied, if any.
    public async Task<MyViewDto> GetMineAsync(string formKey, Guid userId, CancellationToken cancellationToken)
    {
        var form = Form(formKey);
        var factory = await FactoryAsync(form, cancellationToken);
        var inherited = await InheritedAsync(form, factory, userId, cancellationToken);
        var own = await MineAsync(form, userId, cancellationToken);
        // The third value stays null when the user has no readable saved layout, so callers can
        // tell "no personal layout" apart from "personal layout equals inherited".
        return new MyViewDto(factory, inherited, own is null ? null : FormViewComposer.ApplyOwn(inherited, FormViewComposer.NormalizeOwn(factory, inherited, own)));
    }

    /// Save only the user's own layout, normalized relative to the inherited view.
    public async Task<ViewLayout> SaveMineAsync(string formKey, ViewLayout layout, Guid userId, CancellationToken cancellationToken)
    {
        var form = Form(formKey);
        var factory = await FactoryAsync(form, cancellationToken);
        var inherited = await InheritedAsync(form, factory, userId, cancellationToken);
        // The form key in the posted layout is overwritten with the registration's canonical key,
        // so the stored JSON always names this form in its registered casing.
        var normalized = FormViewComposer.NormalizeOwn(factory, inherited, layout with { FormKey = form.Key });
        // This is a tracked query because the entry is updated below; SingleOrDefaultAsync throws
        // if more than one row exists for the same form and user.
        var entry = await db.ViewLayouts.SingleOrDefaultAsync(v => v.FormKey == form.Key && v.UserId == userId, cancellationToken);
        if (entry is null)
        {
            // The placeholder layout value is replaced a few lines below before anything is saved.
            entry = new ViewLayoutEntry { FormKey = form.Key, UserId = userId, Layout = "" };
            db.ViewLayouts.Add(entry);
        }
        // This is serialized with the same ApiJson options that Read uses to deserialize, so the
        // saved value can be read back.
        entry.Layout = System.Text.Json.JsonSerializer.Serialize(normalized, ApiJson.Options);
        entry.UpdatedAt = clock.GetUtcNow();
        entry.UpdatedBy = userId;
        await db.SaveChangesAsync(cancellationToken);
        return normalized;
    }

    /// Return to the user's inherited base by deleting the user's own layout.
    public async Task DeleteMineAsync(string formKey, Guid userId, CancellationToken cancellationToken)
    {
        var form = Form(formKey);
        // The delete runs directly in the database without loading rows; if the user has no saved
        // layout, nothing happens and no error is raised.
        await db.ViewLayouts.Where(v => v.FormKey == form.Key && v.UserId == userId).ExecuteDeleteAsync(cancellationToken);
    }

    private async Task<ViewLayout?> MineAsync(FormRegistration form, Guid userId, CancellationToken cancellationToken)
    {
        // A row whose JSON cannot be parsed yields null, which callers treat the same as having no
        // personal layout.
        var own = await db.ViewLayouts.AsNoTracking()
            .SingleOrDefaultAsync(v => v.FormKey == form.Key && v.UserId == userId, cancellationToken);
        return own is null ? null : Read(own);
    }

    /// The first of the user's groups that has a readable layout wins; otherwise the application layout;
    /// otherwise the factory view.
    private async Task<FormViewDto> InheritedAsync(FormRegistration form, FormViewDto factory, Guid userId, CancellationToken cancellationToken)
    {
        // The order in which the directory returns groups decides precedence: the first group with
        // a readable layout wins.
        var groups = await directory.GetGroupsOfUserAsync(userId, cancellationToken);
        var groupIds = groups.Select(g => g.Id).ToList();
        // One query loads the application row (GroupId null) and the rows for the user's groups;
        // UserId == null keeps personal layouts out.
        var entries = await db.ViewLayouts.AsNoTracking()
            .Where(v => v.FormKey == form.Key && v.UserId == null && (v.GroupId == null || groupIds.Contains(v.GroupId!.Value)))
            .ToListAsync(cancellationToken);
        foreach (var group in groups)
        {
            var entry = entries.FirstOrDefault(e => e.GroupId == group.Id);
            // A group without a row, or with unreadable JSON, is skipped and the next group is
            // tried.
            if (entry is null) continue;
            var layout = Read(entry);
            if (layout is not null)
                return FormViewComposer.Apply(factory, FormViewComposer.Normalize(factory, layout).Item1, FormViewSource.Group, group.Name);
        }
        var applicationEntry = entries.FirstOrDefault(e => e.GroupId is null);
        if (applicationEntry is not null)
        {
            var applicationLayout = Read(applicationEntry);
            if (applicationLayout is not null)
                return FormViewComposer.Apply(factory, FormViewComposer.Normalize(factory, applicationLayout).Item1, FormViewSource.Application);
        }
        // This is reached when no group or application layout exists or is readable.
        return factory;
    }

    /// Administrator view of a form: the factory view, the application layout and the layout of each user group.
    public async Task<FormAdminDto> GetAdminAsync(string formKey, CancellationToken cancellationToken)
    {
        var form = Form(formKey);
        // Inactive fields too, for the custom-field editor; the factory view takes only the active ones.
        var fields = form.EntityKey is null ? Array.Empty<CustomFieldDto>() : await customFields.GetAsync(form.EntityKey, false, cancellationToken);
        var factory = FormViewComposer.Factory(form, fields);
        // All non-personal rows for the form are loaded once and then split by group in memory.
        var entries = await db.ViewLayouts.AsNoTracking().Where(v => v.FormKey == form.Key && v.UserId == null).ToListAsync(cancellationToken);
        var groups = await directory.GetGroupsAsync(cancellationToken);
        return new FormAdminDto(
            factory,
            ApplicationFrom(factory, entries),
            groups.Select(g => new ViewGroupLayout(g.Id, g.Name, g.Priority, ApplicationFrom(factory, entries, g.Id, FormViewSource.Group, g.Name))).ToList(),
            fields);
    }

    /// <summary>
    /// With the default arguments this selects the application row (GroupId null); passing a group
    /// id and name labels the result as that group's view.
    /// </summary>
    private FormViewDto? ApplicationFrom(FormViewDto factory, List<ViewLayoutEntry> entries, Guid? groupId = null, FormViewSource source = FormViewSource.Application, string? groupName = null)
    {
        var entry = entries.FirstOrDefault(e => e.GroupId == groupId);
        if (entry is null) return null;
        var layout = Read(entry);
        return layout is null ? null : FormViewComposer.Apply(factory, FormViewComposer.Normalize(factory, layout).Item1, source, groupName);
    }

    public async Task<ViewLayout> SaveAsync(string formKey, Guid? groupId, ViewLayout layout, Guid userId, CancellationToken cancellationToken)
    {
        var form = Form(formKey);
        // The existence check runs only for a group id; a null groupId targets the application
        // layout.
        if (groupId is { } id && !await db.UserGroups.AnyAsync(g => g.Id == id, cancellationToken))
            throw new NotFoundException(nameof(UserGroup), id);
        var factory = await FactoryAsync(form, cancellationToken);
        // Group and application layouts are normalized against the factory view alone, because
        // InheritedAsync applies them directly over the factory.
        var normalized = FormViewComposer.Normalize(factory, layout with { FormKey = form.Key }).Item1;
        // With groupId null this matches the application row; UserId == null keeps a personal row
        // from being overwritten.
        var entry = await db.ViewLayouts.SingleOrDefaultAsync(v => v.FormKey == form.Key && v.GroupId == groupId && v.UserId == null, cancellationToken);
        if (entry is null)
        {
            entry = new ViewLayoutEntry { FormKey = form.Key, GroupId = groupId, Layout = "" };
            db.ViewLayouts.Add(entry);
        }
        entry.Layout = System.Text.Json.JsonSerializer.Serialize(normalized, ApiJson.Options);
        entry.UpdatedAt = clock.GetUtcNow();
        entry.UpdatedBy = userId;
        await db.SaveChangesAsync(cancellationToken);
        return normalized;
    }

    public async Task DeleteAsync(string formKey, Guid? groupId, CancellationToken cancellationToken)
    {
        var form = Form(formKey);
        // This uses the same row selection as SaveAsync, so a null groupId deletes only the
        // application layout.
        await db.ViewLayouts.Where(v => v.FormKey == form.Key && v.GroupId == groupId && v.UserId == null).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<ViewImportResponse> ImportAsync(string formKey, ViewExport export, CancellationToken cancellationToken)
    {
        var form = Form(formKey);
        // Versions above 2 are rejected at either the envelope or the layout level; a missing
        // layout version passes because a null comparison is false.
        if (export.Version > 2 || export.Layout?.Version > 2)
            throw new DomainException("view_unsupported_version", export.Version);
        // The layout must name this form, ignoring case; a missing layout is reported with an
        // empty form key.
        if (export.Layout is null || !string.Equals(export.Layout.FormKey, form.Key, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("view_other_form", export.Layout?.FormKey ?? "");

        var created = new List<string>();
        if (form.EntityKey is { } entity)
        {
            // Create the exported custom fields whose keys do not exist yet, inactive ones included.
            var existing = (await customFields.GetAsync(entity, false, cancellationToken)).Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
            foreach (var field in export.CustomFields ?? Array.Empty<CustomFieldDto>())
            {
                // Null entries and keys that already exist are skipped, so existing field
                // definitions are never overwritten by an import.
                if (field?.Key is null || existing.Contains(field.Key)) continue;
                await customFields.CreateAsync(entity, new SaveCustomFieldRequest
                {
                    Key = field.Key, Type = field.Type, Labels = field.Labels?.ToDictionary(p => p.Key, p => p.Value) ?? new(),
                    Required = field.Required, IsActive = field.IsActive, Options = field.Options?.ToList() ?? new(),
                }, cancellationToken);
                created.Add(field.Key);
            }
        }

        // The factory view is read after the fields are created, so newly created active fields
        // are included when the layout is normalized.
        var factory = await FactoryAsync(form, cancellationToken);
        var (normalized, removed) = FormViewComposer.Normalize(factory, export.Layout);
        // Nothing is persisted here: the caller receives the applied preview, the removed list
        // from Normalize, and the keys of the fields created above.
        return new ViewImportResponse(FormViewComposer.Apply(factory, normalized), removed, created);
    }

    private async Task<FormViewDto> FactoryAsync(FormRegistration form, CancellationToken cancellationToken)
    {
        // Passing true requests only the active fields, unlike GetAdminAsync, which passes false
        // to include inactive ones for the editor.
        var fields = form.EntityKey is null ? Array.Empty<CustomFieldDto>() : await customFields.GetAsync(form.EntityKey, true, cancellationToken);
        return FormViewComposer.Factory(form, fields);
    }

    private FormRegistration Form(string key) =>
        _forms.TryGetValue(key, out var form) ? form : throw new NotFoundException("Form", key);

    private static ViewLayout? Read(ViewLayoutEntry entry)
    {
        // Malformed JSON becomes null instead of an exception, so one broken row falls back to the
        // next layer rather than failing the whole request.
        try { return System.Text.Json.JsonSerializer.Deserialize<ViewLayout>(entry.Layout, ApiJson.Options); }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
