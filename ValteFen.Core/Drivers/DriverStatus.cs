namespace ValteFen.Core.Drivers;
/// <summary>How current an installed driver is.</summary>
public enum DriverStatus
{
    /// <summary>
    /// UpToDate is zero, so a driver that is never classified reads as up to date.
    /// </summary>
    UpToDate,
    Outdated,
    VeryOld,
    Unsigned,
}
