// Stand-in for the store's catalogue server, not the real one: only the calls CatalogClient makes,
// on the user and units of catalog.json, loaded at start and then kept in memory.
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var data = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "catalog.json")), JsonSerializerOptions.Web)!;
var gate = new object();
// Access tokens with their expiry, and each refresh token with the access token issued beside it.
var access = new Dictionary<string, DateTimeOffset>();
var refresh = new Dictionary<string, string>();

IResult Issue()
{
    var pair = new TokenPair(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
    access[pair.AccessToken] = DateTimeOffset.UtcNow.AddMinutes(15);
    refresh[pair.RefreshToken] = pair.AccessToken;
    return Results.Ok(pair);
}
bool Authorized(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal) &&
    access.TryGetValue(header[7..], out var expires) && expires > DateTimeOffset.UtcNow;

app.MapPost("api/auth/login", (LoginRequest body) => { lock (gate) return body.Username == data.Username && body.Pin == data.Pin ? Issue() : Results.Unauthorized(); });
// A refresh token works once: the pair it belongs to ends and a new pair is issued.
app.MapPost("api/auth/refresh", (RefreshRequest body) =>
{
    lock (gate)
    {
        if (body.RefreshToken is null || !refresh.Remove(body.RefreshToken, out var old)) return Results.Unauthorized();
        access.Remove(old);
        return Issue();
    }
});
app.MapPost("api/auth/logout", (RefreshRequest body) =>
{
    lock (gate) if (body.RefreshToken is not null && refresh.Remove(body.RefreshToken, out var old)) access.Remove(old);
    return Results.NoContent();
});
app.MapGet("api/catalogue-operations/units", (HttpRequest request) => { lock (gate) return Authorized(request) ? Results.Ok(data.Units) : Results.Unauthorized(); });
app.MapPost("api/catalogue-operations/prices/apply", (HttpRequest request, ApplyRequest body) =>
{
    lock (gate)
    {
        if (!Authorized(request)) return Results.Unauthorized();
        // All changes or none: every unit and version is checked before anything changes.
        var changes = (body.Changes ?? []).Select(change => (change, unit: data.Units.FirstOrDefault(x => x.ProductUnitId == change.ProductUnitId))).ToArray();
        if (changes.Any(x => x.unit is null)) return Results.NotFound();
        if (changes.Any(x => x.unit!.Version != x.change.ExpectedVersion)) return Results.Conflict();
        foreach (var (change, unit) in changes)
        {
            unit!.Retail = change.Retail;
            unit.Wholesale = change.Wholesale;
            if (!string.IsNullOrWhiteSpace(change.Barcode?.Code)) unit.Barcodes.Add(new(change.Barcode.Code, unit.Barcodes.Count == 0));
            unit.Version = Guid.NewGuid().ToString("N");
        }
        return Results.NoContent();
    }
});
app.Run();

sealed record StoreData(string Username, string Pin, List<StoreUnit> Units);
sealed class StoreUnit
{
    public Guid ProductId { get; set; }
    public Guid ProductUnitId { get; set; }
    public string Product { get; set; } = "";
    public string Unit { get; set; } = "";
    public decimal Retail { get; set; }
    public decimal? Wholesale { get; set; }
    public string Version { get; set; } = "";
    public List<UnitBarcode> Barcodes { get; set; } = [];
}
sealed record UnitBarcode(string Barcode, bool IsPrimary);
sealed record TokenPair(string AccessToken, string RefreshToken);
sealed record LoginRequest(string? Username, string? Pin, string? DeviceName);
sealed record RefreshRequest(string? RefreshToken, string? DeviceName);
sealed record NewBarcode(Guid? Type, string? Name, string? Code);
sealed record PriceChange(Guid ProductUnitId, decimal Retail, decimal? Wholesale, string? ExpectedVersion, NewBarcode? Barcode);
sealed record ApplyRequest(PriceChange[]? Changes, string? Remarks);
