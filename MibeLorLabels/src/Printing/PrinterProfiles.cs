/*
 * Recognises printers for the white/yellow roll from their name or driver, picks a default
 * printer, and chooses a starting format: a saved one first, otherwise the built-in stock profile.
 */
using System.Text.RegularExpressions;

namespace MibeLor.Labels.Printing;

public sealed record LabelPrinterInfo(string Name, string DriverName = "");

public static class PrinterProfiles {
    public static bool UsesWhiteYellowStock(LabelPrinterInfo printer)
        => KnownModel(printer.Name) || KnownModel(printer.DriverName);

    private static bool KnownModel(string value)
        => Regex.IsMatch(value, @"(?:^|[^A-Z0-9])(?:2C-LP427B|4B-2074B)(?:$|[^A-Z0-9])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    public static string? Select(IReadOnlyList<LabelPrinterInfo> printers, string? preferred) {
        if (preferred != null && printers.Any(x => x.Name == preferred)) return preferred;
        var known = printers.Where(UsesWhiteYellowStock).ToArray();
        // When the preferred name is absent or unknown, a printer is chosen only if exactly one
        // matches.
        return known.Length == 1 ? known[0].Name : null;
    }
    public static LabelFormat? Initial(LabelPrinterInfo printer, IReadOnlyDictionary<string, LabelFormat> saved) =>
        saved.TryGetValue(printer.Name, out var format) ? format :
        UsesWhiteYellowStock(printer) ? WhiteYellowStock : null;
    public static LabelFormat WhiteYellowStock { get; } = new(20, 67.25, 2, true, 37, true);
    public static string StockDescription => "Perfil del rollo blanco/amarillo: papel 37 × 67,25 mm; amarillo 20 mm; margen 2 mm; giro 90°. Nombre y precio en blanco, código en amarillo. Es un perfil, no una medición del rollo.";
}
