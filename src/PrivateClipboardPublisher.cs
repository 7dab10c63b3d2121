namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Published is true only when the text is on the clipboard and this process still owns that
/// state. ClipboardMutated is true once the clipboard was emptied, even if publishing then failed.
/// OwnedSequence is the clipboard sequence number of the state this process left and still owns,
/// or zero when no ownership could be claimed; only that state may later be restored over.
/// </summary>
internal readonly record struct PrivateClipboardPublication(bool Published, bool ClipboardMutated, uint OwnedSequence);

/// <summary>
/// Writes text to the clipboard so that it stays out of clipboard history, the cloud clipboard
/// and clipboard monitors. The three flag formats go in before the text, inside one open-empty-close
/// transaction, so the text is never visible without them.
/// </summary>
internal static class PrivateClipboardPublisher
{
    /// <summary>
    /// stableSequence is the sequence number of the snapshot the caller may overwrite. A live
    /// sequence that differs refuses before anything is emptied. A zero snapshot stands for an empty
    /// clipboard, so it is only overwritten once the open clipboard is proven empty. A zero sequence
    /// after the text was set counts as failure: the text is scrubbed by Empty, else by an exact empty
    /// text, else by one more Empty, and the scrubbed state is reported as owned.
    /// </summary>
    internal static PrivateClipboardPublication Publish(
        IPrivateClipboardTransaction transaction,
        string exactText,
        uint stableSequence)
    {
        var untouched = new PrivateClipboardPublication(false, false, 0);
        if (!transaction.Prepare() || !transaction.Open()) return untouched;
        if (transaction.SequenceNumber() != stableSequence
            || stableSequence == 0 && !transaction.IsEmpty()
            || !transaction.Empty())
        {
            transaction.Close();
            return untouched;
        }

        var textSet = transaction.SetDword(ClipboardLease.ExcludeMonitorFormatName, 1)
            && transaction.SetDword(ClipboardLease.CanIncludeInHistoryFormatName, 0)
            && transaction.SetDword(ClipboardLease.CanUploadToCloudFormatName, 0)
            && transaction.SetUnicodeText(exactText);
        var tracked = textSet && transaction.SequenceNumber() != 0;
        if (textSet && !tracked)
        {
            _ = transaction.Empty()
                || transaction.SetUnicodeText(string.Empty)
                || transaction.Empty();
        }
        var closed = transaction.Close();
        var owned = transaction.TryGetStableOwnedSequence(out var sequence) ? sequence : 0;
        return new PrivateClipboardPublication(tracked && closed && owned != 0, true, owned);
    }
}
