using System.Threading.Tasks;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Client.Widgets;

/// <summary>Kafelek pulpitu: dostępność KSeF, oczekujące i odrzucone wysyłki, nowe faktury kosztowe.</summary>
public partial class KsefStatusWidget : DashboardWidgetBase
{
	/// <summary>
	/// Stays null until the first load returns; the markup shows the loading message while it is
	/// null.
	/// </summary>
	private KsefStatusDto? _status;

	protected override async Task LoadAsync()
		=> _status = await Api.GetAsync<KsefStatusDto>("api/ksef/status");
}
