/*
 * Lays out one label as a vector drawing: name and unit at the top, price in the middle, and
 * barcode bars and digits at the bottom. Every size is checked before drawing starts, and any
 * failure throws InvalidDataException. Bar widths are whole printer dots, and DrawText shrinks
 * each text to fit its box.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using MibeLor.Labels.Core;

namespace MibeLor.Labels.Printing;

public static class LabelRenderer {
    public static DrawingGroup Draw(LabelItem item, LabelFormat format, int dpi = 203) {
        format.Validate();
        if (item.PrintProblem is { } productProblem) throw new InvalidDataException($"{item.Product}: {productProblem}");
        if (dpi is < 100 or > 2400) throw new InvalidDataException("La resolución de impresión no es compatible.");
        var design = format.DesignSize;
        var m = format.MarginMm * 96 / 25.4;
        double w = design.Width - 2 * m, h = design.Height - 2 * m;
        var modules = BarcodeEncoder.Modules(item.Barcode);
        // Each module gets a whole number of dots. For example, w = 200 units at 203 dpi is about
        // 423 dots, and 95 modules give 4 dots each.
        int moduleDots = (int)Math.Floor(w * dpi / 96 / modules.Length);
        // A module must be at least 0.25 mm and 2 dots wide. At 203 dpi, 0.25 mm is 1.998 dots,
        // which rounds up to 2.
        int minimumDots = Math.Max(2, (int)Math.Ceiling(0.25 * dpi / 25.4));
        if (moduleDots < minimumDots) throw new InvalidDataException($"{item.Product}: la etiqueta es demasiado estrecha para este código. Aumenta el ancho o reduce los márgenes.");
        // Below 100.3 units of height the full layout would leave under 12 units for the price, so
        // the stacked layout shrinks to compact sizes with the unit merged into the name line.
        bool white = format.TextOnWhite, compact = !white && h < 100.3;
        // In white mode the bars span the label width less margins and the 14-unit digit line.
        // Otherwise they take 30% of h, with a floor of 30.3.
        double barHeight = white ? (format.WidthMm - 2 * format.MarginMm) * 96 / 25.4 - 14 : compact ? 20 : Math.Max(30.3, h * .30);
        int textHeight = white ? 16 : compact ? 13 : 42, codeHeight = compact ? 10 : 14;
        // In white mode the price gets the strip beyond the label width, less margins and the name
        // line; Validate guarantees PaperWidthMm is set. Otherwise the price takes what is left
        // after bars, text, digits and a 2-unit gap.
        double priceHeight = white ? (format.PaperWidthMm!.Value - format.WidthMm) * 96 / 25.4 - 2 * m - textHeight : h - barHeight - textHeight - codeHeight - 2;
        if (priceHeight < 12) throw new InvalidDataException("La etiqueta es demasiado baja para mostrar nombre, precio y código legibles.");
        var group = new DrawingGroup();
        using (var c = group.Open()) {
            c.DrawRectangle(Brushes.White, null, new Rect(format.PageSize));
            // Maps each point (x, y) to (design.Height − y, x), a quarter turn that fits the
            // upright design onto the page.
            if (format.Rotate) c.PushTransform(new MatrixTransform(0, 1, -1, 0, design.Height, 0));
            DrawText(c, white || compact ? item.Unit + " · " + item.Product : item.Product, m, m, w, white ? 16 : compact ? 12 : 26, white ? 11 : compact ? 8 : 13, compact ? 8 : 9, FontWeights.SemiBold, false);
            if (!white && !compact) DrawText(c, item.Unit, m, m + 27, w, 14, 11, 8, FontWeights.Normal, false);
            DrawText(c, item.PriceText, m, m + textHeight, w, priceHeight, compact ? Math.Min(24, priceHeight / 1.4) : Math.Min(30, priceHeight), compact ? 9 : 12, FontWeights.Bold, true);
            double moduleWidth = moduleDots * 96d / dpi;
            // The left offset is rounded down to a whole dot, so every bar edge falls on the
            // printer's dot grid.
            double left = m + Math.Floor((w - modules.Length * moduleWidth) / 2 * dpi / 96) * 96 / dpi;
            double y = m + h - barHeight - codeHeight;
            for (int i = 0; i < modules.Length; i++)
                if (modules[i]) c.DrawRectangle(Brushes.Black, null, new Rect(left + i * moduleWidth, y, moduleWidth, barHeight));
            DrawText(c, item.Barcode, m, m + h - codeHeight + 1, w, codeHeight - 1, compact ? 6.5 : 10, compact ? 6 : 7, FontWeights.Normal, true);
            if (format.Rotate) c.Pop();
        }
        return group;
    }
    /// <summary>
    /// Steps the size down by 0.5 until the text fits. If it still does not fit, centred text
    /// throws, and other text is trimmed with an ellipsis.
    /// </summary>
    private static void DrawText(DrawingContext dc, string text, double x, double y, double width, double height, double initialSize, double minimum, FontWeight weight, bool centered) {
        FormattedText ft;
        var size = Math.Max(initialSize, minimum);
        do {
            ft = new FormattedText(text, CultureInfo.GetCultureInfo("es-DO"), FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, 1);
            if (ft.Width <= width && ft.Height <= height) break;
            size -= .5;
        } while (size >= minimum);
        if (ft.Width > width || ft.Height > height) {
            if (centered) throw new InvalidDataException("El precio o código no cabe de forma legible. Aumenta el tamaño de etiqueta.");
            ft.MaxTextWidth = width;
            ft.MaxTextHeight = height;
            ft.Trimming = TextTrimming.CharacterEllipsis;
        }
        dc.DrawText(ft, new Point(centered ? x + (width - ft.Width) / 2 : x, y));
    }
}
