using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VpnClient.Models;

namespace VpnClient.Services
{
    /// <summary>
    /// Cliente del túnel IPC que se conecta al Windows Service de VPN vía Named Pipes
    /// y gestiona los comandos de conexión con un protocolo de texto delimitado por '|'.
    /// </summary>
    public sealed class VpnTunnelClient : IDisposable
    {
        private NamedPipeClientStream? _pipeClient;
        private StreamWriter? _writer;
        private CancellationTokenSource? _listenCts;
        private bool _disposed;

        public event Action<string>? OutputReceived;
        public event Action<ConnectionState, string?>? StateChanged;
        public event Action? UnexpectedlyDisconnected;
        public event Action<System.Collections.Generic.List<string>, TaskCompletionSource<string>>? GroupPromptReceived;

        /// <summary>
        /// Comprueba de forma síncrona ultrarrápida si el servicio en segundo plano está corriendo.
        /// </summary>
        public static bool IsServiceAvailable(int timeoutMs = 800)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", VpnTunnelWindowsService.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                pipe.Connect(timeoutMs);
                using var writer = new StreamWriter(pipe, Encoding.UTF8, -1, true) { AutoFlush = true };
                using var reader = new StreamReader(pipe, Encoding.UTF8, true, -1, true);
                writer.WriteLine("PING");
                // The reply gets the same timeout: a service that accepts but never answers gives
                // false, and closing the pipe ends the pending read.
                var reply = reader.ReadLineAsync();
                return reply.Wait(timeoutMs) && reply.Result == "PONG";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any previous session is closed first. Connection failures, including the 3000 ms connect
        /// timeout, propagate to the caller.
        /// </summary>
        public async Task ConnectAsync(string username, string password, string group)
        {
            await DisconnectAsync();

            _listenCts = new CancellationTokenSource();
            _pipeClient = new NamedPipeClientStream(".", VpnTunnelWindowsService.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connect to service pipe with 3 seconds timeout
            await _pipeClient.ConnectAsync(3000, _listenCts.Token);

            // The listener starts before CONNECT is written so replies are handled as they arrive.
            _writer = new StreamWriter(_pipeClient, Encoding.UTF8, -1, true) { AutoFlush = true };

            // Lanzar tarea de escucha activa asíncrona en background
            _ = Task.Run(() => ReadServiceMessagesLoopAsync(_pipeClient, _listenCts.Token), _listenCts.Token);

            // Enviar comando CONNECT
            await _writer.WriteLineAsync($"CONNECT|{EscapeField(username)}|{EscapeField(password)}|{EscapeField(group)}");
        }

        /// <summary>
        /// Percent-encodes '%', '|' and line breaks, so a field keeps its place in the line; the
        /// service decodes it with Uri.UnescapeDataString. Other text is sent unchanged.
        /// </summary>
        private static string EscapeField(string value) =>
            value.Replace("%", "%25").Replace("|", "%7C").Replace("\r", "%0D").Replace("\n", "%0A");

        /// <summary>
        /// Also works with no open session; DISCONNECT is sent only if a writer exists, and a write
        /// failure does not stop the teardown.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (_writer != null)
            {
                try
                {
                    await _writer.WriteLineAsync("DISCONNECT");
                }
                catch { /* Canal cerrado */ }
            }

            _listenCts?.Cancel();
            // Disposing the pipe ends any pending read in the listening loop, whose exception is
            // caught there.
            _pipeClient?.Dispose();
            _pipeClient = null;
            _writer = null;
        }

        /// <summary>
        /// Does nothing when no session is open; write errors are swallowed.
        /// </summary>
        public void SelectGroup(string group)
        {
            try
            {
                _writer?.WriteLine("SELECT_GROUP|" + group);
            }
            catch { /* Fallo de escritura */ }
        }

        /// <summary>
        /// Bucle de lectura asíncrono y resiliente con parseo de mensajes delimitados.
        /// </summary>
        private async Task ReadServiceMessagesLoopAsync(NamedPipeClientStream client, CancellationToken token)
        {
            using var reader = new StreamReader(client, Encoding.UTF8, true, -1, true);
            try
            {
                // Ends on cancellation, on pipe disconnect, or when ReadLineAsync returns null at
                // end of stream.
                while (!token.IsCancellationRequested && client.IsConnected)
                {
                    string? line = await reader.ReadLineAsync(token);
                    if (line == null) break;

                    int separator = line.IndexOf('|');
                    // Lines without '|' are dropped, so even a bare command must be sent as
                    // "UNEXPECTED_DISCONNECT|".
                    if (separator < 0)
                    {
                        continue;
                    }

                    // The command is trimmed and case-insensitive; the payload is kept as
                    // received.
                    string command = line.Substring(0, separator).Trim().ToUpperInvariant();
                    string payload = line.Substring(separator + 1);

                    switch (command)
                    {
                        case "LOG":
                            OutputReceived?.Invoke(payload);
                            break;
                        case "STATE":
                            // "STATE|Connected|text" gives Connected with details "text"; fields
                            // after the second are ignored. Enum.TryParse is case-sensitive here
                            // and also accepts numeric strings; other names are dropped.
                            var parts = payload.Split('|');
                            if (Enum.TryParse<ConnectionState>(parts[0], out var state))
                            {
                                string? details = parts.Length > 1 ? parts[1] : null;
                                StateChanged?.Invoke(state, details);
                            }
                            break;
                        case "UNEXPECTED_DISCONNECT":
                            UnexpectedlyDisconnected?.Invoke();
                            break;
                        case "GROUP_PROMPT":
                            // "GROUP_PROMPT|A||B" gives [A, B] because empty entries are removed.
                            var options = new System.Collections.Generic.List<string>(payload.Split('|', StringSplitOptions.RemoveEmptyEntries));
                            // Events in this loop are raised on the background reader thread, so
                            // UI handlers must marshal to their own thread.
                            var tcs = new TaskCompletionSource<string>();
                            
                            // Despachar prompt de selección de grupo a la interfaz gráfica
                            GroupPromptReceived?.Invoke(options, tcs);

                            // Tarea de espera: cuando la interfaz WPF responda, enviamos el grupo seleccionado de vuelta
                            _ = Task.Run(async () =>
                            {
                                // Waiting on a separate task keeps the loop reading; if the
                                // handler cancels or faults tcs, nothing is sent.
                                try
                                {
                                    string chosenGroup = await tcs.Task;
                                    SelectGroup(chosenGroup);
                                }
                                catch { }
                            });
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // Canal cerrado de forma voluntaria o interrupción de tubería
            }
        }

        /// <summary>
        /// Unlike DisconnectAsync, no DISCONNECT is sent to the service.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _listenCts?.Cancel();
            _pipeClient?.Dispose();
        }
    }
}
