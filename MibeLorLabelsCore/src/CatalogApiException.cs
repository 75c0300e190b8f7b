using System.Net;

namespace MibeLor.Labels.Core;

/// <summary>An HTTP error from the catalogue server, with the Spanish message the window shows.</summary>
public sealed class CatalogApiException(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}
