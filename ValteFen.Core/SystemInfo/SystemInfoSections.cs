namespace ValteFen.Core.SystemInfo;
/// <summary>
/// Grouped sections of the system information page.
/// </summary>
public enum InfoSectionKind
{
    /// <summary>
    /// Members number 0 to 7 in declaration order, and reordering shifts them.
    /// </summary>
    Windows,
    Processor,
    Board,
    Memory,
    Graphics,
    Network,
    Battery,
    Temperatures,
}
/// <summary>Where a temperature reading comes from.</summary>
public enum TemperatureSource
{
    Graphics,
    Disk,
    Board,
}
