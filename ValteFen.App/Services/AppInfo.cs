using System.Reflection;

namespace ValteFen.App.Services;

/// <summary>Client app's own metadata — version taken from the executable.</summary>
public static class AppInfo
{
    /// <summary>Public site — a constant rather than literals scattered across XAML and C#.</summary>
    public const string WebsiteUrl = "https://pc-assistance.example";

    /// <summary>General terms of sale page.</summary>
    public const string CgvUrl = "https://pc-assistance.example/cgv";

    /// <summary>Displayed version — major.minor.build, the revision is dropped.</summary>
    public static string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
}
