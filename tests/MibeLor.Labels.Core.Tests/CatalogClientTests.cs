using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MibeLor.Labels.Core.Tests;

/// <summary>Answers the client's requests in memory and records what it was sent.</summary>
sealed class Responder(Func<HttpRequestMessage, JsonNode?, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(string Call, string? Token, JsonNode? Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
        Requests.Add((request.Method + " " + request.RequestUri!.PathAndQuery, request.Headers.Authorization?.Parameter, body));
        return respond(request, body);
    }

    public static HttpResponseMessage Json(object value) => new(HttpStatusCode.OK) { Content = JsonContent.Create(value, options: JsonSerializerOptions.Web) };
    public static HttpResponseMessage Status(HttpStatusCode status) => new(status);
}

public class CatalogClientTests
{
    const string Endpoint = "https://api.tienda.example/";
    static readonly Guid Coded = Guid.NewGuid(), Uncoded = Guid.NewGuid();

    static object Unit(Guid id, string version, params string[] codes) => new
    {
        productId = Guid.NewGuid(), productUnitId = id, product = "Arroz", unit = "Funda 5 lb", retail = 245m, wholesale = 230m, version,
        barcodes = codes.Select((code, i) => new { barcode = code, isPrimary = i == 0 }),
    };

    static HttpResponseMessage Tokens(string access, string refresh) => Responder.Json(new { accessToken = access, refreshToken = refresh });

    static async Task<CatalogClient> SignedIn(Responder server)
    {
        var client = new CatalogClient(Endpoint, server);
        await client.LoginAsync("cajero", "1234", default);
        return client;
    }

    [Fact]
    public async Task LoginThenSyncAssignsAnInternalCodeToAUnitWithout()
    {
        string? assigned = null;
        HttpResponseMessage Apply(JsonNode body) { assigned = (string?)body["changes"]![0]!["barcode"]!["code"]; return Responder.Status(HttpStatusCode.NoContent); }
        var server = new Responder((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/auth/login" => Tokens("a1", "r1"),
            "/api/catalogue-operations/prices/apply" => Apply(body!),
            _ => Responder.Json(new[] { Unit(Coded, "7", "7460123450017"), assigned is null ? Unit(Uncoded, "3") : Unit(Uncoded, "4", assigned) }),
        });
        using var client = await SignedIn(server);

        var snapshot = await client.SynchronizeAsync(default);

        Assert.Equal(new[] { "POST /api/auth/login", "GET /api/catalogue-operations/units?includeNonSellableBarcoded=true",
            "POST /api/catalogue-operations/prices/apply", "GET /api/catalogue-operations/units?includeNonSellableBarcoded=true" }, server.Requests.Select(x => x.Call));
        Assert.Equal("cajero", (string?)server.Requests[0].Body!["username"]);
        var change = server.Requests[2].Body!["changes"]!.AsArray().Single()!;
        Assert.Equal(Uncoded, (Guid)change["productUnitId"]!);
        Assert.Equal("3", (string?)change["expectedVersion"]);
        Assert.Equal(245m, (decimal)change["retail"]!);
        Assert.Matches("^29[0-9]{14}$", assigned);
        Assert.All(server.Requests.Skip(1), x => Assert.Equal("a1", x.Token));
        Assert.Equal(Endpoint, snapshot.Endpoint);
        Assert.Equal(assigned, snapshot.Items.Single(x => x.ProductUnitId == Uncoded).Barcode);
    }

    [Fact]
    public async Task RejectedAccessTokenIsRefreshedOnceAndTheCallRetried()
    {
        var server = new Responder((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/auth/login" => Tokens("a1", "r1"),
            "/api/auth/refresh" => Tokens("a2", "r2"),
            "/api/auth/logout" => Responder.Status(HttpStatusCode.NoContent),
            _ => request.Headers.Authorization!.Parameter == "a2" ? Responder.Json(new[] { Unit(Coded, "1", "7460123450017") }) : Responder.Status(HttpStatusCode.Unauthorized),
        });
        using var client = await SignedIn(server);

        Assert.Single((await client.SynchronizeAsync(default)).Items);
        Assert.Equal("r1", (string?)server.Requests[2].Body!["refreshToken"]);
        Assert.Equal(new[] { "a1", null, "a2" }, server.Requests.Skip(1).Select(x => x.Token));
        await client.LogoutAsync(default);
        Assert.Equal("r2", (string?)server.Requests[^1].Body!["refreshToken"]);
    }

