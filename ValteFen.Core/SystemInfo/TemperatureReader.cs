/*
 * Gathers temperature readings from up to three sources: the nvidia-smi tool when it exists in the
 * system directory, disk reliability data passed in by the caller, and WMI thermal zones. A source
 * that fails with one of its listed exception types is skipped, and the others still contribute,
 * so the result may be empty. Each reading carries its source, which IsHot uses to pick a
 * threshold.
 */
using System.Globalization;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Repair;

namespace ValteFen.Core.SystemInfo;

public sealed record TemperatureReading(string Component, double Celsius, TemperatureSource Source, int? LoadPercent = null, int? FanPercent = null)
{
    /// <summary>
    /// Graphics use 80 °C when load is known and below 30 %, otherwise 90 °C, so an unknown load
    /// falls to 90. Disks use 60 °C, and any other source 90 °C.
    /// </summary>
    public bool IsHot => Source switch
    {
        TemperatureSource.Graphics => Celsius >= (LoadPercent is < 30 ? 80 : 90),
        TemperatureSource.Disk => Celsius >= 60,
        _ => Celsius >= 90
    };
}

public static class TemperatureReader
{
    public static async Task<IReadOnlyList<TemperatureReading>> ReadAsync(ICommandRunner commands, IEnumerable<DiskDetails> disks, CancellationToken ct = default)
    {
        var readings = new List<TemperatureReading>();

        var nvidiaSmi = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
        if (File.Exists(nvidiaSmi))
        {
            try
            {
                var result = await commands.RunAsync(nvidiaSmi, "--query-gpu=name,temperature.gpu,utilization.gpu,fan.speed --format=csv,noheader,nounits", ct: ct).ConfigureAwait(false);
                // A non-zero exit code yields no graphics readings rather than an error.
                if (result.ExitCode == 0)
                {
                    readings.AddRange(ParseNvidiaSmi(result.Output));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }

        readings.AddRange(
            disks.Where(d => d.Reliability?.TemperatureC is > 0)
                .Select(d => new TemperatureReading(d.Model, d.Reliability!.TemperatureC!.Value, TemperatureSource.Disk)));

        try
        {
            readings.AddRange(ReadThermalZones());
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { }

        return readings;
    }

    public static IReadOnlyList<TemperatureReading> ParseNvidiaSmi(string csv)
    {
        var result = new List<TemperatureReading>();
        foreach (var line in csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(',', StringSplitOptions.TrimEntries);
            // Load and fan columns are optional: a missing or non-integer field such as "[N/A]"
            // becomes null.
            int? Optional(int index) => parts.Length > index && int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
            // Example: "GPU A, 65, 12, 40" gives 65 °C, 12 % load and 40 % fan. Temperatures at or
            // below 0 or above 130 are dropped.
            if (parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var celsius) && celsius is > 0 and <= 130)
            {
                result.Add(new TemperatureReading(parts[0], celsius, TemperatureSource.Graphics, Optional(2), Optional(3)));
            }
        }
        return result;
    }

    private static IEnumerable<TemperatureReading> ReadThermalZones() =>
        Wmi.Query("root\\cimv2", "SELECT Name, HighPrecisionTemperature, Temperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation")
            .Select(row =>
            {
                uint high = Wmi.UInt(row, "HighPrecisionTemperature");
                // HighPrecisionTemperature is read in tenths of kelvin and Temperature in whole
                // kelvin. So 3231 becomes 323.1 K, about 49.95 °C, before rounding to one decimal.
                double celsius = high > 0 ? high / 10.0 : Wmi.UInt(row, "Temperature");
                return (name: Wmi.Str(row, "Name") ?? "", celsius: celsius - 273.15);
            })
            .Where(z => IsPlausibleBoard(z.celsius))
            .Select((z, i) => new TemperatureReading(i == 0 ? "Carte mère (zone thermique)" : $"Zone thermique {i + 1}", Math.Round(z.celsius, 1), TemperatureSource.Board));

    /// <summary>
    /// Strict bounds drop values such as a zero-kelvin reading, which converts to -273.15 °C.
    /// </summary>
    internal static bool IsPlausibleBoard(double celsius) => celsius is > 20 and < 110;
}
