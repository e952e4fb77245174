/*
 * Plays the service side of the named pipe inside the test, so VpnTunnelClient's line protocol is
 * checked without the Windows service. Each test opens a single-instance NamedPipeServerStream
 * under VpnTunnelWindowsService.PipeName. It starts waiting for a connection before the client
 * connects, then reads and writes UTF-8 lines shaped as COMMAND|fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VpnClient.Models;
using VpnClient.Services;
using Xunit;

namespace VpnClient.Tests;

/// <summary>
/// VpnTunnelClient frente a un par de la named pipe del servicio escrito en la prueba.
/// </summary>
public sealed class VpnTunnelClientTests
{
    [Fact]
    public async Task ClientSpeaksTheServiceProtocolOverThePipe()
    {
        // While no pipe server exists, IsServiceAvailable(300) must return false.
        Assert.False(VpnTunnelClient.IsServiceAvailable(300));

        // Asynchronous mode allows WaitForConnectionAsync, and the limit of one instance means
        // this server alone holds the name.
        await using var server = new NamedPipeServerStream(VpnTunnelWindowsService.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new VpnTunnelClient();
        var logs = new ConcurrentQueue<string>();
        var states = new ConcurrentQueue<(ConnectionState, string?)>();
        List<string>? offeredGroups = null;
        var unexpected = false;
        client.OutputReceived += logs.Enqueue;
        client.StateChanged += (state, details) => states.Enqueue((state, details));
        client.UnexpectedlyDisconnected += () => unexpected = true;
        client.GroupPromptReceived += (groups, answer) =>
        {
            offeredGroups = groups;
            answer.SetResult("CGN");
        };

        // Waiting starts before ConnectAsync, so the client's attempt finds a listening server.
        var accepted = server.WaitForConnectionAsync();
        await client.ConnectAsync("alumno", "secreto", "MELSARIX");
        await accepted;
        using var reader = new StreamReader(server, Encoding.UTF8);
        // AutoFlush sends each line at once, so the client sees it while the pipe stays open.
        using var writer = new StreamWriter(server, Encoding.UTF8) { AutoFlush = true };

        // Each read is limited to 10 seconds, so a client that never writes fails the test instead
        // of hanging it.
        var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

        Assert.Equal("CONNECT|alumno|secreto|MELSARIX", await reader.ReadLineAsync(timeout));
        await writer.WriteLineAsync("LOG|Iniciando conexión");
        await writer.WriteLineAsync("STATE|Connected|192.168.77.10");
        await writer.WriteLineAsync("UNEXPECTED_DISCONNECT|");
        // The payload MELSARIX||CGN must reach the handler as exactly two groups, MELSARIX and
        // CGN.
        await writer.WriteLineAsync("GROUP_PROMPT|MELSARIX||CGN");

        // The handler set CGN right away, so the client replies SELECT_GROUP|CGN. This is read
        // before the asserts, after the LOG, STATE and UNEXPECTED_DISCONNECT lines that were sent
        // first.
        Assert.Equal("SELECT_GROUP|CGN", await reader.ReadLineAsync(timeout));
        // LOG loses its prefix, and STATE is split into the state and its detail, here the
        // assigned address.
        Assert.Equal(new[] { "Iniciando conexión" }, logs);
        Assert.Equal(new[] { (ConnectionState.Connected, (string?)"192.168.77.10") }, states);
        Assert.True(unexpected);
        Assert.Equal(new[] { "MELSARIX", "CGN" }, offeredGroups);
    }

    [Fact]
    public async Task SeparatorsInThePasswordReachTheServiceIntact()
    {
        await using var server = new NamedPipeServerStream(VpnTunnelWindowsService.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new VpnTunnelClient();
        var accepted = server.WaitForConnectionAsync();
        // The password holds both the field separator '|' and '%', the escape character of
        // percent-encoding.
        await client.ConnectAsync("alumno", "Cl4ve|50%", "MELSARIX");
        await accepted;
        using var reader = new StreamReader(server, Encoding.UTF8);

        // Separada y decodificada como lo hace VpnTunnelWindowsService con CONNECT.
        var parts = (await reader.ReadLineAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token))!.Split('|', 4);
        // Splitting into at most 4 parts and unescaping each one must give back 'Cl4ve|50%' whole.
        // The client must therefore percent-encode each field, or the '|' would start a new field.
        Assert.Equal(new[] { "CONNECT", "alumno", "Cl4ve|50%", "MELSARIX" }, parts.Select(Uri.UnescapeDataString));
    }

    [Fact]
    public async Task AvailabilityCheckGivesUpOnAServiceThatDoesNotAnswer()
    {
        await using var server = new NamedPipeServerStream(VpnTunnelWindowsService.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The server accepts the connection but never writes, so the check has to give up by
        // itself.
        var accepted = server.WaitForConnectionAsync();

        // Task.Run keeps the blocking check off the test thread, and WaitAsync fails the test if
        // the check runs past 10 seconds.
        Assert.False(await Task.Run(() => VpnTunnelClient.IsServiceAvailable(300)).WaitAsync(TimeSpan.FromSeconds(10)));
        await accepted;
    }
}
