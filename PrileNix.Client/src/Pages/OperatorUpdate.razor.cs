/*
 * Blazor page through which an operator uploads a signed update package to the update agent,
 * starts a trial instance with copies of chosen databases, promotes that trial to production or
 * removes it. A hand-written render tree draws everything from the last loaded UpdateStatusDto
 * plus a few local flags, and three modal dialogs are always present with only their visibility
 * toggled. OnInitializedAsync loads the status once and then starts a background poll that reloads
 * it until Dispose cancels the shared token. Every button goes through RunAsync or UploadAsync,
 * which set a busy or uploading flag, call OperatorClient and reload the status so the next render
 * reflects the agent's new state.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Updates;

namespace PrileNix.Client.Pages;

/// <summary>
/// Operaatori tarkvarauuenduse leht: paketi üleslaadimine, katsekeskkond ja tootmise uuendamine.
/// </summary>
public class OperatorUpdate : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// The running client's version; when the server reports a different one, the page offers a
    /// forced reload.
    /// </summary>
    [Inject] private AppVersion Version { get; set; } = default!;
    [Inject] private OperatorClient Operators { get; set; } = default!;
    [Inject] private IStringLocalizer L { get; set; } = default!;

    /// <summary>
    /// Cancelled in Dispose; it stops the poll loop's delay and any upload stream that is still
    /// open.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    private UpdateStatusDto? _status;
    /// <summary>
    /// _away means the server is temporarily unreachable during a production install or
    /// maintenance; _busy marks an action started through RunAsync; the Open flags drive the three
    /// dialogs.
    /// </summary>
    private bool _away, _busy, _uploading, _logOpen, _trialOpen, _productionOpen, _removeOpen;
    /// <summary>
    /// Upload progress in bytes; _size starts at 1 and is never set below 1, so Percent never
    /// divides by zero.
    /// </summary>
    private long _sent, _size = 1;
    private string? _error;
    private StartUpdateTrialRequest _trial = new();
    private List<InstalledDatabaseDto> _databases = [];
    /// <summary>
    /// Keys of the databases ticked in the trial dialog; filled with every listed key each time the
    /// dialog opens.
    /// </summary>
    private readonly HashSet<string> _chosen = [];

    // Taaskäivituse hinnanguline kestus sekundites.
    private const int RestartSeconds = 30;


    /// <summary>
    /// Sequence numbers 4 to 29 are fixed per call site, and each helper opens its own region, so
    /// helper-internal numbers can restart at 0 without clashing with the ones here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "app-fieldset");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, L["Update.Title"].Value);
        builder.CloseElement();

        // On a trial instance the page shows only an error text and no update controls.
        if (_status is { IsTrial: true })
        {
            Message(builder, 4, "app-message", L["Error.trial_not_available"]);
        }
        else if (_status is { } status)
        {
            // While away, only a status text and an indeterminate bar are shown here; the version
            // check waits until the server answers again.
            if (_away)
            {
                Message(builder, 5, "app-message", L["Update.Away"], "status");
                Progress(builder, 6);
            }
            else if (status.Version != Version.Value)
            {
                builder.OpenElement(7, "p");
                builder.AddAttribute(8, "class", "app-message");
                builder.AddAttribute(9, "role", "status");
                builder.OpenElement(10, "strong");
                builder.AddContent(11, L["Update.NewVersionRuns", status.Version].Value);
                builder.CloseElement();
                Button(builder, 12, "e-primary", null, Click(Reload), L["Update.Reload"]);
                builder.CloseElement();
            }

            // The missing-agent notice is suppressed while away, because an unreachable server
            // says nothing about the agent.
            if (!status.AgentWorks && !_away)
            {
                Message(builder, 13, "app-message", L["Update.NoAgent"]);
                Message(builder, 14, "app-message", L["Update.NoAgentHint"]);
            }

            // Agent panels stay visible while away so the running production job and its progress
            // remain on screen during the restart.
            if (status.Agent is { } agent && (status.AgentWorks || _away))
            {
                RenderJob(builder, 15, status, agent);

                if (agent.Package is { } package)
                {
                    RenderPackage(builder, 16, status, agent, package);
                }

                // A failed trial is hidden; RenderUpload and RenderActions likewise treat it as if
                // there were no trial.
                if (agent.Trial is { } trial && trial.Status != "Failed")
                {
                    RenderTrial(builder, 17, trial);
                }

                RenderUpload(builder, 18, status, agent);
                RenderActions(builder, 19, agent);

                // The log is shown only after the toggle in RenderActions is pressed and a job
                // exists.
                if (_logOpen && agent.Job is { } job)
                {
                    builder.OpenElement(20, "pre");
                    builder.AddAttribute(21, "class", "app-code");
                    builder.AddContent(22, string.Join("\n", job.Log));
                    builder.CloseElement();
                }
            }
        }

        if (_error != null)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "app-error");
            builder.AddAttribute(25, "role", "alert");
            builder.AddContent(26, _error);
            builder.CloseElement();
        }

        builder.CloseElement();

        // Dialogs sit outside the section and are rendered on every pass; each one's flag decides
        // whether it is shown.
        Dialog(builder, 27, "560px", _trialOpen, value => _trialOpen = value, TrialHeader, TrialContent, buttons =>
        {
            DialogAction(buttons, 0, L["Update.StartTrial"], null, true, Click(StartTrialAsync));
            DialogAction(buttons, 1, L["Common.Cancel"], null, false, Click(() => _trialOpen = false));
        });

        Dialog(builder, 28, "560px", _productionOpen, value => _productionOpen = value, ProductionHeader, ProductionContent, buttons =>
        {
            DialogAction(buttons, 0, L["Update.Production"], "e-danger", false, Click(UpdateProductionAsync));
            DialogAction(buttons, 1, L["Common.Cancel"], null, false, Click(() => _productionOpen = false));
        });

        Dialog(builder, 29, "480px", _removeOpen, value => _removeOpen = value,
            header => header.AddContent(0, L["Update.RemoveTrial"].Value),
            content => Message(content, 0, "app-message", L["Update.RemoveConfirm"]),
            buttons =>
            {
                DialogAction(buttons, 0, L["Update.RemoveTrial"], "e-danger", false, Click(RemoveTrialAsync));
                DialogAction(buttons, 1, L["Common.Cancel"], null, false, Click(() => _removeOpen = false));
            });
    }


    /// <summary>Käimasoleva või viimase agenditöö olek.</summary>
    private void RenderJob(RenderTreeBuilder builder, int sequence, UpdateStatusDto status, UpdateAgentStateDto agent)
    {
        // Exactly one of three states is drawn: a running job, a busy agent with no running job,
        // or the outcome of the last finished job.
        builder.OpenRegion(sequence);

        if (agent.Job is { Status: UpdateJobStatus.Running } running)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-message");
            builder.AddAttribute(2, "role", "status");
            builder.OpenElement(3, "strong");
            // Action and step names are localized by key suffix, e.g. "Update.Action." plus the
            // enum name.
            builder.AddContent(4, L["Update.Action." + running.Action].Value);
            builder.AddContent(5, " ");
            builder.AddContent(6, running.Version);
            builder.CloseElement();

            if (running.Step != null)
            {
                builder.OpenElement(7, "span");
                builder.AddContent(8, " – ");
                builder.AddContent(9, L["Update.Step." + running.Step].Value);
                builder.CloseElement();
            }

            builder.CloseElement();
            Progress(builder, 10);
        }
        else if (status.Busy)
        {
            Message(builder, 11, "app-message", L["Update.Waiting"], "status");
            Progress(builder, 12);
        }
        else if (!_uploading && agent.Job is { } job && job.Action != UpdateAction.Discard)
        {
            builder.OpenElement(13, "p");
            // Any status other than Succeeded is styled as an error.
            builder.AddAttribute(14, "class", job.Status != UpdateJobStatus.Succeeded ? "app-error" : "app-message");
            builder.AddContent(15, L["Update.Action." + job.Action].Value + (job.Version is null ? "" : " " + job.Version));
            builder.AddContent(16, ": ");
            builder.OpenElement(17, "strong");
            builder.AddContent(18, L["Update.Status." + job.Status].Value);
            builder.CloseElement();
            builder.AddContent(19, " (");
            // Uses the finish time when present, otherwise the start time, shown in the browser's
            // local time.
            builder.AddContent(20, (job.FinishedAt ?? job.StartedAt).ToLocalTime().ToString("g"));
            builder.AddContent(21, ", ");
            builder.AddContent(22, job.RequestedBy);
            builder.AddContent(23, ") ");

            // The raw error text is added only when there are no structured problems, which are
            // listed separately below.
            if (job.Error != null && job.Problems.Count == 0)
            {
                builder.OpenElement(24, "span");
                builder.AddContent(25, " – ");
                builder.AddContent(26, job.Error);
                builder.CloseElement();
            }

            builder.CloseElement();

            // After a Check job with a package present, only the package section lists problems.
            if (job.Action != UpdateAction.Check || agent.Package == null)
            {
                builder.AddContent(27, Problems(job.Problems));
            }
        }

        builder.CloseRegion();
    }


    private void RenderPackage(RenderTreeBuilder builder, int sequence, UpdateStatusDto status, UpdateAgentStateDto agent, UpdatePackageDto package)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-summary");
        // Falls back to the server's version when the agent reports no installed version.
        Row(builder, 2, L["Update.Installed"], agent.InstalledVersion ?? status.Version);
        Row(builder, 3, L["Update.Package"], $"{package.Version} ({package.Channel})");
        Row(builder, 4, L["Update.ReleasedAt"], package.ReleasedAt.ToString("d"));
        builder.OpenElement(5, "div");
        Caption(builder, 6, L["Update.Signature"]);
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "app-badge app-badge-success");
        builder.AddContent(9, L["Update.SignatureOk"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Release notes are shown preformatted, and only when non-empty.
        if (!string.IsNullOrEmpty(package.Notes))
        {
            builder.OpenElement(10, "pre");
            builder.AddAttribute(11, "class", "app-code");
            builder.AddContent(12, package.Notes);
            builder.CloseElement();
        }

        builder.AddContent(13, Problems(package.Problems));
        builder.CloseRegion();
    }


    private void RenderTrial(RenderTreeBuilder builder, int sequence, UpdateTrialDto trial)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-summary");
        Row(builder, 2, L["Update.Trial"], trial.Version);

        // The trial's address link appears only while its status is "Running".
        if (trial.Status == "Running")
        {
            builder.OpenElement(3, "div");
            Caption(builder, 4, L["Update.TrialAddress"]);
            builder.OpenElement(5, "a");
            builder.AddAttribute(6, "href", trial.Url);
            builder.AddAttribute(7, "target", "_blank");
            builder.AddAttribute(8, "rel", "noopener");
            builder.AddContent(9, trial.Url);
            builder.CloseElement();
            builder.CloseElement();
        }

        Row(builder, 10, L["Update.TrialCopied"], trial.StartedAt.ToLocalTime().ToString("g"));
        Row(builder, 11, L["Update.TrialUntil"], trial.ExpiresAt.ToLocalTime().ToString("d"));

        // The downtime estimate is hidden once the trial's version is already installed, since
        // promoting it would change nothing.
        if (!Installed)
        {
            Row(builder, 12, L["Update.TrialBreak"], Break);
        }

        builder.CloseElement();

        Message(builder, 13, "app-message", Installed
            ? L["Update.TrialInstalled"]
            : L["Update.TrialHint", string.Join(", ", trial.Databases)]);

        // Warns when fewer than three days remain, including after expiry; e.g. expiry 2 days 23
        // hours ahead gives a difference under 3 days, so the warning shows.
        if (trial.ExpiresAt - DateTimeOffset.Now < TimeSpan.FromDays(3))
        {
            Message(builder, 14, "app-error", L["Update.TrialEnds", trial.ExpiresAt.ToLocalTime().ToString("d")]);
        }

        builder.CloseRegion();
    }


    private void RenderUpload(RenderTreeBuilder builder, int sequence, UpdateStatusDto status, UpdateAgentStateDto agent)
    {
        builder.OpenRegion(sequence);

        // While uploading, a determinate bar driven by Percent replaces the file picker.
        if (_uploading)
        {
            Message(builder, 0, "app-message", L["Update.Uploading", Percent], "status");
            builder.OpenElement(1, "progress");
            builder.AddAttribute(2, "class", "app-update-progress");
            builder.AddAttribute(3, "max", "100");
            builder.AddAttribute(4, "value", Percent);
            builder.CloseElement();
        }
        else if (agent.Package == null && agent.Trial is null or { Status: "Failed" })
        {
            Message(builder, 5, "app-message", L["Update.UploadHint", agent.InstalledVersion ?? status.Version]);
            builder.OpenComponent<InputFile>(6);
            builder.AddComponentParameter(7, "accept", ".zip");
            builder.AddComponentParameter(8, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadAsync));
            // Disabled while a local action runs, while the agent is busy, or when the agent is
            // not working.
            builder.AddComponentParameter(9, "disabled", _busy || status.Busy || !status.AgentWorks);
            builder.CloseComponent();
        }

        builder.CloseRegion();
    }


    private void RenderActions(RenderTreeBuilder builder, int sequence, UpdateAgentStateDto agent)
    {
        // A trial in "Failed" status counts as no trial for every action below.
        var noTrial = agent.Trial is null or { Status: "Failed" };
        // Starting a trial needs an idle page, a package with no problems, and no live trial.
        var canStart = Free && agent.Package is { Problems.Count: 0 } && noTrial;
        // Promotion needs a running trial whose version is not already installed.
        var canInstall = Free && !Installed && agent.Trial is { Status: "Running" };
        var canRemove = Free && !noTrial;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-actions app-update-actions");
        Button(builder, 2, "e-primary", !canStart, Click(OpenTrialAsync), L["Update.StartTrial"]);
        Button(builder, 3, "e-primary", !canInstall, Click(() => _productionOpen = true), L["Update.Production"]);
        Button(builder, 4, null, !canRemove, Click(() => _removeOpen = true), L["Update.RemoveTrial"]);

        // Discard is offered only for a loaded package not yet used by a trial, and is disabled
        // unless Free.
        if (agent.Package != null && noTrial)
        {
            Button(builder, 5, "e-flat", !Free, Click(() => RunAsync(() => Operators.DiscardUpdateAsync())), L["Update.Discard"]);
        }

        // The log toggle is shown only when the job has at least one log line.
        if (agent.Job is { Log.Count: > 0 })
        {
            Button(builder, 6, "e-flat", null, Click(() => _logOpen = !_logOpen), L[_logOpen ? "Update.HideLog" : "Update.ShowLog"]);
        }

        builder.CloseElement();
        builder.CloseRegion();
    }


    private void TrialHeader(RenderTreeBuilder header)
    {
        header.AddContent(0, L["Update.StartTrial"].Value);
        header.AddContent(1, " – ");
        header.AddContent(2, _status?.Agent?.Package?.Version);
    }


    private void TrialContent(RenderTreeBuilder content)
    {
        Message(content, 0, "app-message", L["Update.TrialConfirm"]);

        content.OpenElement(1, "fieldset");
        content.AddAttribute(2, "class", "app-fieldset");
        content.OpenElement(3, "legend");
        content.AddContent(4, L["Update.TrialDatabases"].Value);
        content.CloseElement();

        // The default database's checkbox is disabled; OpenTrialAsync has already put its key in
        // _chosen, so it stays ticked.
        foreach (var database in _databases)
        {
            content.OpenElement(5, "div");
            content.OpenComponent<SfCheckBox<bool>>(6);
            content.AddComponentParameter(7, "Checked", _chosen.Contains(database.Key));
            content.AddComponentParameter(8, "Disabled", database.IsDefault);
            content.AddComponentParameter(9, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on => Choose(database.Key, on)));
            content.AddComponentParameter(10, "Label", database.Name);
            content.CloseComponent();
            content.CloseElement();
        }

        content.CloseElement();

        content.OpenElement(11, "div");
        content.AddAttribute(12, "class", "app-form-columns");

        content.OpenElement(13, "div");
        content.AddAttribute(14, "class", "app-field");
        content.OpenElement(15, "label");
        content.AddAttribute(16, "class", "app-label");
        content.AddContent(17, L["Update.TrialPort"].Value);
        content.CloseElement();
        // Port is nullable and limited to 1–65535; an empty field leaves it null.
        content.OpenComponent<SfNumericTextBox<int?>>(18);
        content.AddComponentParameter(19, "Min", (int?)1);
        content.AddComponentParameter(20, "Max", (int?)65535);
        content.AddComponentParameter(21, "Format", "0");
        content.AddComponentParameter(22, "Value", _trial.Port);
        content.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => _trial.Port = value));
        // ValueExpression is passed together with Value and ValueChanged, as two-way binding would
        // supply it, so the input can identify the bound field.
        content.AddComponentParameter(24, "ValueExpression", (Expression<Func<int?>>)(() => _trial.Port));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(25, "div");
        content.AddAttribute(26, "class", "app-field");
        content.OpenElement(27, "label");
        content.AddAttribute(28, "class", "app-label");
        content.AddContent(29, L["Update.TrialDays"].Value);
        content.CloseElement();
        // The trial lifetime in days is limited to 1–90.
        content.OpenComponent<SfNumericTextBox<int>>(30);
        content.AddComponentParameter(31, "Min", 1);
        content.AddComponentParameter(32, "Max", 90);
        content.AddComponentParameter(33, "Format", "0");
        content.AddComponentParameter(34, "Value", _trial.Days);
        content.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _trial.Days = value));
        content.AddComponentParameter(36, "ValueExpression", (Expression<Func<int>>)(() => _trial.Days));
        content.CloseComponent();
        content.CloseElement();

        content.CloseElement();

        Message(content, 37, "app-message", L["Update.TrialPortHint"]);
    }


    private void ProductionHeader(RenderTreeBuilder header)
    {
        header.AddContent(0, L["Update.Production"].Value);
        header.AddContent(1, " – ");
        header.AddContent(2, _status?.Agent?.Trial?.Version);
    }


    private void ProductionContent(RenderTreeBuilder content)
    {
        // Falls back to an empty version string when there is no trial; Break supplies the
        // expected downtime text.
        Message(content, 0, "app-error", L["Update.ProductionWarning", _status?.Agent?.Trial?.Version ?? "", Break]);
        Message(content, 1, "app-message", L["Update.ProductionHint"]);
    }


    /// <summary>
    /// Builds a modal SfDialog; VisibleChanged writes back through the given setter, so closing
    /// with the close icon also clears the matching flag.
    /// </summary>
    private void Dialog(RenderTreeBuilder builder, int sequence, string width, bool visible, Action<bool> visibleChanged,
        RenderFragment header, RenderFragment content, RenderFragment buttons)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", width);
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", visible);
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create(this, visibleChanged));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenComponent<DialogTemplates>(0);
            child.AddComponentParameter(1, "Header", header);
            child.AddComponentParameter(2, "Content", content);
            child.CloseComponent();
            child.OpenComponent<DialogButtons>(3);
            child.AddComponentParameter(4, "ChildContent", buttons);
            child.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }


    /// <summary>
    /// Every dialog button is disabled while _busy, so an action cannot be started twice while the
    /// first one runs.
    /// </summary>
    private void DialogAction(RenderTreeBuilder builder, int sequence, string text, string? cssClass, bool primary, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DialogButton>(0);
        builder.AddComponentParameter(1, "Content", text);

        // IsPrimary and CssClass are added only when requested, leaving the component defaults
        // otherwise.
        if (primary)
        {
            builder.AddComponentParameter(2, "IsPrimary", true);
        }

        if (cssClass != null)
        {
            builder.AddComponentParameter(3, "CssClass", cssClass);
        }

        builder.AddComponentParameter(4, "Disabled", _busy);
        builder.AddComponentParameter(5, "OnClick", onClick);
        builder.CloseComponent();
        builder.CloseRegion();
    }


    /// <summary>
    /// A null disabled value means the Disabled parameter is not set at all, leaving the button's
    /// own default.
    /// </summary>
    private static void Button(RenderTreeBuilder builder, int sequence, string? cssClass, bool? disabled, EventCallback<MouseEventArgs> onClick, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfButton>(0);

        if (cssClass != null)
        {
            builder.AddComponentParameter(1, "CssClass", cssClass);
        }

        if (disabled != null)
        {
            builder.AddComponentParameter(2, "Disabled", disabled.Value);
        }

        builder.AddComponentParameter(3, "OnClick", onClick);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }


    private static void Message(RenderTreeBuilder builder, int sequence, string cssClass, string text, string? role = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", cssClass);

        if (role != null)
        {
            builder.AddAttribute(2, "role", role);
        }

        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }


    private static void Caption(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "app-label");
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }


    private static void Row(RenderTreeBuilder builder, int sequence, string label, string? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        Caption(builder, 1, label);
        builder.AddContent(2, value);
        builder.CloseElement();
        builder.CloseRegion();
    }


    /// <summary>
    /// A progress element without a value renders as an indeterminate bar.
    /// </summary>
    private static void Progress(RenderTreeBuilder builder, int sequence) =>
        builder.AddMarkupContent(sequence, "<progress class=\"app-update-progress\"></progress>");


    /// <summary>
    /// The callbacks are created with this page as receiver, so the page re-renders after each
    /// handler, including after async handlers finish.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    private EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);


    /// <summary>
    /// The first status load completes before the poll loop starts; the loop's task is deliberately
    /// not awaited.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        _ = PollAsync();
    }


    /// <summary>Kui server on eemal või uuendus käib, küsime sagedamini.</summary>
    private async Task PollAsync()
    {
        try
        {
            while (!_closed.IsCancellationRequested)
            {
                // Polls every 2 seconds while away or while the agent is busy, otherwise every 15
                // seconds; Dispose cancels the delay and ends the loop through the catch below.
                await Task.Delay(TimeSpan.FromSeconds(_away || _status?.Busy == true ? 2 : 15), _closed.Token);

                // Skips the reload when signed out or while an upload is running, but keeps
                // looping.
                if (Operators.SignedIn && !_uploading)
                {
                    await LoadAsync();
                    // The loop runs outside any event handler, so the re-render is dispatched
                    // through InvokeAsync.
                    await InvokeAsync(StateHasChanged);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }


    /// <summary>
    /// A successful load clears _away but leaves _error unchanged.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _status = await Operators.GetUpdateAsync();
            _away = false;
        }
        catch (ApiException ex)
        {
            // Paigalduse või hoolduse ajal on server lühiajaliselt eemal.
            if (_away || _status?.Agent?.Job is { Action: UpdateAction.UpdateProduction, Status: UpdateJobStatus.Running }
                || ex.Error.Code == "maintenance")
            {
                _away = ex.Error.Code != "session_expired";
            }

            // In away mode no error is shown; otherwise the API message is displayed.
            _error = _away ? null : ex.Message;
        }
    }


    /// <summary>Laeb uuenduspaketi agendile üles.</summary>
    private async Task UploadAsync(InputFileChangeEventArgs args)
    {
        // 2048 MiB; the error message reports it as 2048 after dividing by 1048576.
        const long maximumPackageSize = 2048L * 1024 * 1024;

        _error = null;

        if (args.File.Size > maximumPackageSize)
        {
            _error = L["Error.update_package_size", maximumPackageSize / 1048576L];
            return;
        }

        // A zero-byte file is counted as 1 byte, so Percent stays at 0 instead of dividing by
        // zero.
        var size = Math.Max(1, args.File.Size);
        _uploading = true;
        _sent = 0;
        _size = size;

        try
        {
            // The same limit is passed to the stream, which matches the size check above.
            await using var content = args.File.OpenReadStream(maximumPackageSize, _closed.Token);
            await Operators.UploadUpdateAsync(content, args.File.Size, sent =>
            {
                _sent = sent;
                // Each progress report re-renders the page so the bar advances.
                StateHasChanged();
            }, _closed.Token);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        catch (Exception ex) when (ex is IOException or Microsoft.JSInterop.JSException or OperationCanceledException)
        {
            _error = L["Update.UploadFailed"];
        }
        finally
        {
            // Cleared before the reload below so RenderJob and the file picker come back.
            _uploading = false;
        }

        await LoadAsync();
    }


    /// <summary>Avab dialoogi: milliseid andmebaase katsesse kopeerida ja millisele pordile.</summary>
    private async Task OpenTrialAsync()
    {
        _error = null;

        try
        {
            // Lists databases that are not archived and either are not test databases or are the
            // default one.
            _databases = (await Operators.GetDatabasesAsync())
                .Where(d => d.ArchivedAt is null && (!d.IsTest || d.IsDefault)).ToList();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            return;
        }

        _chosen.Clear();
        _chosen.UnionWith(_databases.Select(d => d.Key));
        // A new request on each open, with the agent's default port and the hash of the current
        // package, or an empty hash if none.
        _trial = new StartUpdateTrialRequest
        {
            Port = _status?.Agent?.DefaultTrialPort,
            PackageHash = _status?.Agent?.Package?.Hash ?? ""
        };
        _trialOpen = true;
    }


    /// <summary>
    /// HashSet semantics: ticking twice or unticking an absent key has no effect.
    /// </summary>
    private void Choose(string key, bool on)
    {
        if (on)
        {
            _chosen.Add(key);
        }
        else
        {
            _chosen.Remove(key);
        }
    }


    private Task StartTrialAsync()
    {
        _trialOpen = false;
        // When every listed database is ticked, an empty list is sent; otherwise only ticked
        // non-test keys go. Example: A, B and default test T all ticked gives []; unticking B
        // gives [A], since T is test.
        _trial.Databases = _chosen.Count == _databases.Count
            ? []
            : _chosen.Where(k => _databases.Any(d => d.Key == k && !d.IsTest)).ToList();

        return RunAsync(() => Operators.StartUpdateTrialAsync(_trial));
    }


    private Task UpdateProductionAsync()
    {
        _productionOpen = false;
        // Promotes the package identified by the trial's hash; an empty string if there is no
        // trial.
        return RunAsync(() => Operators.UpdateProductionAsync(_status?.Agent?.Trial?.PackageHash ?? ""));
    }


    private Task RemoveTrialAsync()
    {
        _removeOpen = false;
        return RunAsync(() => Operators.RemoveUpdateTrialAsync());
    }


    /// <summary>Jooksutab toimingu ja laeb seejärel oleku uuesti.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // _busy disables dialog buttons, the upload picker and every action gated by Free until
        // the call finishes.
        _busy = true;
        _error = null;

        try
        {
            // The status is reloaded only after the action succeeds; on an API error only the
            // message is kept.
            await action();
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }


    /// <summary>
    /// Returns a fragment that renders one error paragraph per problem; an empty list renders
    /// nothing.
    /// </summary>
    private RenderFragment Problems(IReadOnlyList<UpdateProblemDto> problems) => builder =>
    {
        foreach (var problem in problems)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-error");
            builder.AddContent(2, Text(problem));
            builder.CloseElement();
        }
    };


    /// <summary>Tõlgib vea; tundmatu koodi puhul näitab agendi enda sõnumit.</summary>
    private string Text(UpdateProblemDto problem)
    {
        // The problem's arguments fill the placeholders of the localized "Update.Problem." text.
        var text = L["Update.Problem." + problem.Code, problem.Arguments.ToArray()];
        return text.ResourceNotFound ? problem.Message : text.Value;
    }


    /// <summary>
    /// Below 90 seconds the value is rounded up to whole seconds, at least 1: 0 gives 1 and 45.2
    /// gives 46. From 90 on it is rounded up to minutes: 150 gives 3.
    /// </summary>
    private string Duration(double seconds) => seconds < 90
        ? L["Update.Seconds", Math.Max(1, (int)Math.Ceiling(seconds))]
        : L["Update.Minutes", (int)Math.Ceiling(seconds / 60)];


    /// <summary>Toiminguid saab alustada vaid siis, kui agent töötab ja midagi muud ei käi.</summary>
    private bool Free => !_busy && !_uploading && !_away && _status is { AgentWorks: true, Busy: false };

    /// <summary>
    /// True when the trial's version equals the agent's installed version.
    /// </summary>
    private bool Installed => _status?.Agent is { } a && a.Trial is { } t && t.Version == a.InstalledVersion;


    /// <summary>Tootmise uuendamise katkestuse prognoos: andmete kopeerimine, migratsioonid ja taaskäivitus.</summary>
    private string Break => Duration(_status?.Agent?.Trial is not { } t ? 0 : t.CopySeconds + t.MigrateSeconds + RestartSeconds);


    /// <summary>
    /// Computed in long arithmetic before dividing; e.g. 512 MiB sent of 2048 MiB gives 25.
    /// </summary>
    private int Percent => (int)(_sent * 100 / _size);


    /// <summary>Laeb lehe uuesti, et brauser võtaks kasutusele uue versiooni.</summary>
    private void Reload() => Navigation.NavigateTo(Navigation.Uri, forceLoad: true);


    /// <summary>
    /// Cancelling first ends the poll loop and an open upload stream, then the token source is
    /// released.
    /// </summary>
    public void Dispose()
    {
        _closed.Cancel();
        _closed.Dispose();
    }
}
