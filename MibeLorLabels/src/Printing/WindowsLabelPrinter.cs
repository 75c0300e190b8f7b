/*
 * Prepares and submits label print jobs to Windows print queues through System.Printing, running
 * each prepare or submit call on its own STA thread. Each job path looks up the queue by exact
 * full name. Prepare then checks queue status and merges a requested ticket into the user or
 * default ticket. It checks the returned settings, page size, imageable area and margins, and
 * returns a format and geometry together with the validated ticket. The label format either comes
 * from the caller or is derived from the driver's configured page, and submission writes a
 * paginated batch through an XPS document writer using that ticket.
 */
using System.IO;
using System.Buffers.Binary;
using System.Globalization;
using System.Printing;
using System.Printing.Interop;
using System.Windows.Xps;
using MibeLor.Labels.Core;

namespace MibeLor.Labels.Printing;

/// <summary>
/// Sends XPS labels to an installed Windows printer queue.
/// </summary>
public static class WindowsLabelPrinter
{
    /// <summary>
    /// Minimum length that both the DEVMODE buffer and its dmSize value must reach before
    /// ResolveOrientation reads any field from it.
    /// </summary>
    private const int FixedSize = 184;
    /// <summary>
    /// Bit tested in the dmFields value; dmOrientation is read only when this bit is set.
    /// </summary>
    private const uint DmOrientationField = 1;
    /// <summary>
    /// dmOrientation values that ResolveOrientation maps to Portrait and Landscape; any other value
    /// leaves the ticket's reported orientation.
    /// </summary>
    private const short DmOrientPortrait = 1;
    private const short DmOrientLandscape = 2;

    /// <summary>
    /// Returns only the full names, in the same case-insensitive order that Discover produces.
    /// </summary>
    public static string[] Installed()
    {
        return Discover().Select(x => x.Name).ToArray();
    }

    /// <summary>
    /// Lists local and connected queues by full name and driver name, sorted with the current
    /// culture while ignoring case. A queue whose driver lookup throws PrintSystemException is
    /// still listed, with an empty driver name, so one failing driver does not remove the others.
    /// Failures of the listed types while enumerating go through Read under the ENUMERAR stage,
    /// with no size in the message.
    /// </summary>
    public static LabelPrinterInfo[] Discover()
    {
        return Read("ENUMERAR", null, static () =>
        {
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues([
                EnumeratedPrintQueueTypes.Connections,
                EnumeratedPrintQueueTypes.Local]);
            return queues
                .Select(queue =>
                {
                    string driver;
                    try
                    {
                        driver = queue.QueueDriver?.Name ?? "";
                    }
                    catch (PrintSystemException)
                    {
                        driver = "";
                    }
                    return new LabelPrinterInfo(queue.FullName, driver);
                })
                .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        });
    }

    /// <summary>
    /// Prepares the label for the named queue with a caller-supplied format, without printing
    /// anything. The orientation converter held by the preparation is disposed when the lambda
    /// returns, so only the PrinterPreparation value leaves the STA thread.
    /// </summary>
    public static async Task<PrinterPreparation> PrepareAsync(
        string printer, LabelFormat format, LabelItem[] items)
    {
        return await OnSta(() =>
        {
            // Passing the format lets Read include the requested size in its error message.
            using var server = Read("ABRIR", format, static () => new LocalPrintServer());
            using var queues = Read("ABRIR", format, () => server.GetPrintQueues([
                EnumeratedPrintQueueTypes.Connections,
                EnumeratedPrintQueueTypes.Local]));
            // Matching is ordinal on FullName, so the name must be exactly the value Discover
            // returned. A queue that has disappeared since then fails with a message asking the
            // user to select it again.
            using var queue = queues.FirstOrDefault(x => string.Equals(x.FullName, printer, StringComparison.Ordinal))
                ?? throw new InvalidDataException(
                    "ABRIR: La impresora seleccionada ya no está disponible. " +
                    "Selecciónala de nuevo en Configuración.");
            using var preparation = Prepare(queue, format, items);
            return preparation.Result;
        });
    }

