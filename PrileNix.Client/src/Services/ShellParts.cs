using PrileNix.Client.Layout;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>The web shell's parts and pinned widgets.</summary>
public sealed class ShellParts : IShellParts {
	// mounted once per shell, above the route content
	public IReadOnlyList<Type> Top { get; } = [
		typeof(RequestBar), typeof(TrialBanner), typeof(TestDatabaseBanner),
		typeof(LicenseBanner), typeof(MaintenanceBanner), typeof(InsecureBanner),
		typeof(ConnectionOverlay)
	];

	// overlays mounted once per shell
	public IReadOnlyList<Type> Hosts { get; } = [
		typeof(ToastHost), typeof(BusyHost), typeof(NoticeHost), typeof(PrintPreviewHost)
	];
}
