/*
 * Describes a requested print layout, checks it, and builds a readable Spanish summary of a
 * prepared page. PrinterLayout.Validate rejects a width that is not finite or falls outside 20–210
 * mm, and a text-on-white request that has no width. PrinterPreparation.Summary converts the
 * geometry to millimetres and adds notes on driver clipping and orientation when they apply.
 */
using System.Globalization;
using System.IO;

namespace MibeLor.Labels.Printing;

/// <summary>Geometría física solicitada para imprimir. Esta clase no conoce WPF ni WinSpool.</summary>
public sealed record PrinterLayout(double? ContentWidthMm = null, bool? Rotate = null, bool TextOnWhite = false)
{
    /// <summary>
    /// A null width passes unless TextOnWhite is set, so a layout with every default value is
    /// valid.
    /// </summary>
    public void Validate()
    {
        // null significa "no indicado". NaN e Infinity nunca deben entrar en la medida.
        if (ContentWidthMm is { } width && (!double.IsFinite(width) || width is < 20 or > 210)
            || TextOnWhite && ContentWidthMm is null)
            throw new InvalidDataException("Indica un ancho de etiqueta o franja válido, entre 20 y 210 mm. Windows no identifica las franjas de color.");
    }
}

/// <summary>Resultado de combinar papel, orientación solicitada y márgenes sin tocar el documento.</summary>
public sealed record PrinterPreparation(
    LabelFormat Format,
    PrinterPageGeometry Geometry,
    double? ConfiguredWidthMm, double? ConfiguredHeightMm,
    PrinterPageGeometry ReportedGeometry = null, bool FromDriver = false, System.Printing.PageOrientation? EffectiveOrientation = null)
{
    public string Summary
    {
        get
        {
            // A size is shown only when both configured dimensions are present; if either is null,
            // the fallback text is used.
            var reported = ConfiguredWidthMm is { } wm && ConfiguredHeightMm is { } hm
                ? $"{wm:0.##} × {hm:0.##} mm"
                : "tamaño no informado";
            // Geometry values are treated as 1/96-inch units, so a Width of 384 becomes 101.6 mm.
            // The right and bottom margins are what remains after the offset and the extent, for
            // example 384 − 10 − 360 = 14 units, about 3.7 mm.
            string text = string.Format(CultureInfo.CurrentCulture,
                "Windows configurado: {0}. Solicitud validada: {1:0.##} × {2:0.##} mm; {3} dpi. " +
                "Márgenes efectivos (izq./arriba/der./abajo): {4:0.##}/{5:0.##}/{6:0.##}/{7:0.##} mm. " +
                "No mide el rollo; comprobación sin imprimir.",
                reported, Geometry.Width * 25.4 / 96.0, Geometry.Height * 25.4 / 96.0, Geometry.Dpi,
                Geometry.Left * 25.4 / 96.0, Geometry.Top * 25.4 / 96.0, (Geometry.Width - Geometry.Left - Geometry.ExtentWidth) * 25.4 / 96.0, (Geometry.Height - Geometry.Top - Geometry.ExtentHeight) * 25.4 / 96.0);
            bool clippedByDriver = ReportedGeometry is not null && ReportedGeometry != Geometry;
            string margin = clippedByDriver ? " El área informada por Windows excede el papel: se usa solo la intersección, sin ampliar el área imprimible." : "";
            // Portrait and Landscape are named; any other value prints as "no informada".
            string driver = FromDriver ? $" Papel y márgenes leídos de Windows. Orientación de Windows: {EffectiveOrientation switch { System.Printing.PageOrientation.Portrait => "vertical", System.Printing.PageOrientation.Landscape => "horizontal", _ => "no informada" }}. El giro y las franjas pertenecen al diseño." : "";
            // A preparation that is neither clipped nor read from the driver yields only the base
            // text.
            return text + margin + driver;
        }
    }
}
