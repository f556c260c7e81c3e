/*
 * Connects the local UI to the agent over WebSocket and HTTP. The receive loop joins WebSocket
 * fragments into whole messages and drops oversized ones. It forwards binary mouse moves, and JSON
 * input or annotation envelopes, to the agent for the session they name. The drop-upload handler
 * writes a file, sent either as a multipart form or as base64 inside JSON, into a temp folder made
 * for that request. It then passes the file's path to the agent for the remote upload and deletes
 * the folder whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

using HttpResults = Microsoft.AspNetCore.Http.Results;
using Microsoft.AspNetCore.Http.Features;
using Veltevio.Core.Files;
using Veltevio.Core.Protocol;
using Veltevio.Core.Transport;

namespace Veltevio.Host.Bridge;

public sealed partial class LocalUiServer
{
    /// <summary>
    /// The loop ends when the socket leaves Open, the token is cancelled, a Close frame arrives or
    /// ReceiveAsync throws. Receive errors are outside the try below, so they propagate instead of
    /// being swallowed.
    /// </summary>
    private async Task ReceiveUiClientLoopAsync(UiClient client, CancellationToken ct)
    {
        // Each message arrives in 32 KiB reads, which are appended to messageBuffer until
        // EndOfMessage, so one message can take several ReceiveAsync calls.
        var buffer = new byte[32768];
        using var messageBuffer = new MemoryStream();

        while (client.Socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            messageBuffer.SetLength(0);
            var overLimit = false;
            long totalByteCount = 0;
            WebSocketReceiveResult result;
            do
            {
                result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                totalByteCount += result.Count;
                // Once the running total passes MaxUiWsMessageBytes, the partial data is discarded
                // and later fragments are read but not stored, so the whole message is skipped
                // rather than truncated.
                if (totalByteCount > MaxUiWsMessageBytes)
                {
                    overLimit = true;
                    messageBuffer.SetLength(0);
                    // Past 64 MiB (67,108,864 bytes) the loop stops draining: it closes the socket
                    // with MessageTooBig and returns, and any failure while closing is ignored.
                    if (totalByteCount > 64L * 1024 * 1024)
                    {
                        try
                        {
                            await client.Socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Message exceeds 16 MB limit", CancellationToken.None).ConfigureAwait(false);
                        }
                        catch
                        {
                            // ignore
                        }

                        return;
                    }
                }
                else if (!overLimit && result.Count > 0)
                {
                    messageBuffer.Write(buffer, 0, result.Count);
                }
            } while (!result.EndOfMessage);

            // An oversized message is skipped only after its last fragment, so the next
            // ReceiveAsync starts at a new message.
            if (overLimit)
            {
                continue;
            }

            try
            {
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // GetBuffer exposes the backing array without copying, and only its first
                    // Length bytes belong to this message. Binary data that does not unpack as a
                    // mouse move is ignored.
                    var span = messageBuffer.GetBuffer().AsSpan(0, (int)messageBuffer.Length);
                    if (TileDeltaFrameCodec.TryUnpackUiBinaryMouseMove(span, out var targetId, out var button, out var nx, out var ny))
                    {
                        await _agent.SendViewerBinaryMouseMoveAsync(targetId, button, nx, ny).ConfigureAwait(false);
                    }
                }
                else if (result.MessageType == WebSocketMessageType.Text)
                {
                    // Text frames are UTF-8 JSON envelopes. Only the "input" and "annotation"
                    // types are handled, and each needs a non-blank SessionId and a non-null
                    // payload, or the message is dropped.
                    var envelope = VeltevioJson.Deserialize<RelayEnvelope>(System.Text.Encoding.UTF8.GetString(messageBuffer.GetBuffer(), 0, (int)messageBuffer.Length));
                    if (envelope?.Type == "input")
                    {
                        var inputPacket = envelope.ReadData<UiSessionInputPacket>();
                        if (inputPacket?.Input is not null && !string.IsNullOrWhiteSpace(inputPacket.SessionId))
                        {
                            await _agent.SendViewerInputAsync(inputPacket.SessionId, inputPacket.Input).ConfigureAwait(false);
                        }
                    }
                    else if (envelope?.Type == "annotation")
                    {
                        var annotationPacket = envelope.ReadData<UiSessionAnnotationPacket>();
                        if (annotationPacket?.Annotation is not null && !string.IsNullOrWhiteSpace(annotationPacket.SessionId))
                        {
                            await _agent.SendViewerAnnotationAsync(annotationPacket.SessionId, annotationPacket.Annotation).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token propagates. Any other exception is
                // swallowed and the next message is read.
                throw;
            }
            catch
            {
                // messaggi malformati/transitori: continua il loop dati
            }
        }
    }

    /// <summary>
    /// Every failure, including the size-limit InvalidOperationException and a client abort, is
    /// returned as BadReq carrying the exception message.
    /// </summary>
    private async Task<IResult> HandleDropUploadAsync(HttpContext ctx)
    {
        if (ctx.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } maxSize)
        {
            // The limit is raised only while the feature is still writable. The value is the 4 GiB
            // file cap plus 4 MiB (4,294,967,296 + 4,194,304), which leaves room for the form data
            // around a file of maximum size.
            maxSize.MaxRequestBodySize = 4299161600L;
        }

        // A new GUID folder for each request keeps concurrent uploads with the same file name
        // apart. The finally block deletes it, so the staged file exists only while
        // UploadFileToRemoteAsync is awaited.
        var tempFolder = Path.Combine(Path.GetTempPath(), "Veltevio", "DropUploads", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tempFolder);

            if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted).ConfigureAwait(false);
                var sessionForm = form["sessionId"].FirstOrDefault() ?? string.Empty;
                // A missing destination becomes "@desktop", and a blank one is replaced again at
                // the upload call. Only the first file in the form is used.
                var destForm = form["destinationDirectory"].FirstOrDefault() ?? "@desktop";
                var fileForm = form.Files.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(sessionForm) || fileForm is null)
                {
                    return BadReq("Sessione o file mancante per il rilascio diretto.");
                }

                const long MaxDropUploadBytes = 4294967296L;
                // The declared length is checked first, and the copy loop also counts the bytes
                // actually read, so a stream longer than its declared length still stops at 4 GiB.
                if (fileForm.Length > MaxDropUploadBytes)
                {
                    return BadReq("Il file supera il limite massimo consentito per il trasferimento.");
                }

                // The sanitized name, not the client's name, builds the staging path and is
                // returned in the response.
                var safeForm = FileTransferService.SanitizeSingleName(fileForm.FileName);
                var stageFormPath = Path.Combine(tempFolder, safeForm);
                await using (var formStream = fileForm.OpenReadStream())
                {
                    await using var stagedFile = new FileStream(
                        stageFormPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        81920,
                        useAsync: true);
                    var fileCopyBuffer = new byte[81920];
                    long fileCopiedTotal = 0;
                    int fileReadCount;
                    while ((fileReadCount = await formStream.ReadAsync(fileCopyBuffer, ctx.RequestAborted).ConfigureAwait(false)) > 0)
                    {
                        fileCopiedTotal += fileReadCount;
                        if (fileCopiedTotal > MaxDropUploadBytes)
                        {
                            throw new InvalidOperationException("Il file supera il limite massimo consentito per il trasferimento.");
                        }

                        await stagedFile.WriteAsync(fileCopyBuffer.AsMemory(0, fileReadCount), ctx.RequestAborted).ConfigureAwait(false);
                    }
                }

                var statusFromFormUpload = await _agent.UploadFileToRemoteAsync(
                        sessionForm,
                        stageFormPath,
                        string.IsNullOrWhiteSpace(destForm) ? "@desktop" : destForm)
                    .ConfigureAwait(false);

                // byteCount here is the form's declared length, while the JSON path reports the
                // size of the staged file.
                return HttpResults.Json(
                    new
                    {
                        ok = true,
                        status = statusFromFormUpload,
                        fileName = safeForm,
                        byteCount = fileForm.Length,
                        state = _agent.BuildFullStateSnapshot()
                    }, VeltevioJson.Options);
            }

            // This path is reached only when the request is not a form. ContentBase64 may be
            // empty, which gives an empty staged file.
            DropUploadDto? payload = await ReadJsonAsync<DropUploadDto>(ctx).ConfigureAwait(false);

            if (payload is null ||
                string.IsNullOrWhiteSpace(payload.SessionId) ||
                string.IsNullOrWhiteSpace(payload.FileName) ||
                payload.ContentBase64 is null)
            {
                return BadReq("Parametri di caricamento rapido mancanti.");
            }

            var safeName = FileTransferService.SanitizeSingleName(payload.FileName);
            var stagePath = Path.Combine(tempFolder, safeName);

            // The base64 text is decoded as a stream, with whitespace ignored, so the 4 GiB cap
            // applies to decoded bytes; for example, 8 base64 characters give 6 counted bytes.
            await using (var b64 = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(payload.ContentBase64)))
            using (var transform = new System.Security.Cryptography.FromBase64Transform(
                System.Security.Cryptography.FromBase64TransformMode.IgnoreWhiteSpaces))
            await using (var cs = new System.Security.Cryptography.CryptoStream(
                b64,
                transform,
                System.Security.Cryptography.CryptoStreamMode.Read))
            await using (var fileToCopy = new FileStream(
                stagePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                useAsync: true))
            {
                var copyBuffer = new byte[81920];
                long totalCopied = 0;
                int n;
                while ((n = await cs.ReadAsync(copyBuffer, ctx.RequestAborted).ConfigureAwait(false)) > 0)
                {
                    totalCopied += n;
                    if (totalCopied > 4294967296L)
                    {
                        throw new InvalidOperationException("Il file supera il limite massimo consentito per il trasferimento.");
                    }

                    await fileToCopy.WriteAsync(copyBuffer.AsMemory(0, n), ctx.RequestAborted).ConfigureAwait(false);
                }
            }

            // The size is read after the file stream is disposed, so it counts everything written.
            var stagedLength = new FileInfo(stagePath).Length;
            var status = await _agent.UploadFileToRemoteAsync(
                    payload.SessionId,
                    stagePath,
                    string.IsNullOrWhiteSpace(payload.DestinationDirectory) ? "@desktop" : payload.DestinationDirectory)
                .ConfigureAwait(false);

            return HttpResults.Json(
                new
                {
                    ok = true,
                    status,
                    fileName = safeName,
                    byteCount = stagedLength,
                    state = _agent.BuildFullStateSnapshot()
                }, VeltevioJson.Options);
        }
        catch (Exception ex)
        {
            return BadReq(ex.Message);
        }
        finally
        {
            // Cleanup errors are ignored so they never replace the response already chosen.
            try
            {
                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, recursive: true);
                }
            }
            catch
            {
                // ignora
            }
        }
    }
}
