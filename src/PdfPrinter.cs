/*
 * Prints PDF bytes without dialogs. The Windows PDF API loads the document and measures each page,
 * then a System.Drawing PrintDocument renders one page per PrintPage callback at a clamped DPI.
 * Paper and tray requests are checked against the chosen printer's own lists, and failures surface
 * as PrintException codes. The two local event handlers share a running index and a captured
 * render error. A static semaphore lets one job run at a time, and the finally block forces a
 * collection before releasing it.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace CalvoNex.Agent;

/// <summary>PDF 를 화면 미리보기 없이 인쇄 대기열로 보낸다 (프린터 선택 대화상자 없음).</summary>
public static class PdfPrinter
{
    /// <summary>PDF 쪽수 (렌더하지 않는다).</summary>
    public static async Task<int> CountPagesAsync(byte[] pdf)
    {
        // Uses the same header check and invalid_pdf errors as printing, but does not wait on the
        // print queue.
        var doc = await LoadAsync(pdf);
        return (int)doc.PageCount;
    }

    /// <summary>PDF 바이트를 복사본 수만큼 인쇄 대기열에 넣는다.</summary>
    public static async Task<PrintOutcome> PrintAsync(byte[] pdfBytes, PrintOptions o, CancellationToken ct = default)
    {
        // If the wait is cancelled it throws before the try, so Release is correctly not called
        // for a slot never taken.
        await Queue.WaitAsync(ct);
        try
        {
            var doc = await LoadAsync(pdfBytes);
            var pageCount = (int)doc.PageCount;
            if (pageCount == 0) throw new PrintException("empty_pdf", "PDF 에 쪽이 없습니다.");
            // A missing Dpi becomes 300, and out-of-range values are pulled in: 1200 becomes 600
            // and 72 becomes 150.
            var dpi = Math.Clamp(o.Dpi ?? 300, 150, 600);

            // 쪽마다 크기가 다를 수 있다 (가로/세로 섞인 PDF). 쪽별 크기를 따로 잰다.
            var sizes = new SizeF[pageCount];
            for (var i = 0; i < pageCount; i++)
            {
                using var p = doc.GetPage((uint)i);
                // Page sizes come in 1/96-inch units and are stored in hundredths of an inch, the
                // unit of PaperSize and of printer Display drawing; an A4 width of 793.7 becomes
                // about 826.8.
                sizes[i] = new SizeF((float)(p.Size.Width / 96.0 * 100), (float)(p.Size.Height / 96.0 * 100));
            }

            var settings = new PrinterSettings { PrinterName = o.Printer };
            if (!settings.IsValid) throw new PrintException("printer_not_found", $"프린터를 찾을 수 없습니다: {o.Printer}");

            var copies = Math.Clamp(o.Copies, 1, 999);
            var driverCopies = 1;
            if (copies > 1)
            {
                // 드라이버가 지원하면 드라이버에 맡기고(균일), 아니면 앱에서 복제한다.
                if (copies <= settings.MaximumCopies) { settings.Copies = (short)copies; settings.Collate = true; }
                else driverCopies = copies;
            }

            // A null or unknown value, or long/short on a printer without duplex, keeps the
            // driver's current setting.
            settings.Duplex = o.Duplex switch
            {
                "long" => settings.CanDuplex ? Duplex.Vertical : settings.Duplex,
                "short" => settings.CanDuplex ? Duplex.Horizontal : settings.Duplex,
                "none" => Duplex.Simplex,
                _ => settings.Duplex,
            };
            if (!string.IsNullOrEmpty(o.PrintToFile))
            {
                settings.PrintToFile = true;
                settings.PrintFileName = o.PrintToFile;
            }

            // 용지/급지함: 이 프린터의 실제 목록에서 찾는다.
            PaperSize? forcedPaper = null;
            if (!string.IsNullOrEmpty(o.Paper))
                forcedPaper = settings.PaperSizes.Cast<PaperSize>()
                    .FirstOrDefault(p => PaperMatches(p, o.Paper!))
                    ?? throw new PrintException("paper_not_supported", $"이 프린터에 없는 용지입니다: {o.Paper}");

            PaperSource? tray = null;
            if (!string.IsNullOrEmpty(o.Tray))
                tray = settings.PaperSources.Cast<PaperSource>()
                    .FirstOrDefault(s => string.Equals(s.SourceName, o.Tray, StringComparison.OrdinalIgnoreCase))
                    ?? throw new PrintException("tray_not_found", $"이 프린터에 없는 급지함입니다: {o.Tray}");

            using var pd = new PrintDocument
            {
                PrinterSettings = settings,
                DocumentName = string.IsNullOrWhiteSpace(o.JobName) ? "CalvoNex" : o.JobName,
                PrintController = new StandardPrintController(),
                OriginAtMargins = false,
            };
            if (o.Color is { } color)
                pd.DefaultPageSettings.Color = color && settings.SupportsColor;
            if (tray is not null) pd.DefaultPageSettings.PaperSource = tray;

            // 한 쪽씩 그림을 그린다 → 이미지를 함께 들고 있지 않아 메모리가 일정하다.
            var total = pageCount * driverCopies;
            var index = 0;
            Exception? renderError = null;

            void OnQueryPage(object? _, QueryPageSettingsEventArgs e)
            {
                // index only advances in DrawPage after a successful draw, so this handler and the
                // following PrintPage see the same page number.
                var src = sizes[index % pageCount];
                var landscape = src.Width > src.Height;
                // 가로 용지 설정을 먼저 적용해야 한다 (용지 크기 변경 예외를 피한다).
                e.PageSettings.Landscape = landscape;
                // A requested paper always wins; otherwise the nearest size is used, and null
                // leaves the driver's paper unchanged.
                var paper = forcedPaper
                    ?? BestPaper(settings, landscape ? new SizeF(src.Height, src.Width) : src);
                if (paper is not null) e.PageSettings.PaperSize = paper;
                if (tray is not null) e.PageSettings.PaperSource = tray;
            }

            void DrawPage(object? _, PrintPageEventArgs e)
            {
                var page = index % pageCount;
                try
                {
                    using var bmp = RenderPage(doc, page, dpi);
                    var g = e.Graphics!;
                    // On a printer, Display units are hundredths of an inch, matching sizes[], so
                    // each page is drawn at its physical size.
                    g.PageUnit = GraphicsUnit.Display;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // 인쇄 영역은 사용 가능 영역이므로 비인쇄 여백만큼 되돌려 준다.
                    g.TranslateTransform(-e.PageSettings!.HardMarginX, -e.PageSettings.HardMarginY);
                    var s = sizes[page];
                    g.DrawImage(bmp, new RectangleF(0, 0, s.Width, s.Height));
                }
                catch (Exception ex)
                {
                    // The exception is kept rather than thrown so the job is cancelled and the
                    // error is reported after Print returns.
                    renderError = ex;
                    e.Cancel = true;
                    return;
                }
                index++;
                // With 2 pages and driverCopies 3, total is 6 and pages print as 0,1,0,1,0,1.
                e.HasMorePages = index < total;
            }

            pd.QueryPageSettings += OnQueryPage;
            pd.PrintPage += DrawPage;
            // The token is only observed before Print starts; a running job is not interrupted by
            // it.
            await Task.Run(pd.Print, ct);
            if (renderError is not null)
                throw new PrintException("render_failed", $"PDF 쪽을 그리지 못했습니다: {renderError.Message}");

            // Reports the requested copy count and the page count of one copy, not the total
            // sheets sent.
            return new PrintOutcome(pageCount, settings.PrinterName, copies);
        }
        finally
        {
            // PDF 를 그려 낸 GDI+/WinRT 이미지가 커서 바로 돌려주고 강제 GC 한다.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            Queue.Release();
        }
    }

    private static async Task<PdfDocument> LoadAsync(byte[] bytes)
    {
        // Only the four-byte %PDF signature is checked, though at least five bytes are required.
        if (bytes.Length < 5 || bytes[0] != '%' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'F')
            throw new PrintException("invalid_pdf", "PDF 파일이 아닙니다.");
        var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps disposal of the writer from closing the memory stream that
            // PdfDocument reads next.
            writer.DetachStream();
        }
        try
        {
            return await PdfDocument.LoadFromStreamAsync(stream);
        }
        catch (Exception ex)
        {
            // Any load failure is reported under the same invalid_pdf code as a bad header.
            throw new PrintException("invalid_pdf", $"PDF 를 열 수 없습니다: {ex.Message}");
        }
    }

    private static Bitmap RenderPage(PdfDocument doc, int i, int dpi)
    {
        using var page = doc.GetPage((uint)i);
        // Pixels are page DIPs scaled by dpi/96: 793.7 at 300 dpi gives 2480.
        var w = (uint)Math.Round(page.Size.Width / 96.0 * dpi);
        var h = (uint)Math.Round(page.Size.Height / 96.0 * dpi);
        using var stream = new InMemoryRandomAccessStream();
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = w,
            DestinationHeight = h,
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
        };
        // Blocks synchronously because it runs inside the synchronous PrintPage callback.
        page.RenderToStreamAsync(stream, options).AsTask().GetAwaiter().GetResult();
        var bytes = new byte[stream.Size];
        using (var reader = new DataReader(stream.GetInputStreamAt(0)))
        {
            reader.LoadAsync((uint)stream.Size).AsTask().GetAwaiter().GetResult();
            reader.ReadBytes(bytes);
        }
        using var ms = new MemoryStream(bytes);
        using var img = new Bitmap(ms);
        // PrintDocument 는 이미지의 DPI 로 크기를 정하므로 맞춰 준다.
        var bmp = new Bitmap(img);
        // The resolution is set so a 2480-pixel image at 300 dpi maps to 8.27 inches.
        bmp.SetResolution(dpi, dpi);
        return bmp;
    }

    /// <summary>용지 이름/Kind 가 요청과 맞는지 (드라이버마다 표기가 달라 느슨하게 본다).</summary>
    private static bool PaperMatches(PaperSize p, string name)
    {
        if (string.Equals(p.PaperName, name, StringComparison.OrdinalIgnoreCase)) return true;
        // Accepts PaperKind names, so "A4" matches a driver paper whose Kind is A4 whatever its
        // display name.
        if (Enum.TryParse<PaperKind>(name, ignoreCase: true, out var kind) && p.Kind == kind) return true;
        // "A4" 는 "A4" 와 "A4 (210 x 297 mm)" 를 모두 받아들인다.
        return p.PaperName.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase)
            || p.PaperName.StartsWith(name + "(", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>PDF 쪽 크기에 가장 가까운 용지. 프린터에 없는 크기면 null (드라이버 기본값 사용).</summary>
    private static PaperSize? BestPaper(PrinterSettings s, SizeF portrait)
    {
        PaperSize? best = null;
        var bestErr = float.MaxValue;
        foreach (PaperSize p in s.PaperSizes)
        {
            // Short side is compared to short side and long to long, so orientation does not
            // matter.
            var pw = Math.Min(p.Width, p.Height);
            var ph = Math.Max(p.Width, p.Height);
            var tw = Math.Min(portrait.Width, portrait.Height);
            var th = Math.Max(portrait.Width, portrait.Height);
            var err = Math.Abs(pw - tw) + Math.Abs(ph - th);
            if (err < bestErr) { bestErr = err; best = p; }
        }
        // The total error may be at most 24 hundredths of an inch; Letter (850×1100) against A4
        // (827×1169) gives 23+69=92 and is rejected.
        return bestErr <= 2 * 12 ? best : null;
    }

    /// <summary>
    /// Initial and maximum count of 1, so only one PrintAsync call drives a printer at a time.
    /// </summary>
    private static readonly SemaphoreSlim Queue = new(1, 1);
}
