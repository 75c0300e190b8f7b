/*
 * Feeds a label batch to WPF printing, one label per page. Each page is a new visual holding the
 * renderer's drawing for that item, sized to the format's page size.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MibeLor.Labels.Core;

namespace MibeLor.Labels.Printing;

public sealed class LabelPaginator(LabelBatch batch, LabelFormat format, int dpi) : DocumentPaginator {
    public override bool IsPageCountValid => true;
    public override int PageCount => batch.Count;
    /// <summary>
    /// Rejects any change the driver makes to the page size, because every drawing is laid out for
    /// format.PageSize.
    /// </summary>
    public override Size PageSize { get => format.PageSize; set { if (value != format.PageSize) throw new InvalidDataException("El controlador cambió el tamaño de etiqueta."); } }
    public override IDocumentPaginatorSource? Source => null;
    public override DocumentPage GetPage(int pageNumber) {
        if (pageNumber < 0 || pageNumber >= PageCount) return DocumentPage.Missing;
        var visual = new DrawingVisual();
        RenderOptions.SetEdgeMode(visual, EdgeMode.Aliased);
        using (var c = visual.RenderOpen()) c.DrawDrawing(LabelRenderer.Draw(batch.Page(pageNumber), format, dpi));
        return new DocumentPage(visual, PageSize, new Rect(PageSize), new Rect(PageSize));
    }
}
