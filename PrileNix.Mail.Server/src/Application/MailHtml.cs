/*
 * Sanitizes message HTML and reports whether any remote image was blocked. A PostProcessNode
 * handler rewrites inline cid: images from the supplied map, strips other remote image sources
 * unless showImages is set, and makes links open in a new tab. The handler writes to the captured
 * blocked flag while Sanitize runs.
 */
using Ganss.Xss;

namespace PrileNix.Mail.Server.Application;

/// <summary>Sanitizes email HTML.</summary>
public static class MailHtml
{
    public static (string Html, bool Blocked) Clean(string html, IReadOnlyDictionary<string, string> inlineImages, bool showImages)
    {
        var sanitizer = new HtmlSanitizer { AllowedSchemes = { "data", "cid", "mailto" }, AllowedTags = { "style" } };
        bool blocked = false;
        sanitizer.PostProcessNode += (_, e) =>
        {
            if (e.Node is not AngleSharp.Dom.IElement element) return;
            if (element.LocalName == "img")
            {
                var source = element.GetAttribute("src");
                // The scheme is cut and angle brackets trimmed, so "cid:<a1@x>" looks up "a1@x".
                // An unknown id leaves an empty src.
                if (source is not null && source.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
                    element.SetAttribute("src", inlineImages.GetValueOrDefault(source[4..].Trim('<', '>')) ?? "");
                else if (source is not null && !source.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && !showImages)
                {
                    // Reached only for sources that are neither cid: nor data: when showImages is
                    // false. The image keeps a placeholder alt text.
                    element.RemoveAttribute("src");
                    element.SetAttribute("alt", "[obraz]");
                    blocked = true;
                }
            }
            if (element.LocalName == "a") { element.SetAttribute("target", "_blank"); element.SetAttribute("rel", "noopener noreferrer"); }
        };
        // These allow the target and rel values that the handler sets on links.
        sanitizer.AllowedAttributes.Add("target");
        sanitizer.AllowedAttributes.Add("rel");
        // Tuple parts evaluate left to right, so blocked is read after Sanitize has run the
        // handler.
        return (sanitizer.Sanitize(html), blocked);
    }
}
