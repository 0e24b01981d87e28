/*
 * Tests printing through the API, with a token approved for the default site in the field
 * initialiser. They run against the queues of the test environment: Office is the default real
 * queue, whose output lands in Calls.OfficeOut, and the virtual PDF queue is where the blocking
 * rules apply. The tests cover the printer list, PDF printing with copies and paper, the checks a
 * /v1/print body goes through, print-to-file, raw printing, and the error codes of /v1/print-raw.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace CalvoNex.Agent.Tests;

[Collection("tray")]
public sealed class PrintTests(Tray tray)
{
    readonly Api _api = Calls.Api(tray);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test holds a token approved just before
    /// it runs.
    /// </summary>
    readonly string _token = AgentConfig.Approve(Calls.Site);

    /// <summary>
    /// The optional api lets a test use an Api built with other options while keeping the same
    /// token.
    /// </summary>
    Task<HttpResponse> Print(object body, Api? api = null) => (api ?? _api).Send("POST", "/v1/print", body, token: _token);
    Task<HttpResponse> PrintRaw(object body) => _api.Send("POST", "/v1/print-raw", body, token: _token);

    [Fact]
    public async Task Printers_lists_the_queues_with_default_virtual_and_paper()
    {
        var list = (await _api.Send("GET", "/v1/printers", token: _token)).Json().EnumerateArray().ToList();
        var office = list.Single(p => p.GetProperty("name").GetString() == "Office");
        var pdf = list.Single(p => p.GetProperty("name").GetString() == "Microsoft_Print_to_PDF");
        Assert.True(office.GetProperty("isDefault").GetBoolean());
        Assert.False(office.GetProperty("isVirtual").GetBoolean());
        Assert.True(pdf.GetProperty("isVirtual").GetBoolean());
        Assert.Contains("A4", office.GetProperty("paperSizes").EnumerateArray().Select(p => p.GetString()));
        Assert.NotEmpty(office.GetProperty("trays").EnumerateArray());
    }

    [Fact]
    public async Task A_pdf_prints_every_page_of_every_copy_on_the_asked_paper()
    {
        // Deletes the output first so Printed waits for this job's output and not an older one.
        File.Delete(Calls.OfficeOut);
        // The PDF is sent as a data URL; other tests send bare base64.
        var res = await Print(new { pdf = "data:application/pdf;base64," + Calls.Pdf, copies = 2, paper = "A4", report = "월말 보고서" });
        Assert.Equal(200, res.Status);
        Assert.Equal(2, res.Json().GetProperty("pages").GetInt32());
        Assert.Equal("Office", res.Str("printer"));

        var ps = Encoding.ASCII.GetString(Calls.Printed());
        // Two copies of the two-page PDF give four %%Page markers in the PostScript that reaches
        // the queue.
        Assert.Equal(4, Regex.Matches(ps, @"^%%Page: ", RegexOptions.Multiline).Count);
        // A4 is written as 595 by 842 points in the DocumentMedia comment.
        Assert.Contains("%%DocumentMedia: A4 595 842", ps);

        var job = await _api.Send("GET", "/v1/jobs/" + res.Str("jobId"), token: _token);
        Assert.Equal("spooled", job.Str("status"));
        // The newest log entry for the site records the result, the report name, the page count
        // and the copy count.
        var log = PrintLog.Recent(1, Calls.Site).Single();
        Assert.Equal(("ok", "월말 보고서", 2, 2), (log.Result, log.Report, log.Pages, log.Copies));
    }

    [Fact]
    public async Task Pdf_print_rules()
    {
        // Printer: the request's, else the configured default, else the system's.
        AgentConfig.Update(c => c.DefaultPrinter = "Microsoft_Print_to_PDF");
        try { Assert.Equal("Microsoft_Print_to_PDF", (await Print(new { pdf = Calls.Pdf })).Str("printer")); }
        finally { AgentConfig.Update(c => c.DefaultPrinter = null); }
        // An unknown printer name answers 404.
        Assert.Equal(404, (await Print(new { pdf = Calls.Pdf, printer = "Nowhere" })).Status);

        // blockVirtual in the request refuses a virtual queue, and AlwaysBlockVirtual in the
        // config does the same without the flag.
        var blocked = await Print(new { pdf = Calls.Pdf, printer = "Microsoft_Print_to_PDF", blockVirtual = true });
        Assert.Equal((403, "virtual_printer_blocked"), (blocked.Status, blocked.Str("error")));
        AgentConfig.Update(c => c.AlwaysBlockVirtual = true);
        try { Assert.Equal(403, (await Print(new { pdf = Calls.Pdf, printer = "Microsoft_Print_to_PDF" })).Status); }
        finally { AgentConfig.Update(c => c.AlwaysBlockVirtual = false); }

        // A refused paper size still creates a job, which the jobs endpoint then reports as
        // failed.
        var paper = await Print(new { pdf = Calls.Pdf, paper = "Papyrus" });
        Assert.Equal((400, "paper_not_supported"), (paper.Status, paper.Str("error")));
        Assert.Equal("failed", (await _api.Send("GET", "/v1/jobs/" + paper.Str("jobId"), token: _token)).Str("status"));
        Assert.Equal("tray_not_found", (await Print(new { pdf = Calls.Pdf, tray = "Drawer 9" })).Str("error"));
        Assert.Equal("bad_duplex", (await Print(new { pdf = Calls.Pdf, duplex = "sideways" })).Str("error"));

        // Text that is not a PDF, and a PDF header with nothing after it, both get 422
        // invalid_pdf.
        foreach (var notPdf in new[] { "hello, not a pdf", "%PDF-1.4 but nothing else" })
        {
            var res = await Print(new { pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes(notPdf)) });
            Assert.Equal((422, "invalid_pdf"), (res.Status, res.Str("error")));
        }
        // "%%%" is not base64; a body with no pdf gets pdf_required even when it names a real
        // printer.
        Assert.Equal("bad_base64", (await Print(new { pdf = "%%%" })).Str("error"));
        Assert.Equal("pdf_required", (await Print(new { printer = "Office" })).Str("error"));
    }

    [Fact]
    public async Task Print_to_file_only_with_allow_print_to_file()
    {
        var file = Path.Combine(AppPaths.Dir, "out.ps");
        // The default Api refuses printToFile with 403.
        var refused = await Print(new { pdf = Calls.Pdf, printToFile = file });
        Assert.Equal((403, "print_to_file_disabled"), (refused.Status, refused.Str("error")));

        // An Api built with allowPrintToFile accepts the same body and writes PostScript to the
        // file.
        Assert.Equal(200, (await Print(new { pdf = Calls.Pdf, printToFile = file }, Calls.Api(tray, allowPrintToFile: true))).Status);
        Assert.StartsWith("%!PS", File.ReadAllText(file));
    }

    [Fact]
    public async Task Raw_bytes_reach_the_printer_unchanged_once_a_copy()
    {
        File.Delete(Calls.OfficeOut);
        // The label text holds non-ASCII characters, which shows the bytes pass through without
        // re-encoding.
        var zpl = "^XA^FO50,50^A0N,50,50^FD라벨^FS^XZ";
        var res = await PrintRaw(new { data = Convert.ToBase64String(Encoding.UTF8.GetBytes(zpl)), copies = 2, jobName = "label" });
        Assert.Equal(200, res.Status);
        Assert.Equal((0, "Office"), (res.Json().GetProperty("pages").GetInt32(), res.Str("printer")));
        // copies = 2 sends the payload twice back to back, so the output is the text twice; raw
        // jobs report zero pages.
        Assert.Equal(zpl + zpl, Encoding.UTF8.GetString(Calls.Printed()));
        Assert.Equal("spooled", (await _api.Send("GET", "/v1/jobs/" + res.Str("jobId"), token: _token)).Str("status"));
        // jobName is kept in the log entry.
        Assert.Equal(("label", "ok"), (PrintLog.Recent(1).Single().JobName, PrintLog.Recent(1).Single().Result));
    }

    [Fact]
    public async Task Raw_print_rules()
    {
        var data = Convert.ToBase64String("^XA^XZ"u8.ToArray());
        // No blockVirtual flag is sent, yet the raw job to a virtual queue is refused, and the
        // refusal is logged as blocked.
        var virt = await PrintRaw(new { data, printer = "Microsoft_Print_to_PDF" });
        Assert.Equal((403, "virtual_printer_blocked"), (virt.Status, virt.Str("error")));
        Assert.Equal("blocked", PrintLog.Recent(1).Single().Result);

        // 16 MiB plus one byte of zeros is over the raw size limit and gets 413.
        var big = await PrintRaw(new { data = Convert.ToBase64String(new byte[16 * 1024 * 1024 + 1]) });
        Assert.Equal((413, "too_large"), (big.Status, big.Str("error")));
        Assert.Equal((400, "bad_base64"), await Code(PrintRaw(new { data = "not base64!" })));
        Assert.Equal((400, "data_required"), await Code(PrintRaw(new { printer = "Office" })));
        Assert.Equal((404, "printer_not_found"), await Code(PrintRaw(new { data, printer = "Nowhere" })));

        // A spooler call that fails answers 502.
        Calls.Run("cupsreject", "Office");
        try { Assert.Equal((502, "print_failed"), await Code(PrintRaw(new { data }))); }
        finally { Calls.Run("cupsaccept", "Office"); }
    }

    /// <summary>
    /// Awaiting the same task twice reads its single result both times.
    /// </summary>
    static async Task<(int, string)> Code(Task<HttpResponse> res) => ((await res).Status, (await res).Str("error"));
}
