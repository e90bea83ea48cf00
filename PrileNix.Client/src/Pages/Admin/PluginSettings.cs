/*
 * Blazor admin page, built by hand in BuildRenderTree, that lists plugin settings sections in a
 * side navigation and edits the selected one. Sections come from two sources at initialization:
 * summaries from the plugin-settings API, and injected screen definitions that bring their own
 * component type and are rendered through DynamicComponent instead of the generic form. For an API
 * section, LoadAsync fetches its settings, and the page keeps field edits in _values, typed
 * secrets in _secrets and the names of uploaded secret files in _secretFiles, all reset on each
 * load. Field values are saved together with the loaded version and secrets are saved or deleted
 * one at a time; saves reload the section after success, deletes reload it in any case, and _busy
 * disables the action buttons meanwhile.
 */
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Settings;
using PrileNix.Contracts.Settings;

namespace PrileNix.Client.Pages.Admin;

/// <summary>
/// Einstellungen der Erweiterungen.
/// Die Verwaltung bietet immer eine Übersicht mit Auswahl, Laden und Speichern;
/// Bildschirme ohne eigene Oberfläche eine Seite mit generischer Parameterliste.
/// </summary>
[Authorize]
[Route("/admin/plugin-settings")]
public class PluginSettings : PluginComponentBase
{
    /// <summary>
    /// Screen definitions registered for injection; each with a key not already returned by the API
    /// becomes an extra section, subject to its optional permission.
    /// </summary>
    [Inject] private IEnumerable<PluginSettingsComponentDefinition> Screens { get; set; } = [];

