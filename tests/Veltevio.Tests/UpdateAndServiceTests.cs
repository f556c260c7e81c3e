using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;
using Veltevio.Host.Service;
using Veltevio.Host.Update;

namespace Veltevio.Tests;

/// <summary>
/// Updates against the relay stand-in's feed, and the service handoff to a --service-worker child
/// process. The bridge state and the stand-in's record live under XDG_DATA_HOME, pointed at a temp
/// folder of this class (the child inherits it), never at the developer's own.
/// </summary>
public sealed class UpdateAndServiceTests : IDisposable
{
    /// <summary>
    /// This is a static initializer, so it runs once before any test. It must be declared above
    /// BridgeStatePath, which uses it. The environment variable is process-wide, so child processes
    /// inherit it.
    /// </summary>
    private static readonly string DataHome = UseTempDataHome();
    private static readonly string BridgeStatePath = Path.Combine(DataHome, "Veltevio", "service-bridge.json");
    /// <summary>
    /// Each test instance gets its own feed folder. The unique package name keeps the downloaded
    /// file of one test apart from the others.
    /// </summary>
    private readonly string _feed = Directory.CreateTempSubdirectory("veltevio-feed").FullName;
    private readonly string _package = $"veltevio-setup-{Guid.NewGuid():N}.sh";

