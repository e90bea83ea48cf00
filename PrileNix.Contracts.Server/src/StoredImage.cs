namespace PrileNix.Contracts.Server;

/// <summary>
/// Relative paths of an image that was saved in several sizes.
/// </summary>
/// <param name="Large">Large image path.</param>
/// <param name="Medium">Medium image path.</param>
/// <param name="Small">Small image path.</param>
/// <param name="Width">Width of the image in pixels.</param>
/// <param name="Height">Height of the image in pixels.</param>
public sealed record StoredImage(string Large, string Medium, string Small, int Width, int Height);
