// Stands in for the Windows clipboard (WinForms Clipboard) outside Windows: a process-wide
// in-memory clipboard holding text, a PNG image and a file-drop list, used by ClipboardService.
namespace Veltevio.Host.Platform;

public static class InMemoryClipboard
{
    private static readonly object Sync = new();
    private static string _text = string.Empty;
    private static string? _imagePngBase64;
    private static string[]? _fileDropPaths;

    public static (string Text, string? ImagePngBase64, string[]? FileDropPaths) Get()
    {
        lock (Sync) return (_text, _imagePngBase64, _fileDropPaths?.ToArray());
    }

    /// <summary>Replaces the whole content, as a copy to the Windows clipboard does.</summary>
    public static void Set(string? text, string? imagePngBase64, string[]? fileDropPaths = null)
    {
        lock (Sync)
        {
            _text = text ?? string.Empty;
            _imagePngBase64 = string.IsNullOrEmpty(imagePngBase64) ? null : imagePngBase64;
            _fileDropPaths = fileDropPaths is { Length: > 0 } ? fileDropPaths.ToArray() : null;
        }
    }
}
