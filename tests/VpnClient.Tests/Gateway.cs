using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VpnClient.Models;
using VpnClient.Services;
using Xunit;

// Cada túnel usa la interfaz MELSARIX-VPN y algunas pruebas cambian PATH.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VpnClient.Tests;

/// <summary>
/// El gateway ocserv que tests/run.sh levanta en su namespace de red, con sus usuarios de prueba.
/// </summary>
internal static class Gateway
{
    public static string User => Setting("VPN_TEST_USER");
    public static string Password => Setting("VPN_TEST_PASSWORD");
    public static string OcctlSocket => Setting("VPN_TEST_OCCTL_SOCKET");
    public const string AddressPrefix = "192.168.77.";

    private static string Setting(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " no está definido: use tests/run.sh");

    public static async Task WaitUntil(Func<bool> condition, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
        Assert.True(condition(), "No ocurrió a tiempo: " + what);
    }
}

/// <summary>
/// Recoge lo que OpenConnectService informa, con los mismos eventos a los que se suscribe MainViewModel.
/// </summary>
internal sealed class TunnelRecorder
{
    public ConcurrentQueue<ConnectionState> States { get; } = new();
    public ConcurrentQueue<string> Output { get; } = new();
    public List<string>? OfferedGroups { get; private set; }
    public TaskCompletionSource<string>? GroupAnswer { get; private set; }
    public bool UnexpectedlyDisconnected { get; private set; }

    public TunnelRecorder(OpenConnectService service)
    {
        service.StateChanged += States.Enqueue;
        service.OutputReceived += Output.Enqueue;
        service.UnexpectedlyDisconnected += () => UnexpectedlyDisconnected = true;
        service.GroupPromptReceived += (groups, answer) =>
        {
            OfferedGroups = groups;
            GroupAnswer = answer;
        };
    }

    public ConnectionState? Last => States.Select(s => (ConnectionState?)s).LastOrDefault();
}