    /// <summary>
    /// Null means initialization has not finished yet, so the page renders the loading message; an
    /// empty list renders the "none" message.
    /// </summary>
    private List<Section>? _sections;
    private Section? _selected;
    /// <summary>
    /// Settings of the selected API section; set to null on each selection, so nothing of the
    /// previous section is shown while the next one loads.
    /// </summary>
    private PluginSettingsDto? _settings;
    /// <summary>
    /// Working copy of the field values that ParameterEditor edits, kept apart from
    /// _settings.Values so a failed or skipped save leaves the loaded values unchanged.
    /// </summary>
    private Dictionary<string, string> _values = [];
    /// <summary>
    /// Secret key to typed or file-read value; only input held in the browser, cleared on every
    /// load.
    /// </summary>
    private Dictionary<string, string> _secrets = [];
    /// <summary>
    /// Secret key to the name of the file its value was read from, used only for the "file read"
    /// hint.
    /// </summary>
    private Dictionary<string, string> _secretFiles = [];
    /// <summary>
    /// True while a save or delete request runs; it disables the buttons and file inputs that start
    /// another request.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, so the Blazor diff can match frames between
        // renders; inside the loops the same numbers repeat for each item.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content => content.AddContent(2, L["PluginSettings.Title"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, L["PluginSettings.Title"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Until OnInitializedAsync has built the list, only the header and a loading message are
        // rendered.
        if (_sections is null)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "app-message");
            builder.AddContent(10, L["Common.Loading"].Value);
            builder.CloseElement();
            return;
        }

        if (_sections.Count == 0)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "app-message");
            builder.AddContent(13, L["PluginSettings.None"].Value);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "app-settings");
        builder.OpenElement(16, "nav");
        builder.AddAttribute(17, "class", "app-settings-nav");
        builder.AddAttribute(18, "aria-label", L["PluginSettings.Title"].Value);
        foreach (var section in _sections)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            // Sections are compared by key, so the highlight follows the selected section.
            builder.AddAttribute(21, "class", section.Key == _selected?.Key ? "app-settings-item app-settings-item-active" : "app-settings-item");
            // Each loop iteration has its own section variable, so every button selects its own
            // section.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(section)));
            builder.AddContent(23, L[section.TitleKey].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");
        builder.OpenElement(25, "section");
        builder.AddAttribute(26, "class", "app-settings-body");

        // A section with its own component wins over the generic form; _settings stays null for it
        // anyway, because SelectAsync does not load it.
        if (_selected?.Component is { } component)
        {
            builder.OpenComponent<DynamicComponent>(27);
            builder.AddComponentParameter(28, "Type", component);
            builder.AddComponentParameter(29, "Parameters", EmbeddedParameters(component));
            builder.CloseComponent();
        }
        else if (_settings is { } settings)
        {
            builder.OpenElement(30, "h2");
            builder.AddContent(31, L[settings.TitleKey].Value);
            builder.CloseElement();

            // The locked fields are passed with a hint key, so ParameterEditor can show them as
            // fixed.
            if (settings.Fields.Count > 0)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "app-form-columns");
                builder.OpenComponent<ParameterEditor>(34);
                builder.AddComponentParameter(35, "Definitions", settings.Fields);
                builder.AddComponentParameter(36, "Values", _values);
                builder.AddComponentParameter(37, "Locked", settings.LockedFields);
                builder.AddComponentParameter(38, "LockedHintKey", "PluginSettings.FixedInTestDatabase");
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Secrets are listed with their status only; the input boxes start empty after each
            // load and never show a stored value.
            if (settings.Secrets.Count > 0)
            {
                builder.OpenElement(39, "h3");
                builder.AddContent(40, L["PluginSettings.Secrets"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(41, "\n                    ");
                builder.OpenElement(42, "p");
                builder.AddAttribute(43, "class", "app-message");
                builder.AddContent(44, L["PluginSettings.SecretsHint"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(45, "\n                    ");
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "app-settings-secrets");

                foreach (var secret in settings.Secrets)
                {
                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "app-field");

                    builder.OpenElement(50, "label");
                    builder.AddAttribute(51, "class", "app-label");
                    builder.AddAttribute(52, "for", "secret-" + secret.Key);
                    builder.AddContent(53, L[secret.LabelKey].Value);
                    builder.AddMarkupContent(54, "\n                                    ");
                    builder.OpenElement(55, "span");
                    builder.AddAttribute(56, "class", secret.Configured ? "app-badge app-badge-success" : "app-badge app-badge-warning");
                    builder.AddContent(57, L[secret.Configured ? "PluginSettings.Configured" : "PluginSettings.Missing"].Value);
                    builder.CloseElement();
                    if (secret.UpdatedAt is { } secretUpdatedAt)
                    {
                        builder.OpenElement(58, "span");
                        builder.AddAttribute(59, "class", "app-message");
                        // The UTC timestamp is converted to local time and formatted with the
                        // short "g" pattern of the current culture; a missing author becomes an
                        // empty string.
                        builder.AddContent(60, L["PluginSettings.LastChange", secretUpdatedAt.ToLocalTime().ToString("g"), secret.UpdatedBy ?? ""].Value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.AddMarkupContent(61, "\n                                ");
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", "app-toolbar");
                    builder.OpenComponent<SfTextBox>(64);
                    builder.AddComponentParameter(65, "ID", "secret-" + secret.Key);
                    builder.AddComponentParameter(66, "Type", InputType.Password);
                    builder.AddComponentParameter(67, "Autocomplete", AutoComplete.Off);
                    builder.AddComponentParameter(68, "Width", "320px");
                    builder.AddComponentParameter(69, "Placeholder", L[secret.Configured ? "PluginSettings.SecretReplace" : "PluginSettings.SecretEnter"].Value);
                    // GetValueOrDefault yields null for a secret nothing has been typed for, which
                    // leaves the box empty.
                    builder.AddComponentParameter(70, "Value", _secrets.GetValueOrDefault(secret.Key));
                    // Each change writes straight into _secrets, which is what SaveSecretAsync
                    // later sends.
                    builder.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _secrets[secret.Key] = v));
                    builder.CloseComponent();
                    builder.AddMarkupContent(72, "\n                                    ");
                    builder.OpenComponent<SfButton>(73);
                    // Saving is allowed only for non-blank input, so an empty value is never sent
                    // by this button.
                    builder.AddComponentParameter(74, "Disabled", _busy || string.IsNullOrWhiteSpace(_secrets.GetValueOrDefault(secret.Key)));
                    builder.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveSecretAsync(settings.Key, secret.Key)));
                    builder.AddAttribute(76, "ChildContent", (RenderFragment)(content => content.AddContent(77, L["PluginSettings.SecretSave"].Value)));
                    builder.CloseComponent();
                    // Delete is offered only for secrets that are already configured.
                    if (secret.Configured)
                    {
                        builder.OpenComponent<SfButton>(78);
                        builder.AddComponentParameter(79, "CssClass", "e-flat");
                        builder.AddComponentParameter(80, "Disabled", _busy);
                        builder.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSecretAsync(settings.Key, secret.Key)));
                        builder.AddAttribute(82, "ChildContent", (RenderFragment)(content => content.AddContent(83, L["PluginSettings.SecretDelete"].Value)));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();

                    // A file upload is offered only for secrets that name accepted file types; the
                    // string goes unchanged into the accept attribute.
                    if (secret.FileTypes is { } fileTypes)
                    {
                        builder.OpenElement(84, "div");
                        builder.AddAttribute(85, "class", "app-toolbar");
                        builder.OpenElement(86, "label");
                        builder.AddAttribute(87, "class", "app-message");
                        builder.AddAttribute(88, "for", "secret-file-" + secret.Key);
                        builder.AddContent(89, L["PluginSettings.SecretFromFile"].Value);
                        builder.CloseElement();
                        builder.AddMarkupContent(90, "\n                                        ");
                        builder.OpenComponent<InputFile>(91);
                        builder.AddComponentParameter(92, "id", "secret-file-" + secret.Key);
                        builder.AddComponentParameter(93, "accept", fileTypes);
                        builder.AddComponentParameter(94, "disabled", _busy);
                        builder.AddComponentParameter(95, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, e => ReadSecretFileAsync(secret.Key, e)));
                        builder.CloseComponent();
                        // The hint needs both a remembered file name and a non-empty value, so it
                        // disappears once SaveSecretAsync clears the value.
                        if (_secretFiles.GetValueOrDefault(secret.Key) is { } fileName
                            && !string.IsNullOrEmpty(_secrets.GetValueOrDefault(secret.Key)))
                        {
                            builder.OpenElement(96, "span");
                            builder.AddAttribute(97, "class", "app-message");
                            builder.AddContent(98, L["PluginSettings.SecretFileRead", fileName].Value);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "app-toolbar");
            // Save and Refresh act on the fields only and appear only when there are fields;
            // secrets have their own buttons.
            if (settings.Fields.Count > 0)
            {
                builder.OpenComponent<SfButton>(101);
                builder.AddComponentParameter(102, "CssClass", "e-primary");
                builder.AddComponentParameter(103, "Disabled", _busy);
                builder.AddComponentParameter(104, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                builder.AddAttribute(105, "ChildContent", (RenderFragment)(content => content.AddContent(106, L["Common.Save"].Value)));
                builder.CloseComponent();
                builder.AddMarkupContent(107, "\n                        ");
                builder.OpenComponent<SfButton>(108);
                builder.AddComponentParameter(109, "Disabled", _busy);
                // Refresh reloads from the API, which drops unsaved field edits and typed secrets.
                builder.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync(settings.Key)));
                builder.AddAttribute(111, "ChildContent", (RenderFragment)(content => content.AddContent(112, L["Common.Refresh"].Value)));
                builder.CloseComponent();
            }
            if (settings.UpdatedAt is { } updatedAt)
            {
                builder.OpenElement(113, "span");
                builder.AddAttribute(114, "class", "app-message");
                builder.AddContent(115, L["PluginSettings.LastChange", updatedAt.ToLocalTime().ToString("g"), settings.UpdatedBy ?? ""].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Closes the settings body section and then the outer app-settings container.
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        var sections = new List<Section>();

        // API sections have no component type, which marks them as sections for the generic form.
        await TryAsync(async () => sections.AddRange((await Api.GetAsync<List<PluginSettingsSummaryDto>>("api/plugin-settings"))
            .Select(s => new Section(s.Key, s.TitleKey))));

        foreach (var screen in Screens)
        {
            // On a duplicate key the API section is kept and the screen is skipped; the permission
            // is checked only for screens that name one.
            if (sections.All(s => s.Key != screen.Key)
                && (screen.Permission is null || await HasPermissionAsync(screen.Permission)))
            {
                sections.Add(new Section(screen.Key, screen.TitleKey, screen.ComponentType));
            }
        }

        // Sorting uses the localized titles under the current culture, so the order follows the
        // user's language rather than the keys.
        _sections = sections
            .OrderBy(s => L[s.TitleKey].Value, StringComparer.CurrentCulture)
            .ToList();

        // The first section is selected at once; with no sections nothing is selected and the
        // "none" message is shown.
        if (_sections.FirstOrDefault() is { } first)
        {
            await SelectAsync(first);
        }
    }

    private async Task SelectAsync(Section section)
    {
        // Set before loading, so the navigation highlight changes even if the load fails.
        _selected = section;
        _settings = null;

        if (section.Component is not null)
        {
            return;
        }

        await LoadAsync(section.Key);
    }

    private Task LoadAsync(string key) => TryAsync(async () =>
    {
        // The key is appended to the path as is, for example "api/plugin-settings/" + key.
        _settings = await Api.GetAsync<PluginSettingsDto>("api/plugin-settings/" + key);
        // A copy, so edits in the form leave _settings.Values as loaded.
        _values = new Dictionary<string, string>(_settings.Values);
        // Typed secrets and file names belong to the previous data, so every load starts them
        // empty.
        _secrets = [];
        _secretFiles = [];
    });

    private async Task ReadSecretFileAsync(string secret, InputFileChangeEventArgs args)
    {
        try
        {
            // OpenReadStream throws an IOException when the file exceeds 20000 bytes; the catch
            // below reports it.
            using var stream = args.File.OpenReadStream(20000L);
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            var bytes = memory.ToArray();

            // UTF-8-Text wird wie eine manuell eingegebene Zeile übernommen; nur
            // Binärdateien landen als Base64.
            var value = Text(bytes) ?? Convert.ToBase64String(bytes);

            // A Base64 value grows by four chars for every three bytes: a binary file of 15000
            // bytes gives exactly 20000 chars and passes, one of 15003 bytes gives 20004 and is
            // rejected. Files that are empty or contain only whitespace are rejected too.
            if (value.Trim().Length == 0 || value.Length > 20000)
            {
                Notifier.Error(L["PluginSettings.SecretFileInvalid", args.File.Name]);
                return;
            }

            // The file content replaces any typed value and still has to be saved with the save
            // button.
            _secrets[secret] = value;
            _secretFiles[secret] = args.File.Name;
        }
        catch (IOException)
        {
            Notifier.Error(L["PluginSettings.SecretFileInvalid", args.File.Name]);
        }
    }

    /// <summary>UTF-8-Text ohne Byte-Order-Mark; bei Binärdaten wird <c>null</c> geliefert.</summary>
    private static string? Text(byte[] bytes)
    {
        try
        {
            // With throwOnInvalidBytes set to true, bytes that are not valid UTF-8 raise
            // DecoderFallbackException instead of being replaced; a leading BOM char is trimmed.
            var text = new System.Text.UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            // Any control char other than CR, LF or tab marks the content as binary, for example a
            // NUL byte decoded as U+0000.
            return text.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t') ? null : text;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    private async Task SaveSecretAsync(string key, string secret)
    {
        _busy = true;
        // The request is built before the entry is cleared, so it carries the typed value; a
        // missing entry is sent as an empty string.
        var request = new SavePluginSecretRequest { Value = _secrets.GetValueOrDefault(secret) ?? "" };
        // Clears the typed secret at once, whatever the outcome, which also empties the box and
        // hides the file hint.
        _secrets[secret] = null!;
        _secretFiles.Remove(secret);

        if (await TryAsync(() => Api.PutAsync("api/plugin-settings/" + key + "/secrets/" + secret, request), "PluginSettings.SecretSaved"))
        {
            // Nicht gespeicherte Eingaben anderer Felder gehen dabei nicht verloren.
            var values = _values;
            // These references are taken before LoadAsync, which replaces all three dictionaries;
            // putting them back keeps what was typed in other fields and secrets.
            var secrets = _secrets;
            var files = _secretFiles;
            await LoadAsync(key);
            _values = values;
            _secrets = secrets;
            _secretFiles = files;
        }

        // Not reset if an exception escapes TryAsync, unlike SaveAsync, which uses finally.
        _busy = false;
    }

    private async Task DeleteSecretAsync(string key, string secret)
    {
        _busy = true;
        // The result of the delete is not checked, so the section is reloaded either way, and
        // unsaved field edits and typed secrets are dropped.
        await TryAsync(() => Api.DeleteAsync("api/plugin-settings/" + key + "/secrets/" + secret), "PluginSettings.SecretDeleted");
        await LoadAsync(key);
        _busy = false;
    }

    private async Task SaveAsync()
    {
        // Taken into a local before any await, so key and version refer to the settings that were
        // shown even if _settings is replaced meanwhile.
        var settings = _settings;
        if (settings is null)
        {
            return;
        }

        _busy = true;
        try
        {
            // The request sends the edited values together with the version that was loaded with
            // them.
            var request = new SavePluginSettingsRequest { Values = _values, Version = settings.Version };

            if (await TryAsync(() => Api.PutAsync("api/plugin-settings/" + settings.Key, request), "Common.Saved"))
            {
                // The reload brings in the stored values and the new version, so a second save
                // sends the current version.
                await LoadAsync(settings.Key);
            }
        }
        finally
        {
            // Runs even if the request throws, so the buttons are enabled again.
            _busy = false;
        }
    }

    /// <summary>
    /// Parameter für einen eingebetteten Bildschirm: <c>Embedded</c> wird nur gesetzt,
    /// wenn der Bildschirm diesen Parameter anbietet.
    /// </summary>
    private static Dictionary<string, object?> EmbeddedParameters(Type component)
        => component.GetProperty("Embedded") is null
            ? new Dictionary<string, object?>()
            : new Dictionary<string, object?> { ["Embedded"] = true };

    /// <summary>Ein wählbarer Einstellungsbereich.</summary>
    private sealed record Section(string Key, string TitleKey, Type? Component = null);
}
