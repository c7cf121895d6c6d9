using Wpf.Ui.Abstractions;

namespace ValteFen.App.Services;

/// <summary>Resolves pages from DI with their view-models — no static dependencies.</summary>
public sealed class PageProvider(IServiceProvider services) : INavigationViewPageProvider
{
    /// <summary>
    /// Every page type navigated to must be registered in the container, because GetService returns
    /// null for an unregistered type.
    /// </summary>
    public object GetPage(Type pageType) => services.GetService(pageType)!;
}
