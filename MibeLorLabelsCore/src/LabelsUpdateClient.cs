using System.Net.Http.Json;
using System.Text.Json;

namespace MibeLor.Desktop.Services.Updates;

/// <summary>The update manifest, a JSON object {version, downloadUrl}.</summary>
public sealed record UpdateManifest(SemanticVersion Version, Uri DownloadUrl);

public static class LabelsUpdatePolicy
{
    /// <summary>Only an absolute HTTPS download address without user info, as for remote servers.</summary>
    public static bool IsAllowed(UpdateManifest manifest) =>
        manifest.DownloadUrl.IsAbsoluteUri && manifest.DownloadUrl.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(manifest.DownloadUrl.UserInfo);
}

/// <summary>Remembers the user's "Ahora no" for this run, so that version and older ones stay hidden.</summary>
public sealed class UpdatePromptSession
{
    SemanticVersion? deferred;
    public void Defer(SemanticVersion version) { if (TryShow(version)) deferred = version; }
    public bool TryShow(SemanticVersion version) => deferred is not { } known || version.CompareTo(known) > 0;
}

public sealed class LabelsUpdateClient : IDisposable
{
    static readonly Uri DefaultManifest = new("https://api.tienda.example/etiquetas/version.json");
    readonly HttpClient http;
    readonly Uri manifest;

    public LabelsUpdateClient(Uri? manifest, HttpMessageHandler? handler)
    {
        this.manifest = manifest ?? DefaultManifest;
        http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(45), MaxResponseContentBufferSize = 1024 * 1024 };
    }

    /// <summary>
    /// The manifest when it is newer than current, else null. A network failure, an HTTP error or a
    /// malformed manifest also gives null, since the caller only expects cancellation.
    /// </summary>
    public async Task<UpdateManifest?> CheckAsync(SemanticVersion current, CancellationToken ct)
    {
        try
        {
            var wire = await http.GetFromJsonAsync<WireManifest>(manifest, JsonSerializerOptions.Web, ct);
            return SemanticVersion.TryParse(wire?.Version, out var version) && version.CompareTo(current) > 0 &&
                Uri.TryCreate(wire!.DownloadUrl, UriKind.Absolute, out var url) ? new UpdateManifest(version, url) : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    sealed record WireManifest(string? Version, string? DownloadUrl);
    public void Dispose() => http.Dispose();
}
