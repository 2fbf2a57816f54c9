using SkiaSharp;

namespace Albetro.LocalApi.Printing;

/// <summary>
/// Draws receipt lines as a 1-bit image for an 80 mm printer (576 dots), so any Unicode text
/// (Turkish letters, "•") prints the same whatever code page the printer has. Text is drawn with
/// the system's sans-serif font, without anti-aliasing so every dot is either black or white.
/// </summary>
public sealed class WindowsUnicodeRasterizer
{
    private const int WidthDots = 576;
    private const float NormalTextSize = 24f;
    private const float LargeTextSize = 36f;
    private const string FontFamily = "Arial";

    public MonochromeRaster Render(IReadOnlyList<ReceiptRasterLine> lines)
    {
        var rows = new List<(SKFont Font, string Text, float X, string? Right)>();
        var fonts = new Dictionary<(bool Bold, ReceiptTextSize Size), SKFont>();
        try
        {
            var height = 0f;
            foreach (var line in lines)
            {
                if (!fonts.TryGetValue((line.Bold, line.Size), out var font))
                {
                    font = CreateFont(line.Bold, line.Size);
                    fonts[(line.Bold, line.Size)] = font;
                }

                var right = string.IsNullOrEmpty(line.TwoColumnRight) ? null : line.TwoColumnRight;
                var rightWidth = right is null ? 0f : font.MeasureText(right) + font.MeasureText("  ");
                var indent = line.Alignment == ReceiptTextAlignment.Left && !string.IsNullOrEmpty(line.VisualPrefix)
                    ? font.MeasureText(line.VisualPrefix)
                    : 0f;
                var wrapped = Wrap(line.Text, font, WidthDots - rightWidth, WidthDots - rightWidth - indent);
                for (var index = 0; index < wrapped.Count; index++)
                {
                    var text = wrapped[index];
                    var width = font.MeasureText(text);
                    var x = line.Alignment switch
                    {
                        ReceiptTextAlignment.Center => (WidthDots - rightWidth - width) / 2f,
                        ReceiptTextAlignment.Right => WidthDots - rightWidth - width,
                        _ => index == 0 ? 0f : indent
                    };
                    rows.Add((font, text, Math.Max(0f, x), index == 0 ? right : null));
                    height += font.Spacing;
                }
            }

            var heightDots = (int)Math.Ceiling(height);
            var widthBytes = WidthDots / 8;
            if (heightDots == 0) return new MonochromeRaster(widthBytes, 0, []);

            using var bitmap = new SKBitmap(new SKImageInfo(WidthDots, heightDots, SKColorType.Gray8, SKAlphaType.Opaque));
            using (var canvas = new SKCanvas(bitmap))
            using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false })
            {
                canvas.Clear(SKColors.White);
                var top = 0f;
                foreach (var row in rows)
                {
                    var baseline = top - row.Font.Metrics.Ascent;
                    canvas.DrawText(row.Text, row.X, baseline, SKTextAlign.Left, row.Font, paint);
                    if (row.Right is not null)
                        canvas.DrawText(row.Right, WidthDots - row.Font.MeasureText(row.Right), baseline, SKTextAlign.Left, row.Font, paint);
                    top += row.Font.Spacing;
                }
            }

            var pixels = bitmap.GetPixelSpan();
            var data = new byte[widthBytes * heightDots];
            for (var y = 0; y < heightDots; y++)
            {
                var rowOffset = y * bitmap.RowBytes;
                for (var x = 0; x < WidthDots; x++)
                {
                    if (pixels[rowOffset + x] < 128)
                        data[(y * widthBytes) + (x / 8)] |= (byte)(0x80 >> (x % 8));
                }
            }

            return new MonochromeRaster(widthBytes, heightDots, data);
        }
        finally
        {
            foreach (var font in fonts.Values) font.Dispose();
        }
    }

    private static SKFont CreateFont(bool bold, ReceiptTextSize size)
    {
        var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        var typeface = SKTypeface.FromFamilyName(FontFamily, style) ?? SKTypeface.Default;
        // Where Arial is missing the font manager falls back to its default family in the regular
        // face only; the bold face of that family is asked for by name.
        if (bold && !typeface.IsBold) typeface = SKTypeface.FromFamilyName(typeface.FamilyName, style) ?? typeface;
        return new SKFont(typeface, size == ReceiptTextSize.Large ? LargeTextSize : NormalTextSize)
        {
            Edging = SKFontEdging.Alias,
            // A family without a bold face is thickened instead.
            Embolden = bold && !typeface.IsBold
        };
    }

    /// <summary>
    /// Greedy word wrap: the first row may use firstWidth, later rows nextWidth. A word wider than
    /// a whole row is split between characters.
    /// </summary>
    private static List<string> Wrap(string text, SKFont font, float firstWidth, float nextWidth)
    {
        var rows = new List<string>();
        string? current = null;
        foreach (var word in text.Split(' '))
        {
            // Splitting on single spaces keeps leading spaces as empty words, so an indent such
            // as "  Not: " survives on the first row.
            var candidate = current is null ? word : $"{current} {word}";
            if (font.MeasureText(candidate) <= (rows.Count == 0 ? firstWidth : nextWidth))
            {
                current = candidate;
                continue;
            }

            if (!string.IsNullOrWhiteSpace(current))
            {
                rows.Add(current);
                current = null;
            }

            // The word starts a new row; cut it while even a whole row cannot hold it.
            var rest = word;
            while (rest.Length > 1 && font.MeasureText(rest) > (rows.Count == 0 ? firstWidth : nextWidth))
            {
                var fit = rest.Length - 1;
                while (fit > 1 && font.MeasureText(rest[..fit]) > (rows.Count == 0 ? firstWidth : nextWidth)) fit--;
                rows.Add(rest[..fit]);
                rest = rest[fit..];
            }

            current = rest;
        }

        rows.Add(current ?? string.Empty);
        return rows;
    }
}
