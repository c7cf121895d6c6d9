/*
 * Runs the WPF desktop app as a single instance per logon session, builds its dependency-injection
 * container, and wires the tray, main window, licence manager and background services together. A
 * named mutex decides which process is primary. A later copy signals a named event so that the
 * primary shows its window, then the later copy quits. The primary hooks global error handlers to
 * the error journal and requires the licence agreement. It then starts the monitoring, update and
 * maintenance services and either shows the window or stays in the tray. Tray exit, a real window
 * close and a licence denied in the background all go through ExitApplication, whose _exiting flag
 * stops the Closing handler from turning a close into a hide.
 */
using System.Data;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace ValteFen.App;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the name to the current logon session, so users in different
    /// sessions each get their own primary instance.
    /// </summary>
    private const string InstanceMutexName = @"Local\ValteFen.Instance";
    private const string ShowEventName = @"Local\ValteFen.Show";

    /// <summary>
    /// Built only in the primary instance after the mutex check, so it is null in a secondary copy;
    /// that is why OnExit and the error handlers use null-conditional access.
    /// </summary>
    private ServiceProvider? _services;
    private Mutex? _instanceMutex;
    private EventWaitHandle? _showEvent;
    /// <summary>
    /// Set before Shutdown so that OnMainWindowClosing lets the window really close instead of
    /// cancelling the close and hiding it in the tray.
    /// </summary>
    private bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Placed before the mutex is taken. An elevated relaunch passes the old process ID after
        // the wait argument. If that process still held the mutex here, isPrimary would come back
        // false and the elevated copy would simply exit.
        ValteFen.App.Services.ElevatedLauncher.WaitForPreviousInstance(e.Args);

        // With initiallyOwned true, isPrimary is true only when this call created the mutex. The
        // mutex is kept in a field for the whole run so the name stays held until OnExit.
        _instanceMutex = new Mutex(true, InstanceMutexName, out var isPrimary);
        if (!isPrimary)
        {
            try
            {
                // Setting the primary's event wakes its thread-pool wait, which then shows its
                // window; the using disposes only this process's handle.
                using var handle = EventWaitHandle.OpenExisting(ShowEventName);
                handle.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // The first instance has not created its event yet.
            }

            // The secondary copy stops before building services or hooking handlers. OnExit still
            // runs, and its ReleaseMutex throws because this copy never owned the mutex, which is
            // caught there.
            Shutdown();
            return;
        }

        // Auto-reset means each Set releases one wait and then clears itself. Every later launch
        // therefore triggers exactly one show.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // The callback runs on a thread-pool thread, so it posts ShowMainWindow to the UI
        // dispatcher. executeOnlyOnce false keeps the wait registered for repeated signals.
        ThreadPool.RegisterWaitForSingleObject(
            _showEvent,
            (_, _) => Dispatcher.BeginInvoke(ShowMainWindow),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);

        _services = ConfigureServices();
        Wpf.Ui.Appearance.ApplicationThemeManager.ApplySystemTheme();

        // The journal is resolved once and captured by the handlers below, so recording a fatal
        // error does not depend on resolving from the container at that moment.
        var journal = _services.GetRequiredService<ValteFen.Core.Support.ErrorJournal>();
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            journal.Record("Erreur fatale", args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            journal.Record("Erreur dans une tâche de fond", args.Exception);
            // Marking the exception observed keeps the runtime from applying its
            // unobserved-task-exception policy once it has been recorded.
            args.SetObserved();
        };

        // Checked before the licence manager, tray and window are resolved, so a refusal shuts
        // down without creating them or starting any background service.
        if (!EnsureEulaAccepted(_services.GetRequiredService<ValteFen.Core.Settings.SettingsStore>()))
        {
            Shutdown();
            return;
        }

        var license = _services.GetRequiredService<ValteFen.Licensing.LicenseManager>();
        var tray = _services.GetRequiredService<ValteFen.App.Services.TrayService>();
        var window = _services.GetRequiredService<ValteFen.App.Views.MainWindow>();
        // Assigned explicitly so ShowMainWindow can find the window even when startup keeps it
        // hidden in the tray.
        MainWindow = window;

        tray.OpenRequested += (_, _) => ShowMainWindow();
        tray.SupportRequested += (_, _) =>
        {
            ShowMainWindow();
            _services.GetRequiredService<Wpf.Ui.INavigationService>().Navigate(typeof(ValteFen.App.Views.Pages.SupportPage));
        };
        tray.ExitRequested += (_, _) => ExitApplication();

        // StateChanged may be raised off the UI thread, so the handling is posted to the
        // dispatcher before it touches the tray or the window.
        license.StateChanged += (_, _) => Dispatcher.BeginInvoke(() => OnLicenseChanged(tray, license, window));
        // Every close request goes through OnMainWindowClosing, which decides between hiding to
        // the tray and quitting.
        window.Closing += (_, args) => OnMainWindowClosing(tray, window, args);

        // These start only after the agreement was accepted and all event wiring is in place.
        _services.GetRequiredService<ValteFen.Core.Memory.MemoryMonitor>().Start();
        _services.GetRequiredService<ValteFen.App.Services.UpdateService>().Start();
        _services.GetRequiredService<ValteFen.App.Services.MaintenanceService>().Start();

        // With the tray argument the window is never shown and only the tray icon is refreshed;
        // the match ignores case.
        if (e.Args.Contains(ValteFen.Core.Settings.LogonTask.TrayArgument, StringComparer.OrdinalIgnoreCase))
        {
            tray.Refresh();
        }
        else
        {
            window.Show();
        }

        // Fire and forget: the licence check runs while the window is already shown.
        _ = StartLicensingAsync(license);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the singletons the container created, then the event handle, before the mutex
        // name is given up.
        _services?.Dispose();
        _showEvent?.Dispose();
        if (_instanceMutex is not null)
        {
            try
            {
                // Only the owning thread can release a mutex; OnStartup and OnExit both run on the
                // UI thread.
                _instanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Not owned: this copy was not the first instance.
            }

            _instanceMutex.Dispose();
        }

        base.OnExit(e);
    }

    /// <summary>End-user licence agreement: shown until accepted; refused, the app stops.</summary>
    static bool EnsureEulaAccepted(ValteFen.Core.Settings.SettingsStore settings)
    {
        // Exact string match. Changing this value makes every user accept the agreement again.
        if (settings.Load().EulaAcceptedVersion == ValteFen.Core.Legal.LegalTexts.EulaVersion)
        {
            return true;
        }

        // ShowDialog returns bool?, so both null and false count as a refusal.
        var accepted = new ValteFen.App.Views.EulaWindow(false).ShowDialog() == true;
        if (accepted)
        {
            // The with expression produces a copy of the settings record with only the version and
            // acceptance time changed.
            settings.Update(s => s with
            {
                EulaAcceptedVersion = ValteFen.Core.Legal.LegalTexts.EulaVersion,
                EulaAcceptedAt = DateTimeOffset.Now,
            });
        }

        return accepted;
    }

    void ShowMainWindow()
    {
        // A null MainWindow, as in a copy that stopped early, makes this a no-op.
        if (MainWindow is not { } window)
        {
            return;
        }

        // Show makes a hidden window visible again; a minimised one is restored to normal, and
        // Activate then brings it to the foreground.
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    void OnMainWindowClosing(ValteFen.App.Services.TrayService tray, Window window, CancelEventArgs args)
    {
        // During ExitApplication or an elevated relaunch, the close proceeds untouched.
        if (_exiting)
        {
            return;
        }

        // While the tray keeps the tool running in the background, closing only hides the
        // window; otherwise it really quits.
        if (tray.KeepsRunningInBackground)
        {
            // Cancelling the close keeps the window object alive, so ShowMainWindow can show it
            // again later.
            args.Cancel = true;
            window.Hide();
            tray.Refresh();
            tray.ShowBackgroundHintOnce();
            return;
        }

        // ExitApplication sets _exiting before calling Shutdown, so this handler lets the close
        // through when it is raised again.
        ExitApplication();
    }

    void OnLicenseChanged(ValteFen.App.Services.TrayService tray, ValteFen.Licensing.LicenseManager license, Window window)
    {
        // Runs on every state change so the tray reflects the current licence state even while the
        // window is hidden.
        tray.Refresh();

        // A licence that ended in the background must not keep the tool alive silently.
        if (!window.IsVisible &&
            license.State == ValteFen.Licensing.LicenseState.Denied)
        {
            ExitApplication();
        }
    }

    internal void ExitApplication()
    {
        _exiting = true;
        if (_services is not null)
        {
            // GetService returns null instead of throwing. ApplyOnExit runs before Shutdown, while
            // the container is still alive; it is disposed only later in OnExit.
            _services.GetService<ValteFen.App.Services.UpdateService>()?.ApplyOnExit();
        }

        Shutdown();
    }

    /// <summary>
    /// Replaces the running process with an elevated copy of itself (native UAC prompt), carrying
    /// the same arguments over. Returns false if the user refused the prompt.
    /// </summary>
    public bool RelaunchAsAdministrator()
    {
        // Skip(1) drops the executable path. The tray argument is removed so the elevated copy
        // shows its window. For process 4321 the list ends with the Wait argument followed by
        // "4321", which WaitForPreviousInstance receives at startup.
        var arguments = ValteFen.Core.Safety.RelaunchArguments.Forwarded(Environment.GetCommandLineArgs().Skip(1).ToList())
            .Where(a => !a.Equals(ValteFen.Core.Settings.LogonTask.TrayArgument, StringComparison.OrdinalIgnoreCase))
            .Concat([ValteFen.Core.Safety.RelaunchArguments.Wait, Environment.ProcessId.ToString()]);

        // On refusal the current process keeps running unchanged.
        if (!ValteFen.App.Services.ElevatedLauncher.TryStart(arguments))
        {
            return false;
        }

        // Marks the exit so the Closing handler does not hide the window instead of closing it;
        // unlike ExitApplication, this path does not call ApplyOnExit.
        _exiting = true;
        Shutdown();
        return true;
    }

    /// <summary>
    /// Full service graph of the app.
    /// </summary>
    static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        services.AddSingleton(_ => ValteFen.Licensing.LicensingOptions.Create());

        // One shared client with a 15 s timeout, identified by the app version.
        services.AddSingleton(_ =>
        {
            // One HttpClient instance is shared by every consumer for the whole run.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"ValteFen/{ValteFen.App.Services.AppInfo.Version}");
            return http;
        });

        services.AddSingleton<ValteFen.Licensing.LicenseApiClient>();
        services.AddSingleton(_ => ValteFen.Licensing.LicenseStore.Default());
        // The hardware ID is passed as a method group, so LicenseManager decides when to compute
        // it.
        services.AddSingleton(sp => new ValteFen.Licensing.LicenseManager(
            sp.GetRequiredService<ValteFen.Licensing.LicenseApiClient>(),
            sp.GetRequiredService<ValteFen.Licensing.LicenseStore>(),
            sp.GetRequiredService<ValteFen.Licensing.LicensingOptions>(),
            ValteFen.Licensing.Hardware.HardwareId.FromCurrentMachine,
            ValteFen.App.Services.AppInfo.Version));

        services.AddSingleton(_ => ValteFen.Core.Settings.SettingsStore.Default());

        services.AddSingleton<ValteFen.Core.Diagnostics.ISnapshotCollector, ValteFen.Core.Diagnostics.WindowsSnapshotCollector>();
        services.AddSingleton<ValteFen.Core.SystemInfo.IInventoryCollector, ValteFen.Core.SystemInfo.WindowsInventoryCollector>();

        services.AddSingleton(_ => ValteFen.Core.Reports.InterventionStore.Default());
        services.AddSingleton(_ => ValteFen.Core.Reports.ActivityLog.Default());
        services.AddSingleton<ValteFen.Core.Diagnostics.DiagnosticService>();

        // Each kind of system change gets its own operation handler.
        services.AddSingleton<ValteFen.Core.Actions.IRegistry, ValteFen.Core.Actions.WindowsRegistry>();
        // Several IOperationHandler registrations follow. Asking the container for
        // IEnumerable<IOperationHandler> yields all six in registration order. Asking for a single
        // IOperationHandler yields only the last one, the hosts handler.
        services.AddSingleton<ValteFen.Core.Actions.IOperationHandler, ValteFen.Core.Actions.RegistryOperationHandler>();

        services.AddSingleton<ValteFen.Core.Actions.IPowerApi, ValteFen.Core.Actions.WindowsPowerApi>();
        services.AddSingleton<ValteFen.Core.Actions.IOperationHandler, ValteFen.Core.Actions.PowerOperationHandler>();

        services.AddSingleton<ValteFen.Core.Actions.IServiceConfig, ValteFen.Core.Actions.WindowsServiceConfig>();
        services.AddSingleton<ValteFen.Core.Actions.IOperationHandler, ValteFen.Core.Actions.ServiceOperationHandler>();

        services.AddSingleton<ValteFen.Core.Actions.IScheduledTasks, ValteFen.Core.Actions.WindowsScheduledTasks>();
        services.AddSingleton<ValteFen.Core.Actions.IOperationHandler, ValteFen.Core.Actions.ScheduledTaskOperationHandler>();

        services.AddSingleton<ValteFen.Core.Actions.IHibernation, ValteFen.Core.Actions.WindowsHibernation>();
        services.AddSingleton<ValteFen.Core.Actions.IOperationHandler, ValteFen.Core.Actions.HibernationOperationHandler>();

        services.AddSingleton<ValteFen.Core.Actions.IHostsStore>(_ => new ValteFen.Core.Actions.WindowsHostsStore());
        services.AddSingleton<ValteFen.Core.Actions.IOperationHandler, ValteFen.Core.Actions.HostsOperationHandler>();

        services.AddSingleton(_ => ValteFen.Core.Actions.UndoJournal.Default());

        services.AddSingleton<ValteFen.Core.Safety.IRestorePointService, ValteFen.Core.Safety.WindowsRestorePointService>();
        services.AddSingleton<ValteFen.Core.Safety.SystemProtection>();

        services.AddSingleton<ValteFen.Core.Actions.ActionEngine>();

        services.AddSingleton(_ => ValteFen.Core.Startup.StartupRules.LoadEmbedded());
        services.AddSingleton<ValteFen.Core.Startup.StartupManager>();

        services.AddSingleton(_ => ValteFen.Core.Cleanup.CleanupService.ForCurrentMachine());

        services.AddSingleton<ValteFen.Core.Apps.IPowerShellRunner, ValteFen.Core.Apps.WindowsPowerShellRunner>();
        services.AddSingleton(sp => new ValteFen.Core.Apps.AppxManager(
            sp.GetRequiredService<ValteFen.Core.Apps.IPowerShellRunner>(),
            ValteFen.Core.Apps.AppxRules.LoadEmbedded(),
            ValteFen.Core.Safety.Elevation.IsAdministrator));

        services.AddSingleton<ValteFen.Core.Drivers.DriverInventory>();
        services.AddSingleton<ValteFen.Core.Drivers.DriverBackup>();

        services.AddSingleton<ValteFen.Core.Repair.ICommandRunner, ValteFen.Core.Repair.WindowsCommandRunner>();
        services.AddSingleton<ValteFen.Core.Repair.IRepairSystem, ValteFen.Core.Repair.WindowsRepairSystem>();
        services.AddSingleton<ValteFen.Core.Repair.RepairService>();

        services.AddSingleton<ValteFen.Core.Network.IDnsProbe, ValteFen.Core.Network.UdpDnsProbe>();
        services.AddSingleton<ValteFen.Core.Network.DnsBenchmark>();
        services.AddSingleton(_ => ValteFen.Core.Network.DnsBackupStore.Default());
        services.AddSingleton<ValteFen.Core.Network.DnsConfigurator>();

        services.AddSingleton(sp => ValteFen.Core.Software.WingetClient.ForThisPc(
            sp.GetRequiredService<ValteFen.Core.Repair.ICommandRunner>()));

        services.AddSingleton(_ => ValteFen.Core.Startup.ExpertRules.LoadEmbedded());
        services.AddSingleton<ValteFen.Core.Startup.ExpertStartup>();

        services.AddSingleton<ValteFen.Core.Memory.MemoryOptimizer>();
        // The licence check is a lambda, so LicenseManager is resolved only when the monitor calls
        // it, not when the monitor is built.
        services.AddSingleton(sp => new ValteFen.Core.Memory.MemoryMonitor(
            sp.GetRequiredService<ValteFen.Core.Memory.MemoryOptimizer>(),
            sp.GetRequiredService<ValteFen.Core.Settings.SettingsStore>(),
            () => sp.GetRequiredService<ValteFen.Licensing.LicenseManager>().IsLicensed));

        services.AddSingleton<ValteFen.App.Services.TrayService>();
        services.AddSingleton(_ => ValteFen.Core.Settings.LogonTask.ForCurrentExecutable());
        services.AddSingleton<ValteFen.App.Services.UpdateService>();
        services.AddSingleton<ValteFen.App.Services.CatalogProvider>();
        services.AddSingleton<ValteFen.App.Services.MaintenanceService>();

        // The licence check and ScheduleMaintenance are passed as lambdas over this provider,
        // resolved or run only when the workflow calls them.
        services.AddSingleton(sp => new ValteFen.Core.Workflow.GuidedOptimizationService(
            sp.GetRequiredService<ValteFen.Core.Diagnostics.DiagnosticService>(),
            sp.GetRequiredService<ValteFen.Core.Safety.IRestorePointService>(),
            sp.GetRequiredService<ValteFen.Core.Cleanup.CleanupService>(),
            sp.GetRequiredService<ValteFen.Core.Apps.AppxManager>(),
            sp.GetRequiredService<ValteFen.Core.Startup.StartupManager>(),
            sp.GetRequiredService<ValteFen.Core.Actions.ActionEngine>(),
            sp.GetRequiredService<ValteFen.App.Services.CatalogProvider>(),
            sp.GetRequiredService<ValteFen.Core.Reports.ActivityLog>(),
            sp.GetRequiredService<ValteFen.Core.Reports.InterventionStore>(),
            () => sp.GetRequiredService<ValteFen.Licensing.LicenseManager>().IsLicensed,
            () => ScheduleMaintenance(sp)));

        services.AddSingleton<Wpf.Ui.Abstractions.INavigationViewPageProvider, ValteFen.App.Services.PageProvider>();
        services.AddSingleton<Wpf.Ui.INavigationService, Wpf.Ui.NavigationService>();
        services.AddSingleton<ValteFen.App.Services.DisplayModeService>();

        services.AddSingleton<ValteFen.App.ViewModels.MainWindowViewModel>();
        services.AddSingleton<ValteFen.App.Views.MainWindow>();

        // Pages and their view models are singletons, resolved by type when navigating.
        services.AddSingleton<ValteFen.App.ViewModels.DashboardViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.DashboardPage>();
        services.AddSingleton<ValteFen.App.ViewModels.GuidedViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.GuidedPage>();

        services.AddSingleton<ValteFen.App.ViewModels.LicenseViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.LicensePage>();

        services.AddSingleton<ValteFen.App.ViewModels.RamViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.RamPage>();
        services.AddSingleton<ValteFen.App.ViewModels.StartupViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.StartupAppsPage>();

        services.AddSingleton<ValteFen.App.ViewModels.CleanupViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.CleanupPage>();
        services.AddSingleton<ValteFen.App.ViewModels.FilesViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.FilesPage>();
        services.AddSingleton<ValteFen.App.ViewModels.DiskUsageViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.DiskUsagePage>();
        services.AddSingleton<ValteFen.App.ViewModels.AppsViewModel>();
        services.AddSingleton<ValteFen.App.ViewModels.TweaksViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.TweaksPage>();
        services.AddSingleton<ValteFen.App.ViewModels.RestorePointsViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.RestorePointsPage>();

        services.AddSingleton<ValteFen.App.ViewModels.SystemInfoViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.SystemInfoPage>();
        services.AddSingleton<ValteFen.App.ViewModels.DriversViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.DriversPage>();

        services.AddSingleton(_ => ValteFen.Core.Support.ErrorJournal.Default());
        services.AddSingleton<ValteFen.App.ViewModels.SupportViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.SupportPage>();
        services.AddSingleton<ValteFen.App.ViewModels.RepairViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.RepairPage>();
        services.AddSingleton<ValteFen.App.ViewModels.SoftwareViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.SoftwarePage>();
        services.AddSingleton<ValteFen.App.ViewModels.NetworkViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.NetworkPage>();
        services.AddSingleton<ValteFen.App.ViewModels.BrowsersViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.BrowsersPage>();
        services.AddSingleton<ValteFen.App.ViewModels.ReportViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.ReportPage>();
        services.AddSingleton<ValteFen.App.ViewModels.MaintenanceViewModel>();
        services.AddSingleton<ValteFen.App.Views.Pages.MaintenancePage>();

        // Singletons are created lazily on first resolve; disposable ones are disposed together
        // with the provider in OnExit.
        return services.BuildServiceProvider();
    }

    static (bool Ok, string Message) ScheduleMaintenance(IServiceProvider services)
    {
        var settings = services.GetRequiredService<ValteFen.Core.Settings.SettingsStore>();
        // Asking for the automation also turns the tray on, so the maintenance runs without
        // the window staying open.
        settings.Update(s => s with { MaintenanceEnabled = true, TrayEnabled = true });
        // This callback may run off the UI thread, so the tray refresh is posted to the
        // dispatcher. Application.Current can be null, in which case the refresh is skipped.
        Application.Current?.Dispatcher.BeginInvoke(() =>
            services.GetRequiredService<ValteFen.App.Services.TrayService>().Refresh());

        // If registering the logon task fails, the settings change above is kept and the message
        // says so, combined with the failure text.
        var (registered, registerMessage) = services.GetRequiredService<ValteFen.Core.Settings.LogonTask>().Register();
        if (!registered)
        {
            return (false, "Maintenance activée, mais ValteFen n'a pas pu être ajouté au démarrage de Windows : " + registerMessage);
        }

        // Reads settings again after the update so the message uses the stored interval in days.
        var interval = ValteFen.Core.Maintenance.CareSummary.Interval(settings.Load().MaintenanceIntervalDays);
        return (true, $"Programmée {interval}, quand le PC n'est pas utilisé : nettoyage, contrôle de santé et optimisations remises en place.");
    }

    /// <summary>
    /// Starts the licence check; a failure is recorded in the error journal.
    /// </summary>
    async Task StartLicensingAsync(ValteFen.Licensing.LicenseManager manager)
    {
        try
        {
            // Called without await from OnStartup, so an exception is caught here; otherwise it
            // would reach only the unobserved-task handler.
            await manager.StartAsync();
        }
        catch (Exception ex)
        {
            _services?.GetService<ValteFen.Core.Support.ErrorJournal>()?.Record("Démarrage de la licence", ex);
        }
    }

    void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The error is recorded before the message box is shown, so it is kept even if the user
        // never dismisses the dialog.
        _services?.GetService<ValteFen.Core.Support.ErrorJournal>()?.Record("Erreur dans l'interface", e.Exception);

        MessageBox.Show(
            $"Une erreur inattendue est survenue :\n\n{e.Exception.Message}\n\n" +
            $"Le détail est enregistré. En cas de besoin, contactez {ValteFen.Core.Support.SupportContact.Name} " +
            $"({"01 00 00 00 00"}) depuis la page Assistance.",
            "ValteFen",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        // Keep the app running after an error in the interface.
        e.Handled = true;
    }
}
