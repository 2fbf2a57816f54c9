/*
 * Extracts menu items (name, price, category) from PDF bytes using the position and font size of
 * each word. Each page's words are grouped into rows by vertical position and split into segments
 * at wide horizontal gaps. When priced items reveal two or more column starts, rows are regrouped
 * so each column is read top to bottom before the next, and a row with an item crossing a column
 * boundary first flushes the buffered columns. Parse then walks the lines in page order: a line
 * ending in a price becomes an item under the current category, and an unpriced line clearly
 * larger than the most common font size replaces the category, which carries across pages.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Sektör-bağımsız, konum tabanlı menü parse'ı: fiyatla biten satırın önündeki metin ürün adı,
/// gövdeden büyük fontlu fiyatsız satırlar kategori başlığı. Çok kolonlu sayfalarda her kolon
/// kendi içinde okunur.
/// </summary>
public static partial class MenuPdfGenericParser
{
    private const int MaxNameLength = 80;
    private const int MaxPriceLineLength = 200;
    private const int MaxPages = 200;
    // İki kelime arası boşluk/karakter boyu bunu geçerse kelime-segmenti (kolon) sınırı.
    private const double SegmentGapEm = 1.2;
    // Aynı kolon için sol koordinat tolerans (pt).
    private const double ColumnTolerance = 8;
    // Kolon başlangıçları en az sayfa genişliğinin bu oranı kadar ayrı olmalı.
    private const double ColumnGapRatio = 0.2;
    private const int MinItemsPerColumn = 2;

    /// <summary>
    /// Matches a price at the end of the text, with an optional ₺/TL/TRY before or after it. The
    /// number is either grouped in thousands with dot, comma or space, or plain digits, with an
    /// optional 1–2 digit fraction; for example "Çay 15 TL" gives num "15" and cur2 "TL". The 100
    /// is the match timeout in milliseconds.
    /// </summary>
    [GeneratedRegex(@"(?:(?<cur>₺|TL|TRY)\s*)?(?<num>\d{1,3}(?:[.,\s]\d{3})*(?:[.,]\d{1,2})?|\d+(?:[.,]\d{1,2})?)\s*(?<cur2>₺|TL|TRY)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex TrailingPriceRegex();

    /// <summary>
    /// Matches a trailing run of three or more dots, middle dots, bullets, hyphens, underscores or
    /// spaces, such as a dot leader between name and price.
    /// </summary>
    [GeneratedRegex(@"[.·•\-_\s]{3,}$", RegexOptions.CultureInvariant)]
    private static partial Regex LeaderTailRegex();

    public static IReadOnlyList<ParsedMenuItem> Parse(byte[] pdfBytes)
    {
        using var doc = PdfDocument.Open(pdfBytes);
        // Each page is turned into lines separately so columns never mix across pages; only the
        // first MaxPages pages are read.
        var pages = doc.GetPages().Take(MaxPages).Select(BuildLines).ToList();
        // En yaygın font boyu gövde; gövdeden belirgin büyük boy kategori başlığı sayılır.
        var allLines = pages.SelectMany(x => x).ToList();
        if (allLines.Count == 0)
        {
            return Array.Empty<ParsedMenuItem>();
        }
        var bodySize = MostCommonSize(allLines);
        // For example, body 10 pt gives a heading threshold of 11.5 pt.
        var headingSize = bodySize * 1.15;

        var items = new List<ParsedMenuItem>();
        // Stays null until the first heading, so items before any heading have no category.
        string? category = null;
        foreach (var page in pages)
        {
            foreach (var line in page)
            {
                var text = line.Text.Trim();
                if (text.Length > MaxPriceLineLength || text.Length == 0)
                {
                    continue;
                }

                if (TryReadPrice(text, out var productName, out var kurus))
                {
                    if (productName.Length > MaxNameLength || productName.Length == 0)
                    {
                        continue;
                    }
                    // Zero prices are dropped, as are price lines set smaller than 90% of the body
                    // size (below 9 pt for a 10 pt body), which are likely footnotes.
                    if (kurus <= 0 || line.Size < bodySize * 0.9)
                    {
                        continue;
                    }

                    items.Add(new ParsedMenuItem
                    {
                        Category = category,
                        Name = productName,
                        PriceKurus = kurus,
                    });
                    continue;
                }

                // Gövdeden büyük fontlu, inline fiyatsız serbest metin = kategori başlığı.
                if (line.Size >= headingSize)
                {
                    // Keeps only the text before the first '·', trimmed of spaces, dashes and
                    // colons; a result shorter than 2 or longer than 60 characters leaves the
                    // previous category in place.
                    var heading = text.Split('·', 2)[0].Trim(' ', '-', '—', ':');
                    if (heading.Length is > 1 and <= 60)
                    {
                        category = heading;
                    }
                }
                // Küçük fontlu serbest metin: açıklama / alt başlık — ürün de kategori de değil.
            }
        }

        return Deduplicate(items);
    }

    /// <summary>
    /// Splits text into a name and a trailing price; returns false when there is no price, no name
    /// remains after stripping leaders, or a currency-less value looks like a number rather than a
    /// price.
    /// </summary>
    private static bool TryReadPrice(string text, out string name, out long kurus)
    {
        name = string.Empty;
        kurus = 0;
        Match match;
        try
        {
            match = TrailingPriceRegex().Match(text);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
        if (!match.Success)
        {
            return false;
        }

        var candidate = text[..match.Index];
        candidate = LeaderTailRegex().Replace(candidate, string.Empty);
        candidate = candidate.Trim(' ', ':', '-', '–', '—');

        if (candidate.Length == 0)
        {
            return false;
        }

        var hasCurrency = match.Groups["cur"].Success || match.Groups["cur2"].Success;
        // Removes space grouping, so "1 250" becomes "1250".
        var numberRaw = match.Groups["num"].Value.Replace(" ", string.Empty);

        // Virgül/nokta çoklu-basamak gruplaması ("1.250", "2,500") kuruş ayırıcısı DEĞİL.
        var commaIndex = numberRaw.LastIndexOf(',');
        var dotIndex = numberRaw.LastIndexOf('.');
        var separatorIndex = Math.Max(commaIndex, dotIndex);
        string normalized;
        // The last comma or dot is a decimal mark only when 1 or 2 digits follow it. "1.250,50"
        // gives "1250.50", "12.5" stays "12.5", and "2,500" has 3 digits after the comma and
        // becomes "2500".
        if (separatorIndex >= 0 && (numberRaw.Length - separatorIndex - 1) is 1 or 2)
        {
            normalized = numberRaw[..separatorIndex].Replace(".", string.Empty).Replace(",", string.Empty)
                         + "." + numberRaw[(separatorIndex + 1)..];
        }
        else
        {
            normalized = numberRaw.Replace(".", string.Empty).Replace(",", string.Empty);
        }

        if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
        {
            return false;
        }

        // Without a currency, values below 1 are not accepted as prices.
        if (!hasCurrency && amount < 1)
        {
            return false;
        }

        // Para birimi yokken adında rakam geçen satırlar (madde no, adres vb.) elenir.
        if (!hasCurrency && candidate.Any(char.IsDigit))
        {
            return false;
        }

        // Converted to hundredths and rounded away from zero, so 12.5 gives 1250.
        kurus = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
        name = candidate;
        return true;
    }

    /// <summary>
    /// Sizes are rounded to 0.1 pt and counted per line, not per character; a tie goes to the
    /// smaller size.
    /// </summary>
    private static double MostCommonSize(IReadOnlyList<TextLine> lines) =>
        lines.GroupBy(x => Math.Round(x.Size, 1)).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;

    private static List<ParsedMenuItem> Deduplicate(IEnumerable<ParsedMenuItem> items)
    {
        // Key is name plus price, compared case-insensitively in the current culture; the first
        // occurrence is kept in order, and the same name at a different price is kept.
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var result = new List<ParsedMenuItem>();
        foreach (var item in items)
        {
            var key = $"{item.Name}|{item.PriceKurus}";
            if (seen.Add(key))
            {
                result.Add(item);
            }
        }
        return result;
    }

    private static List<TextLine> BuildLines(Page page)
    {
        var rows = BuildRows(page);
        var columnStarts = FindColumnStarts(rows, page.Width);
        // With fewer than two columns, each row becomes one line in top-to-bottom order.
        if (columnStarts.Count < 2)
        {
            return rows.Select(ToLine).ToList();
        }

        // Her kolonu kendi içinde dikey oku; kolonları aşan bir satır gelince birikenleri sırayla boşalt.
        var columns = columnStarts.Select(_ => new List<TextLine>()).ToList();
        var result = new List<TextLine>();
        foreach (var row in rows)
        {
            var items = SplitItems(row, columnStarts);
            // A spanning item, such as a full-width heading, first emits the buffered columns left
            // to right, then the whole row as one line, so it stays between the content above and
            // below it.
            if (items.Any(item => SpansColumns(item, columnStarts)))
            {
                FlushColumns();
                result.Add(ToLine(row));
                continue;
            }
            foreach (var item in items)
            {
                // An item is assigned to a column by the left edge of its first word.
                var colIndex = ColumnOf(item[0].Left, columnStarts);
                columns[colIndex].Add(ToLine(item));
            }
        }
        FlushColumns();
        return result;

        void FlushColumns()
        {
            foreach (var column in columns)
            {
                result.AddRange(column);
                column.Clear();
            }
        }
    }

    private static List<List<PdfWord>> BuildRows(Page page)
    {
        // Words are ordered by descending bottom edge, which is top of page first in PDF
        // coordinates; a word's size is its first letter's point size, or 0 if it has none.
        var words = page.GetWords()
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .Select(w => new PdfWord(w.Text, w.Letters.Count > 0 ? w.Letters[0].PointSize : 0d,
                Left: w.BoundingBox.Left, Right: w.BoundingBox.Right, Y: w.BoundingBox.Bottom))
            .OrderByDescending(w => w.Y)
            .ToList();

        // Dikey satır öbekleme: aynı Y'ye düşen kelimeler aynı satır, soldan sağa sırala.
        var rows = new List<List<PdfWord>>();
        var i = 0;
        while (i < words.Count)
        {
            var currentY = words[i].Y;
            var row = new List<PdfWord>();
            // Words within 3 pt of the row's first word join the row and take its Y; comparing
            // against the first word rather than the previous one stops slow drift from chaining
            // rows together.
            while (i < words.Count && Math.Abs(words[i].Y - currentY) < 3)
            {
                row.Add(words[i] with { Y = currentY });
                i++;
            }
            row.Sort((a, b) => a.Left.CompareTo(b.Left));
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Size is the largest in the row; position comes from the leftmost word.
    /// </summary>
    private static TextLine ToLine(List<PdfWord> words) =>
        new(string.Join(" ", words.Select(w => w.Text)),
            words.Max(w => w.Size),
            words[0].Y,
            words[0].Left);

    /// <summary>
    /// Starts a new segment when the gap exceeds 1.2 times the larger font size of the two
    /// neighbouring words (at least 1); with 10 pt text, a gap over 12 pt splits. Expects a
    /// non-empty row, which BuildRows guarantees.
    /// </summary>
    private static List<List<PdfWord>> Segments(List<PdfWord> row)
    {
        var segments = new List<List<PdfWord>> { new() { row[0] } };
        for (var i = 1; i < row.Count; i++)
        {
            var gap = row[i].Left - row[i - 1].Right;
            var em = Math.Max(Math.Max(row[i - 1].Size, row[i].Size), 1d);
            if (gap > SegmentGapEm * em)
            {
                segments.Add(new List<PdfWord>());
            }
            segments[^1].Add(row[i]);
        }
        return segments;
    }

    private static string Join(List<PdfWord> words) => string.Join(" ", words.Select(w => w.Text));

    /// <summary>
    /// Applies the same length limit as Parse and returns null on no match or a timeout.
    /// </summary>
    private static Match? PriceMatch(string text)
    {
        if (text.Length > MaxPriceLineLength || text.Length == 0)
        {
            return null;
        }
        try
        {
            var match = TrailingPriceRegex().Match(text);
            return match.Success ? match : null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    private static bool EndsWithPrice(List<PdfWord> segment) => PriceMatch(Join(segment)) != null;

    private static bool IsPurePrice(List<PdfWord> segment)
    {
        var match = PriceMatch(Join(segment));
        return match != null && match.Index == 0;
    }

    /// <summary>
    /// Returns the segments unchanged when none ends in a price. Otherwise segments accumulate
    /// until one ends in a price, unless the next segment is a bare price. For example, "Pizza 2"
    /// followed by "120 TL" merges into "Pizza 2 120 TL". When columns are known, a segment
    /// starting in a different column from the current item closes that item first.
    /// </summary>
    private static List<List<PdfWord>> SplitItems(List<PdfWord> row, IReadOnlyList<double>? columnStarts)
    {
        var segments = Segments(row);
        if (!segments.Any(EndsWithPrice))
        {
            return segments;
        }
        var items = new List<List<PdfWord>>();
        var current = new List<PdfWord>();
        for (var si = 0; si < segments.Count; si++)
        {
            var segment = segments[si];
            if (current.Count > 0 && columnStarts != null && ColumnOf(segment[0].Left, columnStarts) != ColumnOf(current[0].Left, columnStarts))
            {
                items.Add(current);
                current = new List<PdfWord>();
            }
            current.AddRange(segment);
            var next = si + 1 < segments.Count ? segments[si + 1] : null;
            if (EndsWithPrice(segment) && (next == null || !IsPurePrice(next)))
            {
                items.Add(current);
                current = new List<PdfWord>();
            }
        }
        if (current.Count > 0)
        {
            items.Add(current);
        }
        return items;
    }

    /// <summary>
    /// Collects the sorted left edges of priced items and clusters edges within 8 pt of each
    /// cluster's first edge. Clusters with fewer than 2 items are dropped, and each kept start must
    /// lie at least 20% of the page width right of the previous one. On a 600 pt page, edges 40,
    /// 41, 42, 330 and 332 give the clusters (40, 3) and (330, 2); since 290 ≥ 120, both are
    /// columns.
    /// </summary>
    private static List<double> FindColumnStarts(List<List<PdfWord>> rows, double pageWidth)
    {
        // Yalnız adı olan fiyatlı öğeler kolon adayı; serbest metin kolon sınırı üretmez.
        var starts = rows.SelectMany(row => SplitItems(row, null))
            .Where(item => TryReadPrice(Join(item), out var n, out _) && n.Length > 0)
            .Select(item => item[0].Left)
            .OrderBy(x => x)
            .ToList();
        var clusters = new List<(double X, int Count)>();
        foreach (var x in starts)
        {
            if (clusters.Count > 0 && x - clusters[^1].X <= ColumnTolerance)
            {
                clusters[^1] = (clusters[^1].X, clusters[^1].Count + 1);
            }
            else
            {
                clusters.Add((x, 1));
            }
        }
        var columnStarts = new List<double>();
        foreach (var c in clusters.Where(c => c.Count >= MinItemsPerColumn))
        {
            if (columnStarts.Count == 0 || c.X - columnStarts[^1] >= pageWidth * ColumnGapRatio)
            {
                columnStarts.Add(c.X);
            }
        }
        return columnStarts;
    }

    /// <summary>
    /// Returns the last column whose start minus 8 pt is at or left of the edge, or 0 otherwise.
    /// With starts [40, 330], 325 maps to 1 and 300 maps to 0.
    /// </summary>
    private static int ColumnOf(double left, IReadOnlyList<double> columnStarts)
    {
        var index = 0;
        for (var k = 1; k < columnStarts.Count; k++)
        {
            if (left >= columnStarts[k] - ColumnTolerance)
            {
                index = k;
            }
        }
        return index;
    }

    /// <summary>
    /// True when the item begins more than 8 pt left of some later column start and ends more than
    /// 8 pt past it.
    /// </summary>
    private static bool SpansColumns(List<PdfWord> item, IReadOnlyList<double> columnStarts)
    {
        for (var k = 1; k < columnStarts.Count; k++)
        {
            if (item[0].Left < columnStarts[k] - ColumnTolerance && item[^1].Right > columnStarts[k] + ColumnTolerance)
            {
                return true;
            }
        }
        return false;
    }

    private sealed record TextLine(string Text, double Size, double Y, double X);

    private sealed record PdfWord(string Text, double Size, double Left, double Right, double Y);
}
