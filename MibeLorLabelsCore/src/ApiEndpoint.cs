/*
 * Checks a configured server address and returns it in a single canonical form that ends with one
 * slash.
 */
namespace MibeLor.Labels.Core;

public static class ApiEndpoint
{
    /// <summary>Normalizes the configured host and rejects remote plaintext URLs.</summary>
    public static string Canonical(string value)
    {
        // Plain http is accepted only for loopback hosts.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException("Indica la dirección HTTPS de MibeLor, sin usuario, contraseña ni parámetros.");
        return uri.AbsoluteUri.TrimEnd('/') + "/";
    }
}
