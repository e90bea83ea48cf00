/*
 * Shows the license status supplied by the parent and maps each license state to a badge CSS
 * class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace PrileNix.Client.Layout;

/// <summary>
/// Szczegóły licencji i lista wtyczek.
/// </summary>
public partial class LicenseDetails : ComponentBase
{
    [Inject] IStringLocalizer L { get; set; } = null!;

    /// <summary>Stan licencji aplikacji.</summary>
    [Parameter, EditorRequired] public Contracts.Licensing.LicenseStatusDto Status { get; set; } = null!;

    /// <summary>
    /// Active, Grace and ReadOnly map to the success, warning and danger classes; any other state
    /// gets an empty class string.
    /// </summary>
    static string Badge(Contracts.Licensing.LicenseState state) => state switch
    {
        Contracts.Licensing.LicenseState.Active => "app-badge-success",
        Contracts.Licensing.LicenseState.Grace => "app-badge-warning",
        Contracts.Licensing.LicenseState.ReadOnly => "app-badge-danger",
        _ => ""
    };
}
