/*
 * Backs the task rules page, where a user lists, creates, edits and deletes rules, views a rule's
 * log, and previews or starts a run over past days. Initialization loads the rule sources, then
 * the option list for each action that takes a value, then the rules, and can prefill a new rule
 * from query parameters. Open copies a rule, or defaults, into the editable model, condition rows
 * and action rows. SaveAsync turns those back into a request and reloads the list. A separate run
 * dialog posts preview and start requests and hands the started operation to Operations.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Operations;
using PrileNix.Tasks.Contracts;



namespace PrileNix.Tasks.Client.Pages;

[Authorize(Policy = "Permission:tasks.rules")]
[Route("/tasks/rules")]
public partial class TaskRules : PluginComponentBase
{
    /// <summary>
    /// Row actions. The run action appears only when the rule's source is among the loaded sources
    /// and reports CanRunOnPast, so a rule with an unknown source gets no run action.
    /// </summary>
    private readonly IReadOnlyList<ListAction<TaskRuleDto>> _actions;
    private readonly IReadOnlyList<RibbonAction> _ribbon;

    public TaskRules()
    {
        _actions = new ListAction<TaskRuleDto>[]
        {
            SimpleListActions.Edit<TaskRuleDto>("tasks.rule.edit", r => Open(r)),
            SimpleListActions.Action<TaskRuleDto>("tasks.rule.log", "Tasks.Rule.Log", "e-icons e-eye", LogAsync, order: 100),
            SimpleListActions.Action<TaskRuleDto>("tasks.rule.run", "Tasks.Rule.Run", "e-icons e-refresh", OpenRun,
                when: r => _sources.FirstOrDefault(s => s.Key == r.Source)?.CanRunOnPast == true, order: 100),
            SimpleListActions.Delete<TaskRuleDto>("tasks.rule.delete", DeleteAsync)
        };

        _ribbon = new[]
        {
            new RibbonAction
            {
                // Stays disabled until at least one source is loaded, because a new rule takes the
                // first source as its default.
                Key = "tasks.rule.new", LabelKey = "Tasks.Rule.New", Icon = "e-icons e-plus", Color = ActionColor.Primary, Group = "new",
                Enabled = () => _sources.Count > 0, DisabledHintKey = "Tasks.Rule.NoSources",
                Run = () => { Open(null); return Task.CompletedTask; }
            }
        };
    }

    /// <summary>
    /// These four query values are read only during initialization, and only when source names a
    /// loaded source key.
    /// </summary>
    [SupplyParameterFromQuery(Name = "source")] public string? NewSource { get; set; }
    [SupplyParameterFromQuery(Name = "from")] public string? NewFrom { get; set; }
    [SupplyParameterFromQuery(Name = "subject")] public string? NewSubject { get; set; }
    [SupplyParameterFromQuery(Name = "name")] public string? NewName { get; set; }

    private List<SelectOption<string>> SourceOptions
        => _sources.Select(s => new SelectOption<string>(s.Key, L[s.TitleKey])).ToList();

    private List<SelectOption<string>> FieldOptions
    {
        get
        {
            var source = _sources.FirstOrDefault(s => s.Key == _model.Source);
            // Labels use the key "Automation.{source}.{field}". The list is empty when the model's
            // source matches no loaded source.
            return source is null ? new() : source.FieldKeys.Select(f => new SelectOption<string>(f, L["Automation." + source.Key + "." + f])).ToList();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        base.OnInitialized();
        // If this call fails, _sources stays empty, so the option loop below does nothing and the
        // New button stays disabled.
        await TryAsync(async () => _sources = await Api.GetAsync<List<TaskRuleSourceDto>>("api/tasks/rules/sources"));
        // Options are fetched once per distinct valued action key across all sources, one after
        // another. The key is escaped for the URL path. A failed fetch leaves that key out of
        // _options.
        foreach (var key in _sources.SelectMany(s => s.Actions).Where(a => a.HasValue).Select(a => a.Key).Distinct())
        {
            await TryAsync(async () => _options[key] = await Api.GetAsync<List<TaskRuleActionOptionDto>>("api/tasks/rules/actions/" + System.Uri.EscapeDataString(key) + "/options"));
        }
        // Rules are loaded before the prefill so that Open(null) can derive the next Order from
        // the existing rules.
        await LoadAsync();

        if (NewSource is not null && _sources.Any(s => s.Key == NewSource))
        {
            // Open(null) resets the model and conditions, so the prefilled values must be set
            // after it.
            Open(null);
            _model.Source = NewSource;
            _model.Name = NewName;
            if (!string.IsNullOrWhiteSpace(NewFrom))
                _conditions.Add(new ConditionRow { Field = "from", Operator = TaskConditionOperator.Contains, Words = NewFrom });
            if (!string.IsNullOrWhiteSpace(NewSubject))
                _conditions.Add(new ConditionRow { Field = "subject", Operator = TaskConditionOperator.Contains, Words = NewSubject });
            // Replaces the history entry with the bare route, dropping the query so that a reload
            // does not prefill a second rule.
            Navigation.NavigateTo("tasks/rules",false,true);
        }
    }

    /// <summary>
    /// On failure, _rules keeps its previous contents.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () => _rules = await Api.GetAsync<List<TaskRuleDto>>("api/tasks/rules"));

    private string SourceName(string key)
    {
        var source = _sources.FirstOrDefault(s => s.Key == key);
        // Falls back to the raw key for a source that is not loaded.
        return source is null ? key : L[source.TitleKey];
    }

    private async Task LogAsync(TaskRuleDto rule)
    {
        _logRule = rule.Name;
        // The log dialog opens only if the fetch succeeds. _logRule is set either way.
        if (await TryAsync(async () => _log = await Api.GetAsync<List<TaskRuleLogDto>>($"api/tasks/rules/{rule.Id}/log")))
        {
            _logOpen = true;
            StateHasChanged();
        }
    }

    private List<TaskRuleActionDefinitionDto> SourceActions
        => _sources.FirstOrDefault(s => s.Key == _model.Source)?.Actions.ToList() ?? new List<TaskRuleActionDefinitionDto>();

    /// <summary>
    /// Creates and stores an empty row on first use of a key, so every action of the current source
    /// has a row to bind to.
    /// </summary>
    private ActionRow Row(string key) => _actionRows.TryGetValue(key, out var row) ? row : _actionRows[key] = new ActionRow();

    private string ActionName(string key, string? label)
    {
        var definition = _sources.SelectMany(s => s.Actions).FirstOrDefault(a => a.Key == key);
        var title = definition is not null ? L[definition.TitleKey] : key;
        // For example, a definition whose localized title is "Assign" with label "Sales" gives
        // "Assign: Sales". An unknown key shows the key itself.
        return label is null ? title : title + ": " + label;
    }

    /// <summary>
    /// The default of 30 days is restored each time the run dialog opens.
    /// </summary>
    private int _runDays = 30;
    private Task OpenRun(TaskRuleDto rule)
    {
        _runRule = rule;
        _runDays = 30;
        // Clears any preview left over from an earlier rule.
        _preview = null;
        _runOpen = true;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private async Task PreviewAsync()
    {
        if (_runRule is null) return;
        // The preview is requested for the current _runDays value.
        await RunAsync(async () => _preview = await Api.PostAsync<TaskRuleRunPreviewDto>($"api/tasks/rules/{_runRule.Id}/run/preview", new TaskRuleRunRequest { Days = _runDays }), "Tasks.Rule.RunChecking");
    }

    private async Task StartRunAsync()
    {
        if (_runRule is null) return;
        OperationDto? operation = null;
        // The lambda sets operation, and the code relies on it being non-null once TryAsync
        // reports success. On failure the dialog stays open.
        if (await TryAsync(async () => operation = await Api.PostAsync<OperationDto>($"api/tasks/rules/{_runRule.Id}/run", new TaskRuleRunRequest { Days = _runDays })))
        {
            Operations.Track(operation!);
            // The operation's title is localized with its arguments, then placed into the
            // "Operations.Started" message.
            Notifier.Success(L["Operations.Started", L[operation!.TitleKey, operation.TitleArgs.Cast<object>().ToArray()]]);
            _runOpen = false;
        }
    }

    private string Fields()
    {
        var source = _sources.FirstOrDefault(s => s.Key == _model.Source);
        // For example, field "subject" of source "mail" yields "{subject} – " followed by the
        // localized "Automation.mail.subject". This is the same brace form as the default title
        // template.
        return source is null ? "" : string.Join(", ", source.FieldKeys.Select(f => "{" + f + "} – " + L["Automation." + source.Key + "." + f]));
    }

    private void Open(TaskRuleDto? rule)
    {
        // A null _id marks a new rule, which SaveAsync uses to choose POST over PUT.
        _id = rule?.Id;
        // For a new rule, Order is ten above the highest existing order. Existing orders 10 and 30
        // give 40, and no rules give 10.
        _model = rule is not null
            ? new SaveTaskRuleRequest
            {
                Name = rule.Name, Source = rule.Source, IsActive = rule.IsActive, AccountId = rule.AccountId, OnlyCustomers = rule.OnlyCustomers,
                TitleTemplate = rule.TitleTemplate, DescriptionTemplate = rule.DescriptionTemplate, DueInWorkingDays = rule.DueInWorkingDays,
                Priority = rule.Priority, Category = rule.Category, AppendToThread = rule.AppendToThread, Order = rule.Order, StopProcessing = rule.StopProcessing
            }
            : new SaveTaskRuleRequest
            {
                Source = _sources.FirstOrDefault()?.Key, TitleTemplate = "{subject}",
                Order = _rules.Count == 0 ? 10 : _rules.Max(r => r.Order) + 10
            };

        _conditions = rule is not null ? rule.Conditions.Select(c => new ConditionRow { Field = c.Field, Operator = c.Operator, Words = c.Words }).ToList() : new();
        // Saved actions become rows that are switched on. Duplicate action keys in the rule would
        // make ToDictionary throw.
        _actionRows = rule is not null ? rule.Actions.ToDictionary(a => a.Key, a => new ActionRow { On = true, Value = a.Value }) : new();
        // The assignee is held as a picker key and parsed back into user and group ids in
        // SaveAsync.
        _assignee = rule is null ? null : TaskAssigneePicker.Key(new TaskAssigneeDto(rule.AssigneeUserId, rule.AssigneeGroupId, rule.AssigneeName));
        _open = true;
        StateHasChanged();
    }

    /// <summary>
    /// Conditions using Empty or NotEmpty are saved without words, since those operators take no
    /// value.
    /// </summary>
    private async Task SaveAsync()
    {
        (_model.AssigneeUserId, _model.AssigneeGroupId) = TaskAssigneePicker.Parse(_assignee);
        // Only rows with a field are saved.
        _model.Conditions = _conditions.Where(c => !string.IsNullOrWhiteSpace(c.Field))
            .Select(c => new TaskRuleCondition(c.Field, c.Operator, c.Operator is TaskConditionOperator.Empty or TaskConditionOperator.NotEmpty ? null : c.Words)).ToList();
        // Only actions of the currently selected source that are switched on are saved, so rows
        // left over from another source are dropped. A valued action saves its value plus the
        // matching option's label, or a null label when no option matches.
        _model.Actions = SourceActions.Where(a => Row(a.Key).On)
            .Select(a => new TaskRuleAction(a.Key, a.HasValue ? Row(a.Key).Value : null, a.HasValue ? _options.GetValueOrDefault(a.Key)?.FirstOrDefault(o => o.Value == Row(a.Key).Value)?.Label : null)).ToList();
        // An existing rule is saved with PUT and a new one with POST. The dialog closes and the
        // list reloads only on success.
        if (_id is { } id ? await TryAsync(() => Api.PutAsync($"api/tasks/rules/{id}", _model), "Common.Saved")
                           : await TryAsync(() => Api.PostAsync<CreatedResponse>("api/tasks/rules", _model), "Common.Saved"))
        {
            _open = false;
            await LoadAsync();
        }
    }

    private async Task DeleteAsync(TaskRuleDto rule)
    {
        // The list is reloaded only after a successful delete.
        if (await TryAsync(() => Api.DeleteAsync($"api/tasks/rules/{rule.Id}"), "Common.Deleted"))
            await LoadAsync();
    }

    [Inject] NavigationManager Navigation { get; set; } = null!;
    private List<TaskRuleDto> _rules = new();
    private List<TaskRuleSourceDto> _sources = new();
    private bool _open, _logOpen, _runOpen;
    private System.Guid? _id;
    private string? _assignee;
    private TaskRuleDto? _runRule;
    private TaskRuleRunPreviewDto? _preview;
    private SaveTaskRuleRequest _model = new();
    private List<ConditionRow> _conditions = new();
    private string _logRule = "";
    private IReadOnlyList<TaskRuleLogDto> _log = System.Array.Empty<TaskRuleLogDto>();

    /// <summary>
    /// Keyed by action key. It is rebuilt by Open and extended lazily by Row.
    /// </summary>
    private Dictionary<string, ActionRow> _actionRows = new();
    /// <summary>
    /// Filled only during initialization and reused for label lookup when saving.
    /// </summary>
    private readonly Dictionary<string, List<TaskRuleActionOptionDto>> _options = new();

    /// <summary>
    /// A mutable copy of a condition for form binding, turned into a TaskRuleCondition on save.
    /// </summary>
    private sealed class ConditionRow
    {
        public string? Field { get; set; }
        public TaskConditionOperator Operator { get; set; }
        public string? Words { get; set; }
    }

    private sealed class ActionRow
    {
        public bool On { get; set; }
        public string? Value { get; set; }
    }
}
