/*
 * Checks the clipboard publishing contract against an in-memory fake transaction that logs
 * operation names in call order, counts opens, empties, closes and commits, and can be told to
 * fail one named step or to misreport its sequence number. Formats written during a transaction
 * stay pending and reach VisibleFormats only when Close runs after a successful Empty, so the
 * assertions see what another reader would find. AssertContract drives
 * PrivateClipboardPublisher.Publish and ClipboardLease.RestorationPrecheckMatches through fixed
 * scenarios, each on a fresh fake. It throws InvalidOperationException with a distinct code at the
 * first scenario whose outcome differs.
 */
namespace Galdeto.IntelliSense.Host;

internal static class ClipboardLeaseSelfTest
{
    /// <summary>
    /// Fake whose sequence counter rises by one on each successful Empty and each successful set,
    /// like a clipboard whose sequence changes on every write; constructor flags inject failures or
    /// sequence anomalies at fixed points.
    /// </summary>
    private sealed class RecordingTransaction : IPrivateClipboardTransaction
    {
        internal const string UnicodeText = "CF_UNICODETEXT";

        /// <summary>
        /// Label of the one operation made to fail, compared against the labels the fake logs:
        /// prepare, open, is_empty, empty, or set: followed by a format name. Null makes no step
        /// fail.
        /// </summary>
        private readonly string? failedOperation;
        private readonly bool zeroSequenceAfterUnicode;
        private readonly bool failCleanupEmpty;
        /// <summary>
        /// cleanupEmptyFailures and emptyTextFailures are budgets: the first N Empty calls made
        /// after text was set, and the first N attempts to set empty text, report failure, and
        /// later calls succeed.
        /// </summary>
        private readonly int cleanupEmptyFailures;
        private readonly int emptyTextFailures;
        private readonly bool advanceSequenceOnClose;
        private readonly bool loseOwnershipAfterClose;
        private readonly bool unstableSequenceAfterClose;
        /// <summary>
        /// Writes made inside the open transaction; they replace VisibleFormats only when Close
        /// runs after a successful Empty, so a failure before that leaves the visible formats as
        /// they were.
        /// </summary>
        private readonly Dictionary<string, object?> pendingFormats = new(StringComparer.Ordinal);
        /// <summary>
        /// closed and ownsClipboard must both be set before TryGetStableOwnedSequence can succeed;
        /// ownsClipboard is gained only by a successful Empty and lost only by the simulated
        /// overlap after Close.
        /// </summary>
        private bool opened;
        private bool mutated;
        private bool unicodeWasSet;
        private bool zeroSequenceReturned;
        private bool ownsClipboard;
        private bool closed;
        /// <summary>
        /// cleanupEmptyFailureCount advances only when Empty reaches the budget check, which needs
        /// text to have been set and no earlier failure condition to apply.
        /// </summary>
        private int cleanupEmptyFailureCount;
        private int emptyTextFailureCount;
        private uint sequence;

