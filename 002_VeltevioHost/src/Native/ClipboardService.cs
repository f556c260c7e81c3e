using System.Security.Cryptography;
using System.Text;
using Veltevio.Core.Protocol;
#if WINDOWS
using System.Drawing;
using System.Drawing.Imaging;
using WinClipboard = System.Windows.Forms.Clipboard;
using WinDataObject = System.Windows.Forms.DataObject;
#else
using Veltevio.Host.Platform;
#endif

namespace Veltevio.Host.Native;

/// <summary>
/// The clipboard at one moment: Text is empty when there is none, the image is PNG in Base64 and
/// FileDropPaths lists copied files and folders (null when there are none).
/// </summary>
public sealed record ClipboardSnapshot(string Text, string? ImagePngBase64, string[]? FileDropPaths);

/// <summary>
/// The local clipboard: the WinForms clipboard, used on an STA thread, on Windows; the in-memory
/// stand-in elsewhere.
/// </summary>
public static class ClipboardService
{
    public static Task<ClipboardSnapshot> GetSnapshotAsync()
    {
#if WINDOWS
        return RunStaAsync(ReadClipboard);
#else
        var (text, image, files) = InMemoryClipboard.Get();
        return Task.FromResult(new ClipboardSnapshot(text, image, files));
#endif
    }

    /// <summary>
    /// Replaces the clipboard with the received text and image and returns the clipboard as read
    /// back, whose signature the caller stores so the content is not pushed back.
    /// </summary>
    public static Task<ClipboardSnapshot> SetAsync(ClipboardSyncMessage message)
    {
#if WINDOWS
        return RunStaAsync(() => WriteClipboard(message.Text ?? string.Empty, message.ImagePngBase64));
#else
        InMemoryClipboard.Set(message.Text, message.ImagePngBase64);
        return GetSnapshotAsync();
#endif
    }

    /// <summary>Null for an empty clipboard, otherwise a SHA-256 hex of all its parts.</summary>
    public static string? ComputeSignature(ClipboardSnapshot snapshot)
    {
        var text = snapshot.Text ?? string.Empty;
        var image = snapshot.ImagePngBase64 ?? string.Empty;
        var files = snapshot.FileDropPaths ?? [];
        if (text.Length == 0 && image.Length == 0 && files.Length == 0) return null;

        var joined = $"{text.Length}:{text}|{image.Length}:{image}|{string.Join('\n', files)}";
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
    }

#if WINDOWS
    private static Task<T> RunStaAsync<T>(Func<T> action)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(action()); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        { IsBackground = true, Name = "Veltevio clipboard" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    private static ClipboardSnapshot ReadClipboard()
    {
        var text = WinClipboard.ContainsText() ? WinClipboard.GetText() : string.Empty;
        string? image = null;
        if (WinClipboard.ContainsImage())
        {
            using var img = WinClipboard.GetImage();
            if (img is not null)
            {
                using var ms = new MemoryStream();
                img.Save(ms, ImageFormat.Png);
                image = Convert.ToBase64String(ms.ToArray());
            }
        }

        string[]? files = WinClipboard.ContainsFileDropList()
            ? WinClipboard.GetFileDropList().Cast<string>().ToArray()
            : null;
        return new ClipboardSnapshot(text, image, files is { Length: > 0 } ? files : null);
    }

    private static ClipboardSnapshot WriteClipboard(string text, string? imagePngBase64)
    {
        Bitmap? bitmap = null;
        try
        {
            var data = new WinDataObject();
            if (text.Length > 0) data.SetText(text, System.Windows.Forms.TextDataFormat.UnicodeText);
            if (!string.IsNullOrEmpty(imagePngBase64))
            {
                // Image.FromStream needs its stream for the image's lifetime, so a copy is kept.
                using var ms = new MemoryStream(Convert.FromBase64String(imagePngBase64));
                using var decoded = Image.FromStream(ms);
                bitmap = new Bitmap(decoded);
                data.SetImage(bitmap);
            }

            if (text.Length == 0 && bitmap is null) WinClipboard.Clear();
            else WinClipboard.SetDataObject(data, copy: true, retryTimes: 10, retryDelay: 100);
        }
        finally
        {
            bitmap?.Dispose();
        }

        return ReadClipboard();
    }
#endif
}
