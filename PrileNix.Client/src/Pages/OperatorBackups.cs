/*
 * Operator page that lists database backups and lets the operator restore or delete them.
 * LoadAsync fetches the backup status and then the backup list into fields that BuildRenderTree
 * reads. Restore and delete ask the browser for confirmation, call OperatorClient and reload the
 * list. Failures from the API land in _error and successes in _message; both are shown above the
 * list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Grids;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;

namespace PrileNix.Client.Pages;

public class OperatorBackups : ComponentBase
{
	[Inject] private OperatorClient Operators { get; set; } = null!;
	[Inject] private IJSRuntime JS { get; set; } = null!;
	[Inject] private IStringLocalizer L { get; set; } = null!;

	private List<DatabaseBackupDto> _backups = new();
	private DatabaseBackupStatusDto? _status;
	private string? _error;
	private string? _message;

	/// <summary>
	/// Built once in the constructor and handed to the list on every render, so the action set
	/// never changes per row except through the restore action's when predicate.
	/// </summary>
	private readonly IReadOnlyList<ListAction<DatabaseBackupDto>> _actions;

	public OperatorBackups()
	{
		// Restore is offered only for rows whose FileExists is true; delete is offered for every
		// row.
		_actions =
		[
			SimpleListActions.Action<DatabaseBackupDto>("operator.backup.restore", "Operator.RestoreBackup", "e-icons e-undo", RestoreAsync, when: b => b.FileExists),
			SimpleListActions.Delete<DatabaseBackupDto>("operator.backup.delete", DeleteAsync),
		];
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "h2");
		builder.AddContent(1, L["Operator.Backups"].Value);
		builder.CloseElement();
		builder.AddMarkupContent(2, "\n");
		builder.OpenElement(3, "p");
		builder.AddAttribute(4, "class", "app-message");
		// The folder comes from the status; until the first load finishes, or when it fails, the
		// hint is formatted with an empty string.
		builder.AddContent(5, L["Operator.BackupsHint", _status?.Folder ?? ""].Value);
		builder.CloseElement();

		if (_error != null)
		{
			builder.OpenElement(6, "p");
			builder.AddAttribute(7, "class", "app-error");
			builder.AddAttribute(8, "role", "alert");
			builder.AddContent(9, _error);
			builder.CloseElement();
		}

		if (_message != null)
		{
			builder.OpenElement(10, "p");
			builder.AddAttribute(11, "class", "app-message");
			builder.AddAttribute(12, "role", "status");
			builder.AddContent(13, _message);
			builder.CloseElement();
		}

		builder.OpenComponent<SimpleList<DatabaseBackupDto>>(14);
		builder.AddComponentParameter(15, "Items", (IEnumerable<DatabaseBackupDto>)_backups);
		builder.AddComponentParameter(16, "Actions", _actions);
		builder.AddComponentParameter(17, "OnRefresh", new Func<Task>(LoadAsync));
		// Free-text search matches against title, key and file name joined with spaces.
		builder.AddComponentParameter(18, "SearchText",
			new Func<DatabaseBackupDto, string>(b => b.DatabaseTitle + " " + b.DatabaseKey + " " + b.FileName));
		builder.AddAttribute(19, "Columns", (RenderFragment)(columns =>
		{
			columns.OpenComponent<GridColumn>(20);
			columns.AddComponentParameter(21, "Field", "CreatedAt");
			columns.AddComponentParameter(22, "HeaderText", L["Operator.BackupCreated"].Value);
			columns.AddComponentParameter(23, "Width", "190");
			// Templates receive the row as object and cast it back to DatabaseBackupDto. The time
			// is converted to local time in short "g" format, and the creator is appended in
			// parentheses only when it is set.
			columns.AddAttribute(24, "Template", (RenderFragment<object>)(context => cell =>
			{
				var backup = (DatabaseBackupDto)context;
				cell.AddContent(25, backup.CreatedAt.ToLocalTime().ToString("g"));
				cell.AddContent(26, " ");
				cell.AddContent(27, backup.CreatedBy != null ? "(" + backup.CreatedBy + ")" : "");
			}));
			columns.CloseComponent();
			columns.AddMarkupContent(28, "\n        ");

			columns.OpenComponent<GridColumn>(29);
			columns.AddComponentParameter(30, "Field", "DatabaseTitle");
			columns.AddComponentParameter(31, "HeaderText", L["Operator.Database"].Value);
			columns.AddAttribute(32, "Template", (RenderFragment<object>)(context => cell =>
			{
				var backup = (DatabaseBackupDto)context;
				cell.AddContent(33, backup.DatabaseTitle);
				cell.AddContent(34, " (");
				cell.AddContent(35, backup.DatabaseKey);
				cell.AddContent(36, ", ");
				cell.AddContent(37, backup.ServerDatabase);
				cell.AddMarkupContent(38, ")\n            ");
			}));
			columns.CloseComponent();
			columns.AddMarkupContent(39, "\n        ");

			columns.OpenComponent<GridColumn>(40);
			// This column has no Field, so its content comes only from the Reason mapping.
			columns.AddComponentParameter(41, "HeaderText", L["Operator.BackupReason"].Value);
			columns.AddComponentParameter(42, "Width", "200");
			columns.AddAttribute(43, "Template", (RenderFragment<object>)(context => cell =>
			{
				cell.AddContent(44, Reason(((DatabaseBackupDto)context).Reason));
			}));
			columns.CloseComponent();
			columns.AddMarkupContent(45, "\n        ");

			columns.OpenComponent<GridColumn>(46);
			columns.AddComponentParameter(47, "Field", "FileName");
			columns.AddComponentParameter(48, "HeaderText", L["Operator.BackupFile"].Value);
			columns.AddAttribute(49, "Template", (RenderFragment<object>)(context => cell =>
			{
				var backup = (DatabaseBackupDto)context;
				cell.AddContent(50, backup.FileName);

				// Rows whose file is gone get a warning under the name, which matches restore
				// being hidden for them.
				if (!backup.FileExists)
				{
					cell.OpenElement(51, "div");
					cell.AddAttribute(52, "class", "app-error");
					cell.AddContent(53, L["Operator.BackupMissing"].Value);
					cell.CloseElement();
				}
			}));
			columns.CloseComponent();
			columns.AddMarkupContent(54, "\n        ");

			columns.OpenComponent<GridColumn>(55);
			columns.AddComponentParameter(56, "Field", "Size");
			columns.AddComponentParameter(57, "HeaderText", L["Operator.BackupSize"].Value);
			columns.AddComponentParameter(58, "Width", "120");
			columns.AddComponentParameter(59, "TextAlign", TextAlign.Center);
			columns.AddAttribute(60, "Template", (RenderFragment<object>)(context => cell =>
			{
				cell.AddContent(61, Size(((DatabaseBackupDto)context).Size));
			}));
			columns.CloseComponent();
		}));
		builder.CloseComponent();
	}

	protected override Task OnInitializedAsync() => LoadAsync();

	public async Task LoadAsync()
	{
		// Only the error is cleared here; _message is kept so that a restore success message
		// survives the reload that follows it.
		_error = null;

		try
		{
			// Status is fetched before the list, so if either call throws, _backups keeps its
			// previous contents.
			_status = await Operators.GetBackupStatusAsync();
			_backups = await Operators.GetBackupsAsync();
		}
		catch (ApiException e)
		{
			_error = e.Message;
		}

		// Re-renders explicitly because the list's OnRefresh and the action handlers call this
		// method too, not only initialization.
		StateHasChanged();
	}

	private async Task RestoreAsync(DatabaseBackupDto backup)
	{
		// Uses the browser prompt. The typed text is passed to RestoreBackupAsync with the backup
		// id, and a cancelled prompt (null) or blank input aborts before any state is touched.
		var intro = await JS.InvokeAsync<string?>("prompt",
			L["Operator.RestoreBackupConfirm", backup.DatabaseTitle, backup.CreatedAt.ToLocalTime().ToString("g"), backup.DatabaseKey].Value);

		if (string.IsNullOrWhiteSpace(intro))
		{
			return;
		}

		_error = null;
		_message = null;

		try
		{
			await Operators.RestoreBackupAsync(backup.Id, intro);
			_message = L["Operator.BackupRestored", backup.DatabaseTitle, backup.FileName].Value;
			await LoadAsync();
		}
		catch (ApiException e)
		{
			_error = e.Message;
		}
	}

	private async Task DeleteAsync(DatabaseBackupDto backup)
	{
		// Nothing is sent unless the browser confirm returns true; earlier messages are left as
		// they are.
		if (!await JS.InvokeAsync<bool>("confirm", L["Operator.BackupDeleteConfirm", backup.FileName].Value))
		{
			return;
		}

		try
		{
			await Operators.DeleteBackupAsync(backup.Id);
			await LoadAsync();
		}
		catch (ApiException e)
		{
			_error = e.Message;
		}
	}

	/// <summary>
	/// Maps the stored reason code to localized text. For example, "plugin:x" gives the plugin text
	/// with "x", "manual" and "before-restore" get their own text, and any other value falls back
	/// to the database text.
	/// </summary>
	private string Reason(string reason) =>
		reason.StartsWith("plugin:", StringComparison.Ordinal)
			? L["Operator.BackupReason.Plugin", reason["plugin:".Length..]]
			: reason == "manual"
				? L["Operator.BackupReason.Manual"]
				: reason == "before-restore"
					? L["Operator.BackupReason.BeforeRestore"]
					: L["Operator.BackupReason.Database"];

	/// <summary>
	/// Below 1 MiB the size is shown as whole KB with a floor of 1, so 500 bytes gives 1 KB and
	/// 5000 bytes gives 4 KB. Larger sizes are shown in MB to one decimal, so 1572864 bytes gives
	/// 1.5 MB.
	/// </summary>
	private static string Size(long bytes) => bytes < 1024 * 1024
		? $"{Math.Max(1, bytes / 1024)} KB"
		: $"{bytes / 1024d / 1024d:0.0} MB";
}
