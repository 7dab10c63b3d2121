using System.Windows;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Holds the clipboard contents from before publishing. They are restored only while the published
/// sequence number is still current, so later clipboard writes by others are kept.
/// </summary>
internal sealed class ClipboardLease {
    /// <summary>
    /// Any data in this format asks clipboard monitors to leave the contents alone.
    /// </summary>
    internal const string ExcludeMonitorFormatName = "ExcludeClipboardContentFromMonitorProcessing";
    /// <summary>
    /// A DWORD 0 in this format keeps the contents out of clipboard history.
    /// </summary>
    internal const string CanIncludeInHistoryFormatName = "CanIncludeInClipboardHistory";
    /// <summary>
    /// A DWORD 0 in this format keeps the contents off the cloud clipboard.
    /// </summary>
    internal const string CanUploadToCloudFormatName = "CanUploadToCloudClipboard";

    private readonly DataObject? previous;
    private readonly uint ownedSequence;
    /// <summary>
    /// Set through Interlocked, so a lease restores at most once, even across threads.
    /// </summary>
    private int completed;

    private ClipboardLease(DataObject? previous, uint ownedSequence) {
        this.previous = previous;
        this.ownedSequence = ownedSequence;
    }

    internal static ClipboardLease? TryBegin(string exactCandidate) {
        try {
            if (!TrySnapshotClipboard(out var prior, out uint owned))
                return null;
            var published = NativeMethods.PublishPrivateClipboardText(
                exactCandidate,
                owned);
            if (published.Published)
                return new(prior, published.OwnedSequence);
            if (published.ClipboardMutated)
                RestorePreviousIfUnchanged(prior, published.OwnedSequence);
            return null;
        } catch { return null; }
    }

    /// <summary>
    /// Unlike TryBegin, success leaves the text on the clipboard with nothing to restore.
    /// </summary>
    internal static bool TryCopy(string exactText) {
        try {
            if (!TrySnapshotClipboard(out var prior, out uint owned))
                return false;
            var published = NativeMethods.PublishPrivateClipboardText(
                exactText,
                owned);
            if (published.Published) return true;
            if (published.ClipboardMutated)
                RestorePreviousIfUnchanged(prior, published.OwnedSequence);
            return false;
        } catch { return false; }
    }

    internal void RestoreIfUnchanged() {
        if (Interlocked.Exchange(ref completed, 1) != 0) return;
        RestorePreviousIfUnchanged(previous, ownedSequence);
    }

    private static bool TrySnapshotClipboard(
        out DataObject? snapshot,
        out uint sequence) {
        snapshot = null;
        sequence = 0;
        uint first = NativeMethods.GetClipboardSequenceNumber();
        if (first == 0) return NativeMethods.TrySnapshotEmptyClipboard(out sequence);

        var current = Clipboard.GetDataObject();
        if (current is null) {
            sequence = NativeMethods.GetClipboardSequenceNumber();
            return sequence == first;
        }

        var copied = new DataObject();
        bool anyFormat = false;
        // Formats are copied raw. If any format is null or throws, the whole snapshot is abandoned
        // rather than restoring partial contents.
        foreach (string format in current.GetFormats(autoConvert: false)) {
            try {
                var payload = current.GetData(format, autoConvert: false);
                if (payload is null) return false;
                copied.SetData(format, payload, autoConvert: false);
                anyFormat = true;
            } catch {
                return false;
            }
        }

        // A changed sequence means the clipboard was written during the copy, so the snapshot may
        // mix two contents.
        uint second = NativeMethods.GetClipboardSequenceNumber();
        if (second == 0 || second != first) return false;
        // With no formats, a null snapshot makes a later restore clear the clipboard.
        snapshot = anyFormat ? copied : null;
        sequence = second;
        return true;
    }

    private static void RestorePreviousIfUnchanged(
        DataObject? prior,
        uint sequence) {
        if (!NativeMethods.PrivateClipboardSequenceStillOwned(sequence)) return;
        try {
            // copy: true keeps the restored data on the clipboard after this process exits.
            if (prior is not null) Clipboard.SetDataObject(prior, copy: true);
            else Clipboard.Clear();
        } catch { }
    }

    /// <summary>
    /// A zero expected sequence never matches. Both readings around the owner check must equal it,
    /// so a write between them fails the check.
    /// </summary>
    internal static bool RestorationPrecheckMatches(
        uint expectedSequence,
        uint sequenceBeforeOwner,
        bool ownerMatches,
        uint sequenceAfterOwner) =>
        expectedSequence != 0
        && sequenceBeforeOwner == expectedSequence
        && ownerMatches
        && sequenceAfterOwner == expectedSequence;
}
