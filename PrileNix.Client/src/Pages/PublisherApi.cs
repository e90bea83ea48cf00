namespace PrileNix.Client.Pages;

/// <summary>Limits of the publisher's licence service as the operator page enters them.</summary>
public static class PublisherApi
{
    /// <summary>The longest activation key the key field takes (the same 256 as the other operator fields).</summary>
    public const int MaxActivationKey = 256;
}
