/*
 * Admin page that shows the license status to users who meet the core.license.view permission
 * policy. The localized title, heading and hint render right away. The status is loaded once from
 * api/license during initialization, and the details block appears only after it has arrived.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Client.Layout;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Licensing;

namespace PrileNix.Client.Pages.Admin;

[Authorize(Policy = "Permission:core.license.view")]
[Route("/admin/license")]
public class License : PluginComponentBase
{
    private LicenseStatusDto? _status;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, L["License.Title"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "h1");
        builder.AddContent(5, L["License.Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");

        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "app-message");
        builder.AddContent(9, L["License.AdminHint"].Value);
        builder.CloseElement();

        // Until the request completes, or if it returns null, _status stays null and
        // LicenseDetails is skipped; Blazor renders again once OnInitializedAsync's task finishes.
        if (_status is { } status)
        {
            builder.OpenComponent<LicenseDetails>(10);
            builder.AddComponentParameter(11, "Status", status);
            builder.CloseComponent();
        }
    }

    protected override Task OnInitializedAsync() => TryAsync(async () =>
    {
        // The call runs inside the base class's TryAsync wrapper.
        _status = await Api.GetAsync<LicenseStatusDto>("api/license");
    });
}
