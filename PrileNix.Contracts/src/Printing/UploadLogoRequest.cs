namespace PrileNix.Contracts.Printing
{
    /// <summary>
    /// Logo wgrywane jako Data-URL (<c>data:image/png;base64,...</c>).
    /// </summary>
    public sealed record UploadLogoRequest(string DataUrl);
}