    /// <summary>
    /// Variant that takes the page from the driver. Prepare receives no format and fromDriver true,
    /// so the requested ticket is the driver's baseline unchanged and the format is built by
    /// FormatFromDriver. The optional layout is validated before any print server is opened, so an
    /// invalid layout fails without touching Windows.
    /// </summary>
    public static async Task<PrinterPreparation> PrepareFromDriverAsync(
        string printer, PrinterLayout? layout, LabelItem[] items)
    {
        return await OnSta(() =>
        {
            layout?.Validate();
            using var server = Read("ABRIR", null, static () => new LocalPrintServer());
            using var queues = Read("ABRIR", null, () => server.GetPrintQueues([
                EnumeratedPrintQueueTypes.Connections,
                EnumeratedPrintQueueTypes.Local]));
            using var queue = queues.FirstOrDefault(x => string.Equals(x.FullName, printer, StringComparison.Ordinal))
                ?? throw new InvalidDataException(
                    "ABRIR: La impresora seleccionada ya no está disponible. " +
                    "Selecciónala de nuevo en Configuración.");
            using var preparation = Prepare(queue, null, items, true, layout);
            return preparation.Result;
        });
    }

    /// <summary>
    /// Runs Submit on a dedicated STA thread; the task completes with the Guid from beforeSubmit
    /// once the writer has finished.
    /// </summary>
    public static async Task<Guid> SubmitAsync(
        string printer, LabelBatch batch, LabelFormat format, Func<Guid> beforeSubmit)
    {
        return await OnSta(() => Submit(printer, batch, format, beforeSubmit));
    }

