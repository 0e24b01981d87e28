/*
 * Holds the shared test harness. A module initializer points the agent at a fresh temporary data
 * folder and a Korean UI culture before any agent code runs. The Tray fixture starts TrayApp on
 * its own STA thread with a WinForms synchronization context and runs calls on that thread. Calls
 * builds HttpRequest objects for Api.Handle, reads JSON answers and runs helper processes. Every
 * test class shares one Tray through the tray collection, and parallel runs are turned off for the
 * assembly because they all share one agent, its config files and the Office print queue.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvoNex.Agent.Tests;

static class Setup
{
    /// <summary>AppPaths reads CALVONEX_AGENT_DIR once: the tests run in a fresh data folder, in Korean.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // A new GUID per run keeps each run's config, logs and update state apart; it has to be
        // set before AppPaths is first read.
        Environment.SetEnvironmentVariable("CALVONEX_AGENT_DIR", Path.Combine(Path.GetTempPath(), "calvonex-tests-" + Guid.NewGuid().ToString("N")));
        // The Korean UI culture decides the button and checkbox texts that the tests search for
        // and click.
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new("ko-KR");
    }
}

/// <summary>The tray app on its own UI thread, started as Program starts it.</summary>
public sealed class Tray : IDisposable
{
    public TrayApp App = null!;
    SynchronizationContext _ui = null!;
    readonly Thread _thread;

    public Tray()
    {
        using var ready = new ManualResetEventSlim();
        Exception? failed = null;
        // The thread builds TrayApp itself and reports success or the exception through ready
        // before it enters the message loop.
        _thread = new Thread(() =>
        {
            try
            {
                _ui = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(_ui);
                // The manifest address is on loopback port 9, so update checks made by the fixture
                // stay on this machine.
                App = new TrayApp(_ui, false, false, new Uri("http://127.0.0.1:9/agent-latest.json"), Updater.OverrideKind.None, false);
            }
            catch (Exception e) { failed = e; }
            ready.Set();
            // Application.Run starts only if construction worked; otherwise the thread ends and
            // the constructor rethrows the saved exception.
            if (failed is null) Application.Run(App);
        });
        // WinForms forms and dialogs need a single-threaded apartment.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        ready.Wait();
        if (failed is not null) throw failed;
    }

    /// <summary>
    /// Send runs f synchronously on the UI thread and blocks the caller until it finishes, passing
    /// the result out through r.
    /// </summary>
    public T OnUi<T>(Func<T> f) { T r = default!; _ui.Send(_ => r = f(), null); return r; }

    /// <summary>Waits for the UI thread to show a form of type T.</summary>
    public T Await<T>() where T : Form
    {
        // Checks up to 200 times, 50 ms apart, so a form has about ten seconds to become visible
        // before TimeoutException.
        for (int i = 0; i < 200; i++, Thread.Sleep(50))
            if (OnUi(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) is { } f) return f;
        throw new TimeoutException(typeof(T).Name);
    }

    public void Click(Control root, string text) =>
        OnUi(() => { All(root).OfType<Button>().First(b => b.Text.StartsWith(text)).PerformClick(); return 0; });

    /// <summary>
    /// Walks the whole control tree depth first, listing each parent before its children.
    /// </summary>
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// ExitThread ends Application.Run on the UI thread, and Join waits for that thread to finish.
    /// </summary>
    public void Dispose() { _ui.Send(_ => App.ExitThread(), null); _thread.Join(); }
}

[CollectionDefinition("tray")]
public sealed class TrayCollection : ICollectionFixture<Tray> { }

/// <summary>Requests to an Api joined to the tray app as TrayApp joins its own.</summary>
public static class Calls
{
    public const string Site = "https://shop.example", Other = "https://other.example";
    public const int Port = 18700;

    /// <summary>
    /// Print-to-file stays off unless a test asks for it; Port must equal the port in the host
    /// header for the host check to pass.
    /// </summary>
    public static Api Api(Tray tray, bool allowPrintToFile = false) => new(tray.App, allowPrintToFile) { Port = Port };

    public static Task<HttpResponse> Send(this Api api, string method, string path, object? body = null,
        string? origin = Site, string? token = null, string host = "127.0.0.1:18700", Dictionary<string, string>? query = null)
    {
        // Every request carries a host; origin defaults to Site, and passing null for origin or
        // token leaves that header out.
        var headers = new Dictionary<string, string> { ["host"] = host };
        if (origin is not null) headers["origin"] = origin;
        if (token is not null) headers["x-calvonex-token"] = token;
        return api.Handle(new HttpRequest
        {
            Method = method, Path = path, Query = query ?? new(), Headers = headers,
            Body = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body),
        });
    }

    public static JsonElement Json(this HttpResponse r) => JsonDocument.Parse(r.Body).RootElement;
    /// <summary>
    /// ToString gives the raw text of numbers and booleans as well as strings, so Str works on any
    /// property.
    /// </summary>
    public static string Str(this HttpResponse r, string name) => r.Json().GetProperty(name).ToString();

    /// <summary>
    /// The file is read and re-encoded on every use.
    /// </summary>
    public static string Pdf => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "two-pages.pdf")));

    /// <summary>The Office queue's output file (stubs/printers.sh), read once CUPS has no job left.</summary>
    public static string OfficeOut = Environment.GetEnvironmentVariable("CALVONEX_PRINT_OUT") is { Length: > 0 } o ? o : "/tmp/office.out";

    /// <summary>
    /// Polls every 100 ms, up to 300 times (about 30 seconds), and returns only once the output
    /// file exists and lpstat -o lists no pending job.
    /// </summary>
    public static byte[] Printed()
    {
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
            if (File.Exists(OfficeOut) && Run("lpstat", "-o").Length == 0) return File.ReadAllBytes(OfficeOut);
        throw new TimeoutException("no output from the Office queue");
    }

    public static string Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard error is read in the background while standard output is read to the end, so
        // neither pipe can fill and stall the process.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit code throws with the error text, so a failing helper command fails the
        // test.
        if (p.ExitCode != 0) throw new InvalidOperationException($"{exe} {args}: {err.Result}");
        return output;
    }
}
