using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Albetro.LocalApi.Services;

/// <summary>
/// One parsed menu entry. PriceKurus is whole lira times 100, so it is always a multiple of 100;
/// image bytes and content type are either both set or both null.
/// </summary>
public sealed class ParsedMenuItem
{
    public string? Category { get; init; }
    public required string Name { get; init; }
    public long PriceKurus { get; init; }
    public string? Description { get; init; }
    public byte[]? ImageBytes { get; init; }
    public string? ImageContentType { get; init; }
}

/// <summary>
/// Parses a menu PDF into line items. PdfPig gives us every word with its font size
/// and position, so we group words into lines by vertical proximity, classify each
/// line by size and horizontal position (category heading, item name, price,
/// description), and pair each item with the nearest unclaimed image on the page,
/// measured vertically from the image's center to the item's name line.
/// </summary>
public static partial class MenuPdfImportParser
{
    const double NameMinSize = 8.5;     // names and prices are at least this size; descriptions are smaller
    const double CategoryMinSize = 13;  // category headings are at least this size
    const double TextColumnMinX = 100;  // lines starting left of this belong to the image column, not the text column
    const double ImageMatchTolerance = 40; // an image's visual center must be within this many points of an
                                        // item's name line to be considered "this item's image".

    public static IReadOnlyList<ParsedMenuItem> Parse(byte[] pdfBytes)
    {
        var items = new List<ParsedMenuItem>();

        // Category is declared outside the page loop so a heading on one page carries over to
        // items on the following pages until another heading appears.
        using var doc = PdfDocument.Open(pdfBytes);
        string? category = null;

        foreach (var page in doc.GetPages())
        {
            var lines = BuildLines(page);

            // Images are sorted top-down by vertical center; claimed[j] marks images already
            // paired, so each image goes to at most one item on the page.
            var allImages = page.GetImages()
                .Select(img => new { img, CenterY = img.BoundingBox.Bottom + (img.BoundingBox.Height / 2) })
                .OrderByDescending(x => x.CenterY)
                .ToList();
            var claimed = new bool[allImages.Count];

            int h = 0;
            for (int i = 0; ;)
            {
                // A large line containing "·" is a category heading; its first part is the category.
                // Headings are applied in page order up to the current line, so each item takes the
                // nearest heading above it.
                for (; h <= i && h < lines.Count; h++)
                    if (lines[h].Size >= CategoryMinSize && lines[h].Text.Contains('·'))
                        category = lines[h].Text.Split('·')[0].Trim();
                if (i >= lines.Count) break;

                // Lines that are not names (headings, stray prices, descriptions) are skipped one
                // at a time.
                if (!IsName(lines[i])) { i++; continue; }

                string name = lines[i].Text.Trim();
                double nameY = lines[i].Y;

                // Price: must be within this item's own block (before the next product name).
                long? price = null;
                int p = i + 1;
                for (; p < lines.Count; p++)
                {
                    if (TryParsePrice(lines[p].Text, out var v)) { price = v; break; }
                    if (IsName(lines[p])) break; // ran into the next item: no price for this one
                }
                // A name with no price before the next name is dropped, and scanning resumes on
                // the next line, so that next name is tried on its own.
                if (price is null) { i++; continue; }

                // Description: small-type lines between this item's price and the next name.
                var descParts = new List<string>();
                // The description starts after the price line, so small text between the name and
                // the price is not collected.
                int d = p + 1;
                while (d < lines.Count)
                {
                    if (IsDescription(lines[d])) { descParts.Add(lines[d].Text); d++; continue; }
                    if (IsName(lines[d])) break;
                    // Lines that are neither descriptions nor names, such as headings, extra
                    // prices or image-column text, are passed over without ending the block.
                    d++; // skip headings/footers inside the block
                }

                // Image: the closest not-yet-claimed image, if it is close enough to this
                // item's name line.
                byte[]? imageBytes = null;
                string? imageContentType = null;
                int chosen = -1;
                double chosenDy = double.MaxValue;
                for (int j = 0; j < allImages.Count; j++)
                {
                    if (claimed[j]) continue;
                    double dy = Math.Abs(allImages[j].CenterY - nameY);
                    // Strict less-than: on equal distances the earlier, higher image wins.
                    if (dy < chosenDy)
                    {
                        chosenDy = dy;
                        chosen = j;
                    }
                }
                // Only the single nearest free image is tested against the tolerance. If it is
                // farther than 40pt the item gets no image, even when another free image lies
                // within range.
                if (chosen >= 0 && chosenDy < ImageMatchTolerance)
                {
                    claimed[chosen] = true;
                    (imageBytes, imageContentType) = ExtractImage(allImages[chosen].img);
                }

                string? description =
                    string.Join(" ", descParts).Trim() is { Length: > 0 } desc ? desc : null;

                items.Add(new ParsedMenuItem
                {
                    Category = category,
                    Name = name,
                    PriceKurus = price.Value,
                    Description = description,
                    ImageBytes = imageBytes,
                    ImageContentType = imageContentType
                });

                // d is the next name line or the end of the page, so the next pass starts exactly
                // at the following item.
                i = d; // continue scanning after this item's block
            }
        }

        return items;
    }

