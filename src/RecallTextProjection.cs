/*
 * Builds a display copy of text in which every line break, whether CR, LF or CRLF, becomes CRLF,
 * together with a table that maps display offsets back to source offsets, and converts offsets in
 * both directions.
 */
using System.Text;

namespace Galdeto.IntelliSense.Host;

internal sealed record RecallTextProjection(string DisplayText, IReadOnlyList<int> SourceOffsets)
{
    internal static RecallTextProjection Create(string exact)
    {
        var display = new StringBuilder();
        // Entry i is the source offset at display offset i, so the list has one more entry than
        // the display text; for "a\nb" it is [0,1,1,2,3].
        var map = new List<int> { 0 };
        for (var index = 0; index < exact.Length; index++)
        {
            var character = exact[index];
            if (character is '\n' or '\r')
            {
                var pair = character == '\r' && index + 1 < exact.Length && exact[index + 1] == '\n';
                display.Append("\r\n");
                map.Add(pair ? index + 1 : index);
                index += pair ? 1 : 0;
                map.Add(index + 1);
            }
            else
            {
                display.Append(character);
                map.Add(index + 1);
            }
        }
        return new RecallTextProjection(display.ToString(), map);
    }

    internal int SourceOffset(int displayOffset)
        => SourceOffsets[Math.Clamp(displayOffset, 0, SourceOffsets.Count - 1)];

    /// <summary>
    /// The binary search returns the first display offset whose mapped source offset is not below
    /// the argument, capped at the display length.
    /// </summary>
    internal int DisplayOffset(int sourceOffset)
    {
        var low = 0;
        var high = SourceOffsets.Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (SourceOffsets[middle] < sourceOffset)
                low = middle + 1;
            else
                high = middle;
        }
        return Math.Min(low, DisplayText.Length);
    }
}
