/*
 * Runs the real openconnect through OpenConnectService against the local ocserv gateway, and
 * checks the states, output and events that TunnelRecorder collects. xUnit makes a new instance
 * for each test, so each test has its own service and recorder. DisposeAsync disconnects and
 * disposes that service, so the next test can bring up the MELSARIX-VPN interface again. Waits go
 * through Gateway.WaitUntil, which polls for up to 30 seconds, except where a tunnel must be shown
 * to stay up. Snapshots of openconnect process ids prove that no process is left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VpnClient.Models;
using VpnClient.Services;
using Xunit;

namespace VpnClient.Tests;

/// <summary>
/// El openconnect real contra el gateway ocserv local, por medio de OpenConnectService.
/// </summary>
public sealed class OpenConnectServiceTests : IAsyncLifetime
{
    private readonly OpenConnectService _service = new();
    private readonly TunnelRecorder _tunnel;

    public OpenConnectServiceTests()
    {
        // The recorder subscribes before any ConnectAsync, so no early state change or output line
        // is missed.
        _tunnel = new TunnelRecorder(_service);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // DisconnectAsync espera a que openconnect termine: la interfaz MELSARIX-VPN debe quedar libre.
        await _service.DisconnectAsync();
        // In DisposeWhileConnectedEndsOpenconnect the service is already disposed when these calls
        // run, so both must accept that state.
        _service.Dispose();
    }

    /// <summary>
    /// The wait needs both Connected as the last state and a non-null AssignedIp, so later checks
    /// of the address don't race the state event.
    /// </summary>
    private Task WaitUntilConnected() =>
        Gateway.WaitUntil(() => _tunnel.Last == ConnectionState.Connected && _service.AssignedIp != null, "túnel conectado con IP");

    [Fact]
    public async Task ConnectWithOfferedGroupStaysUpUntilDisconnect()
    {
        // MELSARIX is one of the gateway's groups, so no group prompt is expected.
        await _service.ConnectAsync(Gateway.User, Gateway.Password, "MELSARIX");

        await WaitUntilConnected();
        Assert.StartsWith(Gateway.AddressPrefix, _service.AssignedIp);
        // Three seconds of waiting checks that the tunnel stays Connected after coming up, and
        // that no Error state was recorded at any point.
        await Task.Delay(3000);
        Assert.Equal(ConnectionState.Connected, _tunnel.Last);
        Assert.DoesNotContain(ConnectionState.Error, _tunnel.States);

        // Right after DisconnectAsync returns, with no polling, the last state must be
        // Disconnected and the IP cleared. A requested disconnect must not raise
        // UnexpectedlyDisconnected.
        await _service.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, _tunnel.Last);
        Assert.Null(_service.AssignedIp);
        Assert.False(_tunnel.UnexpectedlyDisconnected);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task GroupNotOfferedIsAskedForThenAnsweredOrCancelled(bool answer)
    {
        // NO-OFRECIDO is not among the gateway's groups, so the service raises GroupPromptReceived
        // with a TaskCompletionSource for the answer.
        await _service.ConnectAsync(Gateway.User, Gateway.Password, "NO-OFRECIDO");

        await Gateway.WaitUntil(() => _tunnel.GroupAnswer != null, "pregunta de grupo");
        Assert.Equal(ConnectionState.SelectingGroup, _tunnel.Last);
        // The offered list must be exactly MELSARIX then CGN, in that order.
        Assert.Equal(new[] { "MELSARIX", "CGN" }, _tunnel.OfferedGroups);

        if (answer)
        {
            _tunnel.GroupAnswer!.SetResult("CGN");
            await WaitUntilConnected();
        }
        else
        {
            // Cancelling the answer must end in Disconnected, and this is not reported as an
            // unexpected disconnection.
            _tunnel.GroupAnswer!.SetCanceled();
            await Gateway.WaitUntil(() => _tunnel.Last == ConnectionState.Disconnected, "desconexión al cancelar");
        }
        Assert.False(_tunnel.UnexpectedlyDisconnected);
    }

    [Fact]
    public async Task WrongPasswordEndsInErrorWithTheProcessGone()
    {
        // Ids already running are recorded so that only processes started by this test are checked
        // afterwards.
        var before = OpenConnectProcessIds();

        await _service.ConnectAsync(Gateway.User, "clave-incorrecta", "MELSARIX");

        await Gateway.WaitUntil(
            () => _tunnel.States.Contains(ConnectionState.Error) && _tunnel.Last == ConnectionState.Disconnected,
            "error y desconexión");
        Assert.Contains(_tunnel.Output, line => line.Contains("Autenticación fallida"));
        // After a failed login, no openconnect process started by this test may remain.
        Assert.Empty(OpenConnectProcessIds().Except(before));
        Assert.False(_tunnel.UnexpectedlyDisconnected);
    }

    [Fact]
    public async Task DropByTheGatewayRaisesUnexpectedlyDisconnected()
    {
        await _service.ConnectAsync(Gateway.User, Gateway.Password, "MELSARIX");
        await WaitUntilConnected();

        // occtl on the gateway's control socket drops the test user from the server side, so the
        // service did not ask for this disconnection.
        var occtl = new ProcessStartInfo("occtl") { ArgumentList = { "-s", Gateway.OcctlSocket, "disconnect", "user", Gateway.User } };
        using (var process = Process.Start(occtl)!)
        {
            // The 30-second cap stops a hung occtl from blocking the run, and exit code 0 shows
            // the disconnect was carried out.
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, process.ExitCode);
        }

        // A drop the service did not request must raise UnexpectedlyDisconnected and still leave
        // the state Disconnected.
        await Gateway.WaitUntil(() => _tunnel.UnexpectedlyDisconnected, "aviso de desconexión imprevista");
        Assert.Equal(ConnectionState.Disconnected, _tunnel.Last);
    }

    [Fact]
    public async Task DisposeWhileConnectedEndsOpenconnect()
    {
        var before = OpenConnectProcessIds();
        await _service.ConnectAsync(Gateway.User, Gateway.Password, "MELSARIX");
        await WaitUntilConnected();

        // Dispose alone, without DisconnectAsync, must end openconnect. The check polls because
        // the process can take a moment to exit.
        _service.Dispose();

        await Gateway.WaitUntil(() => !OpenConnectProcessIds().Except(before).Any(), "openconnect terminado");
    }

    [Fact]
    public async Task LastLinesOfAnOpenconnectThatQuitsByItselfAreStillParsed()
    {
        // La salida estándar de openconnect 9.01 cuando el gateway rechaza la tercera contraseña
        // y openconnect termina solo: 517 caracteres, más de lo que se lee de una vez. Un hijo la
        // escribe después de que el proceso termina, como salida que aún espera en la tubería.
        var folder = Directory.CreateTempSubdirectory().FullName;
        // This shell script, named openconnect.exe and first on PATH, is started instead of the
        // real binary. It exits with code 1 at once, and a background subshell prints the output
        // half a second later.
        var fakeClient = Path.Combine(folder, "openconnect.exe");
        File.WriteAllText(fakeClient, "#!/bin/sh\n(sleep 0.5; cat <<'FIN'\n" +
            "POST https://access-gateway.example/\nConnected to 127.0.0.1:443\nSSL negotiation with access-gateway.example\n" +
            "Connected to HTTPS on access-gateway.example with ciphersuite (TLS1.2)-(ECDHE-SECP256R1)-(RSA-SHA256)-(AES-256-GCM)\n" +
            "XML POST enabled\nPOST https://access-gateway.example/auth\nXML POST enabled\n" +
            string.Concat(Enumerable.Repeat("POST https://access-gateway.example/auth\n", 4)) +
            "Got HTTP response: HTTP/1.1 401 Authentication failed\nFIN\n) &\nexit 1\n");
        // Without the execute bit the script could not be started as a process.
        File.SetUnixFileMode(fakeClient, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // Prepending keeps the rest of PATH, so only openconnect.exe is shadowed.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            await _service.ConnectAsync(Gateway.User, "clave-incorrecta", "MELSARIX");

            // Output that arrives after the process has exited must still be read and parsed, and
            // the 401 line must lead to Error.
            await Gateway.WaitUntil(() => _tunnel.States.Contains(ConnectionState.Error), "error de autenticación");
            // EndsWith still matches if anything comes before the line text.
            Assert.Contains(_tunnel.Output, line => line.EndsWith("Got HTTP response: HTTP/1.1 401 Authentication failed"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // Restore PATH first, then delete the folder recursively together with the script.
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Processes are matched by a name starting with openconnect, and callers compare the ids
    /// against an earlier snapshot with Except.
    /// </summary>
    private static int[] OpenConnectProcessIds() =>
        Process.GetProcesses().Where(p => p.ProcessName.StartsWith("openconnect")).Select(p => p.Id).ToArray();
}
