using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VpnClient.Models;

namespace VpnClient.Services
{
    /// <summary>
    /// Servicio que administra el ciclo de vida del proceso openconnect (VPN client)
    /// y la comunicación bidireccional con su entrada y salida estándar.
    /// </summary>
    public sealed class OpenConnectService : IDisposable
    {
        private const string VpnServer = "access-gateway.example";

        private string _pendingUsername = string.Empty;
        private string _pendingPassword = string.Empty;
        private Process? _process;
        private bool _disposed;
        private bool _isExplicitDisconnect;
        private bool _wasConnected;
        private bool _groupPromptHandled;
        /// <summary>
        /// Counts password answers in this connection. A second password-style prompt is taken as a
        /// rejection.
        /// </summary>
        private int _passwordSentCount;
        private bool _loginFailed;
        private string? _preselectedGroup;
        private TaskCompletionSource<string>? _groupTcs;
        private CancellationTokenSource? _streamCts;

        public event Action<string>? OutputReceived;
        public event Action<ConnectionState>? StateChanged;
        public event Action<List<string>, TaskCompletionSource<string>>? GroupPromptReceived;
        public event Action? UnexpectedlyDisconnected;

        public string? AssignedIp { get; private set; }

        /// <summary>
        /// Inicia el demonio openconnect de forma asíncrona con los parámetros provistos.
        /// </summary>
        public async Task ConnectAsync(string username, string password, string? preselectedGroup = null)
        {
            // Only one tunnel runs at a time. A live one is stopped before the state below is
            // reset.
            if (_process != null && !_process.HasExited)
            {
                await DisconnectAsync();
            }

            // All per-connection state is reset before the process starts, because the reader
            // tasks consult it from the first line.
            _pendingUsername = username;
            _pendingPassword = password;
            _preselectedGroup = preselectedGroup;
            _groupTcs = null;
            _groupPromptHandled = false;
            _isExplicitDisconnect = false;
            _wasConnected = false;
            _passwordSentCount = 0;
            _loginFailed = false;
            AssignedIp = null;

            // Cancels the reader tasks of any previous process.
            _streamCts?.Cancel();
            _streamCts = new CancellationTokenSource();

            var executablePath = await BinaryExtractorService.EnsureBinariesAndGetExecutablePathAsync();
            var scriptPath = BinaryExtractorService.GetScriptPath();

            var args = new StringBuilder();
            args.Append($"--user={QuoteArgument(username)} ");
            args.Append("--interface=\"MELSARIX-VPN\" ");
            // Without --authgroup the server may ask for a group, which is then answered from the
            // group list prompt.
            if (!string.IsNullOrWhiteSpace(preselectedGroup))
            {
                args.Append($"--authgroup={QuoteArgument(preselectedGroup)} ");
            }
            
            if (!string.IsNullOrEmpty(scriptPath))
            {
                args.Append($"--script={QuoteArgument(scriptPath)} ");
            }

            // Deshabilitar DTLS/UDP; se usa únicamente el túnel TCP/SSL.
            args.Append("--no-dtls ");
            args.Append($"\"{VpnServer}\"");

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = args.ToString(),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            _process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            // Subscribed before Start so that an immediate exit is still reported.
            _process.Exited += OnProcessExited;
            RaiseState(ConnectionState.Connecting);
            RaiseOutput($"Iniciando conexión con {VpnServer}...");

            _process.Start();

            // Copied so each reader keeps this connection's token after a later connect replaces
            // _streamCts.
            var tokenCopy = _streamCts.Token;
            // Taken now: a process that exits at once is released by OnProcessExited before the
            // reader tasks run, while its output still waits in the pipes.
            var standardOutput = _process.StandardOutput;
            var standardError = _process.StandardError;

            // Tarea de lectura de la salida estándar (STDOUT)
            _ = Task.Run(async () => await ReadStreamLoopAsync(standardOutput, false, tokenCopy), tokenCopy);

            // Tarea de lectura de la salida de error estándar (STDERR)
            _ = Task.Run(async () => await ReadStreamLoopAsync(standardError, true, tokenCopy), tokenCopy);
        }