        /// <summary>
        /// Ordered call log that the order assertions read.
        /// </summary>
        internal List<string> Operations { get; } = new();
        /// <summary>
        /// What a reader of the clipboard would see; a scenario may seed it before Publish to
        /// simulate an existing copy.
        /// </summary>
        internal Dictionary<string, object?> VisibleFormats { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// All flags default off, so new RecordingTransaction(n) behaves as a well-behaved
        /// clipboard at sequence n; several scenarios pass the flags positionally in declaration
        /// order.
        /// </summary>
        internal RecordingTransaction(
            uint sequence,
            string? failedOperation = null,
            bool zeroSequenceAfterUnicode = false,
            bool failCleanupEmpty = false,
            int cleanupEmptyFailures = 0,
            int emptyTextFailures = 0,
            bool advanceSequenceOnClose = false,
            bool loseOwnershipAfterClose = false,
            bool unstableSequenceAfterClose = false)
        {
            this.sequence = sequence;
            this.failedOperation = failedOperation;
            this.zeroSequenceAfterUnicode = zeroSequenceAfterUnicode;
            this.failCleanupEmpty = failCleanupEmpty;
            this.cleanupEmptyFailures = cleanupEmptyFailures;
            this.emptyTextFailures = emptyTextFailures;
            this.advanceSequenceOnClose = advanceSequenceOnClose;
            this.loseOwnershipAfterClose = loseOwnershipAfterClose;
            this.unstableSequenceAfterClose = unstableSequenceAfterClose;
        }
        /// <summary>
        /// OpenCount and EmptyCount count successful calls only, while EmptyAttempts also counts
        /// failed Empty calls.
        /// </summary>
        internal int OpenCount { get; private set; }
        internal int EmptyCount { get; private set; }
        internal int EmptyAttempts { get; private set; }
        internal int CloseCount { get; private set; }
        internal int CommitCount { get; private set; }
        /// <summary>
        /// Sequence right after the commit and the optional close-time advance, before any
        /// simulated external write; the main scenario requires the owned sequence to equal it.
        /// </summary>
        internal uint SequenceAfterClose { get; private set; }
        /// <summary>
        /// Set only by a successful TryGetStableOwnedSequence.
        /// </summary>
        internal bool StableOwnershipClaimed { get; private set; }
        public bool Prepare() => Succeed("prepare");
        /// <summary>
        /// Reports empty only inside an open transaction: when not opened it returns false without
        /// logging, and an injected is_empty failure also returns false.
        /// </summary>
        public bool IsEmpty() => opened && Succeed("is_empty") && VisibleFormats.Count == 0;
        public bool Open()
        {
            Operations.Add("open");
            // A failed Open leaves opened false, so a later Close throws close_without_open.
            if (failedOperation == "open") return false;
            opened = true;
            OpenCount++;
            return true;
        }
        public uint SequenceNumber()
        {
            Operations.Add("sequence");
            // Returns zero exactly once, on the first sequence query after text was set, to
            // simulate a transient zero reading; later queries return the real counter.
            if (zeroSequenceAfterUnicode && unicodeWasSet && !zeroSequenceReturned)
            {
                zeroSequenceReturned = true;
                return 0;
            }
            return sequence;
        }
        public bool Empty()
        {
            Operations.Add("empty");
            EmptyAttempts++;
            // Three failure routes: an injected empty failure, every Empty after text was set when
            // failCleanupEmpty is on, or the cleanup budget. With a budget of 1, the Empty before
            // text succeeds without touching the budget, the first one after text fails, and the
            // next succeeds.
            if (failedOperation == "empty" || (failCleanupEmpty && unicodeWasSet) || unicodeWasSet && cleanupEmptyFailureCount++ < cleanupEmptyFailures) return false;
            pendingFormats.Clear();
            mutated = true;
            ownsClipboard = true;
            EmptyCount++;
            sequence++;
            return true;
        }
        public bool SetDword(string formatName, int value)
        {
            if (!Succeed("set:" + formatName)) return false;
            // Add throws on a repeated name, so each dword format can be set at most once between
            // Empty calls.
            pendingFormats.Add(formatName, value);
            sequence++;
            return true;
        }
        public bool SetUnicodeText(string exactText)
        {
            if (!Succeed("set:" + UnicodeText)) return false;
            // The budget applies only to empty strings; the label was already logged, so a budget
            // failure still appears in Operations.
            if (exactText.Length == 0 && emptyTextFailureCount++ < emptyTextFailures) return false;
            // Indexer assignment lets a later call overwrite earlier text, such as an empty string
            // replacing private text during cleanup.
            pendingFormats[UnicodeText] = exactText;
            unicodeWasSet = true;
            sequence++;
            return true;
        }
        public bool Close()
        {
            if (!opened) throw new InvalidOperationException("close_without_open");
            Operations.Add("close");
            CloseCount++;
            opened = false;
            // Only a transaction that emptied successfully commits; the optional advance models a
            // close that itself changes the sequence.
            if (mutated)
            {
                VisibleFormats.Clear();
                foreach (var entry in pendingFormats) VisibleFormats.Add(entry.Key, entry.Value);
                CommitCount++;
                if (advanceSequenceOnClose) sequence++;
            }
            closed = true;
            SequenceAfterClose = sequence;
            if (loseOwnershipAfterClose)
            {
                // The focused-provider proof races the native clipboard. A delayed
                // external writer may still advance the tuple, but it cannot be treated
                // as evidence that Galdeto retained ownership.
                ownsClipboard = false;
                sequence++;
            }
            return true;
        }
        public bool TryGetStableOwnedSequence(out uint stableSequence)
        {
            stableSequence = 0;
            if (!closed || !ownsClipboard) return false;
            uint first = sequence;
            // A formatless tuple change must prevent us from claiming
            // ownership of the present state.
            uint second = unstableSequenceAfterClose ? ++sequence : sequence;
            // Zero and a changed second read are both refused; with unstableSequenceAfterClose the
            // pre-increment makes the two reads differ by one, so the claim fails.
            if (first == 0 || first != second) return false;
            stableSequence = second;
            StableOwnershipClaimed = true;
            return true;
        }
        /// <summary>
        /// Logs the label before checking it, so a failed step still shows in Operations.
        /// </summary>
        private bool Succeed(string operation)
        {
            Operations.Add(operation);
            return failedOperation != operation;
        }
    }

