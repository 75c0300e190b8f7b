/*
 * Talks to the MibeLor catalogue service over HTTP and turns its product units into label data.
 * LoginAsync stores an access and refresh token pair in memory. Every request then goes through
 * SendAsync, which adds the bearer token, refreshes the tokens once on a 401 and turns other
 * failures into CatalogApiException. SynchronizeAsync downloads the units and checks their limits.
 * When some units have no barcode, it posts new internal codes for them and reads the catalogue
 * again, for up to four reads. Read loads each response body under a 45-second limit and a 32 MiB
 * cap before deserializing it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace MibeLor.Labels.Core;

public sealed class CatalogClient : IDisposable {
    private readonly HttpClient http;
    /// <summary>
    /// Both tokens are only ever set together in ReadTokens and cleared together in ClearSession.
    /// </summary>
    private string? accessToken;
    private string? refreshToken;
    public string Endpoint { get; }
    public bool IsAuthenticated => accessToken is not null;

    public CatalogClient(string endpoint, HttpMessageHandler? handler = null) {
        Endpoint = ApiEndpoint.Canonical(endpoint);
        // The default handler does not follow redirects, so a 3xx reply is not a success status
        // and ends in the error mapping in SendAsync; a handler passed in by the caller is used as
        // given.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(handler) {
            BaseAddress = new Uri(Endpoint),
            Timeout = TimeSpan.FromSeconds(45),
            MaxResponseContentBufferSize = 32 * 1024 * 1024,
        };
    }

    public async Task LoginAsync(string username, string pin, CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(username) || username.Length > 100)
            throw new InvalidDataException("Indica tu usuario y PIN de MibeLor.");
        if (string.IsNullOrWhiteSpace(pin) || pin.Length > 128)
            throw new InvalidDataException("Indica tu usuario y PIN de MibeLor.");
        // Clearing before the request means a failed login leaves the client unauthenticated
        // rather than holding the previous session's tokens.
        ClearSession();
        using var response = await SendAsync(
            HttpMethod.Post, "api/auth/login",
            new { username, pin, deviceName = (string?)null }, authorized:false, ct);
        await ReadTokens(response, ct);
    }

    public async Task LogoutAsync(CancellationToken ct) {
        // The server is told to log out only when a refresh token exists; the finally clears local
        // tokens even if that call throws, and the exception still propagates.
        try {
            if (refreshToken is not null) {
                using var _ = await SendAsync(
                    HttpMethod.Post, "api/auth/logout",
                    new { refreshToken }, authorized:false, ct);
            }
        } finally {
            ClearSession();
        }
    }

    private void ClearSession() {
        accessToken = null;
        refreshToken = null;
    }

    private async Task ReadTokens(HttpResponseMessage response, CancellationToken ct) {
        var tokens = await Read<TokenPair>(response, ct);
        // A reply missing either token is rejected and leaves the existing fields untouched.
        if (String.IsNullOrWhiteSpace(tokens.AccessToken) || String.IsNullOrWhiteSpace(tokens.RefreshToken))
            throw new InvalidDataException("MibeLor no devolvió una sesión válida.");
        accessToken = tokens.AccessToken;
        refreshToken = tokens.RefreshToken;
    }

    public async Task<CatalogSnapshot> SynchronizeAsync(CancellationToken ct) {
        // Each pass re-reads the whole catalogue; the fourth pass throws instead of assigning
        // codes again.
        for (var attempt = 0; attempt < 4; attempt++) {
            using var response = await SendAsync(
                HttpMethod.Get, "api/catalogue-operations/units?includeNonSellableBarcoded=true",
                null, authorized:true, ct);
            var wire = await Read<WireUnit[]>(response, ct);
            // A single bad unit or barcode, or more than 100,000 units, rejects the whole
            // download.
            if (wire.Length > 100_000 || wire.Any(x => x is null || x.Barcodes is null ||
                x.Barcodes.Length > 100 || String.IsNullOrWhiteSpace(x.Version) ||
                x.Version.Length > 200 || x.Barcodes.Any(b => b is null || b.Barcode is null ||
                b.Barcode.Length > 100)))
                throw new InvalidDataException("El catálogo recibido no es válido.");
            var rows = wire.Select(x => {
                // Primary barcodes sort first, and the first one BarcodeEncoder can encode wins.
                // For example, with [A encodable, B primary but not encodable], the order is B, A
                // and A is chosen. If none can be encoded, the first listed barcode is used, and a
                // unit with no barcodes gets null.
                var preferred = x.Barcodes
                    .OrderByDescending(b => b.IsPrimary).Select(b => b.Barcode)
                    .FirstOrDefault(BarcodeEncoder.CanEncode)
                    ?? x.Barcodes.FirstOrDefault()?.Barcode;
                // The remaining codes are de-duplicated ordinally; an empty result is stored as
                // null rather than an empty array.
                var all = x.Barcodes.Select(b => b.Barcode).Where(code => code != preferred)
                    .Distinct(StringComparer.Ordinal).ToArray();
                return new LabelItem(x.ProductId, x.ProductUnitId, x.Product, x.Unit,
                    x.Retail, preferred) {
                    AdditionalBarcodes = all.Length == 0 ? null : all
                };
            }).ToArray();
            // The snapshot is validated before missing barcodes are handled, so invalid rows fail
            // even on a pass that would assign codes.
            var snapshot = new CatalogSnapshot(1, Endpoint, DateTimeOffset.UtcNow, rows);
            snapshot.Validate(Endpoint);
            var missing = wire.Where(x => x.Barcodes.Length == 0).ToArray();
            if (missing.Length == 0) return snapshot;
            if (attempt == 3) throw new InvalidDataException("El catálogo está cambiando. Vuelve a sincronizar; los códigos aún no confirmados no se imprimirán.");
            try {
                // Batches of 500 mean 1,203 missing units go out as three requests of 500, 500 and
                // 203. Each change carries the unit's current retail and wholesale values and its
                // Version as expectedVersion.
                foreach (var part in missing.Chunk(500)) {
                    var changes = part.Select(x => new {
                        productUnitId = x.ProductUnitId,
                        retail = x.Retail,
                        wholesale = x.Wholesale,
                        expectedVersion = x.Version,
                        barcode = new {
                            type = (Guid?)null,
                            name = (string?)null,
                            code = BarcodeEncoder.NewInternalCode()
                        }
                    }).ToArray();
                    // Only the status matters here; the response is disposed without reading its
                    // body.
                    using (await SendAsync(HttpMethod.Post,
                        "api/catalogue-operations/prices/apply",
                        new {
                            changes,
                            remarks = "MibeLor Etiquetas: asignar códigos internos faltantes sin cambiar precios"
                        }, authorized:true, ct)) { }
                }
            } catch (CatalogApiException e) when (e.Status == HttpStatusCode.Conflict) {
                // Another desktop changed this SKU. Re-read and re-evaluate before printing.
                continue;
            } catch (HttpRequestException) {
                // An assignment may be committed even when the acknowledgement
                // is lost. Re-read the catalogue.
                continue;
            } catch (TaskCanceledException) when (!ct.IsCancellationRequested) {
                // A timeout that the caller did not request is treated like a lost
                // acknowledgement, while caller cancellation propagates.
                continue;
            }
        }
        throw new InvalidDataException("No se pudo confirmar el catálogo.");
    }

    /// <summary>
    /// On success the caller owns the returned response and must dispose it.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, bool authorized, CancellationToken ct) {
        // A second pass happens only after a successful token refresh.
        for (var attempt = 0; attempt < 2; attempt++) {
            using var request = new HttpRequestMessage(method, path);
            if (authorized && accessToken is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (body is not null) request.Content = JsonContent.Create(body);
            // Only the headers are awaited here; Read loads the body later under its own timeout.
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // The refresh request is sent with authorized set to false, so a 401 from it cannot
            // start another refresh; it fails through the error path, and the catch clears the
            // session.
            if (response.StatusCode == HttpStatusCode.Unauthorized && authorized && attempt == 0 &&
                refreshToken is not null) {
                response.Dispose();
                try {
                    using var refresh = await SendAsync(HttpMethod.Post,
                        "api/auth/refresh", new { refreshToken, deviceName = (string?)null }, false, ct);
                    await ReadTokens(refresh, ct);
                    continue;
                } catch {
                    ClearSession();
                    throw;
                }
            }
            if (!response.IsSuccessStatusCode) {
                var status = response.StatusCode;
                response.Dispose();
                // A 401 seen here, on an unauthorized request or after a refresh, drops the stored
                // session.
                if (status == HttpStatusCode.Unauthorized) ClearSession();
                var message = status switch {
                    HttpStatusCode.Unauthorized => "Usuario/PIN incorrectos o sesión vencida. Vuelve a conectar.",
                    HttpStatusCode.Forbidden => "Esta cuenta no tiene permiso para preparar etiquetas del catálogo.",
                    HttpStatusCode.Conflict => "Otro equipo cambió el catálogo. Es necesario actualizar.",
                    HttpStatusCode.TooManyRequests => "Demasiados intentos. Espera antes de volver a conectar.",
                    HttpStatusCode.Locked => "La cuenta está bloqueada temporalmente.",
                    _ => "MibeLor no pudo completar la solicitud (HTTP " + (int)status + ")."
                };
                throw new CatalogApiException(status, message);
            }
            return response;
        }
        throw new CatalogApiException(HttpStatusCode.Unauthorized, "Vuelve a conectar.");
    }
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken ct) {
        // The linked token ends the read on either caller cancellation or 45 seconds, whichever
        // comes first.
        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        readTimeout.CancelAfter(TimeSpan.FromSeconds(45));
        ct = readTimeout.Token;
        // Response headers arrive before the body; bound both setup phases.
        // MaxResponseContentBufferSize remains the memory cap while loading.
        await response.Content.LoadIntoBufferAsync(32 * 1024 * 1024, ct);
        try {
            // Parse the already-bounded byte[] directly; avoids a second full-size
            // UTF-16 string/char[] copy of the 32 MiB response body.
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsByteArrayAsync(ct), Json)
                ?? throw new InvalidDataException("Respuesta vacía.");
        } catch (JsonException e) {
            throw new InvalidDataException("MibeLor devolvió datos no válidos.", e);
        }
    }
    /// <summary>
    /// These records bind through web defaults, so JSON property names match case-insensitively.
    /// </summary>
    private sealed record TokenPair(string AccessToken, string RefreshToken);
    private sealed record WireBarcode(string Barcode, bool IsPrimary);
    private sealed record WireUnit(Guid ProductId, Guid ProductUnitId, string Product,
        string Unit, decimal Retail, decimal? Wholesale, string Version,
        WireBarcode[] Barcodes);
    public void Dispose() {
        // The tokens are cleared first, so IsAuthenticated reports false after disposal.
        ClearSession();
        http.Dispose();
    }
}
