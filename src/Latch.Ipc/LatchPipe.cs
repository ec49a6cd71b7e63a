/*
 * Frames JSON messages one per line over a stream. WriteMessageAsync serializes with the shared
 * options and appends a newline. ReadMessagesAsync reads lines back until the stream ends or is
 * cancelled, skipping blank and unparseable lines, so both ends must use these options.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace Latch.Ipc;

/// <summary>Newline-framed JSON messaging over a bidirectional byte stream.</summary>
public static class LatchPipe
{
    public const string PipeName = "latch.service";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    public static async Task WriteMessageAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(message, Json);
        // The newline is the frame delimiter; unindented JSON escapes line breaks inside strings,
        // so each message stays on one line.
        var bytes = Encoding.UTF8.GetBytes(payload + "\n");
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads messages until the stream ends OR <paramref name="ct"/> is cancelled.
    /// </summary>
    public static async IAsyncEnumerable<T> ReadMessagesAsync<T>(
        Stream stream,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // leaveOpen keeps the caller's stream usable after the enumeration ends and disposes the
        // reader.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
            bufferSize: 1024, leaveOpen: true);
        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // Null means end of stream.
            if (line is null)
                yield break;
            if (line.Length == 0)
                continue;

            T? message;
            try
            {
                message = JsonSerializer.Deserialize<T>(line, Json);
            }
            catch (JsonException)
            {
                continue; // a malformed line must not kill the channel
            }

            // A line of literal null deserializes to null and is skipped.
            if (message is not null)
                yield return message;
        }
    }
}
