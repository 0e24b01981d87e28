/*
 * Holds the settings for a print request and the result reported after printing; a null member
 * means the value was not supplied, and Copies defaults to 1.
 */
namespace CalvoNex.Agent;

/// <summary>
/// 인쇄 옵션(양면·용지·트레이·컬러·매수).
/// </summary>
public sealed class PrintOptions
{
    public string? Printer { get; set; }
    public int Copies { get; set; } = 1;
    public string? Duplex { get; set; }
    public string? Paper { get; set; }
    public string? Tray { get; set; }     // 급지 트레이
    public bool? Color { get; set; }
    public string? JobName { get; set; }
    public string? PrintToFile { get; set; }
    public int? Dpi { get; set; }
}

public sealed record PrintOutcome(int Pages, string Printer, int Copies);
