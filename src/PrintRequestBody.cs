/*
 * Shapes of the JSON bodies for two print requests: one carrying Pdf content with print options,
 * the other carrying raw Data for a printer.
 */
namespace CalvoNex.Agent;

public sealed class PrintRequestBody {
    public string? Pdf { get; set; }
    public string? Printer { get; set; }
    /// <summary>
    /// Nullable, so an omitted value can be told apart from an explicit one, such as Color false
    /// versus not sent.
    /// </summary>
    public int? Copies { get; set; }
    public string? Duplex { get; set; }
    public string? Paper { get; set; }
    public string? Tray { get; set; }
    public bool? Color { get; set; }
    public string? JobName { get; set; }
    public string? Report { get; set; }
    public string? User { get; set; }
    public bool? BlockVirtual { get; set; }
    public int? Dpi { get; set; }
    public string? PrintToFile { get; set; }
}

public sealed class RawPrintRequestBody {
    public string? Data { get; set; }
    public string? Printer { get; set; }
    public int? Copies { get; set; }
    public string? JobName { get; set; }
    public string? Report { get; set; }
    public string? User { get; set; }
}
