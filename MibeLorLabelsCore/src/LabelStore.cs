using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MibeLor.Labels.Core;

namespace MibeLor.Desktop.Services;

/// <summary>This computer's saved catalogue and print record for one server.</summary>
public sealed class LabelStore
{
    readonly string root, catalogFile, printFile;
    public string Endpoint { get; }

    public LabelStore(string root, string endpoint)
    {
        Endpoint = ApiEndpoint.Canonical(endpoint);
        // One file per server, named from a hash of its endpoint, so one server's catalogue never
        // loads under another and the name holds only hex characters.
        var server = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Endpoint)));
        this.root = root;
        catalogFile = Path.Combine(root, $"catalog.{server}.json");
        printFile = Path.Combine(root, $"print.{server}.json");
    }

    public void Save(CatalogSnapshot snapshot)
    {
        snapshot.Validate(Endpoint);
        Write(catalogFile, snapshot);
    }

    /// <summary>Null when this server has no saved catalogue; a damaged or foreign file is refused.</summary>
    public CatalogSnapshot? Load()
    {
        if (!File.Exists(catalogFile)) return null;
        var snapshot = Read<CatalogSnapshot>(catalogFile, "El catálogo guardado no se pudo leer. Vuelve a sincronizar con MibeLor.");
        snapshot.Validate(Endpoint);
        return snapshot;
    }

    /// <summary>
    /// Records the submission as pending just before it is written to Windows; refused while an
    /// earlier one still awaits review, so nothing is reprinted blindly.
    /// </summary>
    public Guid BeginPrint(string printer, LabelBatch batch)
    {
        if (PrintNeedsReview) throw new InvalidDataException("Hay un envío anterior sin confirmar. Revísalo antes de imprimir de nuevo.");
        var record = new PendingPrint(Guid.NewGuid(), printer, batch.Count, DateTimeOffset.UtcNow);
        Write(printFile, record);
        return record.Id;
    }

    /// <summary>Windows accepted the job, so its pending record is cleared.</summary>
    public void MarkPrintSubmitted(Guid id)
    {
        if (Pending()?.Id == id) File.Delete(printFile);
    }

    /// <summary>
    /// True while a submission was begun and never confirmed as accepted by Windows; a record that
    /// cannot be read raises InvalidDataException.
    /// </summary>
    public bool PrintNeedsReview => Pending() is not null;

    /// <summary>The user checked the earlier submission, so its record is cleared.</summary>
    public void AcknowledgePrintReview() => File.Delete(printFile);

    PendingPrint? Pending()
    {
        const string message = "No se pudo leer el registro del envío anterior. Revisa la cola de Windows y confirma la revisión.";
        if (!File.Exists(printFile)) return null;
        var record = Read<PendingPrint>(printFile, message);
        return record.Id == Guid.Empty ? throw new InvalidDataException(message) : record;
    }

    static T Read<T>(string file, string message) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(file)) ?? throw new InvalidDataException(message); }
        catch (JsonException ex) { throw new InvalidDataException(message, ex); }
    }

    void Write<T>(string file, T value)
    {
        // Writing to a temporary file and then replacing the original means a failed write never
        // leaves a half-written file.
        Directory.CreateDirectory(root); var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value)); File.Move(temp, file, true);
    }

    sealed record PendingPrint(Guid Id, string Printer, int Labels, DateTimeOffset StartedAt);
}