    private static string UseTempDataHome()
    {
        var folder = Directory.CreateTempSubdirectory("veltevio-data").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    /// <summary>A feed offering <paramref name="version"/> with a harmless script as its package.</summary>
    private async Task<(RelayHarness, AgentHarness)> StartWithFeedAsync(string version)
    {
        // With $$, single braces are literal JSON and {{ }} marks interpolation.
        File.WriteAllText(Path.Combine(_feed, "manifest.json"), $$"""{"product":"Veltevio","version":"{{version}}","fileName":"{{_package}}"}""");
        // The package is a script that does nothing and exits 0.
        File.WriteAllText(Path.Combine(_feed, _package), "#!/bin/sh\nexit 0\n");
        var relay = await RelayHarness.StartAsync("--update-feed", _feed);
        return (relay, await AgentHarness.StartAsync(updateManifestUrl: relay.BaseUrl + "/updates/manifest.json"));
    }

    [Fact]
    public async Task CheckReportsTheNewerVersionOfTheFeedAndNoneWhenItIsTheSame()
    {
        var (relay, agent) = await StartWithFeedAsync("99.0.0");
        await using var _ = relay;
        await using var __ = agent;

        var status = (await agent.PostAsync("api/updates/check", new { })).GetProperty("status");

        Assert.Equal("available", status.GetProperty("state").GetString());
        Assert.Equal("99.0.0", status.GetProperty("latestVersion").GetString());
        // The check reports the lowercase hex SHA-256 of the package exactly as the feed serves
        // it.
        var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(_feed, _package))));
        Assert.Equal(hash, status.GetProperty("sha256").GetString());

        // This manifest offers the running version, so no update is available.
        File.WriteAllText(Path.Combine(_feed, "manifest.json"), $$"""{"version":"{{AppUpdateService.CurrentVersion}}","fileName":"{{_package}}"}""");
        status = (await agent.PostAsync("api/updates/check", new { })).GetProperty("status");
        Assert.Equal("up_to_date", status.GetProperty("state").GetString());
        Assert.False(status.GetProperty("updateAvailable").GetBoolean());
    }

    [Fact]
    public async Task TamperedPackageFailsTheHashCheckAndIsDeleted()
    {
        var (relay, agent) = await StartWithFeedAsync("99.0.0");
        await using var _ = relay;
        await using var __ = agent;
        await agent.PostAsync("api/updates/check", new { });
        // The package is changed after the check, so the download no longer matches the hash that
        // the check reported.
        File.AppendAllText(Path.Combine(_feed, _package), "# altro\n");

        await agent.PostAsync("api/updates/apply", new { });

        var update = (await agent.WaitForStateAsync(s => s.GetProperty("update").GetProperty("state").GetString() == "error")).GetProperty("update");
        Assert.Contains("SHA-256", update.GetProperty("statusMessage").GetString());
        // The rejected download must not remain in the temp updates folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "Veltevio", "updates", _package)));
    }

    [Fact]
    public async Task InstallHandsOverToAWorkerWithTheSameIdentityAndUninstallStopsIt()
    {
        await using var relay = await RelayHarness.StartAsync();
        await using var agent = await AgentHarness.StartAsync("svc");
        await agent.ConnectToRelayAsync(relay);
        ServiceBridgeState? switched = null;
        // The event hands over the bridge state that the desktop agent switched to.
        agent.Ui.SwitchedToServiceBridge += bridge => switched = bridge;

        var installed = await agent.PostAsync("api/service/install", new { createDesktopShortcut = false });

        var switchUrl = new Uri(installed.GetProperty("switchUrl").GetString()!);
        using var worker = new HttpClient { BaseAddress = switchUrl };
        // The worker expects the token from the switch URL's query string as a header.
        worker.DefaultRequestHeaders.Add("X-Veltevio-Token", HttpUtility.ParseQueryString(switchUrl.Query)["token"]);
        var workerState = await worker.GetFromJsonAsync<JsonElement>("api/state");
        Assert.Equal(agent.Id, workerState.GetProperty("identity").GetProperty("id").GetString());
        // After the handoff, the desktop agent has left the relay.
        Assert.False(installed.GetProperty("state").GetProperty("relay").GetProperty("connected").GetBoolean());
        var probed = await ServiceInstallationManager.TryProbeRunningServiceWorkerAsync(CancellationToken.None);
        // The probe must find the worker at the port of the switch URL, and that must be the same
        // bridge the event reported.
        Assert.Equal(switchUrl.Port, probed!.Port);
        Assert.Equal(probed, switched);
        var status = (await agent.Http.GetFromJsonAsync<JsonElement>("api/service/status")).GetProperty("status");
        Assert.True(status.GetProperty("running").GetBoolean());

        Assert.True((await agent.PostAsync("api/service/uninstall", new { })).GetProperty("ok").GetBoolean());

        // Once the worker has stopped, a connection to it fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => worker.GetAsync("api/state"));
        Assert.False(File.Exists(BridgeStatePath));
        status = (await agent.Http.GetFromJsonAsync<JsonElement>("api/service/status")).GetProperty("status");
        Assert.False(status.GetProperty("installed").GetBoolean());
    }

    [Fact]
    public async Task FailedInstallRestartsTheDesktopAgent()
    {
        await using var relay = await RelayHarness.StartAsync();
        await using var agent = await AgentHarness.StartAsync("svc");
        await agent.ConnectToRelayAsync(relay);
        // A folder where the bridge state goes: the worker cannot publish it and ends.
        Directory.CreateDirectory(BridgeStatePath);

        var installed = await agent.PostAsync("api/service/install", new { createDesktopShortcut = false });

        Assert.False(installed.GetProperty("ok").GetBoolean());
        // The failed handoff brings the desktop agent back onto the relay.
        await agent.WaitForStateAsync(s => s.GetProperty("relay").GetProperty("connected").GetBoolean());
    }

    public void Dispose()
    {
        Directory.Delete(_feed, true);
        // A worker that a failed assertion left running is stopped here.
        var record = Path.Combine(DataHome, "Veltevio", "service-standin.json");
        // This record holds the pid of a worker that a test may have left behind.
        if (File.Exists(record))
        {
            try
            {
                using var worker = Process.GetProcessById(JsonDocument.Parse(File.ReadAllText(record)).RootElement.GetProperty("pid").GetInt32());
                // The name check guards against a pid that was reused by another process.
                if (worker.ProcessName == "Veltevio.Host")
                {
                    worker.Kill();
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
        }

        try { Directory.Delete(DataHome, true); } catch (IOException) { }
    }
}
