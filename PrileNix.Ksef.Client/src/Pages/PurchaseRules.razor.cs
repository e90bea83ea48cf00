/*
 * Lists the KSeF purchase classification rules fetched from the API, with an Add ribbon action and
 * per-row Edit and Delete actions. Add and Edit open the same dialog. The actions are built in the
 * constructor but read _dialog only when invoked, so the dialog reference must be set by then.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Grids;
using PrileNix.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Client.Pages;

/// <summary>Reguły klasyfikacji zakupów KSeF.</summary>
[Authorize(Policy = "Permission:ksef.import")]
[Route("/ksef/purchase-rules")]
public partial class PurchaseRules : PluginComponentBase
{
	/// <summary>
	/// Starts empty so the grid has a non-null list before the first fetch completes.
	/// </summary>
	private List<KsefPurchaseRuleDto> _rules = new();
	private PurchaseRuleDialog? _dialog;

	private readonly IReadOnlyList<RibbonAction> _ribbon;

	private readonly IReadOnlyList<ListAction<KsefPurchaseRuleDto>> _actions;

	public PurchaseRules()
	{
		// Add passes null to OpenAsync, while Edit passes the selected row.
		_ribbon = new[]
		{
			RibbonAction.Create("ksef.purchase-rule.new", "Common.Add",
				() => _dialog!.OpenAsync(null), "finance.costs.manage")
		};

		_actions = new[]
		{
			SimpleListActions.Edit<KsefPurchaseRuleDto>("ksef.purchase-rule.edit",
				r => _dialog!.OpenAsync(r), "finance.costs.manage"),
			SimpleListActions.Delete<KsefPurchaseRuleDto>("ksef.purchase-rule.delete",
				async r => { await DeleteAsync(r); StateHasChanged(); },
				"Common.DeleteConfirm", "finance.costs.manage")
		};
	}

	protected override Task OnInitializedAsync() => LoadAsync();

	private Task LoadAsync()
		=> TryAsync(async () =>
			_rules = await Api.GetAsync<List<KsefPurchaseRuleDto>>("api/ksef/purchase-rules"));

	private async Task DeleteAsync(KsefPurchaseRuleDto rule)
	{
		// The list is reloaded only when TryAsync reports that the delete succeeded.
		if (await TryAsync(() => Api.DeleteAsync($"api/ksef/purchase-rules/{rule.Id}"), "Common.Deleted"))
		{
			await LoadAsync();
		}
	}
}
