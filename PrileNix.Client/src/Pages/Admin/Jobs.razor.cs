/*
 * Admin page that lists scheduled jobs and lets an operator queue a run, edit a job's schedule
 * with a server-computed preview, and view a job's recent runs. LoadAsync fills _jobs when the
 * page starts and again after a successful save or run. Edit copies the chosen job into _model and
 * remembers it in _editing, so SaveAsync, which writes _model to that job's key, relies on Edit
 * having run first. Each API call goes through TryAsync, whose success result decides whether
 * dialogs close or the list reloads.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;

namespace PrileNix.Client.Pages.Admin;

[Authorize(Policy = "Permission:core.jobs.manage")]
[Route("/admin/jobs")]
public partial class Jobs : PluginComponentBase
{
    // Common 5-field cron presets.
    private static readonly (string Cron, string Key)[] Presets =
    [
        ("*/5 * * * *", "Jobs.Preset.Every5Minutes"),
        ("*/15 * * * *", "Jobs.Preset.Every15Minutes"),
        ("0 * * * *", "Jobs.Preset.Hourly"),
        ("0 6 * * *", "Jobs.Preset.Daily6"),
        ("0 7 * * 1-5", "Jobs.Preset.Weekdays7")
    ];

    private List<JobDto> _jobs = new();
    private List<JobRunDto> _runs = new();
    private SaveJobScheduleRequest _model = new();
    private readonly IReadOnlyList<ListAction<JobDto>> _actions;
    private JobDto? _editing;
    private JobDto? _historyJob;
    private CronPreviewResponse? _preview;
    private bool _editOpen;
    private bool _historyOpen;

    public Jobs()
    {
        _actions =
        [
            SimpleListActions.Action<JobDto>("jobs.run", "Jobs.RunNow", "e-icons e-play", RunAsync,
                color: ActionColor.Primary),
            SimpleListActions.Edit<JobDto>("jobs.edit", Edit),
            SimpleListActions.Action<JobDto>("jobs.history", "Jobs.History", "e-icons e-clock", HistoryAsync,
                ListActionPlacement.Inline, order: 200)
        ];
    }

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private Task LoadAsync() => TryAsync(async () =>
        _jobs = await Api.GetAsync<List<JobDto>>("api/admin/jobs"));

    private void Edit(JobDto job)
    {
        _editing = job;
        // Parameters become a new dictionary, so form edits do not alter the job's own
        // ParameterValues; duplicate keys would make ToDictionary throw.
        _model = new SaveJobScheduleRequest
        {
            Cron = job.Cron,
            TimeZone = job.TimeZone,
            Enabled = job.Enabled,
            Parameters = job.ParameterValues.ToDictionary(p => p.Key, p => p.Value)
        };
        _editOpen = true;
        // Not awaited, so the editor opens at once; PreviewAsync re-renders by itself when the
        // preview arrives.
        _ = PreviewAsync();
    }

    private Task SetCronAsync(string cron)
    {
        _model.Cron = cron;
        return PreviewAsync();
    }

    private Task SetZoneAsync(string zone)
    {
        _model.TimeZone = zone;
        return PreviewAsync();
    }

    private async Task PreviewAsync()
    {
        await TryAsync(async () => _preview = await Api.GetAsync<CronPreviewResponse>(
            "api/admin/jobs/cron-preview?cron=" + Uri.EscapeDataString(_model.Cron)
            + "&timeZone=" + Uri.EscapeDataString(_model.TimeZone)));
        // Needed because callers such as Edit do not await this method, so nothing else would
        // trigger a render after the preview lands.
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        var ok = await TryAsync(
            () => Api.PutAsync("api/admin/jobs/" + _editing!.Key, _model), "Common.Saved");
        if (ok)
        {
            _editOpen = false;
            await LoadAsync();
        }
    }

    private async Task RunAsync(JobDto job)
    {
        var ok = await TryAsync(
            () => Api.PostAsync<CreatedResponse>("api/admin/jobs/" + job.Key + "/run"), "Jobs.Queued.Message");
        if (ok)
            await LoadAsync();
    }

    private async Task HistoryAsync(JobDto job)
    {
        _historyJob = job;
        await TryAsync(async () => _runs = await Api.GetAsync<List<JobRunDto>>(
            "api/admin/jobs/" + job.Key + "/runs?take=100"));
        _historyOpen = true;
    }

    /// <summary>
    /// A null time shows a dash; otherwise it is converted to local time and shown with the short
    /// date and short time pattern.
    /// </summary>
    private static string Time(DateTimeOffset? time) => time?.ToLocalTime().ToString("g") ?? "–";

    private static string Duration(JobRunDto? run)
    {
        // Both timestamps must be present, so queued or unfinished runs show a dash; 12.34 seconds
        // formats as "12.3 s" and 5.0 as "5 s".
        if (run?.StartedAt is not { } from || run.FinishedAt is not { } to)
            return "–";
        return $"{(to - from).TotalSeconds:0.#} s";
    }

    /// <summary>
    /// Every status not listed here gets the danger badge.
    /// </summary>
    private static string Badge(JobRunStatus status) => status switch
    {
        JobRunStatus.Succeeded => "app-badge-success",
        JobRunStatus.Running or JobRunStatus.Queued or JobRunStatus.Cancelling => "app-badge-warning",
        _ => "app-badge-danger"
    };
}
