/*
 * Shows this installation's license status and lets an operator activate a license online, refresh
 * it, switch the heartbeat on or off, disconnect it, or install one from an uploaded file. The
 * status is fetched once in OnInitializedAsync through OperatorClient, and every action then
 * replaces _status with the DTO the server returns, so the page always shows the server's latest
 * answer. The render tree is built by hand, and _open chooses between a one-line summary and the
 * full details. Actions run through RunAsync (the upload repeats its steps), which sets _busy to
 * disable the controls, clears old feedback and turns an ApiException into _error.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using PrileNix.Client.Layout;
using PrileNix.Client.Services;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Licensing;

namespace PrileNix.Client.Pages;

public class OperatorLicense : ComponentBase
{
	/// <summary>
	/// Starts out null despite default!, and BuildRenderTree only draws status content once this
	/// holds a value, so when loading fails the page shows just the header and the error.
	/// </summary>
	private LicenseStatusDto _status = default!;
	/// <summary>
	/// Backs the two activation text boxes through their ValueChanged callbacks; it is replaced
	/// with a new instance after a successful activation so the fields clear.
	/// </summary>
	private ActivateOnlineLicenseRequest _activation = new();
	/// <summary>
	/// True shows RenderDetails, false shows RenderSummary; the header button flips it and
	/// OnInitializedAsync sets its first value.
	/// </summary>
	private bool _open;
	/// <summary>
	/// While true, the action buttons, the heartbeat checkbox and the file input are disabled, so a
	/// second request cannot start before the first returns.
	/// </summary>
	private bool _busy;
	private string? _error;
	private string? _message;

	[Inject] private OperatorClient Operators { get; set; } = default!;
	[Inject] private IStringLocalizer L { get; set; } = default!;

	/// <summary>
	/// Sequence numbers are hard-coded so diffing can match frames between renders; each branch
	/// keeps its own range (summary 13–31, details 32–144, feedback 145–152), so any new frame
	/// needs a number not used elsewhere.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "section");
		builder.AddAttribute(1, "class", "app-fieldset");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "app-page-header");
		builder.OpenElement(4, "h2");
		builder.AddContent(5, L["License.Title"].Value);
		builder.CloseElement();
		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "app-actions");
		builder.OpenComponent<SfButton>(9);
		// The callback is created with this as receiver, so the component re-renders after the
		// toggle and the button text switches between the Hide and Show keys.
		builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = !_open; }));
		builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
			content.AddContent(12, L[_open ? "License.Hide" : "License.Show"].Value)));
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();

		if (_status is { } status)
		{
			if (!_open)
			{
				RenderSummary(builder, status);
			}
			else
			{
				RenderDetails(builder, status);
			}
		}

		if (_message != null)
		{
			builder.OpenElement(145, "p");
			builder.AddAttribute(146, "class", "app-message");
			builder.AddAttribute(147, "role", "status");
			builder.AddContent(148, _message);
			builder.CloseElement();
		}

		if (_error != null)
		{
			builder.OpenElement(149, "p");
			builder.AddAttribute(150, "class", "app-error");
			builder.AddAttribute(151, "role", "alert");
			builder.AddContent(152, _error);
			builder.CloseElement();
		}

		builder.CloseElement();
	}

	private void RenderSummary(RenderTreeBuilder builder, LicenseStatusDto status)
	{
		builder.OpenElement(13, "p");
		builder.AddAttribute(14, "class", "app-message");
		builder.OpenElement(15, "span");
		builder.AddAttribute(16, "class", "app-badge");
		// The localization key comes from the enum's name, so a State of Active looks up
		// "Enum.LicenseState.Active".
		builder.AddContent(17, L["Enum.LicenseState." + status.State].Value);
		builder.CloseElement();
		builder.AddContent(19, status.License?.CustomerName);
		if (status.License?.ExpiresOn is DateOnly expiresOn)
		{
			builder.OpenElement(20, "span");
			builder.AddMarkupContent(21, " · ");
			builder.AddContent(22, expiresOn.ToString("d"));
			builder.CloseElement();
		}
		builder.AddMarkupContent(23, " · ");
		builder.AddContent(24, L["License.Installation"].Value);
		builder.AddContent(25, ": ");
		builder.OpenElement(26, "code");
		builder.AddAttribute(27, "class", "app-code");
		builder.AddContent(28, status.InstallationId);
		builder.CloseElement();
		// The online badge appears only when connected; Warn picks the warning class and the
		// "Offline" text, otherwise the success class and "Connected".
		if (status.Online is { Connected: true } online)
		{
			builder.OpenElement(29, "span");
			builder.AddAttribute(30, "class", "app-badge " + (online.Warn ? "app-badge-warning" : "app-badge-success"));
			builder.AddContent(31, L[online.Warn ? "License.Online.Offline" : "License.Online.Connected"].Value);
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	private void RenderDetails(RenderTreeBuilder builder, LicenseStatusDto status)
	{
		builder.OpenComponent<LicenseDetails>(32);
		builder.AddComponentParameter(33, "Status", status);
		builder.CloseComponent();

		builder.OpenElement(34, "h3");
		builder.AddContent(35, L["License.Online.Title"].Value);
		builder.CloseElement();

		// A connected online license gets the management panel; in every other case the activation
		// form is shown instead.
		if (status.Online is { Connected: true } online)
		{
			RenderOnline(builder, online);
		}
		else
		{
			RenderActivation(builder, status);
		}

		builder.OpenElement(134, "h3");
		builder.AddContent(135, L["License.FileTitle"].Value);
		builder.CloseElement();
		builder.OpenElement(137, "p");
		builder.AddAttribute(138, "class", "app-message");
		builder.AddContent(139, L["License.UploadHint"].Value);
		builder.CloseElement();
		// The file upload is always offered below the online section, whether or not an online
		// license is connected.
		builder.OpenComponent<InputFile>(141);
		builder.AddAttribute(142, "accept", ".tfclicense,.json,.txt");
		builder.AddComponentParameter(143, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadAsync));
		builder.AddAttribute(144, "disabled", _busy);
		builder.CloseComponent();
	}

	private void RenderOnline(RenderTreeBuilder builder, OnlineLicenseStatusDto online)
	{
		builder.OpenElement(36, "div");
		builder.AddAttribute(37, "class", "app-summary");

		builder.OpenElement(38, "div");
		builder.OpenElement(39, "span");
		builder.AddAttribute(40, "class", "app-label");
		builder.AddContent(41, L["License.Online.Server"].Value);
		builder.CloseElement();
		builder.AddContent(42, online.Server ?? "-");
		builder.CloseElement();

		builder.OpenElement(44, "div");
		builder.OpenElement(45, "span");
		builder.AddAttribute(46, "class", "app-label");
		builder.AddContent(47, L["License.Online.ConnectedAt"].Value);
		builder.CloseElement();
		builder.AddContent(48, LocalTime(online.ConnectedAt));
		builder.CloseElement();

		builder.OpenElement(50, "div");
		builder.OpenElement(51, "span");
		builder.AddAttribute(52, "class", "app-label");
		builder.AddContent(53, L["License.Online.LastCheck"].Value);
		builder.CloseElement();
		builder.AddContent(54, LocalTime(online.LastCheckAt) ?? "-");
		builder.CloseElement();

		builder.OpenElement(56, "div");
		builder.OpenElement(57, "span");
		builder.AddAttribute(58, "class", "app-label");
		builder.AddContent(59, L["License.Online.LastSuccessLabel"].Value);
		builder.CloseElement();
		builder.AddContent(60, LocalTime(online.LastSuccessAt) ?? "-");
		builder.CloseElement();

		builder.CloseElement();

		if (online.LastError is { } lastError)
		{
			builder.OpenElement(61, "p");
			builder.AddAttribute(62, "class", online.Warn ? "app-error" : "app-message");
			// LastError is turned into the key "Error.<code>", and the server name is passed as a
			// format argument, or an empty string when there is none.
			builder.AddContent(63, L["Error." + lastError, online.Server ?? ""].Value);
			builder.CloseElement();
		}

		// The offline-days line needs both a warning state and a known day count; OfflineDays
		// alone shows nothing.
		if (online.Warn && online.OfflineDays is int offlineDays)
		{
			builder.OpenElement(64, "p");
			builder.AddAttribute(65, "class", "app-error");
			builder.AddContent(66, L["License.Online.OfflineDays", offlineDays].Value);
			builder.CloseElement();
		}

		builder.OpenElement(67, "div");
		builder.AddAttribute(68, "class", "app-field");
		builder.OpenComponent<SfCheckBox<bool>>(69);
		// Checked comes from the server's status and not from local state, so after
		// SetHeartbeatAsync returns, the box shows whatever the server stored.
		builder.AddComponentParameter(70, "Checked", online.Heartbeat);
		builder.AddComponentParameter(71, "Disabled", _busy);
		builder.AddComponentParameter(72, "ValueChange", EventCallback.Factory.Create<ChangeEventArgs<bool>>(this, e => SetHeartbeatAsync(e.Checked)));
		builder.AddComponentParameter(73, "Label", L["License.Heartbeat"].Value);
		builder.CloseComponent();
		builder.OpenElement(75, "p");
		builder.AddAttribute(76, "class", "app-message");
		builder.AddContent(77, L["License.HeartbeatHint"].Value);
		builder.CloseElement();
		if (online.Heartbeat)
		{
			builder.OpenElement(78, "p");
			// The sent line stays visible when a heartbeat failed, but switches to the error style
			// and adds the localized error after a dash.
			builder.AddAttribute(79, "class", online.HeartbeatError == null ? "app-message" : "app-error");
			builder.AddContent(80, L["License.HeartbeatSent", LocalTime(online.HeartbeatSentAt) ?? "-"].Value);
			if (online.HeartbeatError is { } heartbeatError)
			{
				builder.AddContent(81, " – " + L["Error." + heartbeatError, online.Server ?? ""].Value);
			}
			builder.CloseElement();
		}
		builder.CloseElement();

		builder.OpenElement(83, "div");
		builder.AddAttribute(84, "class", "app-actions");
		builder.OpenComponent<SfButton>(85);
		builder.AddComponentParameter(86, "CssClass", "e-primary");
		builder.AddComponentParameter(87, "Disabled", _busy);
		builder.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
		builder.AddAttribute(89, "ChildContent", (RenderFragment)(content =>
			content.AddContent(90, L["License.Online.Refresh"].Value)));
		builder.CloseComponent();
		builder.OpenComponent<SfButton>(92);
		builder.AddComponentParameter(93, "CssClass", "e-flat");
		builder.AddComponentParameter(94, "Disabled", _busy);
		builder.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DisconnectAsync));
		builder.AddAttribute(96, "ChildContent", (RenderFragment)(content =>
			content.AddContent(97, L["License.Online.Disconnect"].Value)));
		builder.CloseComponent();
		builder.CloseElement();
	}

	private void RenderActivation(RenderTreeBuilder builder, LicenseStatusDto status)
	{
		builder.OpenElement(98, "p");
		builder.AddAttribute(99, "class", "app-message");
		builder.AddContent(100, L["License.Online.Hint"].Value);
		builder.CloseElement();

		builder.OpenElement(102, "div");
		builder.AddAttribute(103, "class", "app-form-grid");

		builder.OpenElement(104, "div");
		builder.AddAttribute(105, "class", "app-field");
		builder.OpenElement(106, "label");
		builder.AddContent(107, L["License.Online.ActivationKey"].Value);
		builder.CloseElement();
		builder.OpenComponent<SfTextBox>(109);
		// The key's length is capped at the contract's PublisherApi.MaxActivationKey.
		builder.AddComponentParameter(110, "MaxLength", PublisherApi.MaxActivationKey);
		builder.AddComponentParameter(111, "Value", _activation.ActivationKey);
		builder.AddComponentParameter(112, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _activation.ActivationKey = value; }));
		// The expression names the bound property, which a two-way bound input expects alongside
		// Value and ValueChanged.
		builder.AddComponentParameter(113, "ValueExpression", (Expression<Func<string>>)(() => _activation.ActivationKey));
		builder.CloseComponent();
		builder.CloseElement();

		builder.OpenElement(115, "div");
		builder.AddAttribute(116, "class", "app-field");
		builder.OpenElement(117, "label");
		builder.AddContent(118, L["License.Online.Server"].Value);
		builder.CloseElement();
		builder.OpenComponent<SfTextBox>(120);
		// When the server already knows an online server, it is shown as the placeholder.
		builder.AddComponentParameter(121, "Placeholder", status.Online?.Server ?? "https://…");
		builder.AddComponentParameter(122, "Value", _activation.Server);
		builder.AddComponentParameter(123, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _activation.Server = value; }));
		builder.AddComponentParameter(124, "ValueExpression", (Expression<Func<string>>)(() => _activation.Server));
		builder.CloseComponent();
		builder.CloseElement();

		builder.CloseElement();

		builder.OpenElement(126, "div");
		builder.AddAttribute(127, "class", "app-actions");
		builder.OpenComponent<SfButton>(128);
		builder.AddComponentParameter(129, "CssClass", "e-primary");
		// Activation also stays disabled while the key is empty or only whitespace, so a blank key
		// is never sent.
		builder.AddComponentParameter(130, "Disabled", _busy || string.IsNullOrWhiteSpace(_activation.ActivationKey));
		builder.AddComponentParameter(131, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ActivateAsync));
		builder.AddAttribute(132, "ChildContent", (RenderFragment)(content =>
			content.AddContent(133, L["License.Online.Activate"].Value)));
		builder.CloseComponent();
		builder.CloseElement();
	}

	/// <summary>
	/// Returns null for a null input so callers can fall back to "-"; "g" gives the current
	/// culture's short date and time after converting to local time.
	/// </summary>
	private static string? LocalTime(DateTimeOffset? value) => value?.ToLocalTime().ToString("g");

	protected override async Task OnInitializedAsync()
	{
		try
		{
			_status = await Operators.GetLicenseAsync();
			// A license that is not Active opens the details so the activation and upload controls
			// are visible at once; an Active one starts collapsed.
			_open = _status.State != LicenseState.Active;
		}
		catch (ApiException e)
		{
			_error = e.Message;
		}
	}

	private Task ActivateAsync() => RunAsync(async () =>
	{
		_status = await Operators.ActivateOnlineLicenseAsync(_activation);
		// Reached only when the call did not throw, so after an ApiException the typed key and
		// server stay in the form for another try.
		_activation = new ActivateOnlineLicenseRequest();
		// The server can answer without throwing but still report LastError; in that case no
		// success message is set.
		return _status.Online?.LastError is null ? L["License.Online.Activated"].Value : null;
	});

	private Task RefreshAsync() => RunAsync(async () =>
	{
		_status = await Operators.RefreshOnlineLicenseAsync();
		return _status.Online?.LastError is null ? L["License.Online.Refreshed"].Value : null;
	});

	private Task SetHeartbeatAsync(bool enabled) => RunAsync(async () =>
	{
		_status = await Operators.SetHeartbeatAsync(enabled);
		// Returning null means a heartbeat change shows no message; the checkbox state reflects
		// the outcome.
		return null;
	});

	private Task DisconnectAsync() => RunAsync(async () =>
	{
		_status = await Operators.DisconnectOnlineLicenseAsync();
		return L["License.Online.Disconnected"].Value;
	});

	/// <summary>
	/// Busy is set and old feedback cleared before the await, so the render made while the call is
	/// pending shows disabled controls and no stale text. The action's returned string becomes
	/// _message. Only ApiException becomes _error; any other exception propagates, though finally
	/// still clears _busy.
	/// </summary>
	private async Task RunAsync(Func<Task<string?>> action)
	{
		_busy = true;
		_error = null;
		_message = null;
		try
		{
			_message = await action();
		}
		catch (ApiException e)
		{
			_error = e.Message;
		}
		finally
		{
			_busy = false;
		}
	}

	private async Task UploadAsync(InputFileChangeEventArgs args)
	{
		_busy = true;
		_error = null;
		_message = null;
		try
		{
			// Files are limited to 256 KiB; going over the limit makes the read throw IOException,
			// and any IOException is reported with the FileTooLarge text.
			using var stream = args.File.OpenReadStream(maxAllowedSize: 256 * 1024);
			using var reader = new StreamReader(stream);
			// The file's whole text is sent as a single string, and the returned status replaces
			// the current one, just as in the online actions.
			_status = await Operators.InstallLicenseAsync(await reader.ReadToEndAsync());
			// The localized string converts implicitly to string here; an ApiException thrown
			// before this line leaves _message null.
			_message = L["License.Installed"];
		}
		catch (ApiException e)
		{
			_error = e.Message;
		}
		catch (IOException)
		{
			_error = L["License.FileTooLarge"];
		}
		finally
		{
			_busy = false;
		}
	}
}