        /// <summary>
        /// Quotes by Windows argument rules. Backslashes before a quote are doubled and the quote
        /// is escaped. Trailing backslashes are doubled so they do not escape the closing quote.
        /// Example: pa"ss becomes "pa\"ss", C:\dir\ becomes "C:\dir\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string? value)
        {
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        public async Task DisconnectAsync()
        {
            // Set first so the Exited handler that Kill triggers does not report an unexpected
            // disconnect.
            _isExplicitDisconnect = true;
            _wasConnected = false;
            AssignedIp = null;
            
            // Cancelling a pending group choice ends the task that is waiting on it.
            try { _groupTcs?.TrySetCanceled(); } catch { }
            _groupTcs = null;

            try { _streamCts?.Cancel(); } catch { }

            if (_process == null || _process.HasExited)
            {
                RaiseState(ConnectionState.Disconnected);
                return;
            }

            RaiseState(ConnectionState.Disconnecting);
            RaiseOutput("Cerrando conexión VPN...");

            try
            {
                // Kill(true) ends the whole process tree, including any script processes
                // openconnect started.
                _process.Kill(true);
                await _process.WaitForExitAsync();
            }
            catch (Exception ex)
            {
                RaiseOutput("[Aviso al cerrar proceso] " + ex.Message);
            }
            finally
            {
                // Runs even when Kill or the wait fails, so the state always ends as Disconnected.
                DisposeProcess();
                RaiseState(ConnectionState.Disconnected);
                RaiseOutput($"Desconectado de {VpnServer}");
            }
        }

        /// <summary>
        /// Reads in chunks rather than whole lines, because openconnect's prompts end without a
        /// newline and would otherwise never be seen. Reads on after the process exits, until the
        /// pipe is drained, so its last lines are still shown and parsed.
        /// </summary>
        private async Task ReadStreamLoopAsync(StreamReader reader, bool isError, CancellationToken token)
        {
            var buffer = new char[512];
            var lineBuilder = new StringBuilder();

            try
            {
                while (!token.IsCancellationRequested)
                {
                    var charsRead = await reader.ReadAsync(buffer, 0, buffer.Length);
                    if (charsRead <= 0) break;

                    for (int i = 0; i < charsRead; i++)
                    {
                        var c = buffer[i];
                        // CR is dropped so that both CRLF and LF end a line. A lone CR never ends
                        // one.
                        if (c == '\r')
                        {
                            continue; // Normalizar saltos de línea
                        }
                        else if (c == '\n')
                        {
                            var line = lineBuilder.ToString();
                            lineBuilder.Clear();

                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                FormatAndRaiseOutput(line, isError);
                                ProcessInteractiveLine(line);
                                ParseOutputForState(line);
                            }
                        }
                        else
                        {
                            lineBuilder.Append(c);

                            // Comprobar si es un prompt interactivo de OpenConnect (finaliza sin salto de línea).
                            // Only at the end of what was read: a prompt is the last thing openconnect
                            // writes before it waits, while a line that merely begins like one goes on.
                            if (i == charsRead - 1 && CheckInteractivePrompt(lineBuilder.ToString()))
                            {
                                lineBuilder.Clear();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Stream cerrado por cancelación o finalización de proceso
            }

            // Text left without a final newline when the stream ends is still reported and parsed
            // once.
            if (lineBuilder.Length > 0)
            {
                var line = lineBuilder.ToString();
                if (!string.IsNullOrWhiteSpace(line))
                {
                    FormatAndRaiseOutput(line, isError);
                    ProcessInteractiveLine(line);
                    ParseOutputForState(line);
                }
            }
        }

        /// <summary>
        /// Formatea líneas indicativas y errores.
        /// </summary>
        private void FormatAndRaiseOutput(string line, bool isErrorStream)
        {
            // Standard output passes through unchanged. Only standard error is labelled.
            if (!isErrorStream)
            {
                RaiseOutput(line);
                return;
            }

            var lowered = line.ToLowerInvariant();
            // Warnings are checked before the error words, so a warning line containing "failed"
            // gets [AVISO], not [ERR].
            if (lowered.StartsWith("warning:") || lowered.Contains("support for wintun is experimental"))
            {
                RaiseOutput("[AVISO] " + line);
                return;
            }

            if (lowered.Contains("using wintun device") || lowered.Contains("creating adapter") || lowered.Contains("using existing driver"))
            {
                RaiseOutput(line);
                return;
            }

            if (lowered.Contains("error") || lowered.Contains("failed") || lowered.Contains("denied") || lowered.Contains("rejected"))
            {
                RaiseOutput("[ERR] " + line);
                return;
            }

            RaiseOutput(line);
        }

        /// <summary>
        /// Verifica patrones de espera de input interactivo en STDERR/STDOUT de OpenConnect.
        /// </summary>
        private bool CheckInteractivePrompt(string text)
        {
            if (_process == null || _process.HasExited) return false;

            // 1. Validar certificado de servidor (openconnect 9.x pregunta "Enter 'yes' to accept,
            // 'no' to abort; anything else to view:")
            if (Regex.IsMatch(text, @"(?:Accept|Trust)\s+certificate.*?\?\s*\(yes\/no\)", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(text, @"\(yes\/no\)\s*:\s*$", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(text, @"Enter 'yes' to accept, 'no' to abort; anything else to view:\s*$", RegexOptions.IgnoreCase))
            {
                RaiseOutput(text.TrimEnd());
                SendInputLine("no");
                RaiseOutput("[ERROR] El certificado del servidor no es de confianza. Se rechaza la conexión.");
                RaiseState(ConnectionState.Error);
                return true;
            }

            // 2. Solicitud de contraseña o passcode OTP
            // Anchored at the start of the line: openconnect's prompts begin their line, while
            // "Got CONNECT response:" must not be taken for one.
            if (Regex.IsMatch(text, @"^(?:Password|Contraseña|Passcode|Response|Pin|Clave|Token|Challenge)\s*:\s*$", RegexOptions.IgnoreCase))
            {
                // Only one answer is given per connection. A second prompt of these kinds, or one
                // after a login failure, is treated as rejected credentials and disconnects.
                if (_passwordSentCount > 0 || _loginFailed)
                {
                    RaiseOutput("[ERROR] El servidor rechazó las credenciales ingresadas. Verifique usuario, contraseña y código OTP.");
                    RaiseState(ConnectionState.Error);
                    _ = Task.Run(async () => await DisconnectAsync());
                    return true;
                }

                RaiseOutput(text.TrimEnd());
                // The same stored password answers every label in the pattern, including passcode
                // and token prompts.
                SendInputLine(_pendingPassword);
                _passwordSentCount++;
                RaiseOutput("Credenciales enviadas.");
                return true;
            }

            // 3. Solicitud de usuario
            if (Regex.IsMatch(text, @"(?:Username|Usuario|Login)\s*:\s*$", RegexOptions.IgnoreCase))
            {
                RaiseOutput(text.TrimEnd());
                SendInputLine(_pendingUsername);
                return true;
            }

            // 4. Selección de grupo de acceso en línea de comandos (prompt GROUP: [A|B|C]:)
            var groupMatch = Regex.Match(text, @"GROUP:\s*\[(.*?)\]\s*:\s*$", RegexOptions.IgnoreCase);
            // Shares _groupPromptHandled with ProcessInteractiveLine, so a group list is handled
            // once per connection by whichever path sees it first.
            if (groupMatch.Success && !_groupPromptHandled)
            {
                _groupPromptHandled = true;
                RaiseOutput(text.TrimEnd());
                HandleGroupListPrompt(groupMatch.Groups[1].Value);
                return true;
            }

            return false;
        }

        private void ProcessInteractiveLine(string line)
        {
            if (_process == null || _process.HasExited) return;

            // Detectar la lista de grupos disponible en el portal/openconnect
            var groupMatch = Regex.Match(line, @"GROUP:\s*\[(.*?)\]", RegexOptions.IgnoreCase);
            if (groupMatch.Success && !_groupPromptHandled)
            {
                _groupPromptHandled = true;
                HandleGroupListPrompt(groupMatch.Groups[1].Value);
            }
        }

        private void HandleGroupListPrompt(string rawGroups)
        {
            // Example: "CGN| TGN ||" gives ["CGN", "TGN"].
            var groups = rawGroups.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(g => g.Trim())
                .Where(g => !string.IsNullOrEmpty(g))
                .ToList();

            // An empty list sends nothing and shows no selector.
            if (groups.Count == 0) return;

            // Si hay un grupo preseleccionado, enviarlo de inmediato
            if (!string.IsNullOrEmpty(_preselectedGroup) && groups.Any(g => g.Equals(_preselectedGroup, StringComparison.OrdinalIgnoreCase)))
            {
                RaiseOutput($"Seleccionando grupo configurado: {_preselectedGroup}");
                SendInputLine(_preselectedGroup);
                return;
            }

            // De lo contrario, mostrar el selector de grupos en la UI
            RaiseState(ConnectionState.SelectingGroup);
            RaiseOutput("El servidor solicita seleccionar un grupo de acceso.");

            var tcs = new TaskCompletionSource<string>();
            // Kept so that DisconnectAsync and Dispose can cancel a selection that is still
            // pending.
            _groupTcs = tcs;

            // Invocar evento de la interfaz gráfica para mostrar ComboBox de selección de grupo
            GroupPromptReceived?.Invoke(groups, tcs);

            // Esperar de forma asíncrona a que el usuario seleccione el grupo en la UI
            _ = Task.Run(async () =>
            {
                try
                {
                    var selectedGroup = await tcs.Task;
                    // The process may have exited while the user was choosing; in that case
                    // nothing is sent.
                    if (_process != null && !_process.HasExited)
                    {
                        RaiseOutput($"Enviando grupo seleccionado: {selectedGroup}");
                        SendInputLine(selectedGroup);
                    }
                }
                catch (TaskCanceledException)
                {
                    // Cancelling the selection ends the connection.
                    await DisconnectAsync();
                }
                catch (Exception ex)
                {
                    RaiseOutput("[Error al seleccionar grupo] " + ex.Message);
                }
            });
        }

        private void SendInputLine(string text)
        {
            try
            {
                if (_process != null && !_process.HasExited)
                {
                    _process.StandardInput.WriteLine(text);
                    // Flush pushes the answer to the waiting prompt at once.
                    _process.StandardInput.Flush();
                }
            }
            catch (Exception ex)
            {
                RaiseOutput("[Error escribiendo en entrada estándar] " + ex.Message);
            }
        }

        /// <summary>
        /// Analiza los mensajes del cliente para inferir el estado del túnel y la IP asignada.
        /// </summary>
        private void ParseOutputForState(string line)
        {
            var lowered = line.ToLowerInvariant();

            // 1. Capturar IP asignada (ej. "Configured as 10.20.30.40, with SSL connected and DTLS in progress")
            var ipMatch = Regex.Match(line, @"Configured as\s+([0-9\.]+)", RegexOptions.IgnoreCase);
            if (ipMatch.Success)
            {
                // Checked first so an address line sets the IP and returns before the broader
                // checks run.
                AssignedIp = ipMatch.Groups[1].Value;
                _wasConnected = true;
                RaiseOutput("Túnel establecido exitosamente. IP asignada: " + AssignedIp);
                RaiseState(ConnectionState.Connected);
                return;
            }

            // 2. Capturar conexiones exitosas y estados previos a la configuración de ruta/IP
            if (lowered.Contains("cstp connected") ||
                lowered.Contains("connected as") ||
                lowered.Contains("using wintun device") ||
                lowered.Contains("using tap device") ||
                lowered.Contains("route configuration done") ||
                lowered.Contains("tunnel is up") ||
                lowered.Contains("esp tunnel") ||
                lowered.Contains("established dtls") ||
                lowered.Contains("ssl negotiation finished successfully") ||
                lowered.Contains("server requested ssl rekeying"))
            {
                // Any of these marks the session as up even before an address is known, so a later
                // exit counts as unexpected.
                _wasConnected = true;
                RaiseState(ConnectionState.Connected);
                return;
            }

            // 3. Detectar errores de autenticación o credenciales denegadas
            if (lowered.Contains("login failed") ||
                lowered.Contains("authentication failed") ||
                lowered.Contains("unauthorized") ||
                lowered.Contains("cookie was rejected by server") ||
                lowered.Contains("failed to open"))
            {
                // Also makes any later password prompt fail at once.
                _loginFailed = true;
                RaiseOutput("[ERROR] Autenticación fallida: el servidor de la VPN rechazó las credenciales o el OTP ha expirado.");
                RaiseState(ConnectionState.Error);
                _ = Task.Run(async () => await DisconnectAsync());
                return;
            }

            // Reports the error but, unlike the login case, does not disconnect.
            if (lowered.Contains("access denied creating wintun") || lowered.Contains("are you running with administrator privileges"))
            {
                RaiseOutput("[ERROR] Se requieren privilegios de Administrador para crear el adaptador virtual Wintun.");
                RaiseState(ConnectionState.Error);
            }
        }

        /// <summary>
        /// The unexpected-disconnect event fires only when a tunnel had come up and no disconnect
        /// was requested.
        /// </summary>
        private void OnProcessExited(object? sender, EventArgs e)
        {
            // A late call for a process that a disconnect already released, or that a new
            // connection replaced, does nothing.
            if (sender != _process) return;
            int exitCode;
            // Gives -1 when a disconnect releases the process meanwhile.
            try { exitCode = ((Process)sender!).ExitCode; } catch (InvalidOperationException) { exitCode = -1; }
            RaiseOutput($"Proceso finalizado (código de salida: {exitCode}).");

            bool accidental = _wasConnected && !_isExplicitDisconnect;
            _wasConnected = false;

            // An explicit disconnect releases the process itself once its wait for the exit ends.
            if (!_isExplicitDisconnect) DisposeProcess();
            RaiseState(ConnectionState.Disconnected);

            if (accidental)
            {
                RaiseOutput("Desconexión imprevista del servidor.");
                UnexpectedlyDisconnected?.Invoke();
            }
        }

        private void RaiseOutput(string message)
        {
            // Timestamps use local time.
            OutputReceived?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        private void RaiseState(ConnectionState state)
        {
            // Events fire on whichever thread detected the change, often a reader task, so UI
            // subscribers must marshal to their own thread.
            StateChanged?.Invoke(state);
        }

        private void DisposeProcess()
        {
            if (_process == null) return;

            // Unsubscribed before disposal so no Exited callback runs against a released process.
            _process.Exited -= OnProcessExited;
            _process.Dispose();
            _process = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Set so that no unexpected-disconnect notice is raised during shutdown.
            _isExplicitDisconnect = true;
            
            try { _streamCts?.Cancel(); } catch { }
            try { _groupTcs?.TrySetCanceled(); } catch { }
            // Ends openconnect as well, so that closing the program leaves no tunnel running.
            try { _process?.Kill(true); } catch { }
            
            DisposeProcess();
        }
    }
}
