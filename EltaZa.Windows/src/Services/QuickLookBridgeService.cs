/*
 * Asks an external viewer listening on a local named pipe to toggle its preview of a file,
 * returning true only when the message was written.
 */
using System.IO;
using System.IO.Pipes;

namespace EltaZa.Windows.Services;

public static class QuickLookBridgeService
{
    private const string QuickLookPipeName = "QuickLook.App.PipeServer";

    public static async Task<bool> TryToggleExternalQuickLookAsync(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
        try
        {
            using var client = new NamedPipeClientStream(".", QuickLookPipeName, PipeDirection.Out);
            // Waits at most 120 ms for the server; with none listening, the timeout exception
            // yields false.
            await client.ConnectAsync(120).ConfigureAwait(false);
            // The message is the command name, "|", the path and a null terminator, sent as UTF-8.
            var packet = $"QuickLook.App.PipeMessages.Toggle|{filePath}" + '\0';
            var bytes = System.Text.Encoding.UTF8.GetBytes(packet);
            await client.WriteAsync(bytes).ConfigureAwait(false);
            await client.FlushAsync().ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }
}
