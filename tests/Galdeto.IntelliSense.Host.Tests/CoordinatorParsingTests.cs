using System.Text.Json;
using System.Text.Json.Nodes;
using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class CoordinatorParsingTests
{
    /// <summary>
    /// Round-tripping through text gives a JsonElement with its own document, independent of the
    /// JsonNode.
    /// </summary>
    private static JsonElement Json(JsonNode node) => JsonDocument.Parse(node.ToJsonString()).RootElement;

    private static JsonObject Obj(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>
    /// Valid baseline; each fault case below changes exactly one part of it.
    /// </summary>
    private const string ScreenStatus = """
        {"type":"screen_status","schemaVersion":"intellisense_screen_status_v1","revision":5,"generation":3,
         "phase":"READY","usableWordCount":25000,"frameId":"f1","reason":"SCREEN_CHANGED",
         "lanes":{"appText":"READY","screenText":"NOT_NEEDED","combine":"WORKING"}}
        """;

    [Fact]
    public void ScreenStatusParsesLanesAndCapsTheShownWordCount()
    {
        Assert.True(UniversalWritingCoordinator.TryParseScreenStatus(
            Json(Obj(ScreenStatus)), 4, out var revision, out var phase, out var words));
        // Revision 5 is accepted because it is above the last, 4; the shown word count of 25,000
        // is capped to 9,999.
        Assert.Equal((5L, "READY", (int?)9_999), (revision, phase, words));

        Assert.True(UniversalWritingCoordinator.TryParseScreenStatusDetails(Json(Obj(ScreenStatus)), 4, out var status));
        Assert.Equal(("READY", "NOT_NEEDED", "WORKING", "SCREEN_CHANGED"),
            (status!.AppTextLane, status.ScreenTextLane, status.CombineLane, status.Reason));
    }

    [Theory]
    [InlineData("repeated_revision")]
    [InlineData("unknown_property")]
    [InlineData("ready_without_count")]
    [InlineData("two_lanes")]
    [InlineData("unknown_lane_value")]
    [InlineData("unknown_reason")]
    [InlineData("count_out_of_range")]
    [InlineData("other_schema")]
    public void ScreenStatusRejectsTheWholeMessageAndKeepsDefaults(string fault)
    {
        // Any single fault rejects the whole message, and all outputs fall back to 0, null and
        // null.
        var command = Obj(ScreenStatus);
        long lastRevision = 4;
        switch (fault)
        {
            // A revision equal to the last one is stale; revisions must strictly increase.
            case "repeated_revision": lastRevision = 5; break;
            case "unknown_property": command["extra"] = 1; break;
            // A READY phase must carry a word count.
            case "ready_without_count": command.Remove("usableWordCount"); break;
            // All three lanes are required.
            case "two_lanes": command["lanes"]!.AsObject().Remove("combine"); break;
            case "unknown_lane_value": command["lanes"]!["combine"] = "DONE"; break;
            case "unknown_reason": command["reason"] = "BORED"; break;
            // 1,000,001 is out of range while the baseline 25,000 is in range.
            case "count_out_of_range": command["usableWordCount"] = 1_000_001; break;
            case "other_schema": command["schemaVersion"] = "intellisense_screen_status_v2"; break;
        }
        Assert.False(UniversalWritingCoordinator.TryParseScreenStatus(
            Json(command), lastRevision, out var revision, out var phase, out var words));
        Assert.Equal((0L, (string?)null, (int?)null), (revision, phase, words));
    }

    /// <summary>
    /// The $$ raw string keeps single braces as JSON; only {{...}} interpolates. Replacing 6..8
    /// ("wo") with "world" puts the caret at 6 + 5 = 11.
    /// </summary>
    private static JsonObject Suggestion(string id, string literalId = "l1") => Obj($$"""
        {"suggestionId":"{{id}}","applicationId":"notepad","resourceId":"doc","surfaceId":"keyboard-e1",
         "fieldEpoch":"e1","providerKind":"KEYBOARD_SHADOW","trigger":"TYPING","literalText":"",
         "candidates":[{"literalId":"{{literalId}}","exactCandidate":"world","exactReplacement":"world",
           "expectedReplacedText":"wo","expectedTypedPrefix":"wo","remainingSuffix":"rld","category":"WORD",
           "sourceAuthority":"LOCAL","observedAt":"2026-01-01T00:00:00Z","replacementStart":6,
           "replacementEnd":8,"expectedPostCaret":11,"appendOnlySafe":true}],
         "expectedSelections":[{"anchor":8,"active":8}],"expectedCaret":8,"expiresAfterMs":5000,
         "baseWritingRevision":1,"baseAuthoritativeRevision":1,"speculativeOperationSequence":0}
        """);

    /// <summary>
    /// An entry holds either one "suggestion" or a "suggestions" list; entries and rows keep their
    /// order.
    /// </summary>
    [Fact]
    public void CacheSuccessorsParsesSingleRowsAndTapesInOrder()
    {
        var command = new JsonObject
        {
            ["type"] = "cache_successors",
            ["parentSuggestionId"] = "parent",
            ["successors"] = new JsonArray(
                new JsonObject { ["acceptedLiteralId"] = "a", ["suggestion"] = Suggestion("s1") },
                new JsonObject { ["acceptedLiteralId"] = "b", ["suggestions"] = new JsonArray(Suggestion("s2"), Suggestion("s3")) })
        };
        var tapes = UniversalWritingCoordinator.ParseSuccessorTapeEntries(Json(command));
        Assert.NotNull(tapes);
        Assert.Equal(new[] { "a", "b" }, tapes!.Select(tape => tape.AcceptedLiteralId));
        Assert.Equal(new[] { "s2", "s3" }, tapes[1].Suggestions.Select(row => row.SuggestionId));
        // The suffix is "world" without the typed "wo".
        Assert.Equal("rld", tapes[0].Suggestions[0].Selected.RemainingSuffix);
    }

    [Theory]
    [InlineData("repeated_literal")]
    [InlineData("repeated_row")]
    [InlineData("both_forms")]
    [InlineData("neither_form")]
    [InlineData("malformed_row")]
    [InlineData("empty_list")]
    public void CacheSuccessorsRejectsTheWholeCommand(string fault)
    {
        JsonObject Entry(string literal, string row) =>
            new() { ["acceptedLiteralId"] = literal, ["suggestion"] = Suggestion(row) };
        // Any one bad entry voids the whole command, including a suggestion id reused across
        // entries.
        var entries = fault switch
        {
            "repeated_literal" => new JsonArray(Entry("a", "s1"), Entry("a", "s2")),
            "repeated_row" => new JsonArray(Entry("a", "s1"),
                new JsonObject { ["acceptedLiteralId"] = "b", ["suggestions"] = new JsonArray(Suggestion("s1")) }),
            "both_forms" => new JsonArray(new JsonObject
            {
                ["acceptedLiteralId"] = "a", ["suggestion"] = Suggestion("s1"), ["suggestions"] = new JsonArray(Suggestion("s2"))
            }),
            "neither_form" => new JsonArray(new JsonObject { ["acceptedLiteralId"] = "a" }),
            "malformed_row" => new JsonArray(new JsonObject
            {
                ["acceptedLiteralId"] = "a", ["suggestion"] = new JsonObject { ["suggestionId"] = "s1" }
            }),
            _ => new JsonArray()
        };
        Assert.Null(UniversalWritingCoordinator.ParseSuccessorTapeEntries(Json(new JsonObject { ["successors"] = entries })));
    }

    /// <summary>
    /// The candidate's occurrence, view and source handles must match those in the view.
    /// </summary>
    private static readonly PreparedCandidate RecallCandidate = new(
        "l1", "f1", "v1", "quick", "quick", "qu", 4, 6, 9, true, "qu", "ick", "WORD", "RECALL", "Notes",
        "notes", "2026-01-01T00:00:00Z", 0,
        RecallOccurrenceHandle: "occ-1", RecallSourceViewHandle: "view-1", RecallSourceIdentity: "src-1");

    /// <summary>
    /// Three segments with the anchor at index 1 ("quick"), matching anchorReplacement and the
    /// candidate's replacement.
    /// </summary>
    private const string SourceView = """
        {"sourceViewHandle":"view-1","occurrenceHandle":"occ-1","sourceIdentity":"src-1",
         "observedAt":"2026-01-01T00:00:00Z","anchorReplacement":"quick","termination":"LIMIT","anchorIndex":1,
         "segments":[
           {"exactText":"The","separatorBefore":" ","separatorAuthority":"SOURCE_EXACT"},
           {"exactText":"quick","separatorBefore":" ","separatorAuthority":"SOURCE_EXACT"},
           {"exactText":"fox","separatorBefore":" ","separatorAuthority":"GEOMETRY_RECONSTRUCTED","displayBreakBefore":"LINE"}],
         "suggestedSegmentCount":2,"trailingSeparator":"\n","trailingSeparatorAuthority":"SOURCE_EXACT"}
        """;

    [Fact]
    public void RecallSourceViewParsesSegmentsAndSelectsFromTheAnchor()
    {
        var view = UniversalWritingCoordinator.ParseRecallSourceView(Json(Obj(SourceView)), RecallCandidate);
        Assert.NotNull(view);
        // The first segment's separatorBefore is not included; the later ones are, and the
        // trailing separator ends the text.
        Assert.Equal("The quick fox\n", view!.ExactText);
        Assert.Equal((1, 2, 4), (view.AnchorIndex, view.SuggestedSegmentCount, view.DisplaySegmentCount));
        // Selection starts at the anchor: 2 segments give "quick" + " fox", without the trailing
        // separator.
        Assert.Equal("quick fox", view.SelectedText(2));
        Assert.Equal(SuccessorLaneDisplayBreak.Line, view.Segments[2].DisplayBreakBefore);
        Assert.Equal(RecallSourceTermination.Limit, view.Termination);
    }

    [Theory]
    [InlineData("other_occurrence")]
    [InlineData("anchor_out_of_range")]
    [InlineData("other_replacement")]
    [InlineData("too_many_suggested")]
    [InlineData("unknown_authority")]
    [InlineData("visible_trailing_separator")]
    [InlineData("orphan_trailing_authority")]
    [InlineData("unknown_termination")]
    public void RecallSourceViewRejectsMismatchedOrMalformedViews(string fault)
    {
        var view = Obj(SourceView);
        switch (fault)
        {
            // The occurrence handle must match the candidate's.
            case "other_occurrence": view["occurrenceHandle"] = "occ-2"; break;
            // Index 3 lies past the last of three segments.
            case "anchor_out_of_range": view["anchorIndex"] = 3; break;
            case "other_replacement": view["anchorReplacement"] = "slow"; break;
            // From anchor 1 only 2 of the 3 segments remain, so 3 suggested is too many.
            case "too_many_suggested": view["suggestedSegmentCount"] = 3; break;
            case "unknown_authority": view["segments"]![0]!["separatorAuthority"] = "GUESSED"; break;
            // A trailing separator must be whitespace; "x" is rejected.
            case "visible_trailing_separator": view["trailingSeparator"] = "x"; break;
            // An authority for a trailing separator that is absent is rejected.
            case "orphan_trailing_authority": view.Remove("trailingSeparator"); break;
            case "unknown_termination": view["termination"] = "MORE"; break;
        }
        Assert.Null(UniversalWritingCoordinator.ParseRecallSourceView(Json(view), RecallCandidate));
    }

    /// <summary>
    /// Baseline passage; its owned suffix " " must end the accepted text.
    /// </summary>
    private const string Passage = """
        {"passageId":"p","sourceLockId":"lock","replaceOwnedSuffix":" ","termination":"LIMIT",
         "segments":[{"exactText":" world"},{"exactText":"\nagain","displayBreakBefore":"PARAGRAPH"}]}
        """;

    [Fact]
    public void SuccessorPassageParsesSegmentsAfterTheOwnedSuffix()
    {
        // "hello " ends with the owned suffix " ", so the passage binds to it.
        var plan = UniversalWritingCoordinator.ParseSuccessorPassage(Json(Obj(Passage)), "hello ");
        Assert.NotNull(plan);
        Assert.Equal((SuccessorPassageTermination.Limit, " "), (plan!.Termination, plan.ReplaceOwnedSuffix));
        Assert.Equal(SuccessorLaneDisplayBreak.Paragraph, plan.Segments[1].DisplayBreakBefore);
        // Segments carry their own leading space or newline, so the selection is their plain
        // concatenation.
        Assert.Equal(" world\nagain", plan.SelectedText(2));
    }

    [Theory]
    [InlineData("suffix_not_owned")]
    [InlineData("suffix_not_whitespace")]
    [InlineData("single_segment")]
    [InlineData("unknown_termination")]
    [InlineData("control_character")]
    [InlineData("unknown_break")]
    [InlineData("over_payload")]
    public void SuccessorPassageRejectsUnsafeOrUnboundPassages(string fault)
    {
        var passage = Obj(Passage);
        string accepted = "hello ";
        var segments = passage["segments"]!.AsArray();
        switch (fault)
        {
            // "  " is not a suffix of "hello ".
            case "suffix_not_owned": passage["replaceOwnedSuffix"] = "  "; break;
            // "o " is a suffix but not all whitespace.
            case "suffix_not_whitespace": passage["replaceOwnedSuffix"] = "o "; break;
            // A passage needs at least two segments.
            case "single_segment": segments.RemoveAt(1); break;
            case "unknown_termination": passage["termination"] = "MORE"; break;
            // BEL is rejected while the newline in the second segment is allowed.
            case "control_character": segments[0]!["exactText"] = " wor\u0007ld"; break;
            case "unknown_break": segments[1]!["displayBreakBefore"] = "PAGE"; break;
            case "over_payload":
                segments.Clear();
                // 17 segments of 2,000 characters, 34,000 in all, exceed the payload limit.
                for (var index = 0; index < 17; index++) segments.Add(new JsonObject { ["exactText"] = new string('x', 2_000) });
                break;
        }
        Assert.Null(UniversalWritingCoordinator.ParseSuccessorPassage(Json(passage), accepted));
    }

    /// <summary>
    /// Only PROTECTED or READ_ONLY veto, and only for the same epoch and target in a live phase;
    /// AwaitingReground is not live.
    /// </summary>
    [Theory]
    [InlineData("PROTECTED", (int)KeyboardEpochPhase.Provisional, true, true, true)]
    [InlineData("READ_ONLY", (int)KeyboardEpochPhase.AwaitingReground, true, true, false)]
    [InlineData("PROTECTED", (int)KeyboardEpochPhase.Provisional, false, true, false)]
    [InlineData("PROTECTED", (int)KeyboardEpochPhase.Provisional, true, false, false)]
    [InlineData("ROLE_NOT_TEXT", (int)KeyboardEpochPhase.Provisional, true, true, false)]
    public void OnlyProtectedOrReadOnlyVetoesALiveEpochOnItsTarget(
        string reason, int phase, bool sameEpoch, bool sameTarget, bool veto) =>
        Assert.Equal(veto, UniversalWritingCoordinator.ShouldApplyMsaaVeto(
            (KeyboardEpochPhase)phase, sameEpoch, sameTarget, reason));

    /// <summary>
    /// ROLE_NOT_TEXT lets pixel discovery follow; PROTECTED and IA2_NOT_EDITABLE do not.
    /// </summary>
    [Theory]
    [InlineData("ROLE_NOT_TEXT", true)]
    [InlineData("PROTECTED", false)]
    [InlineData("IA2_NOT_EDITABLE", false)]
    public void PixelDiscoveryFollowsOnlyFailuresThatReadAWritableState(string reason, bool follows) =>
        Assert.Equal(follows, UniversalWritingCoordinator.PixelDiscoveryMayFollowMsaaFailure(reason));

    /// <summary>
    /// The search covers x 100..900 and y 50..650: (899, 630) plus 1x20 ends exactly at 900 and
    /// 650, y 631 ends at 651, and zero width fails even inside.
    /// </summary>
    [Theory]
    [InlineData(100, 50, 1, 20, true)]
    [InlineData(899, 630, 1, 20, true)]
    [InlineData(99, 50, 1, 20, false)]
    [InlineData(899, 631, 1, 20, false)]
    [InlineData(200, 200, 0, 20, false)]
    public void PixelBoundsMustLieWhollyInsideTheSearch(double x, double y, double width, double height, bool inside) =>
        Assert.Equal(inside, UniversalWritingCoordinator.PixelDiscoveryBoundsWithinSearch(
            new PhysicalBounds(x, y, width, height), new PhysicalBounds(100, 50, 800, 600)));

    /// <summary>
    /// The typed text comes first; a newline also accepts CRLF and CR, and an apostrophe also
    /// accepts U+2019.
    /// </summary>
    [Theory]
    [InlineData(" ", new[] { " " })]
    [InlineData("\n", new[] { "\n", "\r\n", "\r" })]
    [InlineData("'", new[] { "'", "\u2019" })]
    public void BoundaryAlternativesStartWithTheTypedText(string boundary, string[] expected) =>
        Assert.Equal(expected, UniversalWritingCoordinator.BoundaryTextAlternatives(boundary));

    [Fact]
    public void PassageFocusEventsMatchOnlyTheRouteRootAndProcess()
    {
        var route = new KeyboardEpochTarget(100, 101, 7, 9, 0x409);
        var moved = route with { NativeFocusHwnd = 102 };
        // A null current target still matches a focus event, even on hwnd 103; a moved target,
        // another root or another process does not.
        Assert.True(UniversalWritingCoordinator.SuccessorPassageFocusEventMatchesRoute(route, null, 103, 100, 7));
        Assert.False(UniversalWritingCoordinator.SuccessorPassageFocusEventMatchesRoute(route, moved, 101, 100, 7));
        Assert.False(UniversalWritingCoordinator.SuccessorPassageFocusEventMatchesRoute(route, route, 101, 200, 7));
        Assert.False(UniversalWritingCoordinator.SuccessorPassageFocusEventMatchesRoute(route, route, 101, 100, 8));
        // A commit, unlike a focus event, needs a current target.
        Assert.False(UniversalWritingCoordinator.SuccessorPassageCommitRouteOwned(route, null));
    }

    private static PreparedSuggestion Row(string id, string literal) =>
        UniversalWritingCoordinator.ParseSuggestion(Json(Suggestion(id, literal)))!;

    [Fact]
    public void ALanePageHandsOffToTheBoundaryAndItsCachedContinuation()
    {
        var target = new KeyboardEpochTarget(100, 101, 7, 9, 0x409);
        // Two segments; the More ending below lets the lane hand off to a boundary page.
        var plan = SuccessorLanePlan.TryCreate("root", "r", new[] { Row("s1", "l1"), Row("s2", "l2") })!;
        plan = plan with { Ending = SuccessorLaneEnding.More };
        var lane = new SuccessorLaneSession(plan, target);
        Assert.True(lane.TryAdvance(Row("s1", "l1"), Row("s1", "l1").Selected));
        Assert.True(lane.TryAdvance(Row("s2", "l2"), Row("s2", "l2").Selected));
        var boundary = Row("b1", "lb");
        Assert.True(lane.TrySetBoundarySuggestion("b1"));
        var tapes = new Dictionary<string, IReadOnlyList<PreparedSuggestion>> { ["lb"] = new[] { Row("c1", "lc") } };

        var handoff = UniversalWritingCoordinator.DecideSuccessorLanePageHandoff(lane, boundary, "b1", tapes);
        Assert.NotNull(handoff);
        // The next plan starts with no accepted segments, leads with the boundary b1 and then b1's
        // cached continuation under its literal "lb".
        Assert.Equal((plan.LaneId, 0, "b1"), (handoff!.CompletedLaneId, handoff.AcceptedSegmentCount, handoff.ActionableSuggestionId));
        Assert.Equal(new[] { "b1", "c1" }, handoff.NextPlan.Segments.Select(segment => segment.SuggestionId));
        // The next plan's parent is the last segment of the completed lane, s2 with l2.
        Assert.Equal(("s2", "l2"), (handoff.NextPlan.ParentSuggestionId, handoff.NextPlan.ParentAcceptedLiteralId));
        // A different actionable id gives no handoff.
        Assert.Null(UniversalWritingCoordinator.DecideSuccessorLanePageHandoff(lane, boundary, "other", tapes));
    }

    /// <summary>
    /// Names are matched exactly: lower case and an absent mode both give null, so the current mode
    /// is kept.
    /// </summary>
    [Theory]
    [InlineData("""{"presentationMode":"PHONE_STRIP"}""", (int)SuggestionPresentationMode.PhoneStrip)]
    [InlineData("""{"presentationMode":"CARET_POPUP"}""", (int)SuggestionPresentationMode.CaretPopup)]
    [InlineData("""{"presentationMode":"phone_strip"}""", null)]
    [InlineData("""{"paused":true}""", null)]
    public void ControlSurfaceStateNamesThePresentationModeOrKeepsIt(string command, int? expected) =>
        Assert.Equal(expected, (int?)UniversalWritingCoordinator.PresentationModeOf(Json(Obj(command))));

    [Fact]
    public void AKeyboardAcceptanceKeepsTheLaneForItsNextSegmentOrAPassageWithoutACachedSuccessor()
    {
        var lane = new SuccessorLaneSession(
            SuccessorLanePlan.TryCreate("root", "r", new[] { Row("s1", "l1"), Row("s2", "l2") })!,
            new KeyboardEpochTarget(100, 101, 7, 9, 0x409));
        bool Keeps(PreparedSuggestion row, SuccessorLaneSession? live = null, PreparedCandidate? candidate = null) =>
            UniversalWritingCoordinator.KeyboardAcceptanceKeepsSuccessor(false, true, live, row, candidate ?? row.Selected);

        // s2 is not kept while s1, the next segment, is still unaccepted; after s1 advances it is.
        Assert.False(Keeps(Row("s2", "l2"), lane));
        Assert.True(lane.TryAdvance(Row("s1", "l1"), Row("s1", "l1").Selected));
        Assert.True(Keeps(Row("s2", "l2"), lane));
        // Without a live lane a row is kept only when its candidate carries a successor passage.
        Assert.False(Keeps(Row("s2", "l2")));
        var passage = UniversalWritingCoordinator.ParseSuccessorPassage(Json(Obj(Passage)), "hello ")!;
        Assert.True(Keeps(Row("p", "lp"), candidate: Row("p", "lp").Selected with { SuccessorPassage = passage }));
    }

    [Fact]
    public void AnUnpaintedSuggestionIsTakenOnlyAsTheLanesNextSegmentInItsEpochAndTarget()
    {
        var target = new KeyboardEpochTarget(100, 101, 7, 9, 0x409);
        var lane = new SuccessorLaneSession(
            SuccessorLanePlan.TryCreate("root", "r", new[] { Row("s1", "l1"), Row("s2", "l2") })!, target);
        bool Owned(string id, string epochId = "e1", KeyboardEpochTarget? current = null, bool owns = true) =>
            UniversalWritingCoordinator.SuccessorLaneUnpaintedAcceptanceOwned(
                lane, id, "KEYBOARD_SHADOW", 1, "e1", epochId, current ?? target, owns);

        // Only the lane's next segment, s1, is taken, and only for epoch e1, the unmoved target
        // and ownership.
        Assert.True(Owned("s1"));
        Assert.False(Owned("s2"));
        Assert.False(Owned("s1", epochId: "e2"));
        Assert.False(Owned("s1", current: target with { NativeFocusHwnd = 102 }));
        Assert.False(Owned("s1", owns: false));
        Assert.True(lane.TryAdvance(Row("s1", "l1"), Row("s1", "l1").Selected));
        Assert.True(lane.TryAdvance(Row("s2", "l2"), Row("s2", "l2").Selected));
        Assert.True(lane.TrySetBoundarySuggestion("b1"));
        // After the lane completes, its boundary suggestion is not taken this way.
        Assert.False(Owned("b1"));
    }

    [Fact]
    public void ARecallSelectionCommitsOntoTheTypedWordPrefix()
    {
        var view = UniversalWritingCoordinator.ParseRecallSourceView(Json(Obj(SourceView)), RecallCandidate)!;
        // ExpectedCaret 6 is the length of "The qu".
        var session = new RecallSelectionSession(Row("s1", "l1") with { ExpectedCaret = 6 }, RecallCandidate, 0,
            view, new KeyboardEpochTarget(100, 101, 7, 9, 0x409), 0);
        var epoch = new KeyboardShadowEpoch();
        epoch.Begin(session.Target, 100);
        epoch.Append("The qu");

        // "quick fox" begins with the typed "qu" and replaces it; a text range is appended at the caret.
        Assert.Equal("The quick fox", epoch.ProjectReplacement(session.CommitCandidate));
        // Characters 10..13 of "The quick fox\n" are "fox"; a range is appended at the caret
        // without replacing "qu".
        session.SelectTextRange(10, 13);
        Assert.Equal("The qufox", epoch.ProjectReplacement(session.CommitCandidate));
    }
}
