/*
 * Declares clipboard transaction steps; all but SequenceNumber report success as a bool, and
 * TryGetStableOwnedSequence returns its sequence through an out parameter.
 */
namespace Galdeto.IntelliSense.Host
{
    internal interface IPrivateClipboardTransaction
    {
        bool Prepare();
        bool Open();
        uint SequenceNumber();
        bool IsEmpty();
        bool Empty();
        bool SetDword(string formatName, int value);
        bool SetUnicodeText(string exactText);
        bool Close();
        bool TryGetStableOwnedSequence(out uint sequence);
    }
}
