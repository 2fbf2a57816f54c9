namespace Albetro.LocalApi.Printing;

public enum ReceiptTextAlignment
{
    Left,
    Center,
    Right
}

public enum ReceiptTextSize
{
    Normal,
    Large
}

/// <summary>
/// One logical receipt line before rasterizing. A line too wide for the paper wraps; wrapped rows
/// of a left-aligned line start under the text that follows VisualPrefix (so "2 x " stays a
/// hanging indent). TwoColumnRight is printed flush right on the first row, beside the text.
/// </summary>
public sealed record ReceiptRasterLine(
    string Text,
    ReceiptTextAlignment Alignment,
    bool Bold = false,
    ReceiptTextSize Size = ReceiptTextSize.Normal,
    string? TwoColumnRight = null,
    string? VisualPrefix = null);

/// <summary>
/// A 1-bit image, row-major, WidthBytes bytes per row, the leftmost pixel in the high bit of each
/// byte; a set bit is a printed (black) dot.
/// </summary>
public sealed record MonochromeRaster(int WidthBytes, int Height, byte[] Data);