    private static Task<T> OnSta<T>(Func<T> action)
    {
        // The printing APIs require an STA thread. Continuations must not
        // run on that thread.
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Each call starts a new background thread, so the process does not wait for it on exit.
        // Any exception from the action, including InvalidDataException from Read, faults the
        // returned task instead of escaping the thread.
        var thread = new Thread(() =>
        {
            try
            {
                completion.SetResult(action());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "MibeLor label preparation"
        };
        // SetApartmentState has to come before Start; calling it on a started thread throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// Runs the full preparation again for the batch items, then builds the paginator from the
    /// prepared format and the validated ticket's dpi. The pages therefore use the same values that
    /// were checked.
    /// </summary>
    private static Guid Submit(
        string printer, LabelBatch batch, LabelFormat format, Func<Guid> beforeSubmit)
    {
        using var server = Read("ABRIR", format, static () => new LocalPrintServer());
        using var queues = Read("ABRIR", format, () => server.GetPrintQueues([
            EnumeratedPrintQueueTypes.Connections,
            EnumeratedPrintQueueTypes.Local]));
        using var queue = queues.FirstOrDefault(x => string.Equals(x.FullName, printer, StringComparison.Ordinal))
            ?? throw new InvalidDataException(
                "ABRIR: La impresora seleccionada ya no está disponible. " +
                "Selecciónala de nuevo en Configuración.");
        using var preparation = Prepare(
            queue, format, batch.Selections.Select(x => x.Item).ToArray());
        var paginator = new LabelPaginator(
            batch, preparation.Result.Format, preparation.Result.Geometry.Dpi);

        var writer = Read("PREPARAR ENVÍO", format,
            () => PrintQueue.CreateXpsDocumentWriter(queue));
        // beforeSubmit runs only after the queue passed every check and the XPS writer exists, so
        // a failed preparation never produces a submission id. An exception from Write itself is
        // not wrapped by Read and reaches the caller unchanged, after beforeSubmit has already
        // run.
        var submissionId = beforeSubmit();
        // Writing with the validated ticket from Prepare makes the job carry the page size and
        // settings that were checked.
        writer.Write(paginator, preparation.Ticket);
        return submissionId;
    }

    private static PreparedLabel Prepare(
        PrintQueue queue,
        LabelFormat? format,
        LabelItem[] items, bool fromDriver = false, PrinterLayout? layout = null)
    {
        // Refresh makes the status flags below current; the lambda returns true only because Read
        // needs a value.
        Read("ESTADO", format, () =>
        {
            queue.Refresh();
            return true;
        });
        if (queue.IsOffline || queue.IsInError
            || queue.QueueStatus.HasFlag(PrintQueueStatus.PaperOut) || queue.IsPaused)
        {
            throw new InvalidDataException(
                "ESTADO: Revisa la impresora: está desconectada, pausada, sin papel o con un error.");
        }
        // Prefers the queue's user ticket and falls back to the default ticket. baseType records
        // which one was used, so the DEVMODE conversion later starts from the matching base.
        var baselineSelection = Read("LEER CONTROLADOR", format, () =>
        {
            var userTicket = queue.UserPrintTicket;
            return (ticket: userTicket ?? queue.DefaultPrintTicket,
                baseType: userTicket is null
                    ? BaseDevModeType.PrinterDefault
                    : BaseDevModeType.UserDefault);
        });
        var baseline = baselineSelection.ticket
            ?? throw new InvalidDataException(
                "LEER CONTROLADOR: Windows no informó una configuración " +
                "de impresión. Revisa o actualiza el controlador de esta computadora.");
        // Read Windows' driver-owned page before applying our requested ticket.
        double? driverWidth = Millimetres(baseline.PageMediaSize?.Width);
        // Millimetres returns null for a missing or implausible size, which
        // FormatFromConfiguredMedia rejects when no format was supplied.
        double? driverHeight = Millimetres(baseline.PageMediaSize?.Height);
        // This is also true in the driver path, because that path passes no format; the branches
        // below test fromDriver first.
        var fromConfiguredMedia = format is null;
        format ??= FormatFromConfiguredMedia(driverWidth, driverHeight);
        format.Validate();
        // With fromDriver the requested ticket is an unchanged clone of the baseline, so the merge
        // only validates the driver's own settings.
        var requested = RequestedTicket(baseline, fromDriver ? null : format);
        var ticket = Read("VALIDAR CONTROLADOR", format,
            () => queue.MergeAndValidatePrintTicket(baseline, requested).ValidatedPrintTicket);

        PrintTicketConverter? converter = null;
        try
        {
            // Orientation comes from the ticket when it is defined. Otherwise the converter
            // produces a job-scope DEVMODE for the validated ticket, and it is kept in the result
            // so it is disposed with it.
            var orientation = Read("VALIDAR ORIENTACIÓN", format, () =>
                ResolveOrientation(ticket, validated =>
                {
                    // Create the converter only when the ticket leaves the
                    // orientation undefined.
                    converter ??= new PrintTicketConverter(queue.FullName, 1);
                    return converter.ConvertPrintTicketToDevMode(
                        validated, baselineSelection.baseType, PrintTicketScope.JobScope);
                }));
            // The checks apply even in the driver path, where nothing was requested, so a driver
            // set to two copies or to two-sided printing is rejected here.
            ValidateTicket(
                format, ticket.PageMediaSize?.Width, ticket.PageMediaSize?.Height,
                ticket.CopyCount, ticket.PagesPerSheet,
                ticket.PageScalingFactor, orientation, ticket.Duplexing);
            // Capabilities are requested for the validated ticket, so the imageable area belongs
            // to the page that will actually be used.
            var capabilities = Read("ÁREA IMPRIMIBLE",
                format, () => queue.GetPrintCapabilities(ticket));
            var rawArea = capabilities.PageImageableArea
                ?? throw new InvalidDataException(
                    "ÁREA IMPRIMIBLE: Windows no informó el área imprimible. " +
                    "Revisa o actualiza el controlador de esta computadora.");
            // Resolution comes from the validated ticket, then from the baseline, then falls back
            // to 203.
            var dpi = ticket.PageResolution?.X ?? baseline.PageResolution?.X ?? 203;
            // PageMediaSize and its sizes are present here because ValidateTicket throws when the
            // width or height is missing.
            var geometry = new PrinterPageGeometry(
                ticket.PageMediaSize!.Width.Value,
                ticket.PageMediaSize.Height.Value,
                rawArea.OriginWidth, rawArea.OriginHeight,
                rawArea.ExtentWidth, rawArea.ExtentHeight, dpi);
            // EffectiveGeometry rejects implausible values and clamps the extents; the raw
            // geometry is still returned alongside the clamped one.
            var activeGeometry = EffectiveGeometry(geometry);
            if (fromDriver)
                format = FormatFromDriver(driverWidth, driverHeight, layout, activeGeometry);
            else if (fromConfiguredMedia)
            {
                // Example: Left 10, Top 4, a right gap of 6 and a bottom gap of 3 units give an
                // overflow of 10. That is 2.6458 mm, rounded up to a 2.65 mm margin. An overflow
                // of 5 units gives 1.33 mm, which is raised to the 2 mm minimum.
                var overflow = Enumerable.Max(new[]
                {
                    activeGeometry.Left,
                    activeGeometry.Top,
                    activeGeometry.Width - activeGeometry.Left - activeGeometry.ExtentWidth,
                    activeGeometry.Height - activeGeometry.Top - activeGeometry.ExtentHeight
                });
                format = format with
                {
                    MarginMm = Math.Max(
                        2,
                        Math.Ceiling(overflow * 25.4 / 96 * 100) / 100)
                };
            }
            // Runs after any margin change, so a derived or caller-supplied margin that still
            // falls outside the imageable area stops preparation before rendering.
            ValidateGeometry(format, activeGeometry);
            // Each item goes through LabelRenderer.Draw with the final format and dpi before the
            // result is returned; a failure there also reaches the catch below.
            foreach (var item in items) LabelRenderer.Draw(item, format, dpi);
            return new PreparedLabel(new PrinterPreparation(
                format, activeGeometry, driverWidth, driverHeight, geometry, fromDriver,
                orientation),
                ticket,
                converter);
        }
        catch
        {
            // The converter only leaves this method inside PreparedLabel, so it has to be disposed
            // here when any step fails.
            converter?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Requests the label page while leaving Windows responsible for settings
    /// owned by its driver. The label is one print-ready page in portrait
    /// orientation: one copy, one label page per sheet, no scaling and no
    /// stale duplex instruction carried over from another queue.
    /// </summary>
    public static PrintTicket RequestedTicket(PrintTicket baseline, LabelFormat? format)
    {
        // Works on a clone, so the baseline passed in stays unchanged for the later merge. A null
        // format returns the clone as it is.
        var ticket = baseline.Clone();
        if (format is not null)
        {
            // PageSize uses the same 1/96-inch units as the ticket, which is what ValidateTicket
            // compares against.
            ticket.PageMediaSize = new PageMediaSize(
                format.PageSize.Width, format.PageSize.Height);
            ticket.PageOrientation = PageOrientation.Portrait;
            ticket.CopyCount = 1;
            ticket.PagesPerSheet = 1;
            ticket.PageScalingFactor = 100;
            ticket.Duplexing = Duplexing.OneSided;
        }
        return ticket;
    }

    /// <summary>
    /// Builds the format from the driver's page size, then applies the optional layout.
    /// ContentWidthMm becomes WidthMm and the driver width moves to PaperWidthMm, Rotate from the
    /// layout replaces the format's own, and TextOnWhite is false without a layout. Example: a 50 ×
    /// 25 mm page with content width 40 gives WidthMm 40 and PaperWidthMm 50; with no layout,
    /// WidthMm stays 50 and PaperWidthMm is null.
    /// </summary>
    public static LabelFormat FormatFromDriver(
        double? widthMm, double? heightMm, PrinterLayout? layout,
        PrinterPageGeometry geometry)
    {
        layout?.Validate();
        var format = FormatFromConfiguredMedia(widthMm, heightMm);
        // Clamping here lets callers pass raw geometry; the margin is then measured from the
        // clamped extents.
        geometry = EffectiveGeometry(geometry);
        // Uses the same rule as the configured-media path in Prepare: the margin covers the widest
        // unprintable edge, rounded up to 0.01 mm, with a minimum of 2 mm.
        var required = Enumerable.Max(new[]
        {
            geometry.Left,
            geometry.Top,
            geometry.Width - geometry.Left - geometry.ExtentWidth,
            geometry.Height - geometry.Top - geometry.ExtentHeight
        });
        var result = format with
        {
            WidthMm = layout?.ContentWidthMm ?? format.WidthMm,
            PaperWidthMm = layout?.ContentWidthMm is null ? null : format.WidthMm,
            Rotate = layout?.Rotate ?? format.Rotate,
            TextOnWhite = layout?.TextOnWhite ?? false,
            MarginMm = Math.Max(
                2,
                Math.Ceiling(required * 25.4
                    / 96 * 100) / 100)
        };
        // Validation runs on the combined format, so an invalid combination of layout and page
        // throws here.
        result.Validate();
        return result;
    }

    /// <summary>
    /// Converts a 1/96-inch value to millimetres, returning null for missing, non-finite, zero,
    /// negative or over-10000 values. Example: 378 units give 378 × 25.4 / 96 = 100.0125 mm.
    /// </summary>
    private static double? Millimetres(double? value)
    {
        if (value is not { } pixels
            || !double.IsFinite(pixels) || pixels <= 0 || pixels > 10000)
        {
            return default;
        }
        return pixels * 25.4 / 96;
    }

    /// <summary>
    /// Builds a label format from the page size configured in the driver,
    /// given in millimetres.
    /// </summary>
    public static LabelFormat FormatFromConfiguredMedia(double? widthMm, double? heightMm)
    {
        // Only presence and finiteness are checked before LabelFormat.Validate runs.
        if (widthMm is not { } width
            || heightMm is not { } height
            || !double.IsFinite(width)
            || !double.IsFinite(height))
        {
            throw new InvalidDataException(
                "MEDIDAS: Windows no informó un tamaño válido. Indica las medidas en Configuración " +
                "o configura el papel en las preferencias de Windows.");
        }
        // The flag after the value 2 is true only when the page is taller than it is wide, so 25 ×
        // 50 mm gives true and a square page gives false.
        var format = new LabelFormat(
            width, height, 2,
            height > width, null, false);
        format.Validate();
        return format;
    }

    /// <summary>
    /// Checks the validated ticket in two stages. All mismatched settings are first collected and
    /// thrown together, and only then is the page size compared. A null setting counts as
    /// acceptable, but a missing width or height always fails the size check.
    /// </summary>
    public static void ValidateTicket(
        LabelFormat format,
        double? width,
        double? height,
        int? copies,
        int? pagesPerSheet,
        int? scale,
        PageOrientation? orientation,
        Duplexing? duplex)
    {
        static string Number(int value) =>
            value.ToString(CultureInfo.InvariantCulture);
        // Shows a reported 1/96-inch value in millimetres with up to six significant digits, or
        // placeholder text when the value is missing or not finite.
        static string Dimension(double? value) => value switch
        {
            double pixels => double.IsFinite(pixels)
                ? (pixels / 96 * 25.4).ToString("G6", CultureInfo.InvariantCulture)
                : "no válido",
            _ => "no informado"
        };

        var issues = new List<string>(5);
        if (copies is not null and not 1)
            issues.Add("Copias: " + Number((int)copies) + " (esperado 1)");
        if (pagesPerSheet is not null and not 1)
            issues.Add("Etiquetas por página: " + Number((int)pagesPerSheet) + " (esperado 1)");
        if (scale is not null and not 100)
            issues.Add("Escala: " + Number((int)scale) + " % (esperado 100 %)");
        // An Unknown orientation, which ResolveOrientation can return, is not Portrait and falls
        // into the last arm, so it is reported as a mismatch.
        if (orientation is not null and not PageOrientation.Portrait)
        {
            issues.Add("Orientación: " + orientation switch
            {
                PageOrientation.Landscape => "horizontal",
                PageOrientation.ReversePortrait => "vertical invertida",
                PageOrientation.ReverseLandscape => "horizontal invertida",
                _ => "desconocido (" + Number((int?)orientation ?? 0) + ")"
            } + " (esperado vertical)");
        }
        if (duplex is not null and not Duplexing.OneSided)
        {
            issues.Add("Caras: " + duplex switch
            {
                Duplexing.TwoSidedShortEdge => "dos caras, borde corto",
                Duplexing.TwoSidedLongEdge => "dos caras, borde largo",
                _ => "desconocido (" + Number((int?)duplex ?? 0) + ")"
            } + " (esperado una cara)");
        }

        if (issues.Count != 0)
        {
            throw new InvalidDataException(
                $"VALIDAR CONTROLADOR: Windows devolvió ajustes distintos. {string.Join("; ", issues)}. " +
                "Revisa esos ajustes en las preferencias de impresión de Windows. " +
                "No se envió ninguna etiqueta.");
        }

        // Each size allows one unit of difference, about 0.26 mm, for rounding by the driver.
        var exactWidth = width is { } reportedWidth
            && Math.Abs(reportedWidth - format.PageSize.Width) <= 1;
        var exactHeight = height is { } reportedHeight
            && Math.Abs(reportedHeight - format.PageSize.Height) <= 1;
        if (!exactWidth || !exactHeight)
        {
            throw new InvalidDataException(
                "MEDIDAS: El controlador no aceptó la solicitud de " +
                $"{format.PageSize.Width * 25.4 / 96:0.##} × {format.HeightMm:0.##} mm. " +
                $"Devuelto: {Dimension(width)} × {Dimension(height)} mm. " +
                "Configura ese papel en Windows y revisa o actualiza el controlador de esta computadora.");
        }
    }

    /// <summary>
    /// Returns the ticket's orientation when it is anything but Unknown, including null; only an
    /// explicit Unknown leads to conversion. A null buffer, one shorter than FixedSize, a failed
    /// consistency check, or a value other than 1 or 2 leaves Unknown.
    /// </summary>
    public static PageOrientation? ResolveOrientation(
        PrintTicket ticket, Func<PrintTicket, byte[]?> convert)
    {
        var reported = ticket.PageOrientation;
        if (reported != PageOrientation.Unknown) return reported;

        // Some drivers leave the orientation undefined in the print ticket.
        // Read it from the DEVMODE produced for the validated ticket instead.
        if (convert(ticket) is not { Length: >= FixedSize } dm)
            return reported;

        // dmSize and dmDriverExtra must describe a consistent buffer, and
        // dmOrientation counts only when dmFields marks it as set.
        var devModeSize = BinaryPrimitives.ReadUInt16LittleEndian(dm.AsSpan(68, 2));
        var extraSize = BinaryPrimitives.ReadUInt16LittleEndian(dm.AsSpan(70, 2));
        // Example: a 220-byte buffer with dmSize 184 and dmDriverExtra 36 passes. A dmDriverExtra
        // of 40 would fail, because only 36 bytes follow the fixed part.
        if (devModeSize >= FixedSize && devModeSize <= dm.Length
            && extraSize <= dm.Length - devModeSize
            && (BinaryPrimitives.ReadUInt32LittleEndian(dm.AsSpan(72, 4))
                & DmOrientationField) != 0)
        {
            return BinaryPrimitives.ReadInt16LittleEndian(dm.AsSpan(76, 2)) switch
            {
                DmOrientPortrait => PageOrientation.Portrait,
                DmOrientLandscape => PageOrientation.Landscape,
                _ => reported
            };
        }
        return reported;
    }

    /// <summary>
    /// Validates the format and clamps the area. It then requires the reported page to match the
    /// requested page within one unit, and the margin box to lie inside the imageable area with
    /// half a unit of slack per edge. Example: a 2 mm margin is 2 × 96 / 25.4 ≈ 7.56 units, so Left
    /// may be at most about 8.06.
    /// </summary>
    public static void ValidateGeometry(LabelFormat format, PrinterPageGeometry area)
    {
        format.Validate();
        area = EffectiveGeometry(area);
        if (Math.Abs(area.Width - format.PageSize.Width) > 1
            || Math.Abs(area.Height - format.PageSize.Height) > 1)
        {
            throw new InvalidDataException(
                "ÁREA IMPRIMIBLE: La página informada no coincide con la solicitud de impresión. " +
                "Revisa las medidas del controlador.");
        }
        var marginPixels = format.MarginMm * 96 / 25.4;
        // With TextOnWhite the right edge is measured from the full page width; otherwise from
        // WidthMm, which can be smaller than the page.
        var paperWidthPixels = format.TextOnWhite ? area.Width : format.WidthMm * 96 / 25.4;
        // Allow half a Windows unit for rounding at each edge.
        if (marginPixels + 0.5 < area.Left || marginPixels + 0.5 < area.Top
            || paperWidthPixels - marginPixels > area.Left + area.ExtentWidth + 0.5
            || area.Height - marginPixels > area.Top + area.ExtentHeight + 0.5)
        {
            // The extra sentence is appended only for a TextOnWhite format whose WidthMm is
            // exactly 20.
            throw new InvalidDataException(
                $"MÁRGENES: La solicitud de " +
                $"{format.PageSize.Width * 25.4 / 96:0.##} × {format.HeightMm:0.##} mm " +
                $"con margen {format.MarginMm:0.##} mm excede el área imprimible de Windows. " +
                "Revisa el tamaño y los márgenes en el controlador." +
                (format.TextOnWhite && format.WidthMm == 20
                    ? " El perfil amarillo de 20 mm no admite aumentar el margen sobre 2 mm sin cambiar el diseño."
                    : ""));
        }
    }

    /// <summary>
    /// Rejects geometry with non-finite, non-positive or over-10000 sizes, a negative origin, an
    /// origin at or beyond the page edge, or a dpi outside 100 to 2400. It then shortens each
    /// extent so it ends at the page edge at most. Example: Width 400, Left 10 and ExtentWidth 395
    /// become ExtentWidth 390.
    /// </summary>
    public static PrinterPageGeometry EffectiveGeometry(PrinterPageGeometry area)
    {
        if (Enumerable.Any(new[] { area.Width, area.Height, area.Left, area.Top, area.ExtentWidth, area.ExtentHeight },
                x => !double.IsFinite(x))
            || area.Width <= 0 || area.Height <= 0 || area.Left < 0 || area.Top < 0
            || area.ExtentWidth <= 0 || area.ExtentHeight <= 0
            || area.Width > 10000 || area.Height > 10000
            || area.ExtentWidth > 10000 || area.ExtentHeight > 10000
            || area.Left >= area.Width || area.Top >= area.Height
            || !double.IsFinite(area.Left + area.ExtentWidth)
            || !double.IsFinite(area.Top + area.ExtentHeight)
            || area.Dpi is < 100 or > 2400)
        {
            throw new InvalidDataException(string.Format(
                CultureInfo.InvariantCulture,
                "ÁREA IMPRIMIBLE: Windows informó medidas o resolución inválidas " +
                "(página {0:G6} × {1:G6}; origen {2:G6}/{3:G6}; " +
                "área {4:G6} × {5:G6}, en unidades Windows; {6} dpi). " +
                "Revisa o actualiza el controlador de esta computadora.",
                area.Width, area.Height, area.Left, area.Top,
                area.ExtentWidth, area.ExtentHeight, area.Dpi));
        }
        // Windows occasionally reports trailing drivable space beyond the
        // declared page. Never allow that extent to drift the generated label.
        return area with
        {
            ExtentWidth = Math.Min(area.ExtentWidth, area.Width - area.Left),
            ExtentHeight = Math.Min(area.ExtentHeight, area.Height - area.Top)
        };
    }

    /// <summary>
    /// Runs a Windows call and turns PrintSystemException, ArgumentException,
    /// InvalidOperationException or UnauthorizedAccessException into an InvalidDataException. The
    /// new exception names the stage and, when a format is known, the requested size, and it keeps
    /// the original as the inner exception. Other exception types, including InvalidDataException,
    /// pass through unchanged.
    /// </summary>
    private static T Read<T>(string stage, LabelFormat? format, Func<T> action)
    {
        try { return action(); }
        catch (Exception ex) when (ex is PrintSystemException
            or ArgumentException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            var dimensions = format is null
                ? ""
                : $" Solicitud: {format.PageSize.Width * 25.4 / 96:0.##} × {format.HeightMm:0.##} mm.";
            throw new InvalidDataException(
                $"{stage}: Windows rechazó la preparación.{dimensions} Revisa o actualiza el controlador y las preferencias de papel en esta computadora. " +
                "No se envió ninguna etiqueta.", ex);
        }
    }

    /// <summary>
    /// Bundles the result, the validated ticket Submit writes with, and any orientation converter,
    /// which Dispose releases. Callers hold it in a using block, so the converter is released once
    /// the needed values are read.
    /// </summary>
    private sealed record PreparedLabel(
        PrinterPreparation Result,
        PrintTicket Ticket,
        PrintTicketConverter? OrientationProvider) : IDisposable
    {
        public void Dispose() => OrientationProvider?.Dispose();
    }
}
