using System.Dynamic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

public partial class ConfigurableGrid : PluginComponentBase
{
	/// <summary>
	/// Translates the grid's filter tree into list filters. A leaf whose field is not a known alias
	/// maps to null, and complex nodes drop such children, so a group can end up with no children.
	/// </summary>
	private ListFilter? Map(WhereFilter filter)
	{
		if (filter.IsComplex)
		{
			return new ListFilter
			{
				Logic = filter.Condition,
				Children = (filter.predicates ?? [])
					.Select(Map)
					.OfType<ListFilter>()
					.ToList()
			};
		}

		if (filter.Field is null || !_pathByAlias.TryGetValue(filter.Field, out var path))
		{
			return null;
		}
		return new ListFilter { Path = path, Operator = filter.Operator, Value = Invariant(filter.value) };
	}

	/// <summary>
	/// Culture-invariant text, so the server reads the same value whatever the browser culture. For
	/// example, 1234.5 stays "1234.5" and does not become "1234,5". Dates become UTC round-trip
	/// strings. A JSON string is unwrapped without quotes, and other JSON kinds keep their raw
	/// text.
	/// </summary>
	private static string? Invariant(object? value) => value switch
	{
		null => null,
		DateTime date => date.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
		DateTimeOffset offset => offset.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
		JsonElement json when json.ValueKind == JsonValueKind.Null => null,
		JsonElement json => json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText(),
		IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
		_ => value.ToString()
	};

	/// <summary>
	/// One wire row as a Dynamic object keyed by the column aliases. Text stays raw
	/// (the field template formats it); numbers and booleans are typed; missing
	/// columns become null so every chosen column renders.
	/// </summary>
	private ExpandoObject ToRow(Dictionary<string, JsonElement> source)
	{
		var row = new ExpandoObject();
		var values = (IDictionary<string, object?>)row;

		foreach (var (key, json) in source)
		{
			if (key == "$id")
			{
				values["__id"] = json.ToString();
				continue;
			}

			// The suffix is stripped before aliasing, so "a.b@link" lands under the link alias of
			// "a.b"'s column.
			if (key.EndsWith("@link", StringComparison.Ordinal))
			{
				values[LinkAlias(ListRow.Alias(key[..^"@link".Length]))] = json.GetString();
				continue;
			}

			// Typing follows the schema field. A key with no field, or of another type, stays
			// text. Dates are shown in local time.
			values[ListRow.Alias(key)] = json.ValueKind == JsonValueKind.Null ? null : FieldOf(key)?.Type switch
			{
				ListFieldType.Number => json.GetDecimal(),
				ListFieldType.DateTime => json.GetDateTimeOffset().LocalDateTime,
				ListFieldType.Boolean => json.GetBoolean(),
				_ => json.ToString()
			};
		}

		// TryAdd keeps values already read, so only absent columns get null.
		foreach (var column in _columns)
		{
			values.TryAdd(column.Alias, null);
		}

		return row;
	}

	private ListFieldDto? FieldOf(string path) => _schema.FieldOf(path);

	/// <summary>
	/// The same header the grid chose; keep that derivation in one place so the
	/// chooser always agrees with the grid.
	/// </summary>
	private string Header(string path) => _schema.HeaderOf(path, L);

	// ---------------------------------------------------------------------
	// Chooser
	// ---------------------------------------------------------------------

	private async Task OpenChooserAsync()
	{
		// Its own baseline, not the working set; see CaptureAsync.
		var current = await CaptureAsync();
		// Copies are taken here, so chooser edits leave the live layout untouched until they are
		// applied or saved.
		_draft = [.. current.Columns];
		LoadActionDraft(_layout.Actions);
		_rulesDraft = _layout.Rules?.ToList() ?? new();
		_panelDraft = PanelFields.ToList();
		LoadPositionDraft();
		EndDrag();
		_chooserOpen = true;
	}

	/// <summary>
	/// Reads the layout the live grid shows: its visible columns and their widths,
	/// together with the last sort, page size and grouping.
	/// </summary>
	private async Task<ListLayout> CaptureAsync()
	{
		// This is the fallback when the grid has not rendered yet.
		var columns = _layout.Columns.ToList();
		if (_grid is not null)
		{
			// Only visible columns whose field maps back to a path survive.
			columns = (await _grid.GetColumnsAsync())
				.Where(c => c.Visible)
				.Select(c => (Path: c.Field is null ? null : _pathByAlias.GetValueOrDefault(c.Field), c.Width))
				.Where(c => c.Path is not null)
				.Select(c => new ListLayoutColumn(c.Path!, Width(c.Width)))
				.ToList();
		}

		// Panel carried rather than edited: this replace is always the whole layout.
		return new ListLayout(ListKey, columns, _lastSort, ListLimits.PageSizes.Contains(_lastPageSize) ? _lastPageSize : _layout.PageSize,
			Actions: _layout.Actions,
			Group: _lastGroup.Count > 0 ? _lastGroup.ToList() : null, Rules: _layout.Rules)
		{
			Panel = _layout.Panel
		};
	}

