using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// The line protocol with the parent. Every event is one JSON object on one line of standard
/// output; every command is one JSON object on one line of the input. Work queued on a lane runs
/// one action at a time, in the order it was queued.
/// </summary>
internal static class HostProtocol
{
    internal const string HostControlLane = "host_control";

    private static readonly object outputGate = new();
    private static readonly object laneGate = new();
    private static readonly Dictionary<string, Task> laneTails = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions payloadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        IncludeFields = true
    };
    private static Func<Action, Task>? hostControlExecutor;

    /// <summary>
    /// The line holds `type` first, then the whole payload under `payload`, its properties and
    /// public fields (value tuples included) in camelCase. A null payload writes `type` alone.
    /// Lines from different threads never interleave, and each is flushed before the call returns.
    /// </summary>
    internal static void Write(string type, object? payload = null)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("type", type);
            if (payload is not null)
            {
                writer.WritePropertyName("payload");
                JsonSerializer.Serialize(writer, payload, payload.GetType(), payloadOptions);
            }
            writer.WriteEndObject();
        }
        string line = System.Text.Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        lock (outputGate)
        {
            TextWriter output = Console.Out;
            output.Write(line + "\n");
            output.Flush();
        }
    }

    /// <summary>
    /// Each action starts only after the one queued before it on the same lane has finished,
    /// whether that one succeeded or threw. The host_control lane runs through the executor given
    /// to StartCommandReader (the coordinator's dispatcher); other lanes, and host_control before
    /// a reader starts, run on the thread pool. The returned task completes with the action; a
    /// failing action is named on standard error by its name and exception type only, so no field
    /// text leaves through the message.
    /// </summary>
    internal static Task QueueAsync(string name, Action action, string lane)
    {
        lock (laneGate)
        {
            Func<Action, Task> executor = lane == HostControlLane && hostControlExecutor is { } hostControl
                ? hostControl
                : work => Task.Run(work);
            Task previous = laneTails.TryGetValue(lane, out Task? tail) ? tail : Task.CompletedTask;
            Task next = previous
                .ContinueWith(_ => executor(action), CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default)
                .Unwrap();
            laneTails[lane] = next;
            _ = next.ContinueWith(failed => Console.Error.WriteLine(
                    "lane_action_failed:" + lane + ":" + name + ":" + failed.Exception!.InnerException!.GetType().Name),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            return next;
        }
    }

    /// <summary>
    /// Reads one command per line on a background thread until the input ends. Blank lines, lines
    /// that are not JSON and JSON that is not an object are skipped. Each command is applied on the
    /// host_control lane with the Stopwatch timestamp taken when its line was read. A prepare
    /// command takes a ticket for its suggestionId when the line is read, so a newer prepare for
    /// the same suggestion cancels an older one still waiting in the lane; the ticket is completed
    /// once the command has been applied. End of input (or a failing input) is queued on the lane
    /// behind the commands already read, then endOfInput runs.
    /// </summary>
    internal static void StartCommandReader(
        TextReader input,
        Func<Action, Task> runOnHostControl,
        Action<JsonElement, long, PendingPreparations.Ticket?> apply,
        PendingPreparations pendingPreparations,
        Action endOfInput)
    {
        lock (laneGate)
        {
            hostControlExecutor = runOnHostControl;
        }
        var reader = new Thread(() =>
        {
            while (ReadCommandLine(input) is { } line)
            {
                long enqueuedAt = Stopwatch.GetTimestamp();
                if (!TryParseCommand(line, out JsonElement command))
                {
                    continue;
                }
                PendingPreparations.Ticket? ticket = PreparationTicket(command, pendingPreparations);
                string name = command.TryGetProperty("type", out JsonElement type) && type.ValueKind == JsonValueKind.String
                    ? type.GetString()!
                    : "command";
                _ = QueueAsync(name, () =>
                {
                    try
                    {
                        apply(command, enqueuedAt, ticket);
                    }
                    finally
                    {
                        if (ticket is not null)
                        {
                            pendingPreparations.Complete(ticket);
                        }
                    }
                }, HostControlLane);
            }
            _ = QueueAsync("end_of_input", endOfInput, HostControlLane);
        })
        {
            IsBackground = true,
            Name = "host_protocol_input"
        };
        reader.Start();
    }

    private static string? ReadCommandLine(TextReader input)
    {
        try
        {
            return input.ReadLine();
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static bool TryParseCommand(string line, out JsonElement command)
    {
        command = default;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(line);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // The clone outlives the document, since the command is applied later on the lane.
            command = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static PendingPreparations.Ticket? PreparationTicket(JsonElement command, PendingPreparations pendingPreparations)
    {
        return command.TryGetProperty("type", out JsonElement type)
            && type.ValueKind == JsonValueKind.String
            && type.ValueEquals("prepare")
            && command.TryGetProperty("suggestionId", out JsonElement suggestionId)
            && suggestionId.ValueKind == JsonValueKind.String
            && suggestionId.GetString() is { Length: > 0 } id
                ? pendingPreparations.Begin(id)
                : null;
    }
}
