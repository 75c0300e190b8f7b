using MibeLor.Desktop.Services;

namespace MibeLor.Labels.Core.Tests;

public sealed class LabelStoreTests : IDisposable
{
    const string Endpoint = "https://api.tienda.example/";
    readonly string root = Path.Combine(Path.GetTempPath(), "labelstore-" + Guid.NewGuid().ToString("N"));
    readonly LabelBatch batch = LabelBatch.Create([new(CoreRulesTests.Item(), 2)]);

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    static CatalogSnapshot Snapshot() => new(1, Endpoint, DateTimeOffset.UtcNow, [CoreRulesTests.Item() with { AdditionalBarcodes = ["ARZ-5"] }, CoreRulesTests.Item(null!)]);

    [Fact]
    public void SavedCatalogueLoadsForTheSameServerOnly()
    {
        var saved = Snapshot();
        new LabelStore(root, Endpoint).Save(saved);

        var loaded = new LabelStore(root, "https://api.tienda.example").Load()!;
        Assert.Equal(saved.SyncedAt, loaded.SyncedAt);
        Assert.Equal(saved.Items, loaded.Items, (a, b) => a with { AdditionalBarcodes = null } == b with { AdditionalBarcodes = null } && a.AdditionalBarcodes?.SequenceEqual(b.AdditionalBarcodes!) != false);
        Assert.Null(new LabelStore(root, "https://otra.tienda.example/").Load());
        Assert.Throws<InvalidDataException>(() => new LabelStore(root, "https://otra.tienda.example/").Save(saved));
    }

    [Fact]
    public void DamagedCatalogueIsRefused()
    {
        new LabelStore(root, Endpoint).Save(Snapshot());
        File.WriteAllText(Directory.GetFiles(root).Single(), "{\"Schema\":1,");

        Assert.Throws<InvalidDataException>(() => new LabelStore(root, Endpoint).Load());
    }

    [Fact]
    public void SubmittedPrintNeedsNoReview()
    {
        var store = new LabelStore(root, Endpoint);
        Assert.False(store.PrintNeedsReview);

        var id = store.BeginPrint("Etiquetas", batch);
        Assert.True(new LabelStore(root, Endpoint).PrintNeedsReview);
        store.MarkPrintSubmitted(id);

        Assert.False(store.PrintNeedsReview);
    }

    [Fact]
    public void UnconfirmedPrintBlocksTheNextUntilAcknowledged()
    {
        var store = new LabelStore(root, Endpoint);
        store.BeginPrint("Etiquetas", batch);

        Assert.Throws<InvalidDataException>(() => store.BeginPrint("Etiquetas", batch));
        store.MarkPrintSubmitted(Guid.NewGuid());
        Assert.True(store.PrintNeedsReview);
        store.AcknowledgePrintReview();
        Assert.False(store.PrintNeedsReview);
        Assert.NotEqual(Guid.Empty, store.BeginPrint("Etiquetas", batch));
    }

    [Fact]
    public void UnreadablePrintRecordRaisesUntilAcknowledged()
    {
        var store = new LabelStore(root, Endpoint);
        store.BeginPrint("Etiquetas", batch);
        File.WriteAllText(Directory.GetFiles(root).Single(), "{}");

        Assert.Throws<InvalidDataException>(() => store.PrintNeedsReview);
        Assert.Throws<InvalidDataException>(() => store.BeginPrint("Etiquetas", batch));
        store.AcknowledgePrintReview();
        Assert.False(store.PrintNeedsReview);
    }
}