	/// <summary>
	/// "120px" or "120PX" gives 120. Null, "auto" or "50%" gives null, meaning no fixed width.
	/// </summary>
	private static int? Width(string? width)
	{
		return int.TryParse((width ?? "").Replace("px", "", StringComparison.OrdinalIgnoreCase),
			NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
	}

	private bool IsInDraft(string path)
	{
		return _draft.Any(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase));
	}

	private void ToggleDraft(string path)
	{
		// A path already present is removed. A new path is added only while fewer than 40 columns
		// are drafted, and at 40 it is ignored.
		if (_draft.RemoveAll(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase)) == 0 && _draft.Count < 40)
		{
			_draft.Add(new ListLayoutColumn(path, null));
		}
	}

	/// <summary>
	/// Callers must keep index + offset within the list. Example: in four items, moving index 3 by
	/// -3 puts it first.
	/// </summary>
	private void Move(int index, int offset)
	{
		var item = _draft[index];
		_draft.RemoveAt(index);
		_draft.Insert(index + offset, item);
	}

	/// <summary>
	/// The marker shows where DropOn will insert. Dragging item 4 over item 1 marks "before", and
	/// the item lands at index 1.
	/// </summary>
	private string DragClass(int index) => _dragged switch
	{
		null => "",
		var dragged when dragged == index => "app-dragged",
		var dragged when index == _dragOver => index < dragged!.Value ? "app-drop-before" : "app-drop-after",
		_ => ""
	};

	private void DropOn(int index)
	{
		// A drop onto the item itself changes nothing, and drag state is cleared either way.
		if (_dragged is { } from && from != index)
		{
			Move(from, index - from);
		}
		EndDrag();
	}

	private void EndDrag()
	{
		_dragged = null;
		_dragOver = null;
	}

	/// <summary>
	/// Sort and grouping are cut to drafted columns, so a removed column leaves no stale sort or
	/// group. Empty groups and rules are saved as null.
	/// </summary>
	private ListLayout DraftLayout() => new(ListKey,
		[.. _draft],
		[.. _lastSort.Where(s => IsInDraft(s.Path))],
		_lastPageSize,
		Actions: ActionsDraftLayout(),
		Group: _lastGroup.Where(IsInDraft).ToList() is { Count: > 0 } group ? group : null,
		Rules: _rulesDraft.Count > 0 ? _rulesDraft.ToList() : null)
	{
		Panel = _panelDraft.ToList()
	};

	// ---------------------------------------------------------------------
	// Filter panel
	// ---------------------------------------------------------------------

	/// <summary>
	/// Reads the panel's filter sets, surviving an endpoint that is not deployed yet:
	/// the list still works without a panel.
	/// </summary>
	private async Task LoadPanelAsync()
	{
		ListFilterSetsResponse sets;
		try
		{
			sets = await Api.GetAsync<ListFilterSetsResponse>($"api/lists/{ListKey}/filter-sets");
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			// Any failure except cancellation yields no sets, so the list still loads.
			sets = new ListFilterSetsResponse(Array.Empty<ListFilterSetDto>(), null, null, false);
		}

		// Preselection happens only when the default id names an existing set.
		var first = sets.Default is { } id ? sets.Sets.FirstOrDefault(s => s.Id == id) : null;
		_panelState = new ListPanelState(sets, first?.Id, first?.Values ?? Array.Empty<ListPanelValue>());
		_panelFilter = ListPanelFilters.ToFilter(_panelState.Values);
	}

	private async Task OnPanelChangedAsync(IReadOnlyList<ListPanelValue> values)
	{
		_panelFilter = ListPanelFilters.ToFilter(values);
		if (_grid is not null)
		{
			// A changed filter can leave fewer pages than the current one, so the grid restarts at
			// page 1.
			await _grid.GoToPageAsync(1);
			await _grid.Refresh();
		}
	}

	/// <summary>
	/// The label a panel control gets on this list: the localized label for a
	/// special entry, the field's header for a chosen field.
	/// </summary>
	private string PanelLabel(string path)
	{
		if (!ListPanel.IsSpecial(path))
		{
			return Header(path);
		}

		var entry = _schema.PanelFilters.FirstOrDefault(f => string.Equals(f.Key, path, StringComparison.OrdinalIgnoreCase));
		// An unknown special key shows its raw path.
		return entry is null ? path : L[entry.LabelKey];
	}

	private List<PositionOption> PanelCandidates()
	{
		var root = _schema.Entities.GetValueOrDefault(_schema.RootEntity);
		// The offer lists special filters, root fields and drafted columns, each once regardless
		// of case. Chosen or unknown paths are left out, and the rest is sorted by label.
		return _schema.PanelFilters.Select(f => f.Key)
			.Concat(root?.Fields.Select(f => f.Name) ?? Array.Empty<string>())
			.Concat(_draft.Select(c => c.Path))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Where(p => !_panelDraft.Contains(p, StringComparer.OrdinalIgnoreCase) && (ListPanel.IsSpecial(p) || FieldOf(p) is not null))
			.Select(p => new PositionOption(p, PanelLabel(p)))
			.OrderBy(o => o.Text, StringComparer.CurrentCultureIgnoreCase)
			.ToList();
	}

	/// <summary>
	/// Adds a field to the panel's offer, once and up to the limit.
	/// </summary>
	private void AddPanelField(string path)
	{
		// At most 20 panel fields.
		if (!string.IsNullOrEmpty(path) && !_panelDraft.Contains(path, StringComparer.OrdinalIgnoreCase) && _panelDraft.Count < 20)
		{
			_panelDraft.Add(path);
		}
	}

	private void MovePanel(int index, int offset)
	{
		var item = _panelDraft[index];
		_panelDraft.RemoveAt(index);
		_panelDraft.Insert(index + offset, item);
	}

	// ---------------------------------------------------------------------
	// Actions
	// ---------------------------------------------------------------------

	private ListAction<ListRow>? ActionOf(string key) => _actions.FirstOrDefault(a => a.Key == key);

	private void LoadActionDraft(ListActionsLayout? layout)
	{
		var stored = _actions.Arrange(layout);

		_styleDraft = stored.ButtonStyle;
		// With no stored layout the row column is shown.
		_rowColumnDraft = layout?.RowColumn ?? true;

		// Buttons first, then the menu, then the ones placed nowhere.
		_actionDraft = stored.Buttons
			.Concat(stored.Menu)
			.Concat(_actions.Select(a => a.Key))
			.Distinct()
			.Select(key =>
			{
				var inButtons = stored.Buttons.Contains(key);
				var inMenu = stored.Menu.Contains(key);

				var choice = (inButtons, inMenu) switch
				{
					(true, true) => ActionChoice.ButtonAndMenu,
					(true, false) => ActionChoice.Button,
					(false, true) => ActionChoice.Menu,
					_ => ActionChoice.Hidden
				};

				return new ActionDraft(key, choice);
			})
			.ToList();
	}

	/// <summary>
	/// What the drafted actions decide. With no actions there is nothing to
	/// arrange, so the current layout's actions stay.
	/// </summary>
	private ListActionsLayout? ActionsDraftLayout()
	{
		if (_actions.Count == 0)
		{
			return _layout?.Actions;
		}

		var arrangement = new ListActionsArrangement(
			_actionDraft.Where(a => a.Choice is ActionChoice.Button or ActionChoice.ButtonAndMenu).Select(a => a.Key).ToList(),
			_actionDraft.Where(a => a.Choice is ActionChoice.Menu or ActionChoice.ButtonAndMenu).Select(a => a.Key).ToList(),
			_styleDraft);

		return arrangement.ToLayout(_actions.Select(a => a.Key)) with { RowColumn = _rowColumnDraft };
	}

	private void MoveAction(int index, int offset)
	{
		var item = _actionDraft[index];
		_actionDraft.RemoveAt(index);
		_actionDraft.Insert(index + offset, item);
	}

	private async Task ApplyDraftAsync()
	{
		Show(DraftLayout(), unsaved: true);
		_chooserOpen = false;
		await ApplyPositionAsync();
	}

	/// <summary>
	/// Puts a layout into the chooser's drafts.
	/// </summary>
	private void LoadDraft(ListLayout layout)
	{
		_draft = [.. layout.Columns];
		LoadActionDraft(layout.Actions);
		// This also replaces the sort, page size and grouping that DraftLayout reads, so a loaded
		// layout is what gets saved or exported.
		_lastSort = [.. layout.Sort];
		_lastPageSize = layout.PageSize;

		_lastGroup = layout.Group?.ToList() ?? new();
		_rulesDraft = layout.Rules?.ToList() ?? new();

		// A layout with no panel falls back to the factory layout's panel.
		_panelDraft = (layout.Panel ?? _layouts?.Factory.Panel ?? Array.Empty<string>()).ToList();
	}

	private void LoadCompany()
	{
		if (_layouts.Company is { } company)
		{
			LoadDraft(company);
			return;
		}

		// With no company layout the drafts are left unchanged.
		Notifier.Error(L["Lists.NoCompany"]);
	}

	private async Task SaveAsync(bool company = false)
	{
		var scope = company ? "company" : "user";

		// The chooser closes only after a successful save. On failure the draft stays open for
		// another try.
		if (await TryAsync(() => Api.PutAsync($"api/lists/{ListKey}/layouts/{scope}", DraftLayout()), "Lists.Saved"))
		{
			_chooserOpen = false;
			await TryAsync(LoadLayoutsAsync);
			await ApplyPositionAsync();
		}
	}

	private async Task DeleteAsync(bool company = false)
	{
		var scope = company ? "company" : "user";

		if (await TryAsync(() => Api.DeleteAsync($"api/lists/{ListKey}/layouts/{scope}"), "Lists.Deleted"))
		{
			_chooserOpen = false;
			await TryAsync(LoadLayoutsAsync);
		}
	}

	private async Task ExportAsync()
	{
		// Downloads the layout as drafted in the chooser.
		var json = JsonSerializer.Serialize(DraftLayout(), ExportJson);

		await JS.InvokeVoidAsync("prilenix.downloadText", $"{ListKey}.layout.json", json);
	}
}
