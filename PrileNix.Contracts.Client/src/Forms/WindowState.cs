namespace PrileNix.Contracts.Client.Forms;

/// <summary>A dialog's saved geometry as fractions of the viewport, or only that it was maximized.</summary>
public sealed record WindowState(double X, double Y, double Width, double Height, bool Maximized);
