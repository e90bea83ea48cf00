using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Server;

/// <summary>Renders a stored printing form for a record identified by its Guid.</summary>
public interface IPrintRenderer
{
    /// <summary>Renders the form named by the definition for the record in the given language.</summary>
    Task<RenderedPrint> RenderAsync(string definition, Guid id, string language, CancellationToken cancellationToken = default);

    /// <summary>Why the form cannot be printed for the record; null when nothing holds it back, which is what the default reports.</summary>
    Task<PrintBlock?> CheckAsync(string definition, Guid id, CancellationToken cancellationToken = default) => Task.FromResult<PrintBlock?>(null);
}

/// <summary>A rendered print: its bytes, the file name and the content type it is served under.</summary>
public sealed record RenderedPrint(byte[] Content, string FileName, string ContentType);