    /// <summary>
    /// One text row: its text, the point size and left X of its first word, and its Y.
    /// </summary>
    sealed record Line(string Text, double Size, double Y, double X);

    /// <summary>
    /// Groups words into rows. Because words are sorted by descending Y, a row is every consecutive
    /// word within 3pt of the row's first word, which keeps lines from merging or splitting on
    /// small baseline jitter.
    /// </summary>
    static List<Line> BuildLines(Page page)
    {
        // Top-down: PdfPig uses PDF coordinates (origin bottom-left), so order by
        // descending Y so the first line is at the top of the page.
        var words = page.GetWords()
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .Select(w => new
            {
                Text = w.Text,
                Size = w.Letters.Count > 0 ? w.Letters[0].PointSize : 0,
                Y = w.BoundingBox.Bottom,
                X = w.BoundingBox.Left
            })
            .OrderByDescending(w => w.Y)
            .ToList();

        var lines = new List<Line>();
        int i = 0;
        while (i < words.Count)
        {
            // every word within one text row (Y within 3pt of the first word
            // of the row), laid out left to right
            double baseline = words[i].Y;
            var row = new List<(string Text, double Size, double X)>();
            // The loop always takes at least words[i] itself, so i advances on every pass and row
            // is never empty.
            for (; i < words.Count && Math.Abs(words[i].Y - baseline) < 3; i++)
                row.Add((words[i].Text, words[i].Size, words[i].X));
            // Sorted by X so the text reads left to right and row[0] is the leftmost word, whose
            // size and X classify the line.
            row.Sort((a, b) => a.X.CompareTo(b.X));

            lines.Add(new Line(string.Join(" ", row.Select(g => g.Text)),
                row[0].Size, baseline, row[0].X));
        }

        return lines;
    }

    // Item names are text-column lines between the name and heading sizes that are not prices.
    static bool IsName(Line l) =>
        l.X > TextColumnMinX && l.Size >= NameMinSize && l.Size < CategoryMinSize
        && !TryParsePrice(l.Text, out _);

    static bool IsDescription(Line l) => l.X > TextColumnMinX && l.Size < NameMinSize;

    /// <summary>
    /// Only digits and dots before "TL", so a decimal comma or a currency symbol makes the line
    /// fail to parse as a price.
    /// </summary>
    [GeneratedRegex(@"^([\d.]+)\s*TL$", RegexOptions.IgnoreCase)]
    private static partial Regex PriceRegex();

