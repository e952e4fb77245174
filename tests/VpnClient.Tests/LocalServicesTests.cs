/*
 * Calls SettingsService, GroupDiscoveryService and BinaryExtractorService directly, with no
 * tunnel. The tests write files into the per-user MELSARIX_VPN folder and into the shared
 * ProgramData folder, then check what each service returns. Every test that creates files removes
 * them in finally, so later tests start from the same folders. One test narrows PATH to an empty
 * folder and restores it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VpnClient.Services;
using Xunit;

namespace VpnClient.Tests;

/// <summary>
/// Configuración, descubrimiento de grupos y búsqueda de binarios, bajo la carpeta temporal a la
/// que tests/run.sh apunta LocalApplicationData.
/// </summary>
public sealed class LocalServicesTests
{
    /// <summary>
    /// Paths are built here from LocalApplicationData, so the assertions hold only while the
    /// services keep their files under this same MELSARIX_VPN subfolder.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELSARIX_VPN");
    /// <summary>
    /// The cached openconnect.exe and the vpnc scripts are looked for here. This folder's full path
    /// must also appear in the not-found error.
    /// </summary>
    private static readonly string CacheFolder = Path.Combine(DataFolder, "openconnect");

    [Fact]
    public void SettingsRoundTripAndCorruptFileGivesDefaults()
    {
        // Load is later aimed at this file by writing broken JSON into it directly, without going
        // through Save.
        var settingsFile = Path.Combine(DataFolder, "settings.json");
        try
        {
            // All four fields are set, including HasConfiguredGroup as true rather than its
            // default, so any field lost on the round trip shows up as a mismatch.
            SettingsService.Save(new AppSettings
            {
                Username = "alumno",
                GroupValue = "CGN-AIT",
                GroupDisplayName = "CGN-Sistemas-AIT",
                HasConfiguredGroup = true
            });
            var loaded = SettingsService.Load();
            Assert.Equal(("alumno", "CGN-AIT", "CGN-Sistemas-AIT", true),
                (loaded.Username, loaded.GroupValue, loaded.GroupDisplayName, loaded.HasConfiguredGroup));

            // Truncated JSON must not throw. Load falls back to defaults: an empty Username, a
            // null GroupValue and HasConfiguredGroup false.
            File.WriteAllText(settingsFile, "{ \"Username\": ");
            var defaults = SettingsService.Load();
            Assert.Equal((string.Empty, (string?)null, false),
                (defaults.Username, defaults.GroupValue, defaults.HasConfiguredGroup));
        }
        finally
        {
            // Deleting in finally keeps a leftover settings file from changing what other tests
            // load.
            File.Delete(settingsFile);
        }
    }

    [Fact]
    public async Task GatewayWithoutPortalPageGivesTheDefaultGroups()
    {
        // The gateway started by tests/run.sh serves no portal page listing groups, so discovery
        // must fall back to the default list.
        var groups = await GroupDiscoveryService.FetchServerGroupsAsync();

        // Only DisplayName and Value are compared, pair by pair and in order, so the fallback must
        // keep the default list's order.
        Assert.Equal(
            GroupDiscoveryService.GetDefaultGroups().Select(g => (g.DisplayName, g.Value)),
            groups.Select(g => (g.DisplayName, g.Value)));
    }

    [Fact]
    public async Task ExecutableIsFoundOnPathElseTheErrorNamesTheCacheFolder()
    {
        // With the normal PATH the executable is found. Only its file name is checked, since its
        // folder depends on where it was found.
        var executable = await BinaryExtractorService.EnsureBinariesAndGetExecutablePathAsync();
        Assert.Equal("openconnect.exe", Path.GetFileName(executable));
        Assert.True(File.Exists(executable));

        var path = Environment.GetEnvironmentVariable("PATH");
        // Making this empty temporary folder the whole of PATH leaves nowhere on PATH to find
        // openconnect.exe.
        var emptyFolder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Environment.SetEnvironmentVariable("PATH", emptyFolder);
            var error = await Assert.ThrowsAsync<FileNotFoundException>(BinaryExtractorService.EnsureBinariesAndGetExecutablePathAsync);
            Assert.Contains(CacheFolder, error.Message);
        }
        finally
        {
            // PATH is restored for later tests. Deleting without recursion works because the
            // folder stays empty.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(emptyFolder);
        }
    }

    [Fact]
    public async Task CachedExecutableIsChosenBeforeTheSharedFolder()
    {
        // Fuera de Windows la carpeta compartida de ProgramData es una ruta relativa a la actual.
        var sharedFolder = Directory.CreateDirectory(@"C:\ProgramData\MELSARIX_VPN\openconnect").FullName;
        // An openconnect.exe exists in both the shared folder and the per-user cache, and the
        // per-user one must be returned.
        Directory.CreateDirectory(CacheFolder);
        var cachedExecutable = Path.Combine(CacheFolder, "openconnect.exe");
        try
        {
            File.WriteAllText(Path.Combine(sharedFolder, "openconnect.exe"), "");
            File.WriteAllText(cachedExecutable, "");
            // Both files are empty, so the choice rests only on where the files are, not on their
            // content.
            Assert.Equal(cachedExecutable, await BinaryExtractorService.EnsureBinariesAndGetExecutablePathAsync());
        }
        finally
        {
            // Recursive delete also removes the openconnect.exe this test put in the shared
            // folder.
            Directory.Delete(sharedFolder, true);
            File.Delete(cachedExecutable);
        }
    }

    [Fact]
    public void WindowsScriptIsPreferredToThePlainOne()
    {
        // The folder is created first so the scripts can be written even if no earlier test made
        // it.
        Directory.CreateDirectory(CacheFolder);
        var windowsScript = Path.Combine(CacheFolder, "vpnc-script-win.js");
        var plainScript = Path.Combine(CacheFolder, "vpnc-script.js");
        try
        {
            // Preference is checked in both states: with only vpnc-script.js it is returned, and
            // once vpnc-script-win.js also exists that one wins.
            File.WriteAllText(plainScript, "");
            Assert.Equal(plainScript, BinaryExtractorService.GetScriptPath());
            File.WriteAllText(windowsScript, "");
            Assert.Equal(windowsScript, BinaryExtractorService.GetScriptPath());
        }
        finally
        {
            File.Delete(windowsScript);
            File.Delete(plainScript);
        }
    }
}
