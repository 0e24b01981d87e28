using System.Drawing.Printing;
using System.Linq;
using Microsoft.Win32;

namespace CalvoNex.Agent;

/// <summary>Local Windows printers.</summary>
public static class Printers
{
    /// <summary>
    /// Name/driver keywords that identify a virtual "print to file" printer (see Printers.IsVirtual).
    /// </summary>
    private static readonly string[] VirtualWords =
    { "pdf", "xps", "onenote", "fax", "팩스", "send to", "document writer", "image writer",
      "snagit", "print to file", "evernote", "nitro", "cutepdf", "dopdf", "novapdf", "bullzip",
      "pdfcreator", "foxit", "hancom pdf", "한컴 pdf", "ezpdf", "alpdf", "microsoft print to" };      // substring match against the lowercased printer or driver name

    private static readonly string[] VirtualPorts = { "portprompt:", "file:", "nul:", "xpsport:", "shrfax:", "onenote", "pdf" };  // prefix match against the spooler port

    /// <summary>The OS default printer's name, or null when there is no valid one.</summary>
    public static string? SystemDefault()
    {
        // A fresh PrinterSettings starts on the OS default printer; IsDefaultPrinter is false when
        // none is set, so null comes back instead of a stale name.
        try { var s = new PrinterSettings(); return s.IsDefaultPrinter ? s.PrinterName : null; }
        catch (Exception) { return null; }
    }

    /// <summary>All installed local printer names — the Settings printer dropdown.</summary>
    public static List<string> Names()
    {
        var names = new List<string>();
        foreach (string n in PrinterSettings.InstalledPrinters)
            names.Add(n);
        return names;
    }

    /// <summary>Whether a printer by this exact name is installed. Case-insensitive.</summary>
    public static bool Exists(string name) =>
        Names().Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The printer list for the Settings window: each local printer's name, whether it is the
    /// OS default, whether it is a virtual "print to file" device (PDF/XPS/fax/…), and — best
    /// effort — its capabilities (paper sizes, trays, duplex, colour). Pure GDI+/registry reads, no UI.
    /// </summary>
    public static List<PrinterInfo> List()
    {
        string? def = SystemDefault();
        var list = new List<PrinterInfo>();
        foreach (string name in Names())
        {
            var papers = new List<string>();
            var trays = new List<string>();
            bool duplex = false, color = false;
            try
            {
                // Each printer gets its own settings object; an invalid or unreachable printer
                // keeps empty lists and false flags, so it still appears in the list.
                var ps = new PrinterSettings { PrinterName = name };
                if (ps.IsValid)
                {
                    // Drivers can report the same paper or tray name more than once; duplicates
                    // are dropped and first-seen order is kept.
                    foreach (PaperSize paper in ps.PaperSizes)
                        if (!papers.Contains(paper.PaperName)) papers.Add(paper.PaperName);
                    foreach (PaperSource src in ps.PaperSources)
                        if (!trays.Contains(src.SourceName)) trays.Add(src.SourceName);
                    duplex = ps.CanDuplex;
                    color = ps.SupportsColor;
                }
            }
            catch (Exception) { }
            // The default flag compares case-insensitively, matching Exists; a null default
            // matches no name.
            list.Add(new PrinterInfo(name, string.Equals(name, def, StringComparison.OrdinalIgnoreCase), IsVirtual(name), papers, trays, duplex, color));
        }
        return list;
    }

    /// <summary>
    /// Whether <paramref name="name"/> is a virtual "print to file" device (XPS/PDF/OneNote/fax/
    /// document-writer printers). Heuristic name/driver/port matching against a fixed list: a
    /// printer this doesn't recognise as virtual is treated as a real one.
    /// </summary>
    public static bool IsVirtual(string name)
    {
        string n = name.ToLowerInvariant();
        // A name match returns early, so the registry is never read for printers that are plainly
        // virtual by name.
        if (VirtualWords.Any(n.Contains)) return true;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + name);
            if (key is null) return false;
            // Absent or non-string values become empty strings; an empty port matches no prefix
            // and an empty driver matches no keyword.
            string driver = (key.GetValue("Printer Driver") as string ?? "").ToLowerInvariant();
            string port = (key.GetValue("Port") as string ?? "").ToLowerInvariant();
            if (VirtualWords.Any(driver.Contains)) return true;
            // Ports are prefix-matched, so a port such as "file:" or "nul:" marks the device
            // virtual whatever its driver is called.
            if (VirtualPorts.Any(port.StartsWith)) return true;
        }
        catch (Exception) { }
        return false;
    }
}
