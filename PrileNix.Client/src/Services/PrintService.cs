/*
 * Fetches a PDF through the API, passes its bytes to JavaScript as an object URL, and reports the
 * URL and title to listeners through Changed. ShowAsync records the print definition and id and
 * loads that definition's variants, so ChooseVariantAsync can fetch the same document again with a
 * variant query. Each new PDF revokes the previous object URL before replacing it, DownloadAsync
 * saves whichever one is current, and CloseAsync clears all of this state.
 */
using System.Linq;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Printing;

namespace PrileNix.Client.Services;

public sealed class PrintService(IApiClient api, IJSRuntime js, INotifier notifier, IStringLocalizer localizer) : IPrintService
{
	private string? _url;
	private string? _definition;
	private Guid _id;

	public event Action<string?, string>? Changed;
	public IReadOnlyList<PrintVariantOptionDto> Variants { get; private set; } = [];
	public Guid? Variant { get; private set; }

	public async Task ShowAsync(string definition, Guid id, string title)
	{
		_definition = definition;
		_id = id;
		Variant = null;
		try
		{
			// If the variant lookup fails, the list is left empty and the document is still shown.
			Variants = await api.GetAsync<List<PrintVariantOptionDto>>($"api/print/{definition}/variants");
		}
		catch (ApiException)
		{
			Variants = [];
		}
		await ShowUrlAsync($"api/print/{definition}/{id}", title);
	}

	public Task ChooseVariantAsync(Guid? variant, string title)
	{
		Variant = variant;
		// Before any ShowAsync there is no document to fetch again, so only the selection changes.
		return _definition is null
			? Task.CompletedTask
			: ShowUrlAsync(
				$"api/print/{_definition}/{_id}" + (variant is { } value ? $"?variant={value}" : ""),
				title);
	}

	/// <summary>Shows a PDF served as a binary file — used for archived contracts, which are not print-engine output.</summary>
	public async Task ShowUrlAsync(string url, string title)
	{
		try
		{
			var pdf = await api.GetBytesAsync(url);
			// The old URL is released only after the fetch succeeds, so a failed request leaves
			// the previous document showing.
			await ReleaseAsync();
			var objectUrl = await js.InvokeAsync<string>("prilenix.createObjectUrl", pdf, "application/pdf");
			_url = objectUrl;
			Changed?.Invoke(_url, title);
		}
		catch (ApiException problem)
		{
			notifier.Error(problem.Error.Message);
		}
		catch (JSException)
		{
			notifier.Error(localizer["Error.unexpected"]);
		}
	}

	/// <summary>The file name follows the printed document, so a saved copy is recognisable.</summary>
	private static string FileName(string title) =>
		string.Join("_", title.Split(Path.GetInvalidFileNameChars().Append('/').Append(' ').ToArray(), StringSplitOptions.RemoveEmptyEntries)) is { Length: > 0 } safe
			? safe + ".pdf"
			: "document.pdf";

	public async Task DownloadAsync(string title)
	{
		if (_url is not null)
		{
			await js.InvokeVoidAsync("prilenix.downloadUrl", _url, FileName(title));
		}
	}

	public async Task CloseAsync()
	{
		_definition = null;
		Variants = [];
		Variant = null;
		await ReleaseAsync();
		// A null URL with an empty title tells listeners that nothing is shown any more.
		Changed?.Invoke(null, "");
	}

	private async Task ReleaseAsync()
	{
		if (_url is not null)
		{
			await js.InvokeVoidAsync("URL.revokeObjectURL", _url);
			_url = null;
		}
	}
}
