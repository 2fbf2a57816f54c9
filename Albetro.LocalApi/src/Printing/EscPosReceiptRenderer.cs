/*
 * Turns a receipt payload into an ESC/POS byte stream in three steps: it composes a list of styled
 * text lines, rasterizes them into one monochrome bitmap, and encodes that bitmap as 24-dot
 * bit-image bands framed by reset, feed, cut and beep commands. Compose picks one of three
 * layouts: a list layout when ListTitle is set, a refund layout when IsRefund is true, and
 * otherwise the standard layout, which covers kitchen tickets, checks, samples and test pages. All
 * layouts share the same helpers for separators, money, quantities and whitespace-collapsing
 * trims. Compose is public, so the line list can be produced without any printer bytes.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Printing;

public sealed class EscPosReceiptRenderer
{
    /// <summary>
    /// Used only as the dash count of separator lines.
    /// </summary>
    private const int LineWidth = 42;
    /// <summary>
    /// Cap applied by TrimTo to names, headers and footer lines; list lines get twice this, 240
    /// characters.
    /// </summary>
    private const int MaxTextLength = 120;
    /// <summary>
    /// Notes and options longer than this are cut to 499 characters plus an ellipsis, so the result
    /// is never longer than 500.
    /// </summary>
    private const int MaxNoteLength = 500;
    public const string ConfirmedPrinterTestInstruction = "Bu bir deneme fişidir; geldiyse başka bir şey yapmanız gerekmez.";

    /// <summary>
    /// One rasterizer instance is created per renderer and reused by every Render call.
    /// </summary>
    private readonly WindowsUnicodeRasterizer _rasterizer = new();

    public byte[] Render(ReceiptPayload payload)
    {
        var raster = _rasterizer.Render(Compose(payload));
        // Images taller than 65535 rows are rejected before any printer bytes are built.
        if (raster.Height > 0xffff)
        {
            throw new InvalidOperationException("Fiş görseli yazıcı sınırını aşıyor.");
        }

        // The capacity is only a starting size. Each 24-row band of WidthBytes*24 source bytes
        // becomes exactly widthPixels*3 image bytes, plus a five-byte header and a line feed per
        // band, so the list still grows past this.
        var output = new List<byte>(raster.Data.Length + 32);
        // ESC @ resets the printer to its defaults before the image is sent.
        Command(output, 0x1b, 0x40);
        Append24DotBitImage(output, raster);
        // ESC d 4 feeds four lines. It runs after the image restores the default line spacing,
        // then GS V 0 cuts the paper.
        Command(output, 0x1b, 0x64, 0x04);
        Command(output, 0x1d, 0x56, 0x00);
        AppendCompletionBeep(output);

        return output.ToArray();
    }

    /// <summary>
    /// ListTitle takes precedence, so a payload that has a list title and IsRefund set still prints
    /// as a list.
    /// </summary>
    public IReadOnlyList<ReceiptRasterLine> Compose(ReceiptPayload payload) =>
        payload.ListTitle is not null
            ? ComposeList(payload)
            : payload.IsRefund
                ? ComposeRefund(payload)
                : ComposeStandard(payload);

    /// <summary>
    /// Kitchen tickets print items exactly as sent, with no merging and no prices; each item is a
    /// large bold line, followed by optional voided, options and note lines.
    /// </summary>
    private static void RenderKitchenItems(ICollection<ReceiptRasterLine> lines, IReadOnlyList<ReceiptItem> items)
    {
        foreach (var item in items)
        {
            // FormatQuantity gives "2 x " for 2 and "1.5 x " for 1.5.
            var plainPrefix = $"{FormatQuantity(item.Quantity)} x ";
            lines.Add(new ReceiptRasterLine($"{plainPrefix}{TrimTo(item.Name, MaxTextLength)}", ReceiptTextAlignment.Left, Bold: true, Size: ReceiptTextSize.Large, VisualPrefix: plainPrefix));
            if (item.VoidedQuantity > 0)
            {
                lines.Add(new ReceiptRasterLine($"  ({FormatQuantity(item.VoidedQuantity)} iptal edildi)", ReceiptTextAlignment.Left));
            }

            RenderOptions(lines, item);
            if (!string.IsNullOrWhiteSpace(item.Note))
            {
                lines.Add(new ReceiptRasterLine($"  NOT: {TrimNote(item.Note)}", ReceiptTextAlignment.Left, VisualPrefix: "  NOT: "));
            }
        }
    }

    // Satır satır ödeme kırılımı (ör. 10,00 TL nakit + 15,00 TL kart).
    private static void RenderPaymentBreakdown(ICollection<ReceiptRasterLine> lines, ReceiptPayload payload)
    {
        // A null payment list is treated as empty.
        var payments = payload.Payments ?? Array.Empty<ReceiptPaymentLine>();
        // With no payments and no refund, the whole section is skipped, including the tip and
        // change lines.
        if (payments.Count == 0 && payload.RefundKurus <= 0)
        {
            return;
        }

        AddSeparator(lines);
        lines.Add(new ReceiptRasterLine("ÖDEME", ReceiptTextAlignment.Left, Bold: true));
        foreach (var payment in payments)
        {
            lines.Add(new ReceiptRasterLine(
                $"{PaymentMethodLabel(payment.Method)}: {Money(payment.AmountKurus)}",
                ReceiptTextAlignment.Right));
            // A per-payment tip line is printed under its own payment.
            if (payment.TipKurus > 0)
            {
                lines.Add(new ReceiptRasterLine(
                    $"Bahşiş ({PaymentMethodLabel(payment.Method)}): {Money(payment.TipKurus)}",
                    ReceiptTextAlignment.Right));
            }
        }

        // Bahşiş satırları olmadığında genel bahşiş özeti gösterilir.
        if (payload.TipKurus > 0 && !payments.Any(line => line.TipKurus > 0))
        {
            lines.Add(new ReceiptRasterLine($"Bahşiş: {Money(payload.TipKurus)}", ReceiptTextAlignment.Right));
        }

        if (payload.RefundKurus > 0)
        {
            // The refund amount is printed with a leading minus sign.
            lines.Add(new ReceiptRasterLine($"İade: -{Money(payload.RefundKurus)}", ReceiptTextAlignment.Right));
        }

        if (payload.ChangeKurus > 0)
        {
            lines.Add(new ReceiptRasterLine($"Para üstü: {Money(payload.ChangeKurus)}", ReceiptTextAlignment.Right));
        }
    }

    // Kapora varsa düşülecek tutar ve kalan ödenecek tutar büyük gösterilir.
    private static void RenderDepositDue(ICollection<ReceiptRasterLine> lines, ReceiptPayload payload)
    {
        // Without a positive deposit, neither the deposit line nor the amount-due line is printed.
        if (payload.DepositAvailableKurus <= 0)
        {
            return;
        }

        AddSeparator(lines);
        lines.Add(new ReceiptRasterLine(
            $"Düşülecek kapora: -{Money(payload.DepositAvailableKurus)}",
            ReceiptTextAlignment.Right));
        // AmountDueKurus is printed as supplied and is not computed from the deposit here.
        lines.Add(new ReceiptRasterLine($"ÖDENECEK {Money(payload.AmountDueKurus)}", ReceiptTextAlignment.Right, Bold: true, Size: ReceiptTextSize.Large));
    }

    private static void RenderFooter(ICollection<ReceiptRasterLine> lines, string? footer)
    {
        if (string.IsNullOrWhiteSpace(footer))
        {
            return;
        }

        AddSeparator(lines);
        // Blank lines are dropped. Any trailing '\r' from CRLF text is whitespace, so TrimTo
        // collapses it away.
        foreach (var line in footer.Split('\n'))
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                lines.Add(new ReceiptRasterLine(TrimTo(line, MaxTextLength), ReceiptTextAlignment.Center));
            }
        }
    }

    /// <summary>
    /// Unrecognised method strings are printed unchanged.
    /// </summary>
    private static string PaymentMethodLabel(string method) => method switch
    {
        "Cash" => "Nakit",
        "Card" => "Kart",
        "BankTransfer" => "Havale",
        "Deposit" => "Kapora",
        _ => method
    };

    /// <summary>
    /// Check lines are printed after merging duplicates, with each line total in the right-hand
    /// column.
    /// </summary>
    private static void RenderCheckItems(ICollection<ReceiptRasterLine> lines, IReadOnlyList<ReceiptItem> items)
    {
        foreach (var item in MergeCheckItems(items))
        {
            // The comped count is clamped to the quantity. For quantity 3 and comped 1 the note is
            // " (1 ikram)"; for comped 3 or more it is " (ikram)".
            var comped = Math.Min(item.CompedQuantity, item.Quantity);
            var compNote = comped <= 0 ? "" : comped >= item.Quantity ? " (ikram)" : $" ({FormatQuantity(comped)} ikram)";
            var plainPrefix = $"{FormatQuantity(item.Quantity)} x ";
            lines.Add(new ReceiptRasterLine(
                $"{plainPrefix}{TrimTo(item.Name, MaxTextLength)}{compNote}",
                ReceiptTextAlignment.Left,
                TwoColumnRight: Money(item.LineTotalKurus),
                VisualPrefix: plainPrefix));
            RenderOptions(lines, item);
            if (!string.IsNullOrWhiteSpace(item.Note))
            {
                lines.Add(new ReceiptRasterLine($"  Not: {TrimNote(item.Note)}", ReceiptTextAlignment.Left, VisualPrefix: "  Not: "));
            }
        }
    }

    /// <summary>
    /// Merges items by first occurrence and keeps that order. The key uses the name exactly as
    /// given, the trimmed options and note, and the unit price. Whitespace-only options or notes
    /// match a null value. For two "Çay" entries with quantities 2 and 3 at the same price, one
    /// entry with quantity 5 and summed totals is returned. Fields outside the with-expression come
    /// from the first entry.
    /// </summary>
    private static IReadOnlyList<ReceiptItem> MergeCheckItems(IReadOnlyList<ReceiptItem> items)
    {
        var merged = new List<ReceiptItem>(items.Count);
        var indexes = new Dictionary<(string Name, string Options, string Note, long UnitPriceKurus), int>();
        foreach (var item in items)
        {
            // Aynı ürün/seçim/not tekrar gönderilirse adisyonda tek satırda
            // toplanır (5 x Çay).
            var key = (
                item.Name,
                string.IsNullOrWhiteSpace(item.Options) ? "" : item.Options.Trim(),
                string.IsNullOrWhiteSpace(item.Note) ? "" : item.Note.Trim(),
                item.UnitPriceKurus);
            if (indexes.TryGetValue(key, out var existingIndex))
            {
                var existing = merged[existingIndex];
                merged[existingIndex] = existing with
                {
                    Quantity = existing.Quantity + item.Quantity,
                    LineTotalKurus = existing.LineTotalKurus + item.LineTotalKurus,
                    CompedQuantity = existing.CompedQuantity + item.CompedQuantity,
                    VoidedQuantity = existing.VoidedQuantity + item.VoidedQuantity
                };
            }
            else
            {
                // The entry's position in merged is stored so later duplicates can update it in
                // place.
                indexes[key] = merged.Count;
                merged.Add(item);
            }
        }

        return merged;
    }

    private static void RenderOptions(ICollection<ReceiptRasterLine> lines, ReceiptItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Options))
        {
            // Options go through TrimNote, so they share the 500-character note cap.
            lines.Add(new ReceiptRasterLine($"  {TrimNote(item.Options)}", ReceiptTextAlignment.Left, VisualPrefix: "  "));
        }
    }

    private static List<ReceiptRasterLine> ComposeStandard(ReceiptPayload payload)
    {
        var lines = new List<ReceiptRasterLine>();
        // The reprint banner and its reason come before the business name.
        if (payload.IsReprint)
        {
            lines.Add(new ReceiptRasterLine("*** TEKRAR BASKI ***", ReceiptTextAlignment.Center, Bold: true, Size: ReceiptTextSize.Large));
            if (!string.IsNullOrWhiteSpace(payload.ReprintReason))
            {
                lines.Add(new ReceiptRasterLine(TrimTo(payload.ReprintReason, MaxTextLength), ReceiptTextAlignment.Center));
            }
        }

        lines.Add(new ReceiptRasterLine(TrimTo(payload.BusinessName, MaxTextLength), ReceiptTextAlignment.Center, Bold: true));
        // IsSample replaces the job-type title for any type.
        lines.Add(new ReceiptRasterLine(payload.IsSample ? "ÖRNEK FİŞ" : TitleFor(payload.Type), ReceiptTextAlignment.Center, Bold: true, Size: ReceiptTextSize.Large));
        // The output group name appears only on the three kitchen job types.
        if (payload.Type is PrintJobType.KitchenOrder or PrintJobType.KitchenCancellation or PrintJobType.KitchenNoteUpdate
            && !string.IsNullOrWhiteSpace(payload.OutputGroupName))
        {
            lines.Add(new ReceiptRasterLine(
                TrimTo(payload.OutputGroupName, MaxTextLength),
                ReceiptTextAlignment.Center,
                Bold: true));
        }

        AddSeparator(lines);

        if (payload.IsSample)
        {
            lines.Add(new ReceiptRasterLine("Satış kaydı değildir", ReceiptTextAlignment.Center));
        }
        else if (payload.Type == PrintJobType.TestPage)
        {
            lines.Add(new ReceiptRasterLine(TrimTo(payload.ServicePointName, MaxTextLength), ReceiptTextAlignment.Center));
        }
        else
        {
            lines.Add(new ReceiptRasterLine($"Servis: {TrimTo(payload.ServicePointName, MaxTextLength)}", ReceiptTextAlignment.Left, VisualPrefix: "Servis: "));
            lines.Add(new ReceiptRasterLine($"Adisyon: #{payload.CheckNumber}", ReceiptTextAlignment.Left));
            if (payload.OrderSequenceNumber is { } orderNumber)
            {
                lines.Add(new ReceiptRasterLine($"Sipariş: {orderNumber}", ReceiptTextAlignment.Left));
            }
        }
        // CreatedAt is shown in the local time zone of the machine running this code.
        lines.Add(new ReceiptRasterLine($"Saat: {payload.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}", ReceiptTextAlignment.Center));
        AddSeparator(lines);

        // A sample test page skips this branch and falls through to the check layout, because
        // TestPage is not a kitchen type.
        if (payload.Type == PrintJobType.TestPage && !payload.IsSample)
        {
            RenderTestPage(lines, payload.TestInstruction);
        }
        else if (payload.Type is PrintJobType.KitchenOrder or PrintJobType.KitchenCancellation or PrintJobType.KitchenNoteUpdate)
        {
            RenderKitchenItems(lines, payload.Items);
        }
        else
        {
            RenderCheckItems(lines, payload.Items);
            AddSeparator(lines);
            // The subtotal is printed only alongside a positive discount.
            if (payload.DiscountKurus > 0)
            {
                lines.Add(new ReceiptRasterLine($"Ara toplam: {Money(payload.SubtotalKurus)}", ReceiptTextAlignment.Right));
                lines.Add(new ReceiptRasterLine($"İndirim: -{Money(payload.DiscountKurus)}", ReceiptTextAlignment.Right));
            }

            lines.Add(new ReceiptRasterLine($"TOPLAM {Money(payload.GrandTotalKurus)}", ReceiptTextAlignment.Right, Bold: true, Size: ReceiptTextSize.Large));
            RenderPaymentBreakdown(lines, payload);
            RenderDepositDue(lines, payload);
            RenderFooter(lines, payload.Footer);
        }

        AddSeparator(lines);
        lines.Add(new ReceiptRasterLine("Albetro", ReceiptTextAlignment.Center, Bold: true));
        return lines;
    }

    /// <summary>
    /// Refund slips list items without prices, show the total as İADE, and print only the method of
    /// each payment, not its amount.
    /// </summary>
    private static List<ReceiptRasterLine> ComposeRefund(ReceiptPayload payload)
    {
        var lines = new List<ReceiptRasterLine>
        {
            new(TrimTo(payload.BusinessName, MaxTextLength), ReceiptTextAlignment.Center, Bold: true),
            new("İADE FİŞİ", ReceiptTextAlignment.Center, Bold: true, Size: ReceiptTextSize.Large),
            new("Mali belge değildir", ReceiptTextAlignment.Center)
        };
        AddSeparator(lines);
        lines.Add(new ReceiptRasterLine($"Servis: {TrimTo(payload.ServicePointName, MaxTextLength)}", ReceiptTextAlignment.Left, VisualPrefix: "Servis: "));
        lines.Add(new ReceiptRasterLine($"Adisyon: #{payload.CheckNumber}", ReceiptTextAlignment.Left));
        lines.Add(new ReceiptRasterLine($"Saat: {payload.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}", ReceiptTextAlignment.Center));
        AddSeparator(lines);
        foreach (var item in payload.Items)
        {
            var plainPrefix = $"{FormatQuantity(item.Quantity)} x ";
            lines.Add(new ReceiptRasterLine($"{plainPrefix}{TrimTo(item.Name, MaxTextLength)}", ReceiptTextAlignment.Left, VisualPrefix: plainPrefix));
        }

        // The separator is omitted when there are no items, so the header separator is not
        // doubled.
        if (payload.Items.Count > 0)
        {
            AddSeparator(lines);
        }

        lines.Add(new ReceiptRasterLine($"İADE {Money(payload.GrandTotalKurus)}", ReceiptTextAlignment.Right, Bold: true, Size: ReceiptTextSize.Large));
        foreach (var payment in payload.Payments ?? Array.Empty<ReceiptPaymentLine>())
        {
            lines.Add(new ReceiptRasterLine($"Yöntem: {PaymentMethodLabel(payment.Method)}", ReceiptTextAlignment.Right));
        }

        RenderFooter(lines, payload.Footer);
        AddSeparator(lines);
        lines.Add(new ReceiptRasterLine("Albetro", ReceiptTextAlignment.Center, Bold: true));
        return lines;
    }

    // Genel liste: başlık + zaman damgası ve liste satırları; fiyat bilgisi içermez.
    private static List<ReceiptRasterLine> ComposeList(ReceiptPayload payload)
    {
        var lines = new List<ReceiptRasterLine>
        {
            new(TrimTo(payload.BusinessName, MaxTextLength), ReceiptTextAlignment.Center, Bold: true),
            new(TrimTo(payload.ListTitle!, MaxTextLength), ReceiptTextAlignment.Center, Bold: true, Size: ReceiptTextSize.Large)
        };
        AddSeparator(lines);
        lines.Add(new ReceiptRasterLine($"Saat: {payload.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}", ReceiptTextAlignment.Center));
        AddSeparator(lines);
        foreach (var line in payload.ListLines ?? Array.Empty<string>())
        {
            // List lines may be 240 characters long, twice the usual cap.
            lines.Add(new ReceiptRasterLine($"- {TrimTo(line, MaxTextLength * 2)}", ReceiptTextAlignment.Left, VisualPrefix: "- "));
        }

        AddSeparator(lines);
        lines.Add(new ReceiptRasterLine("Albetro", ReceiptTextAlignment.Center, Bold: true));
        return lines;
    }

    private static void RenderTestPage(ICollection<ReceiptRasterLine> lines, string? instruction)
    {
        lines.Add(new ReceiptRasterLine("YAZICI TESTİ", ReceiptTextAlignment.Center, Bold: true, Size: ReceiptTextSize.Large));
        // The fixed line carries the Turkish-specific letters, including dotless ı and dotted İ.
        lines.Add(new ReceiptRasterLine("Türkçe: ç ğ ı İ ö ş ü", ReceiptTextAlignment.Center, Bold: true));
        lines.Add(new ReceiptRasterLine("Yazdırma • Sipariş • Ödeme", ReceiptTextAlignment.Center));
        // A supplied instruction replaces both default lines.
        if (!string.IsNullOrWhiteSpace(instruction))
        {
            lines.Add(new ReceiptRasterLine(TrimTo(instruction, MaxTextLength), ReceiptTextAlignment.Center));
        }
        else
        {
            lines.Add(new ReceiptRasterLine("Bu çıktı geldiyse Albetro'da", ReceiptTextAlignment.Center));
            lines.Add(new ReceiptRasterLine("\"Geldi\" düğmesine basın.", ReceiptTextAlignment.Center));
        }
    }

    private static void AddSeparator(ICollection<ReceiptRasterLine> lines) => lines.Add(new ReceiptRasterLine(new string('-', LineWidth), ReceiptTextAlignment.Center));

    private static void Command(List<byte> target, params byte[] command) => target.AddRange(command);

    /// <summary>
    /// A fixed byte sequence is written after the cut, at the end of every job.
    /// </summary>
    private static void AppendCompletionBeep(List<byte> target) =>
        Command(target, 0x1b, 0x28, 0x41, 0x05, 0x00, 0x61, 0x64, 0x02, 0x05, 0x03);

    /// <summary>
    /// Encodes the raster as ESC * mode 33 (24-dot double density) bands. Each band holds 24 rows,
    /// and each column of a band becomes three bytes ordered top to bottom, with the most
    /// significant bit as the highest dot.
    /// </summary>
    private static void Append24DotBitImage(List<byte> target, MonochromeRaster raster)
    {
        // Checked arithmetic throws on overflow instead of wrapping the width.
        var widthPixels = checked(raster.WidthBytes * 8);
        // ESC 3 n makes the 24-pin line feed exactly 24 units high, so each printer
        // line consumes exactly one 24-pixel band.
        Command(target, 0x1b, 0x33, 0x18);
        for (var top = 0; top < raster.Height; top += 24)
        {
            // The width in dots is sent little-endian; for 576 dots (0x240) that is nL 0x40 and nH
            // 0x02.
            Command(target,
                0x1b,
                0x2a,
                0x21,
                (byte)(widthPixels & 0xff),
                (byte)(widthPixels >> 8));

            for (var x = 0; x < widthPixels; x++)
            {
                for (var segment = 0; segment < 3; segment++)
                {
                    byte packed = 0;
                    for (var bit = 0; bit < 8; bit++)
                    {
                        var y = top + (segment * 8) + bit;
                        // The last band can be shorter than 24 rows, and bits below the raster are
                        // left zero.
                        if (y >= raster.Height)
                        {
                            continue;
                        }

                        // The source bitmap is row-major with the most significant bit first. For
                        // y=30, x=13 and WidthBytes=72, the offset is 2161 and the mask is 0x80>>5
                        // = 0x04.
                        var sourceOffset = (y * raster.WidthBytes) + (x / 8);
                        if ((raster.Data[sourceOffset] & (0x80 >> (x % 8))) != 0)
                        {
                            packed |= (byte)(0x80 >> bit);
                        }
                    }

                    target.Add(packed);
                }
            }

            // The line feed prints the band and, with the 24-unit spacing set above, advances
            // exactly one band.
            Command(target, 0x0a);
        }

        // ESC 2 restores the default line spacing so the later feed command is not in 24-unit
        // steps.
        Command(target, 0x1b, 0x32);
    }

    /// <summary>
    /// Job types not listed here get the generic ALBETRO title.
    /// </summary>
    private static string TitleFor(PrintJobType type) => type switch
    {
        PrintJobType.KitchenOrder => "SİPARİŞ",
        PrintJobType.KitchenCancellation => "SİPARİŞ İPTALİ",
        PrintJobType.KitchenNoteUpdate => "NOT GÜNCELLENDİ",
        PrintJobType.CheckReceipt => "ADİSYON",
        PrintJobType.TestPage => "ALBETRO TEST",
        _ => "ALBETRO"
    };

    /// <summary>
    /// Kuruş are divided by 100 and formatted with Turkish grouping; 123456 becomes "1.234,56 TL",
    /// and -500 becomes "-5,00 TL".
    /// </summary>
    private static string Money(long amountKurus) =>
        (amountKurus / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL";

    /// <summary>
    /// Whole values print without decimals. Others use an invariant dot and at most three decimals,
    /// so 2 gives "2", 1.25 gives "1.25" and 0.3333 gives "0.333".
    /// </summary>
    private static string FormatQuantity(decimal quantity) =>
        quantity == decimal.Truncate(quantity) ? quantity.ToString("0", CultureInfo.InvariantCulture) : quantity.ToString("0.###", CultureInfo.InvariantCulture);

    private static string TrimNote(string value)
    {
        // Whitespace is collapsed first with no length limit, so the cap counts visible
        // characters; empty input becomes "-".
        var text = TrimTo(value, int.MaxValue);
        return text.Length > MaxNoteLength ? $"{text[..(MaxNoteLength - 1)]}…" : text;
    }

    private static string TrimTo(string value, int maxLength)
    {
        // Null or whitespace-only input becomes "-". Any run of whitespace, newlines included,
        // collapses to one space, so "  Türk   kahvesi\n" becomes "Türk kahvesi". Longer text is
        // cut hard at maxLength with no ellipsis.
        var text = string.IsNullOrWhiteSpace(value) ? "-" : string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= maxLength ? text : text[..maxLength];
    }
}
