/*
 * Holds label and paper measurements in millimetres and converts them to WPF units at 96 per inch.
 * The renderer and paginator read PageSize and DesignSize, and Validate must pass before either is
 * used for drawing.
 */
using System.IO;
using System.Windows;

namespace MibeLor.Labels.Printing;

public sealed record LabelFormat(double WidthMm = 60, double HeightMm = 40, double MarginMm = 2, bool Rotate = false,
    double? PaperWidthMm = null, bool TextOnWhite = false) {
    public Size PageSize => new((PaperWidthMm ?? WidthMm) * 96 / 25.4, HeightMm * 96 / 25.4);

    /// <summary>
    /// With Rotate, width and height swap, so the design is laid out upright and then turned. With
    /// TextOnWhite, the height spans the full paper width, including the white strip.
    /// </summary>
    public Size DesignSize => new((Rotate ? HeightMm : WidthMm) * 96 / 25.4,
        (TextOnWhite ? PaperWidthMm ?? WidthMm : Rotate ? WidthMm : HeightMm) * 96 / 25.4);

    public void Validate() {
        if (!double.IsFinite(WidthMm) || !double.IsFinite(HeightMm) || !double.IsFinite(MarginMm) || WidthMm < 20 || WidthMm > 210 || HeightMm < 20 || HeightMm > 297 || MarginMm < 0 || MarginMm > 15 || (PaperWidthMm is { } paper && (!double.IsFinite(paper) || paper < WidthMm || paper > 210)) || (Rotate ? HeightMm : WidthMm) - 2 * MarginMm < 25 || (Rotate ? WidthMm : HeightMm) - 2 * MarginMm < 16) throw new InvalidDataException("Revisa las medidas y el giro: la zona de diseño debe dejar al menos 25 × 16 mm libres. El papel completo no puede ser más estrecho que la etiqueta.");
        if (TextOnWhite && (!Rotate || PaperWidthMm is not { } total || total - WidthMm - 2 * MarginMm < 12)) throw new InvalidDataException("Para texto en blanco, activa el giro e indica el ancho amarillo y el ancho total. La franja blanca debe dejar al menos 12 mm libres con los márgenes.");
    }
}
