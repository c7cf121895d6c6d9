namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Laptop battery health: rated versus current full-charge capacity.
/// </summary>
/// <param name="DesignCapacity">Battery's rated capacity as manufactured (mWh).</param>
/// <param name="FullChargeCapacity">Current maximum charge the battery holds (mWh).</param>
public sealed record BatteryInfo(uint DesignCapacity, uint FullChargeCapacity);