    [Fact]
    public async Task FailedRefreshEndsTheSession()
    {
        var server = new Responder((request, _) => request.RequestUri!.AbsolutePath == "/api/auth/login" ? Tokens("a1", "r1") : Responder.Status(HttpStatusCode.Unauthorized));
        using var client = await SignedIn(server);

        var error = await Assert.ThrowsAsync<CatalogApiException>(() => client.SynchronizeAsync(default));
        Assert.Equal(HttpStatusCode.Unauthorized, error.Status);
        Assert.False(client.IsAuthenticated);
    }

    [Fact]
    public async Task ConflictOnApplyReReadsTheCatalogue()
    {
        var reads = 0;
        var server = new Responder((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/auth/login" => Tokens("a1", "r1"),
            "/api/catalogue-operations/prices/apply" => Responder.Status(HttpStatusCode.Conflict),
            // Another desktop assigned the code in the meantime.
            _ => Responder.Json(new[] { ++reads == 1 ? Unit(Uncoded, "3") : Unit(Uncoded, "4", "2912345678901234") }),
        });
        using var client = await SignedIn(server);

        var snapshot = await client.SynchronizeAsync(default);

        Assert.Equal("2912345678901234", snapshot.Items.Single().Barcode);
        Assert.Equal(1, server.Requests.Count(x => x.Call.EndsWith("prices/apply")));
    }

    [Fact]
    public async Task UnitsThatNeverKeepACodeFailTheSyncAfterFourReads()
    {
        var server = new Responder((request, _) => request.RequestUri!.AbsolutePath == "/api/auth/login" ? Tokens("a1", "r1") :
            request.Method == HttpMethod.Post ? Responder.Status(HttpStatusCode.NoContent) : Responder.Json(new[] { Unit(Uncoded, "3") }));
        using var client = await SignedIn(server);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.SynchronizeAsync(default));
        Assert.StartsWith("El catálogo está cambiando.", error.Message);
        Assert.Equal(4, server.Requests.Count(x => x.Call.StartsWith("GET")));
    }

    [Fact]
    public async Task ErrorStatusGivesItsSpanishMessage()
    {
        using var client = new CatalogClient(Endpoint, new Responder((_, _) => Responder.Status(HttpStatusCode.Forbidden)));

        var error = await Assert.ThrowsAsync<CatalogApiException>(() => client.LoginAsync("cajero", "1234", default));
        Assert.Equal(HttpStatusCode.Forbidden, error.Status);
        Assert.Equal("Esta cuenta no tiene permiso para preparar etiquetas del catálogo.", error.Message);
        Assert.False(client.IsAuthenticated);
    }

    [Fact]
    public async Task MalformedCatalogueIsRefusedWithoutAnyWrite()
    {
        var server = new Responder((request, _) => request.RequestUri!.AbsolutePath == "/api/auth/login" ? Tokens("a1", "r1") :
            Responder.Json(new[] { Unit(Uncoded, "") }));
        using var client = await SignedIn(server);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.SynchronizeAsync(default));
        Assert.Equal("El catálogo recibido no es válido.", error.Message);
        Assert.DoesNotContain(server.Requests, x => x.Call.EndsWith("prices/apply"));
    }

    [Fact]
    public async Task LogoutClearsTheSessionEvenWhenItsRequestFails()
    {
        var server = new Responder((request, _) => request.RequestUri!.AbsolutePath == "/api/auth/login" ? Tokens("a1", "r1") : throw new HttpRequestException("sin red"));
        using var client = await SignedIn(server);

        await Assert.ThrowsAsync<HttpRequestException>(() => client.LogoutAsync(default));
        Assert.False(client.IsAuthenticated);
    }
}
