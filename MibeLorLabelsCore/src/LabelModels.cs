/*
 * Holds synced catalog items and the rules for printing labels from them. CatalogSnapshot.Validate
 * rejects a stored catalog with bad fields or a mismatched endpoint. LabelBatch.Create checks
 * selection limits, each item's print problem and those same field rules; Page then maps a label
 * index back to its item.
 */
using System.Text.Json.Serialization;

namespace MibeLor.Labels.Core;

/// <summary>Inventory barcode plus exact retail price shown in MibeLor.</summary>
public sealed record LabelItem(
    Guid ProductId,
    Guid ProductUnitId,
    string Product,
    string Unit,
    decimal Retail,
    string Barcode)
{
    /// <summary>
    /// Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? AdditionalBarcodes { get; init; }

    public bool MatchesBarcode(string code) =>
        string.Equals(Barcode, code, StringComparison.Ordinal) ||
        AdditionalBarcodes?.Contains(code, StringComparer.Ordinal) == true;

    /// <summary>
    /// Uses es-DO number formatting with two decimals, whatever the current culture is.
    /// </summary>
    [JsonIgnore] public string PriceText => $"RD$ {Retail.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-DO"))}";
    /// <summary>
    /// Checks run in order and only the first failure is reported; null means the item can print.
    /// </summary>
    [JsonIgnore] public string? PrintProblem =>
        Retail <= 0 ? "Sin precio de venta al detalle" :
        Barcode is null ? "Sin código: sincroniza primero" :
        !BarcodeEncoder.CanEncode(Barcode) ? "Código no compatible con Code 128" : null;
}

public sealed record CatalogSnapshot(int Schema, string Endpoint, DateTimeOffset SyncedAt, LabelItem[] Items)
{
    public void Validate(string endpoint)
    {
        // Allows five minutes of clock difference on SyncedAt. A price must have at most two
        // decimals, so 1.005 fails because it rounds to 1.00. Duplicate unit ids or duplicate
        // extra codes reject the whole catalog.
        if (Schema != 1 || Endpoint != endpoint || SyncedAt == default || SyncedAt > DateTimeOffset.UtcNow.AddMinutes(5) || Items is null || Items.Length > 100000 ||
            Items.Any(x => x is null) || Items.Select(x => x.ProductUnitId).Distinct().Count() != Items.Length ||
            Items.Any(x => x.ProductId == Guid.Empty || x.ProductUnitId == Guid.Empty || string.IsNullOrWhiteSpace(x.Product) ||
                x.Product.Length > 250 || string.IsNullOrWhiteSpace(x.Unit) || x.Unit.Length > 50 || x.Retail is < 0 or > 9_999_999_999.99m || decimal.Round(x.Retail, 2) != x.Retail ||
                x.Barcode?.Length > 100 || x.AdditionalBarcodes is { } codes && (codes.Length > 100 || codes.Any(string.IsNullOrWhiteSpace) || codes.Any(code => code.Length > 100) ||
                codes.Distinct(StringComparer.Ordinal).Count() != codes.Length)))
            throw new InvalidDataException("El catálogo guardado no es válido. Vuelve a sincronizar con MibeLor.");
    }
}

public sealed record LabelSelection(LabelItem Item, int Copies);

public sealed class LabelBatch
{
    public IReadOnlyList<LabelSelection> Selections { get; }
    public int Count { get; }
    /// <summary>
    /// Count is the total number of copies, one page per label.
    /// </summary>
    private LabelBatch(LabelSelection[] rows) { Selections = Array.AsReadOnly(rows); Count = rows.Sum(x => x.Copies); }

    public static LabelBatch Create(IEnumerable<LabelSelection> selection)
    {
        const int maxProducts = 1000, maxCopies = 999, maxLabels = 1000;
        // Taking one row past the limit detects oversized input without reading all of it.
        var rows = selection.Take(maxProducts + 1).ToArray();
        if (rows.Length is 0 or > maxProducts || rows.Any(x => x is null || x.Item is null || x.Copies is < 1 or > maxCopies) ||
            rows.Sum(x => x.Copies) > maxLabels || rows.Select(x => x.Item.ProductUnitId).Distinct().Count() != rows.Length)
            throw new InvalidDataException("Selecciona productos distintos, de 1 a 999 copias por presentación y hasta 1000 etiquetas por lote.");
        foreach (var row in rows)
        {
            if (row.Item.PrintProblem is { } problem) throw new InvalidDataException(row.Item.Product + ": " + problem);
            // Reuses the snapshot's field checks on a one-item catalog, passing "batch" on both
            // sides so the endpoint comparison matches.
            new CatalogSnapshot(1, "batch", DateTimeOffset.UtcNow, [row.Item]).Validate("batch");
        }
        return new LabelBatch(rows);
    }

    public LabelItem Page(int index)
    {
        if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
        // With copies 2 and 3, index 3 skips the first row (3-2=1) and returns the second row's
        // item.
        foreach (var row in Selections) { if (index < row.Copies) return row.Item; index -= row.Copies; }
        throw new ArgumentOutOfRangeException(nameof(index));
    }
}
