// Stand-in for the Veltevio update feed, served by the relay stand-in from the folder given with
// --update-feed FOLDER. The folder holds the package files and a manifest.json in the
// RemoteReleaseManifest shape (camelCase) giving at least version and fileName;
// GET /updates/manifest.json answers it with downloadUrl, fileSize and sha256 (and the slim* ones
// when slimFileName is given) computed from the files as they are at that moment, and
// GET /updates/files/{name} serves the files.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Veltevio.Relay;

public static class UpdateFeed
{
    public static void Map(WebApplication app, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        var root = Path.GetFullPath(folder);
        app.MapGet("/updates/manifest.json", (HttpRequest request) => BuildManifest(root, request));
        app.MapGet("/updates/files/{name}", (string name) =>
        {
            var path = Path.Combine(root, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound();
        });
    }

    private static IResult BuildManifest(string root, HttpRequest request)
    {
        var templatePath = Path.Combine(root, "manifest.json");
        if (!File.Exists(templatePath) || JsonNode.Parse(File.ReadAllText(templatePath)) is not JsonObject manifest)
        {
            return Results.NotFound();
        }

        var baseUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/updates/files/";
        foreach (var (nameKey, urlKey, sizeKey, hashKey) in new[]
        {
            ("fileName", "downloadUrl", "fileSize", "sha256"),
            ("slimFileName", "slimDownloadUrl", "slimFileSize", "slimSha256")
        })
        {
            var name = manifest[nameKey]?.GetValue<string>();
            var path = string.IsNullOrWhiteSpace(name) ? null : Path.Combine(root, Path.GetFileName(name));
            if (path is null || !File.Exists(path))
            {
                continue;
            }

            using var stream = File.OpenRead(path);
            manifest[urlKey] = baseUrl + Uri.EscapeDataString(Path.GetFileName(path));
            manifest[sizeKey] = stream.Length;
            manifest[hashKey] = Convert.ToHexStringLower(SHA256.HashData(stream));
        }

        return Results.Text(manifest.ToJsonString(), "application/json");
    }
}
