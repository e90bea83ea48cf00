/*
 * Shows the signed-in account's profile card: customer name, email, second-factor method with
 * phone hint, remaining recovery codes, and a button to sign out everywhere. OnInitializedAsync
 * loads the profile once into _profile when the session is signed in, and RenderContent draws the
 * card only after that field is set. The card is passed as child content to RequireSignIn, while
 * the page title and heading render regardless. Signing out everywhere posts to the API, then
 * clears the local session and moves to the login page.
 */
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Portal.Pages;

[Route("/account")]
public class Account : PortalComponentBase
{
    /// <summary>
    /// Null until the profile request succeeds; while null the card is left out and only an error,
    /// if any, is rendered.
    /// </summary>
    private PortalProfileDto? _profile;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment title = content => content.AddContent(2, L["Sales.Portal.Account"]);

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", title);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L["Sales.Portal.Account"]);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenComponent<RequireSignIn>(7);
        // RenderContent is handed over as a delegate, so it runs only when RequireSignIn renders
        // its child content, and it reads _profile and Error at that moment.
        builder.AddAttribute(8, "ChildContent", new RenderFragment(RenderContent));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        if (_profile is { } profile)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "portal-card");

            builder.OpenElement(11, "p");
            builder.OpenElement(12, "strong");
            builder.AddContent(13, profile.CustomerName);
            builder.CloseElement();
            builder.AddMarkupContent(14, "<br>");
            builder.AddContent(15, profile.Email);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n            ");

            builder.OpenElement(17, "p");
            builder.AddContent(18, L["Sales.Portal.SecondFactor"]);
            builder.AddContent(19, ": ");
            // The resource key is built from the enum value's name, so a TwoFactor value named X
            // is looked up as Enum.PortalTwoFactor.X.
            builder.AddContent(20, L[$"Enum.PortalTwoFactor.{profile.TwoFactor}"]);
            builder.AddContent(21, " ");
            builder.AddContent(22, profile.PhoneHint);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n            ");

            builder.OpenElement(24, "p");
            // The count goes in as an argument to the localized text rather than being
            // concatenated, so each language's resource decides where the number appears.
            builder.AddContent(25, L["Sales.Portal.RecoveryCodesLeft", profile.RecoveryCodesLeft]);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n            ");

            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "portal-message");
            builder.AddContent(29, L["Sales.Portal.ChangePasswordHint"]);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n            ");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "portal-actions");
            builder.OpenElement(33, "a");
            builder.AddAttribute(34, "class", "portal-button secondary");
            builder.AddAttribute(35, "href", "login");
            builder.AddContent(36, L["Sales.Portal.FirstTimeOrForgot"]);
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n                ");
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "portal-button danger");
            // Disabled whenever the base class's Busy flag is true; Blazor leaves the attribute
            // out entirely when the value is false.
            builder.AddAttribute(41, "disabled", Busy);
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutEverywhereAsync));
            builder.AddContent(43, L["Sales.Portal.SignOutEverywhere"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        if (Error is not null)
        {
            builder.OpenElement(44, "p");
            builder.AddAttribute(45, "class", "portal-error");
            builder.AddAttribute(46, "role", "alert");
            builder.AddContent(47, Error);
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Without a session there is nothing to fetch, so the method returns with _profile still
        // null and no request is sent.
        if (!Session.IsSignedIn)
        {
            return;
        }

        await TryAsync(async () => { _profile = await Api.GetAsync<PortalProfileDto>($"{SalesPortalPlugin.Api}/me"); });
    }

    private async Task SignOutEverywhereAsync()
    {
        // The local session is cleared and the page left only when TryAsync reports success; on
        // failure the user stays here and the session is kept.
        if (await TryAsync(() => Api.PostAsync($"{SalesPortalPlugin.Api}/logout-all")))
        {
            await Session.SetAsync(null);
            Navigation.NavigateTo("login");
        }
    }
}