    internal static void AssertContract()
    {
        // Exercise the native-neutral, transaction-agnostic publisher with
        // deterministic fakes, without opening the live clipboard.
        var initial = new RecordingTransaction(0);
        // A zero snapshot over an empty clipboard is still publishable, with exactly one Empty and
        // a nonzero owned sequence.
        var initialResult = PrivateClipboardPublisher.Publish(
            initial, "Zażółć 🙂 é\r\n東京", stableSequence: 0);
        if (!initialResult.Published || initialResult.OwnedSequence == 0
            || initial.EmptyCount != 1)
        {
            throw new InvalidOperationException(
                "private_clipboard_initial_empty_generation_rejected");
        }
        // With a zero snapshot, emptiness must be confirmed first; if Open or IsEmpty fails, Empty
        // must never be attempted and nothing may count as mutated.
        foreach (var untouchedFailure in new[] { "open", "is_empty" })
        {
            var untouched = new RecordingTransaction(0, untouchedFailure);
            var failed = PrivateClipboardPublisher.Publish(
                untouched, "Zażółć 🙂 é\r\n東京", stableSequence: 0);
            if (failed.Published || failed.ClipboardMutated
                || untouched.EmptyAttempts != 0)
                throw new InvalidOperationException(
                    "private_clipboard_zero_without_empty_access_accepted");
        }
        // The seeded text makes IsEmpty return false, so a zero snapshot over existing content
        // must be left alone.
        var readbackUnavailable = new RecordingTransaction(0);
        readbackUnavailable.VisibleFormats[RecordingTransaction.UnicodeText] =
            "Keep the existing copy";
        var cannotPrecheck = PrivateClipboardPublisher.Publish(
            readbackUnavailable, "Zażółć 🙂 é\r\n東京", stableSequence: 0);
        if (cannotPrecheck.Published || cannotPrecheck.ClipboardMutated
            || readbackUnavailable.EmptyAttempts != 0)
            throw new InvalidOperationException(
                "private_clipboard_nonempty_zero_snapshot_overwritten");
        // The fake starts at 1 while the snapshot is 0, modelling a copy made after the snapshot;
        // the publisher must stop before Empty.
        var replacedBeforeOpen = new RecordingTransaction(1);
        var raced = PrivateClipboardPublisher.Publish(
            replacedBeforeOpen, "Zażółć 🙂 é\r\n東京", stableSequence: 0);
        if (raced.Published || raced.ClipboardMutated
            || replacedBeforeOpen.EmptyAttempts != 0)
            throw new InvalidOperationException(
                "private_clipboard_copy_after_empty_snapshot_overwritten");
        // The five cases pin the precheck: equal nonzero numbers with a true flag pass, while all
        // zeros, a mismatch in the second or fourth argument, or a false flag each fail.
        if (!ClipboardLease.RestorationPrecheckMatches(52, 52, true, 52)
            || ClipboardLease.RestorationPrecheckMatches(0, 0, true, 0)
            || ClipboardLease.RestorationPrecheckMatches(52, 51, true, 52)
            || ClipboardLease.RestorationPrecheckMatches(52, 52, false, 52)
            || ClipboardLease.RestorationPrecheckMatches(52, 52, true, 53))
            throw new InvalidOperationException(
                "private_clipboard_restore_precheck_contract_failed");

        const string privateText = "Zażółć 🙂 é\r\n東京";
        // Trace: 41 becomes 42 on Empty, 45 after the three dword formats, 46 after the text and
        // 47 on the close-time advance, so OwnedSequence must be 47, read after Close and not
        // taken from the snapshot.
        var sentinelSequence = 41u;
        var transaction = new RecordingTransaction(sentinelSequence, advanceSequenceOnClose: true);
        var result = PrivateClipboardPublisher.Publish(transaction, privateText, sentinelSequence);
        // Besides the counts and format values, the order check requires the text to be set after
        // the cloud-upload format.
        if (!result.Published || !result.ClipboardMutated
            || result.OwnedSequence == sentinelSequence || transaction.OpenCount != 1
            || transaction.EmptyCount != 1 || transaction.CloseCount != 1
            || transaction.CommitCount != 1 || transaction.VisibleFormats.Count != 4
            || result.OwnedSequence != transaction.SequenceAfterClose
            || !transaction.VisibleFormats.TryGetValue(
                ClipboardLease.ExcludeMonitorFormatName, out var excluded)
            || !Equals(excluded, 1)
            || !transaction.VisibleFormats.TryGetValue(
                ClipboardLease.CanIncludeInHistoryFormatName, out var history)
            || !Equals(history, 0)
            || !transaction.VisibleFormats.TryGetValue(
                ClipboardLease.CanUploadToCloudFormatName, out var cloud)
            || !Equals(cloud, 0)
            || !transaction.VisibleFormats.TryGetValue(
                RecordingTransaction.UnicodeText, out var text)
            || !string.Equals(text as string, privateText, StringComparison.Ordinal)
            || transaction.Operations.IndexOf("set:" + RecordingTransaction.UnicodeText)
                <= transaction.Operations.IndexOf("set:" +
                    ClipboardLease.CanUploadToCloudFormatName))
        {
            throw new InvalidOperationException(
                "private_clipboard_atomic_publish_contract_failed");
        }

        // Failing any single step must leave neither the private text nor any text format visible;
        // the fake's Close throws when called without a successful Open.
        foreach (var failedOperation in new[]
                 {
                     "prepare", "open", "empty",
                     "set:" + ClipboardLease.ExcludeMonitorFormatName,
                     "set:" + ClipboardLease.CanIncludeInHistoryFormatName,
                     "set:" + ClipboardLease.CanUploadToCloudFormatName,
                     "set:" + RecordingTransaction.UnicodeText
                 })
        {
            var failing = new RecordingTransaction(
                sentinelSequence, failedOperation);
            bool failedPublished = PrivateClipboardPublisher.Publish(
                failing, privateText, sentinelSequence).Published;
            if (!failedPublished
                && !failing.VisibleFormats.ContainsKey(RecordingTransaction.UnicodeText)
                && !failing.VisibleFormats.Values.OfType<string>().Any(value =>
                    string.Equals(
                        value, privateText, StringComparison.Ordinal)))
            {
                continue;
            }
            throw new InvalidOperationException(
                "private_clipboard_failure_exposed_text:" + failedOperation);
        }

        // A snapshot one behind the counter, 40 against 41, means the clipboard changed since it
        // was taken; nothing may be emptied or written.
        var stale = new RecordingTransaction(sentinelSequence);
        var staleResult = PrivateClipboardPublisher.Publish(
            stale, privateText, sentinelSequence - 1);
        if (staleResult.Published || staleResult.ClipboardMutated
            || stale.EmptyCount != 0 || stale.VisibleFormats.Count != 0)
        {
            throw new InvalidOperationException(
                "private_clipboard_stale_snapshot_overwritten");
        }
        // The positional flags turn on loseOwnershipAfterClose only: the write commits, so
        // ClipboardMutated must be true, but the stability claim is refused, so publication and
        // any owned sequence must be denied.
        var overlapping = new RecordingTransaction(sentinelSequence, null, false, false, 0, 0, false, true);
        var overlapResult = PrivateClipboardPublisher.Publish(overlapping, privateText, sentinelSequence);
        if (overlapResult.Published || !overlapResult.ClipboardMutated
            || overlapResult.OwnedSequence != 0 || overlapping.StableOwnershipClaimed)
            throw new InvalidOperationException(
                "private_clipboard_concurrent_writer_claimed");
        // Only unstableSequenceAfterClose is set; here the counter ends at 46 after Close, and the
        // stability check reads 46 then 47, so nothing may be claimed.
        var unstable = new RecordingTransaction(sentinelSequence, null, false, false, 0, 0, false, false, true);
        var unstableResult = PrivateClipboardPublisher.Publish(unstable, privateText, sentinelSequence);
        if (unstableResult.Published || !unstableResult.ClipboardMutated
            || unstableResult.OwnedSequence != 0 || unstable.StableOwnershipClaimed)
            throw new InvalidOperationException(
                "private_clipboard_unstable_sequence_claimed");

        // The first sequence query after the text write returns 0; a second Empty, no visible text
        // and no publication are required, yet a nonzero owned sequence.
        var scrubbed = new RecordingTransaction(
            sentinelSequence, null, zeroSequenceAfterUnicode: true);
        var scrubbedResult = PrivateClipboardPublisher.Publish(
            scrubbed, privateText, sentinelSequence);
        if (scrubbedResult.Published || scrubbedResult.OwnedSequence == 0
            || scrubbed.EmptyCount != 2
            || scrubbed.VisibleFormats.ContainsKey(RecordingTransaction.UnicodeText))
        {
            throw new InvalidOperationException(
                "private_clipboard_zero_sequence_not_scrubbed");
        }
        // The third positional argument also enables the zero reading, and every cleanup Empty
        // fails, so two Empty attempts are expected and the visible text must be an empty string
        // in place of the private one.
        var scrubFailure = new RecordingTransaction(
            sentinelSequence, null, true, failCleanupEmpty: true);
        var scrubFailureResult = PrivateClipboardPublisher.Publish(
            scrubFailure, privateText, sentinelSequence);
        if (scrubFailureResult.Published || scrubFailureResult.OwnedSequence == 0
            || scrubFailure.EmptyAttempts != 2
            || (scrubFailure.VisibleFormats.Values.OfType<string>().Any(value =>
                    string.Equals(value, privateText, StringComparison.Ordinal))
                || !scrubFailure.VisibleFormats.TryGetValue(
                    RecordingTransaction.UnicodeText, out var cleanupText)
                || !string.Equals(cleanupText as string, string.Empty,
                    StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "private_clipboard_zero_sequence_cleanup_failure_exposed_text");
        }
        // With one failing cleanup Empty and one failing empty-text write budgeted, three Empty
        // attempts are required: the initial one, the failed cleanup and one more that succeeds
        // because its budget is spent; no text may remain visible.
        var doubleCleanupFailure = new RecordingTransaction(
            sentinelSequence, null, true, cleanupEmptyFailures: 1, emptyTextFailures: 1);
        var doubleCleanupResult = PrivateClipboardPublisher.Publish(
            doubleCleanupFailure, privateText, sentinelSequence);
        if (doubleCleanupResult.Published || doubleCleanupResult.OwnedSequence == 0
            || doubleCleanupFailure.EmptyAttempts != 3
            || doubleCleanupFailure.VisibleFormats.ContainsKey(
                RecordingTransaction.UnicodeText)
            || doubleCleanupFailure.VisibleFormats.Values.OfType<string>().Any(value =>
                    string.Equals(value, privateText, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "private_clipboard_double_cleanup_failure_exposed_text");
        }
    }
}
