/*
 * Validates JSON that describes where a recall suggestion came from and turns it into
 * RecallSourceView and RecallSourceReference values. Every failure is reported as null or false,
 * never as an exception. ParseRecallSourceView checks a source-view object against the
 * PreparedCandidate it should describe, then parses its segments, anchor, suggested span and
 * trailing separator. It keeps one running character count against Limits.MaximumPassageCharacters
 * and delegates the optional layout to TryParseRecallSourceLayout, which uses
 * TryOptionalPixelColor for block colours. ParseRecallSources separately reads a row's
 * recallSources array into references whose occurrence handles must be distinct.
 */
using System.Text.Json;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator
{
   /// <summary>
   /// Returns null unless every field is present, well formed and consistent with
   /// expectedCandidate. When wordCompletion is true, the anchor replacement may differ from the
   /// candidate's exact replacement and may match the anchor case-insensitively.
   /// </summary>
   internal static RecallSourceView? ParseRecallSourceView(
      JsonElement value,
      PreparedCandidate expectedCandidate,
      bool wordCompletion = false)
   {
      // Any exception thrown while reading the element is caught below and also becomes null, so
      // callers see only a view or null.
      try
      {
         // Only candidates marked as recall occurrences can carry a source view, and a non-object
         // payload is refused before any property is read.
         if(value.ValueKind != JsonValueKind.Object || !expectedCandidate.IsRecallOccurrence)
            return null;
         var sourceViewHandle = Text(value, "sourceViewHandle", MaximumApplicationIdUtf16);
         var occurrenceHandle = Text(value, "occurrenceHandle", MaximumApplicationIdUtf16);
         var sourceIdentity = Text(value, "sourceIdentity", 512);
         var observedAt = Text(value, "observedAt", 64);
         var anchorReplacement =
            Text(value, "anchorReplacement", 2000);
         var termination = Text(value, "termination", 16);
         // The two handles and the source identity must equal the candidate's, so a view that
         // belongs to another suggestion is refused. anchorIndex only has to be an Int32 here,
         // because its range is checked once the segments are known.
         if(sourceViewHandle == null || occurrenceHandle == null || sourceIdentity == null ||
            observedAt == null || anchorReplacement == null || termination == null ||
            !TryOptionalText(value, "applicationId", MaximumApplicationIdUtf16,
               out var applicationId) ||
            !TryOptionalText(value, "resourceId", 512, out var resourceId) ||
            !TryOptionalText(value, "displaySource", 512, out var displaySource) ||
            !ProtocolTextSafe(sourceViewHandle) || !ProtocolTextSafe(occurrenceHandle) ||
            !ProtocolTextSafe(sourceIdentity) || !ProtocolTextSafe(observedAt) ||
            (applicationId != null && !ProtocolTextSafe(applicationId)) ||
            (resourceId != null && !ProtocolTextSafe(resourceId)) ||
            (displaySource != null && !ProtocolTextSafe(displaySource)) ||
            sourceViewHandle != expectedCandidate.RecallSourceViewHandle ||
            occurrenceHandle != expectedCandidate.RecallOccurrenceHandle ||
            sourceIdentity != expectedCandidate.RecallSourceIdentity ||
            (!wordCompletion && anchorReplacement != expectedCandidate.ExactReplacement) ||
            !PassageTextSafe(anchorReplacement) ||
            !DateTimeOffset.TryParse(observedAt, out _) ||
            !value.TryGetProperty("anchorIndex", out var anchorElement) ||
            !anchorElement.TryGetInt32(out var anchorIndex) ||
            !value.TryGetProperty("segments", out var segments) ||
            segments.ValueKind != JsonValueKind.Array)
            return null;
         var segmentCount = segments.GetArrayLength();
         // An empty segments array is rejected, and so is one longer than the per-view limit.
         if(segmentCount is < 1 or > Limits.MaximumRecallSegmentsPerView)
            return null;
         var leadingTruncated = false;
         // leadingTruncated is optional and defaults to false; when present it must be a JSON
         // boolean, so the string "true" fails.
         if(value.TryGetProperty("leadingTruncated", out var leadingElement))
         {
            if(leadingElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
               return null;
            leadingTruncated = leadingElement.GetBoolean();
         }
         // Unknown values map to -1 so one negative check rejects them; the match is
         // case-sensitive, so "end" fails.
         var terminationValue = termination switch
         {
            "END" => RecallSourceTermination.End,
            "LIMIT" => RecallSourceTermination.Limit,
            _ => (RecallSourceTermination)(-1)
         };
         if(terminationValue < 0)
            return null;
         // length sums every segment's exact text and separator, and later the trailing separator,
         // to bound the whole passage.
         var segmentList = new List<RecallSourceSegment>();
         var length = 0;
         foreach(var element in segments.EnumerateArray())
         {
            if(element.ValueKind != JsonValueKind.Object)
               return null;
            var exactText = Text(element, "exactText",
               RecallSourceView.MaximumSegmentUtf16);
            var separator = Text(element, "separatorBefore",
               2000, true);
            var authority = Text(element, "separatorAuthority", 32);
            // Segment authority uses the same -1 sentinel, which is rejected in the combined check
            // below.
            var separatorAuthority = authority switch
            {
               "SOURCE_EXACT" => RecallSeparatorAuthority.SourceExact,
               "GEOMETRY_RECONSTRUCTED" => RecallSeparatorAuthority.GeometryReconstructed,
               _ => (RecallSeparatorAuthority)(-1)
            };
            var displayBreak = SuccessorLaneDisplayBreak.None;
            // An absent displayBreakBefore means no break; a present but unrecognised value
            // becomes -1 and is rejected.
            if(element.TryGetProperty("displayBreakBefore", out var displayBreakElement))
            {
               var breakText = Text(element, "displayBreakBefore", 16);
               displayBreak = breakText switch
               {
                  "LINE" => SuccessorLaneDisplayBreak.Line,
                  "PARAGRAPH" => SuccessorLaneDisplayBreak.Paragraph,
                  _ => (SuccessorLaneDisplayBreak)(-1)
               };
            }
            // The bounds are written as subtractions so that adding lengths cannot overflow. With
            // a limit of 1000, length 990, text 8 and separator 3: 990 > 992 is false, but 998 >
            // 997 is true, so the segment is refused.
            if(exactText == null || separator == null || separatorAuthority < 0 ||
               displayBreak < 0 || !PassageTextSafe(exactText) ||
               !RecallSeparatorSafe(separator) ||
               length > Limits.MaximumPassageCharacters - exactText.Length ||
               length + exactText.Length > Limits.MaximumPassageCharacters - separator.Length)
               return null;
            length += exactText.Length + separator.Length;
            segmentList.Add(new RecallSourceSegment(exactText, separator,
               separatorAuthority, displayBreak));
         }
         if(anchorIndex < 0 || anchorIndex >= segmentList.Count)
            return null;
         var anchor = segmentList[anchorIndex];
         var oldExactText = anchor.ExactText;
         var oldSentence = anchor.SeparatorBefore + anchor.ExactText;
         // The replacement may equal the anchor text alone or the anchor's separator plus its
         // text. Otherwise only word completion may pass, and only when the replacement equals the
         // candidate's ExactCandidate and matches the anchor text ignoring case.
         if(anchorReplacement != oldExactText && anchorReplacement != oldSentence)
         {
            if(!wordCompletion || anchorReplacement != expectedCandidate.ExactCandidate ||
               !string.Equals(anchorReplacement, oldExactText,
                  StringComparison.OrdinalIgnoreCase))
               return null;
         }
         // suggestedSegmentCount defaults to 1 and must stay inside the list from the anchor on.
         // With 5 segments and anchor 3, at most 2 is allowed.
         var suggestedSegmentCount = 1;
         if(value.TryGetProperty("suggestedSegmentCount", out var suggestedElement) &&
            (!suggestedElement.TryGetInt32(out suggestedSegmentCount) ||
             suggestedSegmentCount < 1 ||
             suggestedSegmentCount > segmentList.Count - anchorIndex))
            return null;
         // The separator of the first suggested segment is dropped and the later separators are
         // kept. For anchor "Hello" followed by "world" with separator " ", this gives "Hello
         // world".
         var exactSuggestedText = string.Concat(segmentList
            .Skip(anchorIndex).Take(suggestedSegmentCount)
            .Select((segment, index) => (index == 0 ? "" :
               segment.SeparatorBefore) + segment.ExactText));
         // In word completion a single-segment suggestion may differ from the candidate only by
         // case, while a multi-segment one must match exactly.
         if(wordCompletion && (suggestedSegmentCount == 1 ?
            !string.Equals(exactSuggestedText, expectedCandidate.ExactCandidate,
               StringComparison.OrdinalIgnoreCase) :
            exactSuggestedText != expectedCandidate.ExactCandidate))
            return null;
         // A missing or null layout leaves sourceLayout null; only a present but invalid layout
         // rejects the view.
         if(!TryParseRecallSourceLayout(value, segmentList.Count, out var sourceLayout))
            return null;
         string? trailingSeparator = null;
         RecallSeparatorAuthority? trailingSeparatorAuthority = null;
         // A trailing separator needs a recognised authority. Here an unknown authority maps to
         // null rather than -1, and the null check rejects it.
         if(value.TryGetProperty("trailingSeparator", out var trailingElement) &&
            trailingElement.ValueKind != JsonValueKind.Null)
         {
            trailingSeparator = Text(value, "trailingSeparator", 2000);
            var authority = Text(value, "trailingSeparatorAuthority", 32);
            trailingSeparatorAuthority = authority switch
            {
               "SOURCE_EXACT" => RecallSeparatorAuthority.SourceExact,
               "GEOMETRY_RECONSTRUCTED" => RecallSeparatorAuthority.GeometryReconstructed,
               _ => null
            };
            if(trailingSeparator == null || trailingSeparatorAuthority == null ||
               !RecallSeparatorSafe(trailingSeparator) ||
               length > Limits.MaximumPassageCharacters - trailingSeparator.Length)
               return null;
            length += trailingSeparator.Length;
         }
         else if(value.TryGetProperty("trailingSeparatorAuthority", out var orphanAuthority) &&
                 orphanAuthority.ValueKind != JsonValueKind.Null)
            return null;
         // The payload's icon key is normalised first, and the candidate's SourceIconKey is used
         // when that yields null.
         return new RecallSourceView(
            sourceViewHandle, occurrenceHandle, sourceIdentity, applicationId,
            resourceId, displaySource, observedAt, anchorIndex, anchorReplacement,
            segmentList, trailingSeparator, trailingSeparatorAuthority,
            terminationValue, leadingTruncated,
            sourceLayout,
            ApplicationIconCache.NormalizeKey(Text(value, "applicationIconKey", 128)) ??
            expectedCandidate.SourceIconKey, suggestedSegmentCount);
      }
      catch
      {
         return null;
      }
   }

   /// <summary>
   /// Returns true with a null layout when "layout" is absent or null, false when it is malformed,
   /// and otherwise true with blocks that cover the segments in order without gaps or overlap.
   /// </summary>
   private static bool TryParseRecallSourceLayout(
      JsonElement sourceView,
      int segmentCount,
      out RecallSourceLayout? layout)
   {
      layout = null;
      if(!sourceView.TryGetProperty("layout", out var layoutElement) ||
         layoutElement.ValueKind == JsonValueKind.Null)
         return true;
      // Width and height must lie between 1 and 32768. Since each block covers at least one
      // segment, there can be no more blocks than segments.
      if(layoutElement.ValueKind != JsonValueKind.Object ||
         !layoutElement.TryGetProperty("width", out var widthElement) ||
         !widthElement.TryGetInt32(out var width) ||
         !layoutElement.TryGetProperty("height", out var heightElement) ||
         !heightElement.TryGetInt32(out var height) ||
         width is < 1 or > 32_768 ||
         height is < 1 or > 32_768 ||
         !layoutElement.TryGetProperty("blocks", out var blocks) ||
         blocks.ValueKind != JsonValueKind.Array ||
         blocks.GetArrayLength() < 1 || blocks.GetArrayLength() > segmentCount)
         return false;
      var result = new List<RecallSourceLayoutBlock>();
      // expectedStart is the first segment the next block must begin at, which forces the blocks
      // into contiguous order.
      var expectedStart = 0;
      foreach(var element in blocks.EnumerateArray())
      {
         // Every block must fit inside both the segment list and the layout rectangle, checked by
         // subtraction to avoid overflow. Background and foreground colours must be given together
         // or not at all.
         if(element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("startSegment", out var startElement) ||
            !startElement.TryGetInt32(out var startSegment) ||
            !element.TryGetProperty("segmentCount", out var countElement) ||
            !countElement.TryGetInt32(out var blockSegmentCount) ||
            !element.TryGetProperty("x", out var xElement) ||
            !xElement.TryGetInt32(out var x) ||
            !element.TryGetProperty("y", out var yElement) ||
            !yElement.TryGetInt32(out var y) ||
            !element.TryGetProperty("width", out var blockWidthElement) ||
            !blockWidthElement.TryGetInt32(out var blockWidth) ||
            !element.TryGetProperty("height", out var blockHeightElement) ||
            !blockHeightElement.TryGetInt32(out var blockHeight) ||
            startSegment != expectedStart || blockSegmentCount < 1 ||
            x < 0 || y < 0 || blockWidth < 1 || blockHeight < 1 ||
            startSegment > segmentCount - blockSegmentCount ||
            x > width - blockWidth || y > height - blockHeight ||
            !TryOptionalPixelColor(element, "backgroundColor", out var background) ||
            !TryOptionalPixelColor(element, "foregroundColor", out var foreground) ||
            (background == null) != (foreground == null))
            return false;
         result.Add(new RecallSourceLayoutBlock(startSegment, blockSegmentCount, x, y,
            blockWidth, blockHeight, background, foreground));
         // For 4 segments with blocks (0,2) and (2,2), expectedStart goes 2 then 4, which equals
         // the count, so the layout is accepted.
         expectedStart = startSegment + blockSegmentCount;
      }
      if(expectedStart != segmentCount) return false;
      layout = new RecallSourceLayout(width, height, result);
      return true;
   }

   /// <summary>
   /// An absent or null colour succeeds with null. A string must be seven characters starting with
   /// '#', unchanged by lowercasing, with the rest parsing as hexadecimal: "#1a2b3c" passes and
   /// "#1A2B3C" fails.
   /// </summary>
   private static bool TryOptionalPixelColor(
      JsonElement value, string property, out string? color)
   {
      color = null;
      if(!value.TryGetProperty(property, out var element) ||
         element.ValueKind == JsonValueKind.Null)
         return true;
      if(element.ValueKind != JsonValueKind.String) return false;
      var candidate = element.GetString();
      if(candidate == null || candidate.Length != 7 || candidate[0] != '#' ||
         candidate != candidate.ToLowerInvariant() ||
         !int.TryParse(candidate.AsSpan(1),
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out _))
         return false;
      color = candidate;
      return true;
   }

   /// <summary>
   /// A missing "recallSources" property yields an empty list. A present one must be an array of 1
   /// up to the limit, and any invalid or duplicate entry makes the whole result null.
   /// </summary>
   private static IReadOnlyList<RecallSourceReference>? ParseRecallSources(JsonElement row)
   {
      if(!row.TryGetProperty("recallSources", out var sources))
         return Array.Empty<RecallSourceReference>();
      if(sources.ValueKind != JsonValueKind.Array ||
         sources.GetArrayLength() is < 1 or > Limits.MaximumRecallSourceReferences)
         return null;
      var references = new List<RecallSourceReference>();
      // Ordinal comparison means occurrence handles differing only by case count as distinct.
      var seen = new HashSet<string>(StringComparer.Ordinal);
      foreach(var element in sources.EnumerateArray())
      {
         var occurrenceHandle =
            Text(element, "occurrenceHandle", MaximumApplicationIdUtf16);
         var sourceViewHandle =
            Text(element, "sourceViewHandle", MaximumApplicationIdUtf16);
         var sourceIdentity = Text(element, "sourceIdentity", 512);
         var observedAt = Text(element, "observedAt", 64);
         // seen.Add returns false on a repeated occurrence handle, which rejects the list as a
         // duplicate.
         if(occurrenceHandle == null || sourceViewHandle == null ||
            sourceIdentity == null || observedAt == null ||
            !ProtocolTextSafe(occurrenceHandle) ||
            !ProtocolTextSafe(sourceViewHandle) ||
            !ProtocolTextSafe(sourceIdentity) ||
            !DateTimeOffset.TryParse(observedAt, out _) ||
            !seen.Add(occurrenceHandle) ||
            !TryOptionalText(element, "displaySource", 512, out var displaySource) ||
            !TryOptionalText(element, "applicationId", MaximumApplicationIdUtf16,
               out var applicationId) ||
            !TryOptionalText(element, "resourceId", 512, out var resourceId) ||
            (displaySource != null && !ProtocolTextSafe(displaySource)) ||
            (applicationId != null && !ProtocolTextSafe(applicationId)) ||
            (resourceId != null && !ProtocolTextSafe(resourceId)))
            return null;
         references.Add(new RecallSourceReference(occurrenceHandle,
            sourceViewHandle, sourceIdentity, displaySource, applicationId,
            resourceId, observedAt,
            ApplicationIconCache.NormalizeKey(
               Text(element, "applicationIconKey", 128))));
      }
      return references;
   }
}
