using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using Wpf.Ui.Controls;
using ValteFen.Core.Network;

namespace ValteFen.App.ViewModels;

public sealed record ConnectionRow(NetworkConnection Connection)
{
    public string Name => Connection.Name;
    public string Kind => Connection.IsWireless ? "Wi-Fi" : Connection.IsVirtual ? "Connexion virtuelle (VPN…)" : "Câble Ethernet";
    public SymbolRegular Icon => Connection.IsWireless ? SymbolRegular.Wifi124 : SymbolRegular.DesktopSignal24;
    public string Description => Connection.Description;
    /// <summary>
    /// 100_000_000 gives "100 Mbit/s". Zero or negative speeds show "inconnue".
    /// </summary>
    public string Speed => Connection.SpeedBitsPerSecond >= 1_000_000_000
        ? $"{Connection.SpeedBitsPerSecond / 1e9:0.#} Gbit/s"
        : Connection.SpeedBitsPerSecond > 0 ? $"{Connection.SpeedBitsPerSecond / 1e6:0} Mbit/s" : "inconnue";
    /// <summary>
    /// IPv4 gateways (no ':') are preferred. With none, the first gateway of any family is shown,
    /// or "?" when the list is empty.
    /// </summary>
    public string Addresses => "Adresse : " + string.Join(", ", Connection.Addresses)
        + " · box ou routeur : " + string.Join(", ", Connection.Gateways.Where(g => !g.Contains(':')).DefaultIfEmpty(Connection.Gateways.FirstOrDefault() ?? "?"));
    public string Dns
    {
        get
        {
            var known = Connection.DnsProvider;
            // A recognised provider lists only its IPv4 servers. Otherwise the first two servers
            // of any family are shown.
            return known is not null
                ? $"DNS : {known.Name} ({string.Join(", ", Connection.DnsServers.Where(s => !s.Contains(':')))})"
                : Connection.DnsIsAutomatic
                    ? "DNS : automatique, fourni par la box (" + string.Join(", ", Connection.DnsServers.Take(2)) + ")"
                    : "DNS : réglé à la main (" + string.Join(", ", Connection.DnsServers.Take(2)) + ")";
        }
    }
    public string? Signal => Connection.WifiSignalPercent is { } s
        ? $"Signal Wi-Fi : {s} % ({(s >= 75 ? "excellent" : s >= 50 ? "bon" : s >= 30 ? "moyen : internet peut ralentir" : "faible : rapprochez le PC de la box")})"
        : null;
    /// <summary>
    /// Green from 50 %, orange from 30 %, red below that or when there is no Wi-Fi reading.
    /// </summary>
    public Brush SignalBrush
        => Connection.WifiSignalPercent is { } q ? q >= 50 ? Palette.Green : q >= 30 ? Palette.Orange : Palette.Red : Palette.Red;
}

public sealed partial class DnsChoiceRow(DnsProvider provider, string name, string description) : ObservableObject
{
    public DnsProvider Provider { get; } = provider;
    public string Name { get; } = name;
    public string Description { get; } = description;
    [ObservableProperty]
    private bool isCurrent;
    [ObservableProperty]
    private string? measure;
    [ObservableProperty]
    private bool isFastest;
}
