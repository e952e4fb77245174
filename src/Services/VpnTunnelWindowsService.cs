/*
 * Runs as the Windows service that owns the VPN connection and serves it to clients over a named
 * pipe. OnStart creates the OpenConnectService, hooks its events and starts a loop that keeps a
 * pipe instance waiting and hands each connected client to its own session task. Sessions read
 * text commands. The session that last sent CONNECT becomes the single registered writer, and
 * every VPN event reaches it as a line through SendToClient under a shared lock. A group prompt's
 * TaskCompletionSource waits in _groupTcs until a client answers with SELECT_GROUP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VpnClient.Models;

namespace VpnClient.Services;

public sealed class VpnTunnelWindowsService : ServiceBase
{
    public const string PipeName = "MELSARIX_VPN_Tunnel_Pipe";
    private CancellationTokenSource? _serviceCts;
    private OpenConnectService? _vpnService;
    /// <summary>
    /// Pending answer to the VPN's group prompt; it is set by OnVpnGroupPromptReceived and taken by
    /// the first SELECT_GROUP that follows.
    /// </summary>
    private TaskCompletionSource<string>? _groupTcs;
    /// <summary>
    /// Writer of the session that last sent CONNECT, or null; it is read and replaced only under
    /// _writerLock.
    /// </summary>
    private StreamWriter? _currentClientWriter;
    private readonly object _writerLock = new();

    public VpnTunnelWindowsService()
    {
        ServiceName = VpnTunnelServiceManager.ServiceName;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        _serviceCts = new CancellationTokenSource();
        _vpnService = new OpenConnectService();
        
        // The handlers are attached before the listener starts; until a client sends CONNECT,
        // SendToClient has no writer and events are dropped.
        _vpnService.OutputReceived += OnVpnOutputReceived;
        _vpnService.StateChanged += OnVpnStateChanged;
        _vpnService.GroupPromptReceived += OnVpnGroupPromptReceived;
        _vpnService.UnexpectedlyDisconnected += OnVpnUnexpectedlyDisconnected;

        Task.Run(() => ListenPipeLoopAsync(_serviceCts.Token));
    }

    protected override void OnStop()
    {
        // Cancelling ends the accept loop and the sessions' reads; the disconnect gets at most 3
        // seconds before the VPN service is disposed, and its errors are ignored.
        _serviceCts?.Cancel();
        try
        {
            _vpnService?.DisconnectAsync().Wait(3000);
        }
        catch { }
        _vpnService?.Dispose();
        _vpnService = null;
    }

    private async Task ListenPipeLoopAsync(CancellationToken token)
    {
        // Each round creates a fresh server instance, awaits one client and hands it off, so
        // several clients can be connected at once.
        while (!token.IsCancellationRequested)
        {
            try
            {
                var pipeSecurity = new PipeSecurity();
                // Permitir que cualquier usuario (Everyone, SID S-1-1-0) lea y escriba en el pipe.
                // Only the service's own account (LocalSystem) may create instances, so no other
                // user can open one and pose as the service.
                var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                pipeSecurity.AddAccessRule(new PipeAccessRule(everyone, 
                    PipeAccessRights.ReadData | PipeAccessRights.WriteData | 
                    PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | 
                    PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions, 
                    AccessControlType.Allow));
                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Allow));

                var server = NamedPipeServerStreamAcl.Create(
                    PipeName, 
                    PipeDirection.InOut, 
                    NamedPipeServerStream.MaxAllowedServerInstances, 
                    PipeTransmissionMode.Byte, 
                    PipeOptions.Asynchronous,
                    8192,  // inBufferSize
                    8192,  // outBufferSize
                    pipeSecurity);

                try
                {
                    await server.WaitForConnectionAsync(token);
                }
                catch
                {
                    // An instance that never got a client is released here.
                    server.Dispose();
                    throw;
                }

                // The session task owns and disposes the instance, while the loop goes straight
                // back to waiting for the next client.
                _ = Task.Run(() => HandleClientSessionAsync(server, token), token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the wait ends the loop; any other error retries after 500 ms.
                break;
            }
            catch (Exception)
            {
                await Task.Delay(500, token);
            }
        }
    }

    private async Task HandleClientSessionAsync(NamedPipeServerStream server, CancellationToken token)
    {
        // The reader and writer leave the stream open, so only ownedServer closes the pipe;
        // AutoFlush sends each reply line immediately.
        using var ownedServer = server;
        using var reader = new StreamReader(server, Encoding.UTF8, true, -1, true);
        using var writer = new StreamWriter(server, Encoding.UTF8, -1, true) { AutoFlush = true };

        bool isRegisteredClient = false;

        try
        {
            // Runs until cancellation, client disconnect or end of stream; read errors and
            // cancellation end the session quietly through the catch below.
            while (!token.IsCancellationRequested && server.IsConnected)
            {
                string? line = await reader.ReadLineAsync(token);
                if (line == null) break;

                // Lines have the form 'COMMAND|field|field|field' and are split into at most 4
                // parts, so anything after the third bar stays in the last field. The command
                // ignores case: 'connect|a|b|c' gives CONNECT with three fields. Unknown commands
                // are ignored.
                var parts = line.Split('|', 4);
                string cmd = parts[0].Trim().ToUpperInvariant();

                if (cmd == "PING")
                {
                    await writer.WriteLineAsync("PONG");
                }
                else if (cmd == "CONNECT")
                {
                    // CONNECT makes this session the receiver of all events, replacing any earlier
                    // client, even when its fields are missing and no connection starts.
                    lock (_writerLock)
                    {
                        _currentClientWriter = writer;
                        isRegisteredClient = true;
                    }

                    if (parts.Length >= 4 && _vpnService != null)
                    {
                        // VpnTunnelClient percent-encodes '%', '|' and line breaks in each field.
                        string user = Uri.UnescapeDataString(parts[1]);
                        string pass = Uri.UnescapeDataString(parts[2]);
                        string group = Uri.UnescapeDataString(parts[3]);
                        // The connect runs in the background so this session can keep reading
                        // commands such as SELECT_GROUP; a failure is reported as a log line
                        // followed by STATE|Error.
                        _ = Task.Run(async () =>
                        {
                            try { await _vpnService.ConnectAsync(user, pass, group); }
                            catch (Exception ex) { SendToClient("LOG|[ERR] Fallo al iniciar túnel: " + ex.Message); SendToClient("STATE|Error"); }
                        });
                    }
                } 
                else if (cmd == "DISCONNECT")
                { 
                    if (_vpnService != null) 
                        _ = Task.Run(async () => await _vpnService.DisconnectAsync()); 
                }
                else if (cmd == "SELECT_GROUP")
                {
                    if (parts.Length >= 2)
                    {
                        // Taken and cleared in one step: a group prompt may set it from another thread.
                        Interlocked.Exchange(ref _groupTcs, null)?.TrySetResult(parts[1]);
                    }
                }
            }
        }
        catch (Exception) { }
        finally
        {
            // ------------------------------------------------------------------
            // CRITICO: Limpiar registro del cliente si se desconecta (App cerrada)
            // ------------------------------------------------------------------
            if (isRegisteredClient)
            {
                lock (_writerLock)
                {
                    // Clears the registration only if no newer client has taken it over, so an old
                    // session closing cannot cut off the current one.
                    if (_currentClientWriter == writer)
                    {
                        _currentClientWriter = null;
                    }
                }
            }
        }
    }

    private void SendToClient(string message)
    {
        // The lock keeps lines from events raised on different threads from interleaving or racing
        // a registration change; a failed write, such as to a closed pipe, drops the message.
        lock (_writerLock)
        {
            try
            {
                _currentClientWriter?.WriteLine(message);
            }
            catch { }
        }
    }

    private void OnVpnOutputReceived(string line)
    {
        SendToClient("LOG|" + line);
    }

    private void OnVpnStateChanged(ConnectionState state)
    {
        // Sends the enum member name and the assigned address, as in 'STATE|Connected|' plus the
        // address, with an empty last field when none is known.
        string ip = _vpnService?.AssignedIp ?? string.Empty;
        SendToClient($"STATE|{state}|{ip}");
    }

    private void OnVpnUnexpectedlyDisconnected()
    {
        SendToClient("UNEXPECTED_DISCONNECT|");
    }

    private void OnVpnGroupPromptReceived(List<string> groups, TaskCompletionSource<string> tcs)
    {
        // Only the latest prompt's completion source is kept. The groups go out bar-separated, as
        // in 'GROUP_PROMPT|A|B', and with no registered client the prompt is not delivered.
        _groupTcs = tcs;
        SendToClient("GROUP_PROMPT|" + string.Join("|", groups));
    }
}
