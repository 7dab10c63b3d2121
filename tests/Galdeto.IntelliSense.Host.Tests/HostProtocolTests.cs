using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

/// <summary>
/// DisableParallelization stops this collection from running alongside any other test.
/// CaptureOutput swaps Console.Out for the whole process, so another test's console writes would
/// land in the captured text.
/// </summary>
[CollectionDefinition(nameof(HostProtocolTests), DisableParallelization = true)]
public sealed class HostProtocolCollection;

/// <summary>
/// HostProtocol holds process-wide state (standard output, the lanes), so all of its tests live in
/// this one class, which runs apart from every other test class.
/// </summary>
[Collection(nameof(HostProtocolTests))]
public sealed class HostProtocolTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Sets Ended on the first ReadLine that returns null. A test can wait on it to know that every
    /// input line has been read.
    /// </summary>
    private sealed class EndSignallingReader(string text) : StringReader(text)
    {
        internal readonly ManualResetEventSlim Ended = new();

        public override string? ReadLine()
        {
            string? line = base.ReadLine();
            if (line is null) Ended.Set();
            return line;
        }
    }

    /// <summary>
    /// Console.Out is restored in finally even when write throws. Otherwise later tests would keep
    /// writing into this StringWriter.
    /// </summary>
    private static string CaptureOutput(Action write)
    {
        TextWriter original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            write();
        }
        finally
        {
            Console.SetOut(original);
        }
        return output.ToString();
    }

    [Fact]
    public void WriteEmitsTypeThenTheWholeCamelCasePayloadAsOneLine()
    {
        string output = CaptureOutput(() =>
        {
            // Member names come out camelCase: Payload becomes payload and SuggestionId becomes
            // suggestionId. The tuple becomes item1 and item2, and a null member stays as
            // "reason":null. A null payload drops the payload key entirely.
            HostProtocol.Write("control_command", new { type = "pause_field", Payload = new { SuggestionId = "s1" }, detail = ("s1", 2), reason = (string?)null });
            HostProtocol.Write("dismissed", null);
        });

        Assert.Equal(
            "{\"type\":\"control_command\",\"payload\":{\"type\":\"pause_field\",\"payload\":{\"suggestionId\":\"s1\"},\"detail\":{\"item1\":\"s1\",\"item2\":2},\"reason\":null}}\n" +
            "{\"type\":\"dismissed\"}\n",
            output);
    }

    [Fact]
    public void ConcurrentWritesNeverInterleaveLines()
    {
        string output = CaptureOutput(() =>
            Parallel.For(0, 400, index => HostProtocol.Write("status", new { index, text = new string('x', 300) })));

        string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(400, lines.Length);
        Assert.Equal(Enumerable.Range(0, 400),
            lines.Select(line => JsonDocument.Parse(line).RootElement.GetProperty("payload").GetProperty("index").GetInt32()).Order());
    }

    [Fact]
    public void ReaderAppliesObjectsInOrderWithTicketsAndEndsAfterTheLastCommand()
    {
        // The blank line, the non-JSON line and the array are skipped, so only the five objects
        // are applied.
        var input = new EndSignallingReader(string.Join("\n",
            "{\"type\":\"status\"}",
            "",
            "not json",
            "[1,2]",
            "{\"type\":\"prepare\",\"suggestionId\":\"a\"}",
            "{\"type\":\"prepare\",\"suggestionId\":\"b\"}",
            "{\"type\":\"prepare\",\"suggestionId\":\"a\"}",
            "{\"type\":\"clear\",\"suggestionId\":\"b\"}"));
        var gate = new TaskCompletionSource();
        var applied = new List<(string Type, string? Id, bool? Current, long EnqueuedAt)>();
        var ended = new ManualResetEventSlim();
        int appliedWhenEnded = -1;
        int executed = 0;
        long readStarted = Stopwatch.GetTimestamp();

        HostProtocol.StartCommandReader(
            input,
            action => { Interlocked.Increment(ref executed); return gate.Task.ContinueWith(_ => action()); },
            (command, enqueuedAt, ticket) => applied.Add((
                command.GetProperty("type").GetString()!,
                command.TryGetProperty("suggestionId", out var id) ? id.GetString() : null,
                ticket?.IsCurrent,
                enqueuedAt)),
            new PendingPreparations(),
            () => { appliedWhenEnded = applied.Count; ended.Set(); });
        try
        {
            // Nothing runs until every line has been read, so the second "a" has already replaced
            // the first one's ticket when the first one is applied.
            Assert.True(input.Ended.Wait(Wait));
        }
        finally
        {
            gate.SetResult();
        }

        Assert.True(ended.Wait(Wait));
        // Six actions were scheduled: the five objects plus the end notification. The end
        // notification ran only after all five were applied.
        Assert.Equal((5, 6), (appliedWhenEnded, executed));
        Assert.Equal(
            [("status", null, null), ("prepare", "a", false), ("prepare", "b", true), ("prepare", "a", true), ("clear", "b", null)],
            applied.Select(item => (item.Type, item.Id, item.Current)).ToArray());
        // enqueuedAt is a Stopwatch timestamp, so it must fall between the start of reading and
        // now.
        Assert.All(applied, item => Assert.InRange(item.EnqueuedAt, readStarted, Stopwatch.GetTimestamp()));
    }

    [Fact]
    public async Task LaneRunsActionsOneAtATimeInOrderPastAFailure()
    {
        var order = new List<int>();
        // All three share "test_lane". The 100 ms sleep would let the third run first if the lane
        // ran actions concurrently.
        Task first = HostProtocol.QueueAsync("first", () => { Thread.Sleep(100); lock (order) order.Add(1); }, "test_lane");
        Task failing = HostProtocol.QueueAsync("failing", () => throw new InvalidOperationException("boom"), "test_lane");
        Task third = HostProtocol.QueueAsync("third", () => { lock (order) order.Add(3); }, "test_lane");

        await third.WaitAsync(Wait);

        Assert.Equal([1, 3], order);
        Assert.True(first.IsCompletedSuccessfully);
        // A faulted Task wraps the thrown exception in an AggregateException, so the original is
        // InnerException.
        Assert.IsType<InvalidOperationException>(failing.Exception!.InnerException);
    }
}