    /// <summary>
    /// Pulls an image's bytes + MIME type out of a PdfPig <c>IPdfImage</c>: the raw
    /// stream if it is JPEG or PNG, else its ASCII85-decoded form if that is, else
    /// PdfPig's own PNG conversion.
    /// </summary>
    static (byte[]? Bytes, string? ContentType) ExtractImage(IPdfImage image)
    {
        // Each step falls through on null or empty input, ending in (null, null) when no format is
        // recognised.
        byte[]? raw = image.RawBytes.ToArray();

        if (LooksJpeg(raw))
            return (raw, "image/jpeg");
        if (LooksPng(raw))
            return (raw, "image/png");

        byte[]? decoded = raw is { Length: > 0 } ? TryAscii85Decode(raw) : null;
        if (LooksJpeg(decoded))
            return (decoded, "image/jpeg");
        if (LooksPng(decoded))
            return (decoded, "image/png");

        // Fall back to PdfPig's own PNG conversion.
        try
        {
            // TryGetPng may throw on unsupported image data; the exception is swallowed so one bad
            // picture does not fail the whole import.
            if (image.TryGetPng(out byte[]? png) && png is { Length: > 0 })
                return (png, "image/png");
        }
        catch
        {
        }

        return (null, null);
    }

    static bool LooksJpeg(byte[]? b) =>
        b is { Length: >= 3 } && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;

    /// <summary>
    /// Only the first four signature bytes are compared, although at least eight are required.
    /// </summary>
    static bool LooksPng(byte[]? b) =>
        b is { Length: >= 8 } && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;

    /// <summary>
    /// Decodes an ASCII85 (base85) stream — five characters per four output bytes,
    /// <c>z</c> shorthand for four zero bytes, <c>~</c> ending the payload. Returns
    /// null if decoding fails.
    /// </summary>
    static byte[]? TryAscii85Decode(byte[] input)
    {
        try
        {
            var output = new List<byte>(input.Length * 4 / 5 + 16);
            var group = new int[5];
            int groupCount = 0;

            foreach (byte c in input)
            {
                if (c == (byte)'~') break; // EOD marker (end of stream)
                // 'z' counts as four zero bytes only at the start of a group; inside a group it is
                // out of range and skipped.
                if (c == (byte)'z' && groupCount == 0)
                {
                    output.AddRange(new byte[] { 0, 0, 0, 0 }); // 'z' = 4 zero bytes
                    continue;
                }
                // Whitespace and any other byte outside '!'..'u' are ignored.
                if (c < (byte)'!' || c > (byte)'u') continue;
                group[groupCount++] = c - (byte)'!';
                if (groupCount == 5)
                {
                    long n = 0;
                    // Five base-85 digits make one 32-bit value. For example, "!!!!#" is 0*85^4 +
                    // ... + 2 = 2, which becomes the bytes 00 00 00 02.
                    for (int i = 0; i < 5; i++) n = n * 85 + group[i];
                    output.Add((byte)((n >> 24) & 0xFF));
                    output.Add((byte)((n >> 16) & 0xFF));
                    output.Add((byte)((n >> 8) & 0xFF));
                    output.Add((byte)(n & 0xFF));
                    groupCount = 0;
                }
            }

            // final partial group: pad with 'u' (84) → decode to fewer output bytes
            if (groupCount > 0)
            {
                for (int i = groupCount; i < 5; i++) group[i] = 84;
                long n = 0;
                for (int i = 0; i < 5; i++) n = n * 85 + group[i];
                // k leftover characters yield k-1 bytes, so 2 characters give 1 byte. A single
                // leftover character adds nothing.
                for (int i = 0; i < groupCount - 1; i++)
                    output.Add((byte)((n >> (24 - 8 * i)) & 0xFF));
            }

            return output.ToArray();
        }
        catch
        {
            return null;
        }
    }

    // Prices look like "1.195 TL"; the dot is a thousands separator.
    static bool TryParsePrice(string text, out long priceKurus)
    {
        priceKurus = 0;
        var m = PriceRegex().Match(text.Trim());
        if (!m.Success) return false;

        // Whole lira: strip the thousands separators.
        string whole = m.Groups[1].Value.Replace(".", "");
        if (!long.TryParse(whole, out var lira)) return false;

        // "1.195 TL" gives lira 1195, which becomes 119500 kuruş. Digits-only strings that
        // long.TryParse rejects, such as "." or an overflowing number, return false.
        priceKurus = lira * 100;
        return true;
    }
}
