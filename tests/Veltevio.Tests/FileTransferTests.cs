using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Veltevio.Host.Platform;

namespace Veltevio.Tests;

/// <summary>
/// The "file" and "clipboard" channels between two agents over the relay stand-in, through the
/// routes. Both agents share this process's home folder, so every destination is an absolute
/// folder of the test's own.
/// </summary>
public class FileTransferTests
{
    /// <summary>
    /// Owns the relay, both agents and two fresh folders. Disposing stops the agents before the
    /// relay, then removes the folders.
    /// </summary>
    private sealed class Pair : IAsyncDisposable
    {
        public required RelayHarness Relay { get; init; }
        public required AgentHarness Viewer { get; init; }
        public required AgentHarness Host { get; init; }
        public required string SessionId { get; init; }
        /// <summary>
        /// Each Pair gets its own folders, named by a 32-digit hex GUID under the temp path, so
        /// parallel tests never share files.
        /// </summary>
        public string ViewerDir { get; } = NewDir();
        public string HostDir { get; } = NewDir();

        private static string NewDir() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "veltevio-tests", Guid.NewGuid().ToString("N"))).FullName;

        public static async Task<Pair> StartAsync(object permissions)
        {
            var relay = await RelayHarness.StartAsync();
            var viewer = await AgentHarness.StartAsync("viewer");
            var host = await AgentHarness.StartAsync("host");
            // The permissions object is passed through unchanged. An empty object leaves the
            // session's defaults.
            var sessionId = await AgentHarness.OpenSessionAsync(relay, viewer, host, permissions, "files");
            return new Pair { Relay = relay, Viewer = viewer, Host = host, SessionId = sessionId };
        }

        public async Task<JsonElement> ListRemoteAsync(string path)
        {
            // The path is escaped so separators and spaces survive the query string. An empty path
            // lists the roots.
            using var response = await Viewer.Http.GetAsync($"api/files/remote?sessionId={SessionId}&path={Uri.EscapeDataString(path)}");
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        public async ValueTask DisposeAsync()
        {
            await Viewer.DisposeAsync();
            await Host.DisposeAsync();
            await Relay.DisposeAsync();
            foreach (var dir in new[] { ViewerDir, HostDir })
            {
                // Cleanup failures are swallowed so they never hide the test's own result.
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the whole file, read into memory at once.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>Relative path of every file and folder under root, with the hash of each file.</summary>
    private static Dictionary<string, string> Tree(string root) =>
        Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
            .ToDictionary(p => Path.GetRelativePath(root, p), p => File.Exists(p) ? Hash(p) : "dir");

    /// <summary>A file of more than one chunk and a tree with a nested file and an empty folder.</summary>
    private static (string File, string Folder) WriteSources(string dir)
    {
        var file = Path.Combine(dir, "uno.bin");
        // 600,000 random bytes: a lost, doubled or reordered piece changes the hash.
        File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(600_000));
        var folder = Path.Combine(dir, "albero");
        // This creates sub and its empty child vuota in one call.
        Directory.CreateDirectory(Path.Combine(folder, "sub", "vuota"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "ciao");
        File.WriteAllBytes(Path.Combine(folder, "sub", "b.bin"), RandomNumberGenerator.GetBytes(300_000));
        return (file, folder);
    }

    [Fact]
    public async Task RemoteFoldersAreListedAndCreated()
    {
        await using var s = await Pair.StartAsync(new { });
        Directory.CreateDirectory(Path.Combine(s.HostDir, "sub"));
        File.WriteAllText(Path.Combine(s.HostDir, "a.txt"), "x");

        var listing = (await s.ListRemoteAsync(s.HostDir)).GetProperty("listing");
        // Assert.Equal checks order too: the folder is listed before the file.
        Assert.Equal(new[] { "sub", "a.txt" }, listing.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("name").GetString()));
        var roots = (await s.ListRemoteAsync("")).GetProperty("listing").GetProperty("entries");
        // The root listing must hold at least one drive entry.
        Assert.Contains(roots.EnumerateArray(), e => e.GetProperty("isDrive").GetBoolean());

        var created = await s.Viewer.PostAsync("api/files/remote/mkdir", new { sessionId = s.SessionId, parentPath = s.HostDir, folderName = "Nuova" });
        Assert.Equal(Path.Combine(s.HostDir, "Nuova"), created.GetProperty("newPath").GetString());
        Assert.True(Directory.Exists(Path.Combine(s.HostDir, "Nuova")));

        // A missing folder answers with ok false, not an empty listing.
        var missing = await s.ListRemoteAsync(Path.Combine(s.HostDir, "manca"));
        Assert.False(missing.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task UploadedFileAndFolderArriveIntactWithoutOverwritingAnExistingName()
    {
        await using var s = await Pair.StartAsync(new { });
        var (file, folder) = WriteSources(s.ViewerDir);
        // An existing uno.bin with known text shows whether the upload overwrote it.
        File.WriteAllText(Path.Combine(s.HostDir, "uno.bin"), "vecchio");

        var sent = await s.Viewer.PostAsync("api/files/upload", new { sessionId = s.SessionId, sourcePath = file, destinationDirectory = s.HostDir });
        Assert.True(sent.GetProperty("ok").GetBoolean(), sent.ToString());
        Assert.Equal("vecchio", File.ReadAllText(Path.Combine(s.HostDir, "uno.bin")));
        // The new copy takes " (1)" before the extension.
        Assert.Equal(Hash(file), Hash(Path.Combine(s.HostDir, "uno (1).bin")));

        sent = await s.Viewer.PostAsync("api/files/upload", new { sessionId = s.SessionId, sourcePath = folder, destinationDirectory = s.HostDir });
        Assert.True(sent.GetProperty("ok").GetBoolean(), sent.ToString());
        Assert.Equal(Tree(folder), Tree(Path.Combine(s.HostDir, "albero")));

        // Content dropped on the page: the name is reduced to its last segment.
        var content = RandomNumberGenerator.GetBytes(1000);
        // "../uno.bin" becomes uno.bin. With uno.bin and uno (1).bin taken it lands as uno
        // (2).bin, inside HostDir.
        sent = await s.Viewer.PostAsync("api/files/drop-upload-content",
            new { sessionId = s.SessionId, fileName = "../uno.bin", contentBase64 = Convert.ToBase64String(content), destinationDirectory = s.HostDir });
        Assert.True(sent.GetProperty("ok").GetBoolean(), sent.ToString());
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(s.HostDir, "uno (2).bin")));
    }

    [Fact]
    public async Task DownloadedFileAndFolderArriveIntactAndAMissingFileFails()
    {
        await using var s = await Pair.StartAsync(new { });
        var (file, folder) = WriteSources(s.HostDir);

        var got = await s.Viewer.PostAsync("api/files/download", new { sessionId = s.SessionId, sourcePath = file, destinationDirectory = s.ViewerDir });
        Assert.True(got.GetProperty("ok").GetBoolean(), got.ToString());
        Assert.Equal(Hash(file), Hash(Path.Combine(s.ViewerDir, "uno.bin")));

        // A folder download is asked for with isDirectory; the folder upload above went without
        // it.
        got = await s.Viewer.PostAsync("api/files/download", new { sessionId = s.SessionId, sourcePath = folder, destinationDirectory = s.ViewerDir, isDirectory = true });
        Assert.True(got.GetProperty("ok").GetBoolean(), got.ToString());
        Assert.Equal(Tree(folder), Tree(Path.Combine(s.ViewerDir, "albero")));

        got = await s.Viewer.PostAsync("api/files/download", new { sessionId = s.SessionId, sourcePath = Path.Combine(s.HostDir, "manca.bin"), destinationDirectory = s.ViewerDir });
        Assert.False(got.GetProperty("ok").GetBoolean());
        // The error names the missing file.
        Assert.Contains("manca.bin", got.GetProperty("error").GetString());
    }

    [Fact]
    public async Task WithoutFileTransferPermissionFilesAreRefusedWhileClipboardTextCrosses()
    {
        await using var s = await Pair.StartAsync(new { allowFileTransfer = false });
        var (file, _) = WriteSources(s.ViewerDir);

        // The host itself refuses to be browsed; the viewer refuses to send.
        Assert.False((await s.ListRemoteAsync(s.HostDir)).GetProperty("ok").GetBoolean());
        var sent = await s.Viewer.PostAsync("api/files/upload", new { sessionId = s.SessionId, sourcePath = file, destinationDirectory = s.HostDir });
        Assert.False(sent.GetProperty("ok").GetBoolean());
        var dropped = await s.Viewer.PostAsync("api/files/drop-upload", new { sessionId = s.SessionId, paths = new[] { file }, targetRemotePath = s.HostDir });
        Assert.False(dropped.GetProperty("ok").GetBoolean());
        // None of the three refused requests left anything on the host.
        Assert.Empty(Directory.EnumerateFileSystemEntries(s.HostDir));

        // Both agents share the in-memory clipboard of this process: the host's write, which
        // replaces the whole content, shows by the file list it drops. The file list is not
        // uploaded, as file transfer is refused, so the text goes.
        InMemoryClipboard.Set("ciao dal viewer", null, [file]);
        var pushed = await s.Viewer.PostAsync("api/sessions/clipboard/push", new { sessionId = s.SessionId, explicitManual = true });
        Assert.True(pushed.GetProperty("ok").GetBoolean(), pushed.ToString());
        // The host's write replaces the whole content, so a null file list shows it arrived. Only
        // then is the text checked.
        await s.Host.WaitForStateAsync(_ => InMemoryClipboard.Get().FileDropPaths is null);
        Assert.Equal("ciao dal viewer", InMemoryClipboard.Get().Text);
    }
}
