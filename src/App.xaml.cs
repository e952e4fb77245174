using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows;
using VpnClient.Services;
using VpnClient.ViewModels;

namespace VpnClient;

/// <summary>
/// Punto de entrada. Con argumentos corre como servicio o instala/desinstala el servicio sin
/// ventana; sin ellos abre la ventana principal y el icono de bandeja.
/// </summary>
public partial class App : Application
{
    private MainViewModel? _viewModel;
    private MainWindow? _mainWindow;
    private ConsoleWindow? _consoleWindow;
    private TrayIconManager? _trayIcon;

    public static bool IsRunningAsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Contains("--service"))
        {
            // Bloquea hasta que el Service Control Manager detiene el servicio.
            ServiceBase.Run(new VpnTunnelWindowsService());
            Shutdown(0);
            return;
        }

        if (e.Args.Contains("--install-service"))
        {
            // RequestElevatedInstall pasa su id de proceso tras el argumento, espera este proceso y
            // muestra su código de salida.
            int.TryParse(e.Args.SkipWhile(a => a != "--install-service").Skip(1).FirstOrDefault(), out var launcherId);
            Shutdown(VpnTunnelServiceManager.InstallService(out _, launcherId) ? 0 : 1);
            return;
        }

        if (e.Args.Contains("--uninstall-service"))
        {
            Shutdown(VpnTunnelServiceManager.UninstallService(out _) ? 0 : 1);
            return;
        }

        _viewModel = new MainViewModel();
        _mainWindow = new MainWindow { DataContext = _viewModel };
        _trayIcon = new TrayIconManager();

        _trayIcon.OpenWindowRequested += () => ShowAndActivate(_mainWindow);
        _trayIcon.OpenConsoleRequested += ShowConsole;
        _viewModel.RequestOpenConsole += ShowConsole;
        _trayIcon.DisconnectRequested += () => _viewModel.DisconnectCommand.Execute(null);
        _trayIcon.InstallServiceRequested += () => _viewModel.InstallServiceCommand.Execute(null);
        _viewModel.RequestTrayNotification += (title, message, icon) => _trayIcon.ShowNotification(title, message, icon);
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _trayIcon.ExitRequested += ExitApplication;

        _mainWindow.Show();
        await _viewModel.EnsureServiceConfiguredOnStartupAsync();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ConnectionState))
        {
            _trayIcon?.UpdateState(_viewModel!.ConnectionState, _viewModel.StatusText);
        }
    }

    private void ShowConsole()
    {
        _consoleWindow ??= new ConsoleWindow { DataContext = _viewModel };
        ShowAndActivate(_consoleWindow);
    }

    private static void ShowAndActivate(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
    }

    /// <summary>
    /// Solo "Salir" de la bandeja termina el programa; cerrar las ventanas las oculta.
    /// </summary>
    private void ExitApplication()
    {
        _viewModel?.Dispose();
        _trayIcon?.Dispose();
        Shutdown();
    }
}
