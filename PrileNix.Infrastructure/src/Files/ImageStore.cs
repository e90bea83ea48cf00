/*
 * Decodes an uploaded JPEG, PNG or WebP image with SkiaSharp and applies its encoded orientation.
 * It then re-encodes three WebP renditions bounded to 2048, 800 and 240 pixels and saves each one
 * as a public file through IFileStore. It returns the three content-addressed names and the size
 * of the largest rendition.
 */
using SkiaSharp;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Files;

public sealed class ImageStore(IFileStore files) : IImageStore
{
    /// <summary>
    /// The pixel count is checked before the bitmap is allocated, and width times height is
    /// computed as long so large dimensions cannot overflow int.
    /// </summary>
    private const long MaxPixels = 60_000_000;
    private const int Quality = 82;

    public async Task<StoredImage> SaveAsync(ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default)
    {
        // The size limit is 15 × 1024 × 1024 = 15,728,640 bytes. The 15 passed with the error
        // matches this megabyte limit.
        if (content.IsEmpty || content.Length > 15 * 1024 * 1024)
            throw new DomainException("image_invalid", 15);
        var (large, medium, small, width, height) = Process(content.ToArray());
        var name = await files.SaveAsync(large, "webp", FileVisibility.Public, cancellationToken);
        var mediumName = await files.SaveAsync(medium, "webp", FileVisibility.Public, cancellationToken);
        var smallName = await files.SaveAsync(small, "webp", FileVisibility.Public, cancellationToken);
        return new StoredImage(name, mediumName, smallName, width, height);
    }

    internal static (byte[] Large, byte[] Medium, byte[] Small, int Width, int Height) Process(byte[] content)
    {
        using var data = SKData.CreateCopy(content);
        using var codec = SKCodec.Create(data);
        // Create returns null for data it cannot recognise, and that is rejected with the same
        // error as unsupported formats and oversized images.
        if (codec is null || codec.EncodedFormat is not (SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Png or SKEncodedImageFormat.Webp) ||
            (long)codec.Info.Width * codec.Info.Height > MaxPixels)
            throw new DomainException("image_invalid", 15);
        // Every source format is decoded into premultiplied RGBA8888, which the resize and
        // orientation steps then share.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var bitmap = new SKBitmap(info);
        // IncompleteInput is accepted, so a truncated file still produces an image from whatever
        // pixels were decoded.
        if (codec.GetPixels(info, bitmap.GetPixels()) is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            throw new DomainException("image_invalid", 15);
        // Orientation is applied before resizing, so all renditions and the returned size reflect
        // how the image is displayed.
        using var source = Orient(bitmap, codec.EncodedOrigin);
        var large = Encode(source, 2048);
        var medium = Encode(source, 800);
        var small = Encode(source, 240);
        // The stored size is computed with the same Fit call used for the large rendition, so it
        // matches that file without decoding it.
        var (width, height) = Fit(source.Width, source.Height, 2048);
        return (large, medium, small, width, height);
    }

    private static byte[] Encode(SKBitmap source, int size)
    {
        var (width, height) = Fit(source.Width, source.Height, size);
        // When no scaling is needed, a copy is encoded; otherwise the image is resampled with the
        // Mitchell cubic filter.
        using var resized = width == source.Width && height == source.Height
            ? source.Copy()
            : source.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul), new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var image = SKImage.FromBitmap(resized);
        using var encoded = image.Encode(SKEncodedImageFormat.Webp, Quality);
        return encoded.ToArray();
    }

    internal static (int Width, int Height) Fit(int width, int height, int size)
    {
        // Images that already fit are never upscaled.
        if (width <= size && height <= size)
            return (width, height);
        // For example, 4000×3000 fitted to 2048 gives a scale of min(0.512, 0.683) = 0.512, which
        // yields 2048×1536. Max(1, …) keeps extreme shapes from rounding to zero: 10000×1 at 240
        // keeps a height of 1.
        var scale = Math.Min((double)size / width, (double)size / height);
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    private static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
    {
        // This returns a copy rather than the source because the caller disposes both bitmaps.
        if (origin == SKEncodedOrigin.TopLeft)
            return source.Copy();
        // These four origins involve a quarter turn, so the output swaps width and height.
        var swap = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var oriented = new SKBitmap(new SKImageInfo(swap ? source.Height : source.Width, swap ? source.Width : source.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(oriented);
        canvas.Clear(SKColors.Transparent);
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:
                // This mirrors the image horizontally about the centre of the canvas.
                canvas.Scale(-1, 1, oriented.Width / 2f, 0);
                break;
            case SKEncodedOrigin.BottomRight:
                canvas.RotateDegrees(180, oriented.Width / 2f, oriented.Height / 2f);
                break;
            case SKEncodedOrigin.BottomLeft:
                canvas.Scale(1, -1, 0, oriented.Height / 2f);
                break;
            case SKEncodedOrigin.LeftTop:
                // Canvas transforms compose so that the last call acts first on the drawing: the
                // source is flipped vertically, turned 90 degrees, then shifted right by the new
                // width back into view.
                canvas.Translate(oriented.Width, 0);
                canvas.RotateDegrees(90);
                canvas.Scale(1, -1, 0, source.Height / 2f);
                break;
            case SKEncodedOrigin.RightTop:
                // The source is turned 90 degrees clockwise and shifted right by the new width so
                // it lands inside the canvas.
                canvas.Translate(oriented.Width, 0);
                canvas.RotateDegrees(90);
                break;
            case SKEncodedOrigin.RightBottom:
                // The source is turned 270 degrees and shifted down by the new height so it lands
                // inside the canvas.
                canvas.Translate(0, oriented.Height);
                canvas.RotateDegrees(270);
                canvas.Scale(1, -1, 0, source.Height / 2f);
                break;
            case SKEncodedOrigin.LeftBottom:
                canvas.Translate(0, oriented.Height);
                canvas.RotateDegrees(270);
                break;
        }
        // The source is drawn at the origin under the accumulated matrix. The caller owns the
        // returned bitmap and must dispose it.
        canvas.DrawBitmap(source, 0, 0);
        canvas.Flush();
        return oriented;
    }
}
