namespace CalvoNex.Agent;

/// <summary>시스템에 설치된 프린터 정보.</summary>
public sealed record PrinterInfo(
    string Name, bool IsDefault, bool IsVirtual,
    List<string> PaperSizes, List<string> Trays, bool Duplex, bool Color);
