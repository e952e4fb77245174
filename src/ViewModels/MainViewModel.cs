/*
 * Runs the main window of a VPN client as a WPF view model. It turns UI commands into connect,
 * disconnect, group-choice and service-install actions, and it exposes the connection state as
 * bindable properties. Work goes to one of two back ends: _vpnService in direct mode, or
 * _tunnelClient talking to a tunnel service, and _useServiceMode decides which one later confirm
 * and disconnect calls reach. Both back ends raise events that may come from other threads, so
 * each handler marshals onto the captured dispatcher before it touches state. An unsolicited drop
 * starts a background reconnect loop. A Connected state saves the username and group, so the next
 * start preselects that group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using VpnClient.Commands;
using VpnClient.Models;
using VpnClient.Services;

namespace VpnClient.ViewModels;

public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly OpenConnectService _vpnService = new();
    private readonly VpnTunnelClient _tunnelClient = new();
    /// <summary>
    /// Captured from Application.Current while the constructor runs, so the view model must be
    /// built after the WPF application exists. Every event handler and background task uses this
    /// dispatcher to run UI-bound changes on its thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = System.Windows.Application.Current.Dispatcher;

    /// <summary>
    /// Appears only in log and status text; neither ConnectAsync call receives it from here.
    /// </summary>
    private const string VpnServerName = "remote.example";

    private string _username = string.Empty;
    /// <summary>
    /// Stays set from SetPassword until the next call, so each reconnect attempt sends the same
    /// value again.
    /// </summary>
    private string _pendingPassword = string.Empty;
    private ConnectionState _connectionState = ConnectionState.Disconnected;
    private string _statusText = "Desconectado";
    private string _logText = string.Empty;
    private bool _isBusy;
    /// <summary>
    /// Set at startup, at connect or by the install command. ExecuteConfirmGroup and
    /// ExecuteDisconnectAsync route by this flag, so changing it while a connection is live sends
    /// those calls to the other back end.
    /// </summary>
    private bool _useServiceMode;
    /// <summary>
    /// True when saved settings held a group or after any Connected state; ChangeGroupCommand
    /// clears it.
    /// </summary>
    private bool _isGroupConfigured;

    public event Action? RequestOpenConsole;
    public event Action<string, string, System.Windows.Forms.ToolTipIcon>? RequestTrayNotification;

    public ObservableCollection<TunnelGroup> TunnelGroups { get; } = new();
    private TunnelGroup? _selectedTunnelGroup;

    /// <summary>
    /// Assigned only by OnGroupPromptReceived. In direct mode a confirm completes it, a disconnect
    /// cancels it, and both then null it, so a second confirm completes nothing.
    /// </summary>
    private TaskCompletionSource<string>? _currentGroupTcs;
    /// <summary>
    /// Set by disconnect and Dispose, cleared by a new connect. While set,
    /// OnUnexpectedlyDisconnected starts nothing and a running loop stops at its next check.
    /// </summary>
    private bool _isExplicitDisconnect;
    /// <summary>
    /// A plain field read by CanConnect, CanDisconnect, IsFormEnabled and ConnectButtonLabel. Every
    /// write must be followed by raising those names, because nothing else notifies the view.
    /// </summary>
    private bool _isReconnecting;
    private int _reconnectAttempts;
    private System.Threading.CancellationTokenSource? _reconnectCts;
    private bool _disposed;

    public MainViewModel()
    {
        ConnectCommand = new RelayCommand(async _ => await ExecuteConnectAsync(), _ => CanConnect);
        DisconnectCommand = new RelayCommand(async _ => await ExecuteDisconnectAsync(), _ => CanDisconnect);
        ConfirmGroupCommand = new RelayCommand(_ => ExecuteConfirmGroup(), _ => CanConfirmGroup);
        // Reuses the full disconnect, which also cancels a pending group prompt's task source.
        CancelGroupCommand = new RelayCommand(async _ => await ExecuteDisconnectAsync());
        // Only flips IsGroupConfigured, which swaps the badge for the selector while the login
        // form shows; the current selection is kept.
        ChangeGroupCommand = new RelayCommand(_ => IsGroupConfigured = false);
        OpenConsoleCommand = new RelayCommand(_ => RequestOpenConsole?.Invoke());
        ClearLogCommand = new RelayCommand(_ => LogText = string.Empty);
        InstallServiceCommand = new RelayCommand(async _ => await ExecuteInstallServiceAsync());

        // Suscribir al servicio de conexión directa
        _vpnService.OutputReceived += OnOutputReceived;
        // Both back ends share the output and unexpected-disconnect handlers. State goes to
        // separate handlers because the tunnel client passes the IP with the state, while the
        // direct service exposes AssignedIp.
        _vpnService.StateChanged += OnStateChanged;
        _vpnService.GroupPromptReceived += OnGroupPromptReceived;
        _vpnService.UnexpectedlyDisconnected += OnUnexpectedlyDisconnected;

        // Suscribir al cliente de servicio IPC
        _tunnelClient.OutputReceived += OnOutputReceived;
        _tunnelClient.StateChanged += OnTunnelClientStateChanged;
        _tunnelClient.UnexpectedlyDisconnected += OnUnexpectedlyDisconnected;
        _tunnelClient.GroupPromptReceived += OnGroupPromptReceived;

        // Writes backing fields rather than properties, so no change notifications fire during
        // construction.
        InitializeGroupsAndSettings();
    }

    private void InitializeGroupsAndSettings()
    {
        // 1. Cargar grupos predeterminados
        var defaultGroups = GroupDiscoveryService.GetDefaultGroups();
        foreach (var g in defaultGroups)
        {
            TunnelGroups.Add(g);
        }

        // 2. Cargar ajustes guardados (usuario y grupo preestablecido)
        var settings = SettingsService.Load();
        
        if (!string.IsNullOrWhiteSpace(settings.Username))
        {
            _username = settings.Username;
        }
        
        if (settings.HasConfiguredGroup && !string.IsNullOrWhiteSpace(settings.GroupValue))
        {
            // Compares Value case-insensitively, so a saved "melsarix" matches a default
            // "MELSARIX".
            var pre = TunnelGroups.FirstOrDefault(g => g.Value.Equals(settings.GroupValue, StringComparison.OrdinalIgnoreCase));
            if (pre != null)
            {
                _selectedTunnelGroup = pre;
            }
            else
            {
                // A saved group that is not among the defaults is added, so the selection is an
                // item of TunnelGroups. Its display name falls back to the value when none was
                // saved.
                var configGroup = new TunnelGroup
                {
                    DisplayName = settings.GroupDisplayName ?? settings.GroupValue,
                    Value = settings.GroupValue
                };
                TunnelGroups.Add(configGroup);
                _selectedTunnelGroup = configGroup;
            }
            _isGroupConfigured = true;
        }
        else
        {
            // With no saved group, "MELSARIX" is preferred, then the first default. The selection
            // is null when there are no defaults.
            _selectedTunnelGroup = TunnelGroups.FirstOrDefault(g => g.Value.Equals("MELSARIX", StringComparison.OrdinalIgnoreCase))
                                   ?? TunnelGroups.FirstOrDefault();
            _isGroupConfigured = false;
        }

        // 3. Detección dinámica de grupos del servidor en segundo plano
        _ = Task.Run(async () =>
        {
            // Runs on a thread-pool thread and the task is discarded, so nothing waits for it. The
            // merge below happens on the dispatcher, because the UI thread also changes
            // TunnelGroups.
            var dynamicGroups = await GroupDiscoveryService.FetchServerGroupsAsync();
            _dispatcher.Invoke(() =>
            {
                foreach (var dg in dynamicGroups)
                {
                    // Appends only values not already present, compared case-insensitively.
                    // Existing entries and the current selection are left as they are.
                    if (!TunnelGroups.Any(existing => existing.Value.Equals(dg.Value, StringComparison.OrdinalIgnoreCase)))
                    {
                        TunnelGroups.Add(dg);
                    }
                }
            });
        });
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public TunnelGroup? SelectedTunnelGroup
    {
        get => _selectedTunnelGroup;
        set
        {
            // Both names raised below are computed from the selection, so a new selection
            // refreshes the header text and the confirm button.
            if (SetProperty(ref _selectedTunnelGroup, value))
            {
                OnPropertyChanged(nameof(SelectedGroupDisplayName));
                OnPropertyChanged(nameof(CanConfirmGroup));
            }
        }
    }

    /// <summary>
    /// Falls back to "MELSARIX" when nothing is selected, which matches the default group value
    /// used when connecting.
    /// </summary>
    public string SelectedGroupDisplayName => SelectedTunnelGroup?.DisplayName ?? "MELSARIX";

    public bool IsGroupConfigured
    {
        get => _isGroupConfigured;
        set
        {
            // The selector and badge visibility are derived from this flag.
            if (SetProperty(ref _isGroupConfigured, value))
            {
                OnPropertyChanged(nameof(ShowGroupSelector));
                OnPropertyChanged(nameof(ShowConfiguredGroupBadge));
            }
        }
    }

    /// <summary>
    /// The two are mutually exclusive, and both are false while a group is being selected, because
    /// ShowLoginForm is false then.
    /// </summary>
    public bool ShowGroupSelector => !IsGroupConfigured && ShowLoginForm;
    public bool ShowConfiguredGroupBadge => IsGroupConfigured && ShowLoginForm;

    public ConnectionState ConnectionState
    {
        get => _connectionState;
        private set
        {
            // Raises every property whose getter reads ConnectionState. A new derived property
            // must be added here or the view will not refresh it.
            if (SetProperty(ref _connectionState, value))
            {
                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(CanDisconnect));
                OnPropertyChanged(nameof(CanConfirmGroup));
                OnPropertyChanged(nameof(IsFormEnabled));
                OnPropertyChanged(nameof(IsSelectingGroup));
                OnPropertyChanged(nameof(ShowLoginForm));
                OnPropertyChanged(nameof(ShowGroupSelector));
                OnPropertyChanged(nameof(ShowConfiguredGroupBadge));
                OnPropertyChanged(nameof(ConnectButtonLabel));
                OnPropertyChanged(nameof(StatusIndicatorColor));
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string LogText
    {
        get => _logText;
        private set => SetProperty(ref _logText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // ConnectButtonLabel does not read IsBusy, so it is not raised here.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(CanDisconnect));
                OnPropertyChanged(nameof(IsFormEnabled));
            }
        }
    }

    /// <summary>
    /// Error counts like Disconnected. For example, after a blank-password Error with IsBusy false,
    /// this is true and the user can retry at once.
    /// </summary>
    public bool CanConnect => !IsBusy && !_isReconnecting &&
        (ConnectionState == ConnectionState.Disconnected || ConnectionState == ConnectionState.Error);

    /// <summary>
    /// During a reconnect this is true whatever IsBusy or the state is, so the loop can always be
    /// stopped. Otherwise it needs an idle view and Connected, Connecting or SelectingGroup;
    /// Disconnecting and Error are excluded.
    /// </summary>
    public bool CanDisconnect => (_isReconnecting ||
        (!IsBusy && (ConnectionState == ConnectionState.Connected ||
                         ConnectionState == ConnectionState.Connecting ||
                         ConnectionState == ConnectionState.SelectingGroup)));

    public bool CanConfirmGroup => ConnectionState == ConnectionState.SelectingGroup && SelectedTunnelGroup != null;

    public bool IsFormEnabled => !_isReconnecting && (ConnectionState == ConnectionState.Disconnected || ConnectionState == ConnectionState.Error) && !IsBusy;

    public bool IsSelectingGroup => ConnectionState == ConnectionState.SelectingGroup;
    public bool ShowLoginForm => ConnectionState != ConnectionState.SelectingGroup;

    /// <summary>
    /// A reconnect overrides the state. For example, with _isReconnecting set and state Connecting,
    /// the label reads "Reconectando..." rather than "Conectando...".
    /// </summary>
    public string ConnectButtonLabel => _isReconnecting ? "Reconectando..." :
        ConnectionState switch
        {
            ConnectionState.Connecting => "Conectando...",
            ConnectionState.SelectingGroup => "Seleccionar Grupo",
            ConnectionState.Connected => "Desconectar",
            ConnectionState.Disconnecting => "Desconectando...",
            _ => "Conectar"
        };

    /// <summary>
    /// Disconnected and any state not listed fall to the last color.
    /// </summary>
    public string StatusIndicatorColor => ConnectionState switch
    {
        ConnectionState.Connected => "#16A34A", // primary green
        ConnectionState.Connecting => "#71717A",
        ConnectionState.SelectingGroup => "#3F3F46",
        ConnectionState.Disconnecting => "#71717A",
        ConnectionState.Error => "#DC2626",
        _ => "#A1A1AA"
    };

    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand ConfirmGroupCommand { get; }
    public ICommand CancelGroupCommand { get; }
    public ICommand ChangeGroupCommand { get; }
    public ICommand OpenConsoleCommand { get; }
    public ICommand ClearLogCommand { get; }
    public ICommand InstallServiceCommand { get; }

    public void SetPassword(string password)
    {
        // Stored as given and checked only when a connect starts.
        _pendingPassword = password;
    }

    /// <summary>
    /// Validates input, resets reconnect state, picks the back end, then awaits its ConnectAsync.
    /// Progress and group prompts arrive through the subscribed events, not through the return
    /// value. A blank username or password sets Error without touching IsBusy, so Connect stays
    /// enabled.
    /// </summary>
    private async Task ExecuteConnectAsync()
    {
        if (string.IsNullOrWhiteSpace(Username))
        {
            UpdateStatus("Ingrese el nombre de usuario.", ConnectionState.Error);
            return;
        }

        if (string.IsNullOrWhiteSpace(_pendingPassword))
        {
            UpdateStatus("Ingrese la contraseña.", ConnectionState.Error);
            return;
        }

        // Clearing these lets a later drop start a fresh loop. The cancel stops any loop still
        // running, but the source is not replaced here.
        _isExplicitDisconnect = false;
        _isReconnecting = false;
        _reconnectAttempts = 0;
        _reconnectCts?.Cancel();

        IsBusy = true;
        try
        {
            // With nothing selected, "MELSARIX" is sent, matching the fallback of
            // SelectedGroupDisplayName.
            var groupValue = SelectedTunnelGroup?.Value ?? "MELSARIX";
            var groupDisplayName = SelectedTunnelGroup?.DisplayName ?? groupValue;

            // Determinar si podemos usar el servicio sin privilegios de Administrador
            if (VpnTunnelClient.IsServiceAvailable(800))
            {
                // The checks run in order: a reachable service; direct mode when elevated; a
                // silent start of an installed service; and last an elevation prompt. Only the
                // first three go on to connect.
                _useServiceMode = true;
            }
            else if (App.IsRunningAsAdministrator())
            {
                // Ejecutando como Admin: conectar directamente con openconnect
                _useServiceMode = false;
            }
            else if (VpnTunnelServiceManager.TryStartService() && VpnTunnelClient.IsServiceAvailable(800))
            {
                _useServiceMode = true;
            }
            else
            {
                // Yes installs the service and returns without connecting, leaving Disconnected so
                // the user enters a new code. A failed install sets Error, and No also sets Error.
                var installResult = System.Windows.MessageBox.Show(
                    "El servicio de red institucional no está configurado en este equipo.\n\n" +
                    "ADVERTENCIA: Si solicita permisos de Administrador en este momento, el código OTP que acaba de ingresar podría expirar mientras introduce las claves de administrador.\n\n" +
                    "¿Desea solicitar permisos de Administrador para configurar el servicio ahora?",
                    "Configuración de red requerida",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (installResult == System.Windows.MessageBoxResult.Yes)
                {
                    UpdateStatus("Configurando servicio de red...", ConnectionState.Connecting);
                    AppendLog("[SISTEMA] Solicitando permisos para instalar servicio de red...");
                    // Runs the install off the UI thread. Its log callback fires on that worker,
                    // so each message is marshalled back with Invoke.
                    var installed = await Task.Run(() =>
                        VpnTunnelServiceManager.RequestElevatedInstall(msg => _dispatcher.Invoke(() => AppendLog(msg))));

                    if (installed && VpnTunnelClient.IsServiceAvailable(800))
                    {
                        AppendLog("[SISTEMA] Servicio de túnel instalado e iniciado con éxito.");
                        _useServiceMode = true;
                        
                        UpdateStatus("Servicio configurado. Genere un nuevo OTP y conecte", ConnectionState.Disconnected);
                        
                        System.Windows.MessageBox.Show(
                            "El servicio ha sido configurado correctamente.\n\nPor favor, genere un nuevo código OTP en su aplicación e intente conectarse nuevamente.",
                            "Servicio Configurado",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                        // Returning inside the try still runs the finally, which clears IsBusy.
                        return;
                    }
                    else
                    {
                        UpdateStatus("No se pudo iniciar el servicio de red.", ConnectionState.Error);
                        AppendLog("[ERROR] La instalación del servicio no se completó o fue cancelada.");
                        return;
                    }
                }
                else
                {
                    UpdateStatus("Se requieren permisos para crear el túnel de red.", ConnectionState.Error);
                    return;
                }
            }

            AppendLog("══════════════════════════════════════");
            AppendLog($"Iniciando conexión a {VpnServerName}");
            AppendLog("  Usuario : " + Username);
            AppendLog($"  Grupo   : {groupDisplayName} ({groupValue})");
            AppendLog("  Modo    : " + (_useServiceMode ? "Servicio LocalSystem (sin privilegios)" : "Directo"));
            AppendLog("══════════════════════════════════════");

            if (_useServiceMode)
            {
                await _tunnelClient.ConnectAsync(Username, _pendingPassword, groupValue);
            }
            else
            {
                await _vpnService.ConnectAsync(Username, _pendingPassword, groupValue);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the mode checks or from ConnectAsync becomes an Error state
            // carrying its message.
            UpdateStatus("Error: " + ex.Message, ConnectionState.Error);
            AppendLog("[EXCEPCIÓN] " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// In service mode the chosen value goes over the tunnel client. In direct mode it completes
    /// the task source that came with the prompt. A null selection does nothing, and
    /// CanConfirmGroup already disables the command in that case.
    /// </summary>
    private void ExecuteConfirmGroup()
    {
        if (SelectedTunnelGroup == null)
            return;

        AppendLog("Grupo confirmado: " + SelectedTunnelGroup.DisplayName);
        if (_useServiceMode)
        {
            _tunnelClient.SelectGroup(SelectedTunnelGroup.Value);
        }
        else
        {
            _currentGroupTcs?.TrySetResult(SelectedTunnelGroup.Value);
            _currentGroupTcs = null;
        }
        // Only the text changes; the state stays SelectingGroup until a back end reports a new
        // one.
        StatusText = "Autenticando con grupo: " + SelectedTunnelGroup.DisplayName + "...";
    }

    private async Task ExecuteDisconnectAsync()
    {
        // Set before the cancel, so the loop and OnUnexpectedlyDisconnected both see the
        // disconnect as explicit.
        _isExplicitDisconnect = true;
        _isReconnecting = false;
        // Raised here because the state may already be Disconnected, and then the setter below
        // raises nothing.
        OnPropertyChanged(nameof(ConnectButtonLabel));
        _reconnectCts?.Cancel();
        _reconnectCts = null;

        IsBusy = true;
        try
        {
            // Cancels a pending group prompt, so whatever awaits its task gets a cancellation
            // rather than waiting.
            _currentGroupTcs?.TrySetCanceled();
            _currentGroupTcs = null;

            if (_useServiceMode)
            {
                await _tunnelClient.DisconnectAsync();
            }
            else
            {
                await _vpnService.DisconnectAsync();
            }
        }
        catch (Exception ex)
        {
            AppendLog("[EXCEPCIÓN] " + ex.Message);
        }
        finally
        {
            // Runs even when the back end throws, so the view always ends Disconnected and idle,
            // and the exception is only logged.
            IsBusy = false;
            StatusText = "Desconectado";
            ConnectionState = ConnectionState.Disconnected;
        }
    }

    /// <summary>
    /// Picks the mode at startup. A reachable service is used at once. An administrator process
    /// installs the service when it is not running and returns without setting any status. If the
    /// service is installed but stopped, a silent start is tried. Otherwise the user is asked to
    /// elevate.
    /// </summary>
    public async Task EnsureServiceConfiguredOnStartupAsync()
    {
        if (VpnTunnelClient.IsServiceAvailable(800))
        {
            _useServiceMode = true;
            UpdateStatus("Listo para conectar", ConnectionState.Disconnected);
            return;
        }

        if (App.IsRunningAsAdministrator())
        {
            // Ejecutando como Admin: configurar servicio automáticamente para el usuario
            if (!VpnTunnelServiceManager.IsServiceRunning())
            {
                await Task.Run(() =>
                {
                    // The install result is discarded; success is judged by the availability check
                    // that follows.
                    VpnTunnelServiceManager.InstallService(out _);
                });
                
                if (VpnTunnelClient.IsServiceAvailable(800))
                {
                    _useServiceMode = true;
                    AppendLog("[SISTEMA] Servicio de túnel configurado automáticamente con privilegios de Administrador.");
                }
            }
            return;
        }

        // Falls through to the prompt when the start fails, and also when the service already runs
        // but did not answer.
        if (VpnTunnelServiceManager.IsServiceInstalled() && !VpnTunnelServiceManager.IsServiceRunning())
        {
            // Servicio está instalado pero no corriendo: intentar iniciar silenciosamente sin UAC
            var started = await Task.Run(() => VpnTunnelServiceManager.TryStartService());
            if (started && VpnTunnelClient.IsServiceAvailable(800))
            {
                _useServiceMode = true;
                UpdateStatus("Listo para conectar", ConnectionState.Disconnected);
                AppendLog("[SISTEMA] Servicio de túnel iniciado automáticamente.");
                return;
            }
        }

        // Either answer ends in Disconnected, so Connect stays available; a later connect repeats
        // the mode checks.
        var startupInstallResult = System.Windows.MessageBox.Show(
            "Para configurar la conexión VPN por primera vez en este equipo, es necesario habilitar el servicio de red con permisos de Administrador.\n\n" +
            "Esto se realiza una sola vez. En los próximos inicios el programa abrirá directamente sin solicitar permisos.\n\n" +
            "¿Desea solicitar permisos de Administrador para configurarlo ahora?",
            "Configuración inicial requerida",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Information);

        if (startupInstallResult == System.Windows.MessageBoxResult.Yes)
        {
            IsBusy = true;
            UpdateStatus("Configurando servicio de red...", ConnectionState.Connecting);
            AppendLog("[SISTEMA] Solicitando permisos de Administrador para configuración inicial...");

            var installed = await Task.Run(() =>
                VpnTunnelServiceManager.RequestElevatedInstall(msg => _dispatcher.Invoke(() => AppendLog(msg))));

            // Cleared before the check, so the final dialog appears with the form already enabled.
            IsBusy = false;
            if (installed && VpnTunnelClient.IsServiceAvailable(800))
            {
                _useServiceMode = true;
                UpdateStatus("Servicio configurado. Listo para conectar", ConnectionState.Disconnected);
                AppendLog("[SISTEMA] Servicio de red instalado e iniciado con éxito. Ya no se solicitarán permisos de Administrador.");
                
                System.Windows.MessageBox.Show(
                    "El servicio de red se ha configurado exitosamente.\n\nAhora puede ingresar sus credenciales y código OTP para conectarse.",
                    "Configuración Completada",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                UpdateStatus("Servicio no configurado", ConnectionState.Disconnected);
                AppendLog("[ADVERTENCIA] No se completó la instalación del servicio. Se requerirá Administrador para conectar.");
            }
        }
        else
        {
            UpdateStatus("Servicio no configurado", ConnectionState.Disconnected);
            AppendLog("[INFO] Configuración inicial del servicio pospuesta. Se requerirá Administrador para conectar.");
        }
    }

    /// <summary>
    /// Runs the same elevated install as the connect prompt, but on demand with no confirmation.
    /// Failure ends in Disconnected rather than Error.
    /// </summary>
    private async Task ExecuteInstallServiceAsync()
    {
        IsBusy = true;
        UpdateStatus("Configurando servicio de red...", ConnectionState.Connecting);
        AppendLog("[SISTEMA] Solicitando permisos para instalar servicio de red...");

        try
        {
            var installed = await Task.Run(() =>
                VpnTunnelServiceManager.RequestElevatedInstall(msg => _dispatcher.Invoke(() => AppendLog(msg))));

            if (installed && VpnTunnelClient.IsServiceAvailable(800))
            {
                _useServiceMode = true;
                AppendLog("[SISTEMA] Servicio de red instalado e iniciado exitosamente.");
                UpdateStatus("Listo para conectar", ConnectionState.Disconnected);
                
                System.Windows.MessageBox.Show(
                    "El servicio de túnel VPN MELSARIX ha sido instalado e iniciado exitosamente.\n\n" +
                    "A partir de ahora, cualquier usuario estándar podrá conectarse a la VPN sin necesidad de claves de administrador ni pantallas de UAC.",
                    "Servicio Instalado",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                UpdateStatus("Servicio no configurado", ConnectionState.Disconnected);
                AppendLog("[ADVERTENCIA] No se pudo instalar el servicio o la operación fue cancelada.");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnUnexpectedlyDisconnected()
    {
        // Invoke blocks the raising thread until this runs. A disconnect the user asked for, or
        // one after disposal, is ignored.
        _dispatcher.Invoke(() =>
        {
            if (_isExplicitDisconnect || _disposed)
            {
                return;
            }

            AppendLog("[AUTO-RECONEXIÓN] Se detectó desconexión no solicitada. Iniciando reconexión automática...");
            RequestTrayNotification?.Invoke(
                "VPN MELSARIX - Desconectado",
                "Se ha interrumpido la conexión con el servidor. Reconectando automáticamente...",
                System.Windows.Forms.ToolTipIcon.Warning);
            StartAutoReconnectLoop();
        });
    }

    /// <summary>
    /// Cancels any earlier loop first, so only the newest one runs. The ConnectionState setter
    /// raises nothing if the state was already Connecting, so the three properties that read
    /// _isReconnecting are raised explicitly.
    /// </summary>
    private void StartAutoReconnectLoop()
    {
        _reconnectCts?.Cancel();
        _reconnectCts = new System.Threading.CancellationTokenSource();
        var token = _reconnectCts.Token;

        _isReconnecting = true;
        ConnectionState = ConnectionState.Connecting;
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanDisconnect));
        OnPropertyChanged(nameof(ConnectButtonLabel));

        _ = Task.Run(async () =>
        {
            // Shows 3, 2, 1 with one-second waits before the first attempt.
            for (var countdown = 3; countdown > 0; countdown--)
            {
                if (token.IsCancellationRequested || _isExplicitDisconnect) return;

                _dispatcher.Invoke(() =>
                {
                    StatusText = $"Conexión perdida. Reconectando en {countdown}s...";
                });
                
                // A delay with the token throws when canceled, which ends the discarded task.
                await Task.Delay(1000, token);
            }

            // Retries have no attempt limit. The loop stops only on cancellation, on an explicit
            // disconnect, or when ConnectAsync returns without throwing. A failed attempt waits
            // 5000 before the next one. _isReconnecting is cleared only when a Connected or Error
            // state arrives, not when ConnectAsync returns.
            while (!token.IsCancellationRequested && !_isExplicitDisconnect)
            {
                // Incremented on the worker thread; the dispatcher call below shows the new count.
                _reconnectAttempts++;
                _dispatcher.Invoke(() =>
                {
                    StatusText = $"Reconectando a {VpnServerName} (intento {_reconnectAttempts})...";
                    AppendLog($"[AUTO-RECONEXIÓN] Intento {_reconnectAttempts}...");
                });

                try
                {
                    // The selection is read again on each attempt, so a group changed in the
                    // meantime is used.
                    var groupValue = SelectedTunnelGroup?.Value ?? "MELSARIX";
                    if (_useServiceMode)
                    {
                        await _tunnelClient.ConnectAsync(Username, _pendingPassword, groupValue);
                    }
                    else
                    {
                        await _vpnService.ConnectAsync(Username, _pendingPassword, groupValue);
                    }
                    // Ends the loop after ConnectAsync returns; _isReconnecting stays set until a
                    // Connected or Error event arrives.
                    return;
                }
                catch (Exception ex)
                {
                    _dispatcher.Invoke(() =>
                    {
                        AppendLog("[AUTO-RECONEXIÓN FALLIDA] " + ex.Message);
                        StatusText = $"Fallo al reconectar. Reintentando en 5s (intento {_reconnectAttempts})...";
                    });
                    // For example, if attempt 2 throws, its message is logged and attempt 3 starts
                    // about 5000 later, unless the token is canceled first.
                    await Task.Delay(5000, token);
                }
            }
        }, token);
    }

    /// <summary>
    /// An Error ends a reconnect: its login reused the saved password, and a one-time code is
    /// spent after one use, so the form unlocks for a new one. The state change that follows
    /// raises the properties that depend on _isReconnecting.
    /// </summary>
    private void EndReconnectOnError(ConnectionState state)
    {
        if (state != ConnectionState.Error || !_isReconnecting) return;
        _isReconnecting = false;
        _reconnectAttempts = 0;
        // Canceling stops the loop at its next check or pending delay.
        _reconnectCts?.Cancel();
    }

    private void OnOutputReceived(string message)
    {
        // Shared by both back ends; each line is appended on the UI thread in the order the Invoke
        // calls run.
        _dispatcher.Invoke(() =>
        {
            AppendLog(message);
        });
    }

    private void OnTunnelClientStateChanged(ConnectionState state, string? ip)
    {
        _dispatcher.Invoke(() =>
        {
            EndReconnectOnError(state);

            // While reconnecting, the Connecting, Error and Disconnected branches below leave
            // StatusText alone, keeping the countdown text. An Error has already cleared the flag
            // above, so "Error de conexión" still shows.
            ConnectionState = state;

            if (state == ConnectionState.Connected)
            {
                var ipInfo = !string.IsNullOrEmpty(ip) ? $" (IP: {ip})" : "";
                StatusText = $"Conectado a {VpnServerName}{ipInfo}";

                if (_isReconnecting)
                {
                    // Only here and in OnStateChanged does a reconnect end successfully; the label
                    // is raised by hand because the flag is a field.
                    _isReconnecting = false;
                    _reconnectAttempts = 0;
                    OnPropertyChanged(nameof(ConnectButtonLabel));
                    RequestTrayNotification?.Invoke(
                        "VPN MELSARIX - Reconectado",
                        $"Conexión restablecida exitosamente con {VpnServerName}",
                        System.Windows.Forms.ToolTipIcon.Info);
                }

                IsGroupConfigured = true;
                // Saving HasConfiguredGroup true makes the next start preselect this group and
                // show the badge. A null selection saves a null value, which the next start treats
                // as no saved group.
                SettingsService.Save(new AppSettings
                {
                    Username = Username,
                    GroupValue = SelectedTunnelGroup?.Value,
                    GroupDisplayName = SelectedTunnelGroup?.DisplayName,
                    HasConfiguredGroup = true
                });
            }
            else if (state == ConnectionState.Connecting && !_isReconnecting)
            {
                StatusText = $"Conectando a {VpnServerName}...";
            }
            else if (state == ConnectionState.SelectingGroup)
            {
                StatusText = "Seleccione su grupo de acceso";
            }
            else if (state == ConnectionState.Disconnecting)
            {
                StatusText = "Cerrando conexión...";
            }
            else if (state == ConnectionState.Error && !_isReconnecting)
            {
                StatusText = "Error de conexión";
            }
            else if (state == ConnectionState.Disconnected && !_isReconnecting)
            {
                StatusText = "Desconectado";
            }
        });
    }

    /// <summary>
    /// Mirrors OnTunnelClientStateChanged branch for branch, but reads the IP from
    /// _vpnService.AssignedIp; a change to one handler usually needs the same change in the other.
    /// </summary>
    private void OnStateChanged(ConnectionState state)
    {
        _dispatcher.Invoke(() =>
        {
            EndReconnectOnError(state);

            ConnectionState = state;

            if (state == ConnectionState.Connected)
            {
                // An empty or null AssignedIp drops the IP suffix.
                var ip = !string.IsNullOrEmpty(_vpnService.AssignedIp) ? $" (IP: {_vpnService.AssignedIp})" : "";
                StatusText = $"Conectado a {VpnServerName}{ip}";

                if (_isReconnecting)
                {
                    _isReconnecting = false;
                    _reconnectAttempts = 0;
                    OnPropertyChanged(nameof(ConnectButtonLabel));
                    RequestTrayNotification?.Invoke(
                        "VPN MELSARIX - Reconectado",
                        $"Conexión restablecida exitosamente con {VpnServerName}",
                        System.Windows.Forms.ToolTipIcon.Info);
                }

                IsGroupConfigured = true;
                SettingsService.Save(new AppSettings
                {
                    Username = Username,
                    GroupValue = SelectedTunnelGroup?.Value,
                    GroupDisplayName = SelectedTunnelGroup?.DisplayName,
                    HasConfiguredGroup = true
                });
            }
            else if (state == ConnectionState.Connecting && !_isReconnecting)
            {
                StatusText = $"Conectando a {VpnServerName}...";
            }
            else if (state == ConnectionState.SelectingGroup)
            {
                StatusText = "Seleccione su grupo de acceso";
            }
            else if (state == ConnectionState.Disconnecting)
            {
                StatusText = "Cerrando conexión...";
            }
            else if (state == ConnectionState.Error && !_isReconnecting)
            {
                StatusText = "Error de conexión";
            }
            else if (state == ConnectionState.Disconnected && !_isReconnecting)
            {
                StatusText = "Desconectado";
            }
        });
    }

    private void OnGroupPromptReceived(List<string> groups, TaskCompletionSource<string> tcs)
    {
        _dispatcher.Invoke(() =>
        {
            // Kept for direct mode. In service mode, ExecuteConfirmGroup answers through
            // SelectGroup instead of this task source.
            _currentGroupTcs = tcs;
            
            // Replaces every default and discovered group with the server's names, each used as
            // both display name and value. An empty list leaves the previous selection in place,
            // even though it is no longer in the collection.
            TunnelGroups.Clear();
            foreach (var g in groups)
            {
                TunnelGroups.Add(new TunnelGroup { DisplayName = g, Value = g });
            }
            if (TunnelGroups.Count > 0)
            {
                SelectedTunnelGroup = TunnelGroups[0];
            }

            IsGroupConfigured = false;
            ConnectionState = ConnectionState.SelectingGroup;
            StatusText = "Servidor: Seleccione el grupo";
        });
    }

    private void AppendLog(string line)
    {
        // Rebuilds the whole string on each call, and must run on the UI thread. The first line
        // gets no leading newline.
        LogText = string.IsNullOrEmpty(LogText) ? line : LogText + Environment.NewLine + line;
    }

    private void UpdateStatus(string message, ConnectionState connectionState)
    {
        // The text is set first, so the state setter's notifications fire after it.
        StatusText = message;
        ConnectionState = connectionState;
    }

    public void Dispose()
    {
        // A second call returns here, so the back ends are disposed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Setting the flag stops a running reconnect loop at its next check, and makes
        // OnUnexpectedlyDisconnected ignore late events.
        _isExplicitDisconnect = true;
        _reconnectCts?.Cancel();

        _vpnService.OutputReceived -= OnOutputReceived;
        _vpnService.StateChanged -= OnStateChanged;
        _vpnService.GroupPromptReceived -= OnGroupPromptReceived;
        _vpnService.UnexpectedlyDisconnected -= OnUnexpectedlyDisconnected;
        _vpnService.Dispose();

        _tunnelClient.OutputReceived -= OnOutputReceived;
        _tunnelClient.UnexpectedlyDisconnected -= OnUnexpectedlyDisconnected;
        _tunnelClient.GroupPromptReceived -= OnGroupPromptReceived;
        _tunnelClient.Dispose();
    }
}
