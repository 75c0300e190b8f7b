/*
 * Reads and writes preferences.json in a given folder, holding the API endpoint, an optional
 * printer name and named label formats. Load returns defaults when no file exists. Otherwise it
 * rejects oversized, malformed or incomplete content with InvalidDataException, and it
 * canonicalizes the endpoint and validates every format before returning.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MibeLor.Labels.Core;using MibeLor.Labels.Printing;
namespace MibeLor.Labels;
public sealed class LocalPreferences
{
    public string Endpoint { get; set; }="https://api.tienda.example/"; public string? Printer { get; set; } public Dictionary<string,LabelFormat> Formats { get; set; }=new(StringComparer.Ordinal);
    public static LocalPreferences Load(string root)
    {
        var file=Path.Combine(root,"preferences.json");
        if(!File.Exists(file)) return new();
        // The 100,000-byte cap is checked before the text is read.
        if(new FileInfo(file).Length>100_000) throw new InvalidDataException("La configuración local es demasiado grande.");
        try
        {
            var value=JsonSerializer.Deserialize<LocalPreferences>(File.ReadAllText(file))??throw new InvalidDataException("La configuración local está vacía.");
            if(string.IsNullOrWhiteSpace(value.Endpoint) || value.Formats is null || value.Formats.Count>100 || value.Formats.Any(x=>string.IsNullOrWhiteSpace(x.Key) || x.Value is null)) throw new InvalidDataException("La configuración local no es válida.");
            value.Endpoint=ApiEndpoint.Canonical(value.Endpoint); foreach(var format in value.Formats.Values)format.Validate();return value;
        }
        catch(JsonException ex){throw new InvalidDataException("La configuración local no se pudo leer.",ex);}
    }
    public void Save(string root)
    {
        Directory.CreateDirectory(root); var file=Path.Combine(root,"preferences.json"); var temp=file+".tmp";
        // The file is written to .tmp first and then moved over the target, so a failed write
        // leaves the old file in place.
        File.WriteAllText(temp,JsonSerializer.Serialize(this)); File.Move(temp,file,true);
    }
}
