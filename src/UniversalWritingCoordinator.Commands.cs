/*
 * Dispatches JSON commands by their "type" field. They change pause and lifecycle state, the
 * presentation mode, successor caches and the prepared suggestion, and replies go out through
 * HostProtocol. Many branches bump presentationGeneration before they clear or replace what is
 * shown. The "prepare" path parses a candidate and runs guards. It may then hand the candidate to
 * a live successor lane or match it to a pending recall follow. Otherwise it presents the
 * candidate and records it as prepared, emitting a receipt and timing either way. Screen status
 * messages and successor tapes are checked strictly: one bad field or entry rejects the whole
 * message or the whole tape set.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
	/// <summary>
	/// enqueuedAt is a Stopwatch timestamp used only for the queue wait in timing, and zero or less
	/// means unknown. A ticket that is no longer current turns a prepare into a "prepare_cancelled"
	/// stale result. A missing type becomes "", which matches no branch and falls through to the
	/// final non-prepare return.
	/// </summary>
	private void ApplyCommand(JsonElement command, long enqueuedAt = 0L, PendingPreparations.Ticket? ticket = null)
	{
		string type = Text(command, "type", 64) ?? "";
		// Once stopping is set, every command is dropped, shutdown included.
		if (stopping)
		{
			return;
		}
		if (type == "control_surface_state")
		{
			// Only JSON true or false is applied; any other value kind leaves the strip's paused
			// flag as it is.
			if (command.TryGetProperty("paused", out JsonElement pausedElement) && pausedElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
			{
				predictionStrip.SetPaused(pausedElement.GetBoolean());
			}
			if (command.TryGetProperty("companionVisible", out JsonElement companionElement) && companionElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
			{
				predictionStrip.SetCompanionVisible(companionElement.GetBoolean(), true);
			}
			// A mode equal to the current one clears nothing.
			if (PresentationModeOf(command) is { } mode && mode != presentationMode)
			{
				// What the old mode shows is cleared before the new mode presents anything.
				Interlocked.Increment(ref presentationGeneration);
				ClearPrepared();
				presentationMode = mode;
			}
			TrayControlSurface.Current?.ApplyState(command);
			ApplyExcludedApplications(command);
			string? preferenceStatus = Text(command, "suggestionPreferenceStatus", 16);
			// The captured notice owner is consumed by any of the three statuses, so a captured
			// notice is shown at most once.
			if (preferenceStatus is "HIDDEN" or "RESTORED" or "FAILED" && preferenceNoticeOwner is var (noticePrepared, noticeForeground, noticeFocus, noticeInsertion, noticeLifecycle))
			{
				preferenceNoticeOwner = null;
				// The notice appears only if no insertion or lifecycle change happened and the
				// same foreground window and focus are still active; otherwise it is dropped
				// silently.
				if (noticeInsertion == Volatile.Read(in insertionInputGeneration)
					&& noticeLifecycle == Volatile.Read(in lifecycleGeneration)
					&& NativeMethods.GetForegroundWindow() == noticeForeground
					&& NativeMethods.ForegroundFocus(noticeForeground) == noticeFocus)
				{
					overlay.ShowSuggestionPreferenceNotice(noticePrepared, current, preferenceStatus, Text(command, "hiddenSuggestionUndoId", 64));
				}
			}
			return;
		}
		if (type == "screen_status")
		{
			ApplyScreenStatus(command);
			return;
		}
		if (type == "field_recall")
		{
			ApplyFieldRecall(command);
			return;
		}
		if (type == "show_control_center")
		{
			TrayControlSurface.Current?.Show();
			return;
		}
		if (type == "shutdown")
		{
			RequestShutdown();
			return;
		}
		if (type == "pause")
		{
			// lifecycleGeneration moves only on a real active-to-paused transition, while
			// presentationGeneration moves on every pause command.
			if (!paused)
			{
				Interlocked.Increment(ref lifecycleGeneration);
			}
			Interlocked.Increment(ref presentationGeneration);
			paused = true;
			// These steps run even when already paused, so a repeated pause still drops reversal
			// and keyboard state, closes the field and reports PAUSED again.
			InvalidateReversal("pause", clearVisual: true);
			InvalidateKeyboardEpoch("pause");
			CloseField();
			predictionStrip.SetPaused(true);
			HostProtocol.Write("lifecycle", new
			{
				state = "PAUSED"
			});
			return;
		}
		if (type == "resume")
		{
			if (paused)
			{
				Interlocked.Increment(ref lifecycleGeneration);
			}
			Interlocked.Increment(ref presentationGeneration);
			paused = false;
			predictionStrip.SetPaused(false);
			HostProtocol.Write("lifecycle", new
			{
				state = "ACTIVE"
			});
			// Resuming queues a fresh read, because state gathered before the pause was
			// invalidated.
			QueueRead("resume");
			return;
		}
		if (type == "clear_learned_state")
		{
			InvalidateReversal("clear_learned_state", clearVisual: true);
			Interlocked.Increment(ref presentationGeneration);
			ClearPrepared();
			HostProtocol.Write("learned_state_cleared");
			return;
		}
		// Only acknowledges the request; the candidate is resolved later by a resolve_remember
		// command.
		if (type == "remember")
		{
			HostProtocol.Write("remember_requested");
			return;
		}
		if (type == "status")
		{
			// Expired reversal leases are dropped first, so reversalAvailable does not report a
			// lease past its expiry.
			DropExpiredReversal();
			HostProtocol.Write("status", new
			{
				paused,
				hasTarget = current?.FullWriting ?? false,
				hasSuggestion = prepared is not null,
				reversalAvailable = reversalLease is not null,
				keyboardReversalAvailable = keyboardReversalLease is not null,
				keyboardState = keyboardEpoch.Phase.ToString().ToUpperInvariant(),
				keyboardGrounding = keyboardEpoch.GroundSource,
				focusedProbeCount,
				verifierCircuitOpen,
				reversalHintEnabled
			});
			return;
		}
		if (type == "visual_verification_receipt")
		{
			ApplyVisualVerificationReceipt(command);
			return;
		}
		if (type == "popup_placement_hint")
		{
			// The hint is tried only while not paused and while a prepared suggestion or field
			// recall is on screen, and a reply is written only if the overlay accepted it.
			if (!paused && (prepared is not null || FieldRecallOwned()) && overlay.ApplyPixelPlacementHint(command))
			{
				HostProtocol.Write("popup_placement_applied", new
				{
					above = overlay.LastPlacementAbove,
					bounds = overlay.NativeBoundsForDiagnostic()
				});
			}
			return;
		}
		if (type == "grounding_evidence")
		{
			ApplyExternalGroundingEvidence(command);
			return;
		}
		if (type == "recall_source_view")
		{
			ApplyRecallSourceView(command);
			return;
		}
		if (type == "recall_source_unavailable")
		{
			ApplyRecallSourceUnavailable(command);
			return;
		}
		if (type == "set_onboarding_state")
		{
			// A non-boolean value leaves the flag unchanged, but the current flag is still
			// reported back.
			if (command.TryGetProperty("showReversalHint", out JsonElement showReversalHint) && showReversalHint.ValueKind is JsonValueKind.True or JsonValueKind.False)
			{
				reversalHintEnabled = showReversalHint.GetBoolean();
			}
			HostProtocol.Write("onboarding_state", new
			{
				reversalHintEnabled
			});
			return;
		}
		if (type == "resolve_remember")
		{
			// A missing requestId, or one Text cannot read within 128 characters, makes the
			// command a no-op.
			string? requestId = Text(command, "requestId", 128);
			if (requestId is not null)
			{
				ResolveRememberCandidate(requestId);
			}
			return;
		}
		if (type == "resync")
		{
			Invalidate("resync_requested", clearVisual: true);
			return;
		}
		if (type == "intellisense_debug_snapshot")
		{
			debugWindow?.Apply(command);
			return;
		}
		if (type == "clear")
		{
			// A clear without a suggestionId also drops any recall follow; a scoped clear keeps
			// it.
			string? suggestionId = Text(command, "suggestionId", 128);
			if (suggestionId is null)
			{
				recallFollow = null;
			}
			// While the successor lane owns the keyboard target, a scoped clear only retires the
			// staged boundary when the ids match, and it returns either way without touching
			// prepared.
			if (suggestionId is not null && SuccessorLaneOwnsCurrentKeyboardTarget())
			{
				if (SuccessorLaneScopedClearTargetsBoundary(true, suggestionId, successorLane is { AtDisplayedBoundary: true } lane ? lane.BoundarySuggestionId : null, prepared?.SuggestionId)
					&& successorLane is { } liveLane)
				{
					RetireStagedSuccessorBoundary(liveLane, suggestionId);
				}
				return;
			}
			string? clearReason = OptionalText(command, "reason", 128);
			// A clear for a suggestion still in its post-acceptance hold may keep that hint:
			// prepared is released with all keep flags false instead of being fully cleared.
			bool preservesPostAcceptHold = suggestionId is not null && predictionStrip.OwnsPostAcceptanceHold(suggestionId);
			bool preservesPostAcceptVisual = suggestionId is not null && PostAcceptanceVisualProjectionOwns(suggestionId);
			bool preservesPostAcceptHint = preservesPostAcceptHold && ShouldPreservePostAcceptHoldForClear(clearReason, preservesPostAcceptVisual);
			// The strip claims the command only in PhoneStrip mode, and only while it displays
			// that suggestion or holds it after acceptance.
			bool stripOwnsCommand = suggestionId is not null && presentationMode == SuggestionPresentationMode.PhoneStrip && (predictionStrip.DisplaysSuggestion(suggestionId) || preservesPostAcceptHold);
			// The generation bumps only when the clear owns what is shown, so clears meant for an
			// older suggestion change nothing.
			if (ClearCommandOwnsPresentation(suggestionId, prepared?.SuggestionId, stripOwnsCommand, caretShellOwnerId))
			{
				Interlocked.Increment(ref presentationGeneration);
				if (preservesPostAcceptHint)
				{
					ReleasePreparedForRefresh(false, false, false, false);
				}
				else
				{
					ClearPrepared();
				}
			}
			return;
		}
		if (type == "hide")
		{
			// Hide is ignored while the successor lane owns the keyboard target.
			if (SuccessorLaneOwnsCurrentKeyboardTarget())
			{
				return;
			}
			if (!HideCommandOwnsPresentation(prepared?.SuggestionId))
			{
				return;
			}
			Interlocked.Increment(ref presentationGeneration);
			ClearPrepared();
			return;
		}
		if (type == "hold")
		{
			// A hold that fails to parse, or that TypingHoldGuardReason rejects, is ignored.
			TypingHold? hold = ParseTypingHold(command);
			if (hold is null || TypingHoldGuardReason(hold) is not null)
			{
				return;
			}
			if (SuccessorLaneOwnsCurrentKeyboardTarget())
			{
				// Under the successor lane, a hold only retires the staged boundary, and only when
				// prepared is that boundary's suggestion.
				if (successorLane is { AtDisplayedBoundary: true } lane && lane.BoundarySuggestionId is { } boundaryId && prepared?.SuggestionId == boundaryId)
				{
					RetireStagedSuccessorBoundary(lane, boundaryId);
				}
				return;
			}
			Interlocked.Increment(ref presentationGeneration);
			// A typing presentation keeps the caret shell, redraws the hold at the preferred caret
			// placement and clears the overlay if that fails; the strip is always cleared on this
			// path.
			if (hold.TypingPresentation is not null)
			{
				ReleasePreparedForRefresh(true, true, false, false);
				CaretPopupPlacement placement = PreferredCaretPlacement(hold.ProviderKind, hold.FieldEpoch, hold.CaretBounds);
				if (!overlay.ShowTypingHold(hold with { CaretBounds = placement.Bounds }, current, placement.Kind == CaretPopupPlacementKind.PreservePainted))
				{
					overlay.ClearNow();
				}
				predictionStrip.ClearNow();
				return;
			}
			// The caret shell is kept if the mode allows it, or if the hold asks for it and the
			// prepared recall uses the caret popup.
			bool preserveCaret = HoldPreservesCaretPresentation(hold.PreservePresentation, presentationMode)
				|| (hold.PreservePresentation && prepared is { } heldCandidate && RecallUsesCaretPopup(heldCandidate));
			ReleasePreparedForRefresh(preserveCaret, preserveCaret, false, false);
			if (preserveCaret)
			{
				CaretPopupPlacement placement = PreferredCaretPlacement(hold.ProviderKind, hold.FieldEpoch, hold.CaretBounds);
				// A PreservePainted placement leaves the shell where it already is.
				if (placement.Kind != CaretPopupPlacementKind.PreservePainted)
				{
					overlay.RepositionShell(placement.Bounds, hold.FieldBounds, hold.WindowBounds, current);
				}
			}
			// The strip keeps the hold only in PhoneStrip mode without caret preservation, and
			// only if it accepts the hold.
			if (preserveCaret || presentationMode != SuggestionPresentationMode.PhoneStrip || !predictionStrip.ShowTypingHold(hold, current))
			{
				predictionStrip.ClearNow();
			}
			return;
		}
		if (type == "cache_successors")
		{
			// With a lane active, tapes are accepted only if its plan ends with More, it sits on
			// its last segment and its current id is the parent. For example, a 3-segment plan
			// needs exactly 2 accepted segments.
			string? parentId = Text(command, "parentSuggestionId", 128);
			if (successorLane is { } liveLane
				&& (liveLane.Plan.Ending != SuccessorLaneEnding.More
					|| liveLane.AcceptedSegmentCount != liveLane.Plan.Segments.Count - 1
					|| liveLane.CurrentSuggestionId != parentId))
			{
				return;
			}
			// The parent must be the prepared KEYBOARD_SHADOW suggestion. TryParseSuccessorTapes
			// fails only when "successors" is absent, so an emptied tape set is still passed on
			// with replaceExisting.
			if (parentId is null
				|| prepared?.SuggestionId != parentId
				|| prepared.ProviderKind != "KEYBOARD_SHADOW"
				|| !TryParseSuccessorTapes(command, prepared, out Dictionary<string, IReadOnlyList<PreparedSuggestion>> tapes))
			{
				return;
			}
			ReplaceCachedSuccessorTapes(parentId, tapes, replaceExisting: true);
			// In CaretHint mode with no lane, no active lane overlay and no deferral, the caret
			// suggestion is redrawn. If that fails, the parent is kept in a local before clearing
			// so its failure receipt can still be sent.
			if (presentationMode == SuggestionPresentationMode.CaretHint
				&& successorLane is null
				&& !overlay.IsSuccessorLaneActive
				&& !successorReplay.DefersPresentation(prepared.SuggestionId)
				&& !ShowCaretSuggestion(prepared, caretVisibleRows, current))
			{
				PreparedSuggestion failedParent = prepared;
				ClearPrepared();
				Receipt(failedParent, "failed", null, null, null, "successor_marker_refresh_failed", "none");
			}
			return;
		}
		// Every other unknown type is ignored.
		if (type != "prepare")
		{
			return;
		}
		long preparationStarted = Stopwatch.GetTimestamp();
		PreparedSuggestion? candidate = ParseSuggestion(command);
		// A cancelled ticket takes priority over the guard reason. A null candidate gets no reason
		// but is still rejected below.
		string? reason = ticket is not null && !ticket.IsCurrent ? "prepare_cancelled" : (candidate is null ? null : PrepareGuardReason(candidate, includeTransportDeadline: true));
		double parseGuardMs = Stopwatch.GetElapsedTime(preparationStarted).TotalMilliseconds;
		if (candidate is null || reason is not null)
		{
			if (candidate is not null)
			{
				// The projection match is checked before the stale receipt and acted on after it.
				bool compatibleManualKeyboardProjection = GroundedPostAcceptanceProjectionMatches(candidate);
				Receipt(candidate, "stale", null, null, null, reason, null);
				if (compatibleManualKeyboardProjection)
				{
					ClearPostAcceptanceVisualProjectionForEpoch(candidate.FieldEpoch);
				}
			}
			// Timing is emitted even for unparsable commands, with a null candidate, zero
			// presentation time and STALE.
			EmitPreparationTiming(candidate, enqueuedAt, preparationStarted, parseGuardMs, 0.0, "STALE");
			return;
		}
		PreparedSuggestion? previous = prepared;
		// While the user is navigating, pointing or waiting on a recall, a different suggestion
		// for the same field state is refused rather than swapped in. The reason is
		// pointer_interaction only when no selection or recall state is active.
		if (previous is not null && candidate.SuggestionId != previous.SuggestionId && (selectionNavigated || overlay.PointerInteracting || recallSelection is not null || pendingRecallSourceRequest is not null))
		{
			bool compatibleReplacement = candidate.SurfaceId == previous.SurfaceId && candidate.FieldEpoch == previous.FieldEpoch && candidate.BaseWritingRevision == previous.BaseWritingRevision && candidate.SpeculativeOperationSequence == previous.SpeculativeOperationSequence && candidate.ExpectedCaret == previous.ExpectedCaret && CanContinuePrepared(previous);
			if (compatibleReplacement)
			{
				Receipt(candidate, "stale", null, null, null, !selectionNavigated && recallSelection is null && pendingRecallSourceRequest is null ? "pointer_interaction" : "selection_in_progress", "none");
				return;
			}
		}
		Dictionary<string, IReadOnlyList<PreparedSuggestion>>? tapesForAdmission = null;
		// A tape set counts for admission whenever parsing returns true, including an empty set
		// after a failed entry.
		if (command.TryGetProperty("successors", out JsonElement successors) && TryParseSuccessorTapes(command, candidate, out Dictionary<string, IReadOnlyList<PreparedSuggestion>> preparedTapes))
		{
			tapesForAdmission = preparedTapes;
		}
		// A lane that can stage a refill takes the candidate instead of normal presentation.
		if (successorLane is { } activeLane && activeLane.CanStageFreshRefill && SuccessorLaneOwnsCurrentKeyboardTarget())
		{
			if (!InstallSuccessorLaneRefill(activeLane, candidate, tapesForAdmission))
			{
				Receipt(candidate, "stale", null, null, null, "successor_lane_refill_target_changed", "none");
			}
			return;
		}
		// Any other lane-owned target refuses new prepares.
		if (SuccessorLaneOwnsCurrentKeyboardTarget())
		{
			Receipt(candidate, "stale", null, null, null, "successor_lane_active", "none");
			return;
		}
		int pendingFollowIndex = -1;
		if (RecallFollowOwned() && recallFollow is { AwaitingConfirmation: true })
		{
			Receipt(candidate, "stale", null, null, null, "recall_commit_pending", "none");
			return;
		}
		// Picks the first displayed candidate whose exact text is the expected next word and that
		// cites the followed source. sourceIndex is its position in that candidate's source list
		// and is used for the source request after presentation.
		if (RecallFollowOwned() && recallFollow is { AwaitingConfirmation: false, NextWord: { } expectedNext } follow
			&& candidate.IsWordCompletion && candidate.ExpectedCaret == follow.ExpectedCaret)
		{
			foreach (int candidateIndex in candidate.EffectiveDisplayCandidateIndices)
			{
				PreparedCandidate item = candidate.Candidates[candidateIndex];
				List<RecallSourceReference> activeSources = item.EffectiveRecallSources.ToList();
				int sourceIndex = activeSources.FindIndex(source => source.SourceIdentity == follow.View.SourceIdentity);
				if (item.ExactCandidate == expectedNext && sourceIndex >= 0)
				{
					candidate = candidate with { SelectedIndex = candidateIndex };
					pendingFollowIndex = sourceIndex;
					break;
				}
			}
		}
		// A follow without a match in this candidate is abandoned.
		if (recallFollow is not null && pendingFollowIndex < 0)
		{
			recallFollow = null;
		}
		// The new generation is stored with the id it presented, and the current reversal and
		// prepared state are released before the show.
		long generation = Interlocked.Increment(ref presentationGeneration);
		lastPresentedSuggestionId = candidate.SuggestionId;
		Volatile.Write(ref lastPresentedSuggestionGeneration, generation);
		InvalidateReversal("new_prepared_action", clearVisual: true);
		ReleasePreparedForRefresh(true, true, false, false);
		if (tapesForAdmission is not null)
		{
			ReplaceCachedSuccessorTapes(candidate.SuggestionId, tapesForAdmission, replaceExisting: true);
		}
		// Foreground and focus are captured before the show and stored with prepared on success;
		// if either is zero, presentation fails.
		nint foreground = NativeMethods.GetForegroundWindow();
		nint focus = NativeMethods.ForegroundFocus(foreground);
		bool presentationRequired = PrepareRequiresPresentation(candidate);
		long presentationStarted = Stopwatch.GetTimestamp();
		// The ticket is checked before the show, inside it through the callback, and after it.
		// When presentation is not required, live windows and a current ticket are enough.
		bool presented = foreground != IntPtr.Zero
			&& focus != IntPtr.Zero
			&& (ticket?.IsCurrent ?? true)
			&& (!presentationRequired || ShowSuggestion(candidate, current, () => ticket?.IsCurrent ?? true))
			&& (ticket?.IsCurrent ?? true);
		double presentationMs = Stopwatch.GetElapsedTime(presentationStarted).TotalMilliseconds;
		if (!presented)
		{
			// Failure reports stale with prepare_cancelled if the ticket lapsed, otherwise failed.
			ClearPrepared();
			Receipt(candidate, ticket is not null && !ticket.IsCurrent ? "stale" : "failed", null, null, null, ticket is not null && !ticket.IsCurrent ? "prepare_cancelled" : null, null);
			EmitPreparationTiming(candidate, enqueuedAt, preparationStarted, parseGuardMs, presentationMs, ticket is not null && !ticket.IsCurrent ? "STALE" : "FAILED");
			return;
		}
		// Only a presented candidate becomes prepared; navigation resets so the next selection
		// starts fresh.
		prepared = candidate;
		preparedAutomatic = candidate.SelectAutomaticAction();
		successorReplay.CancelTerminalGuard();
		preparedForeground = foreground;
		preparedFocus = focus;
		selectionNavigated = false;
		Receipt(candidate, "prepared", null, null, null, null, null);
		if (pendingFollowIndex >= 0)
		{
			RequestRecallSource(candidate, 0u, pendingFollowIndex);
		}
		ApplyPostBoundaryAutomatic();
		EmitPreparationTiming(candidate, enqueuedAt, preparationStarted, parseGuardMs, presentationMs, "PREPARED");
	}

	/// <summary>
	/// Non-GUID suggestion ids are reported as null. hostTotalMs runs from preparationStarted to
	/// now, so it includes the parse, guard and presentation times.
	/// </summary>
	private static void EmitPreparationTiming(PreparedSuggestion? candidate, long enqueuedAt, long preparationStarted, double parseGuardMs, double presentationMs, string result)
	{
		HostProtocol.Write("preparation_timing", new
		{
			suggestionId = Guid.TryParse(candidate?.SuggestionId, out Guid parsedSuggestion) ? parsedSuggestion.ToString() : null,
			result,
			candidateCount = candidate?.Candidates.Count ?? 0,
			queueWaitMs = enqueuedAt <= 0L ? 0.0 : Stopwatch.GetElapsedTime(enqueuedAt, preparationStarted).TotalMilliseconds,
			parseGuardMs,
			presentationMs,
			hostTotalMs = Stopwatch.GetElapsedTime(preparationStarted).TotalMilliseconds
		});
	}

	/// <summary>
	/// Only strictly newer revisions reach the strip, and lastScreenStatusRevision advances only
	/// when parsing succeeds.
	/// </summary>
	private void ApplyScreenStatus(JsonElement command)
	{
		if (!TryParseScreenStatusDetails(command, lastScreenStatusRevision, out ParsedScreenStatus parsed))
		{
			return;
		}
		lastScreenStatusRevision = parsed.Revision;
		predictionStrip.ApplyScreenStatus(parsed.Phase, parsed.WordCount, parsed.AppTextLane, parsed.ScreenTextLane, parsed.CombineLane, parsed.Reason);
	}

	/// <summary>
	/// Exposes three fields of the detailed parse; on failure the outs are 0, null and null.
	/// </summary>
	internal static bool TryParseScreenStatus(
		JsonElement command,
		long lastRevision,
		out long revision,
		out string? phase,
		out int? wordCount)
	{
		revision = 0;
		phase = null;
		wordCount = null;
		if (!TryParseScreenStatusDetails(command, lastRevision, out ParsedScreenStatus parsed))
		{
			return false;
		}
		revision = parsed.Revision;
		phase = parsed.Phase;
		wordCount = parsed.WordCount;
		return true;
	}

	internal static bool TryParseScreenStatusDetails(JsonElement command, long lastRevision, out ParsedScreenStatus? status)
	{
		status = null;
		// The revision must be an Int64 of at least 1 and above lastRevision. With lastRevision 5,
		// a revision of 5 is rejected and 6 is accepted.
		if (!command.TryGetProperty("revision", out JsonElement revisionElement)
			|| revisionElement.ValueKind != JsonValueKind.Number
			|| !revisionElement.TryGetInt64(out long revision)
			|| revision <= lastRevision
			|| revision < 1)
		{
			return false;
		}
		string[] allowedProperties =
		{
			"type", "schemaVersion", "phase", "generation", "frameId", "lanes",
			"usableWordCount", "reason", "revision"
		};
		// Any property outside this list rejects the whole message.
		if (command.EnumerateObject().Any(property => !allowedProperties.Contains(property.Name, StringComparer.Ordinal)))
		{
			return false;
		}
		// The generation must lie between 0 and 2^53-1, the largest integer a double holds
		// exactly.
		if (Text(command, "schemaVersion", 64) != "intellisense_screen_status_v1"
			|| !command.TryGetProperty("generation", out JsonElement generationElement)
			|| generationElement.ValueKind != JsonValueKind.Number
			|| !generationElement.TryGetInt64(out long generation)
			|| generation < 0
			|| generation > 9_007_199_254_740_991L)
		{
			return false;
		}
		// Exactly three lane entries are required. A wrong key leaves one of the three reads null,
		// which ValidScreenLane rejects.
		if (!command.TryGetProperty("lanes", out JsonElement lanesElement)
			|| lanesElement.ValueKind != JsonValueKind.Object
			|| lanesElement.EnumerateObject().Count() != 3)
		{
			return false;
		}
		string? appLane = Text(lanesElement, "appText", 32);
		string? screenLane = Text(lanesElement, "screenText", 32);
		string? combineLane = Text(lanesElement, "combine", 32);
		if (!ValidScreenLane(appLane) || !ValidScreenLane(screenLane) || !ValidScreenLane(combineLane))
		{
			return false;
		}
		// frameId may be absent or null; otherwise Text must read it within 128 characters.
		if (command.TryGetProperty("frameId", out JsonElement frameElement)
			&& frameElement.ValueKind != JsonValueKind.Null
			&& Text(command, "frameId", 128) is null)
		{
			return false;
		}
		string? reason = null;
		if (command.TryGetProperty("reason", out JsonElement reasonElement)
			&& reasonElement.ValueKind != JsonValueKind.Null)
		{
			reason = Text(command, "reason", 64);
			if (reason is not ("SCREEN_CHANGED" or "APP_TEXT_UNAVAILABLE" or "SCREEN_TEXT_UNAVAILABLE"
				or "PROCESSING_TIMED_OUT" or "PROCESSING_UNAVAILABLE" or "CAPTURE_UNAVAILABLE"))
			{
				return false;
			}
		}
		string? phase = Text(command, "phase", 32);
		if (phase is not ("SETTLING" or "READING_APP" or "UNAVAILABLE" or "READING_SCREEN" or "COMBINING" or "READY" or "LIMITED"))
		{
			return false;
		}
		int? wordCount = null;
		// Counts from 0 to 1,000,000 are accepted, then clamped, so 12000 is reported as 9999. An
		// absent count is allowed except in READY.
		if (command.TryGetProperty("usableWordCount", out JsonElement wordElement))
		{
			if (wordElement.ValueKind != JsonValueKind.Number || !wordElement.TryGetInt32(out int parsed) || parsed < 0 || parsed > 1_000_000)
			{
				return false;
			}
			wordCount = Math.Min(parsed, 9_999);
		}
		if (phase == "READY" && wordCount is null)
		{
			return false;
		}
		status = new ParsedScreenStatus(revision, phase!, wordCount, appLane!, screenLane!, combineLane!, reason);
		return true;
	}

	private static bool ValidScreenLane(string? value) =>
		value is "WAITING" or "WORKING" or "READY" or "NOT_NEEDED" or "LIMITED";

	internal bool CompanionVisible => predictionStrip.CompanionVisible;

	internal void SetCompanionVisible(bool visible)
	{
		predictionStrip.SetCompanionVisible(visible, true);
	}

	private bool CanContinuePrepared(PreparedSuggestion candidate)
	{
		// The same guard as prepare, but the transport deadline is not checked.
		return PrepareGuardReason(candidate, includeTransportDeadline: false) is null;
	}

	/// <summary>
	/// Returns the first failing check's reason, or null when the hold may apply. The selection
	/// must be collapsed at the caret, so start, end and caret are all equal.
	/// </summary>
	private string? TypingHoldGuardReason(TypingHold hold)
	{
		if (paused)
		{
			return "hold_paused";
		}
		if (hold.ExpectedSelectionStart != hold.ExpectedSelectionEnd || hold.ExpectedSelectionEnd != hold.ExpectedCaret)
		{
			return "hold_selection_mismatch";
		}
		if (hold.ProviderKind == "KEYBOARD_SHADOW")
		{
			KeyboardEpochTarget? currentKeyboard = CurrentKeyboardTarget();
			// A keyboard hold must match the grounded keyboard epoch in target, surface, epoch id,
			// base revision and operation sequence.
			if (currentKeyboard is null || !keyboardEpoch.IsGrounded || !keyboardEpoch.SameTarget(currentKeyboard))
			{
				return "hold_keyboard_unavailable";
			}
			if (hold.SurfaceId != KeyboardSurfaceId() || hold.FieldEpoch != keyboardEpoch.EpochId)
			{
				return "hold_keyboard_identity";
			}
			if (hold.BaseWritingRevision != keyboardEpoch.BaseRevision || hold.SpeculativeOperationSequence != keyboardEpoch.OperationSequence)
			{
				return "hold_keyboard_revision";
			}
			// The caret must sit at the end of the keyboard tail, e.g. tail "hel" needs
			// ExpectedCaret 3.
			if (hold.ExpectedCaret != keyboardEpoch.Tail.Length)
			{
				return "hold_keyboard_caret";
			}
			return null;
		}
		// Any other provider must be FOCUSED_UIA with a full-writing target, whose window, focus,
		// identity, revision and caret still match.
		if (hold.ProviderKind != "FOCUSED_UIA" || current is not { FullWriting: true })
		{
			return "hold_surface_unavailable";
		}
		nint foreground = NativeMethods.GetForegroundWindow();
		if (foreground.ToInt64() != current.ForegroundHwnd || NativeMethods.ForegroundFocus(foreground).ToInt64() != current.NativeFocusHwnd)
		{
			return "hold_focus_changed";
		}
		if (hold.ApplicationId != current.ApplicationId
			|| hold.ResourceId != current.ResourceId
			|| hold.SurfaceId != currentSurfaceId
			|| hold.FieldEpoch != fieldEpoch)
		{
			return "hold_surface_identity";
		}
		if (hold.BaseWritingRevision != writingRevision || hold.ExpectedCaret != current.Caret)
		{
			return "hold_surface_revision";
		}
		return null;
	}

	private string? ProjectedSuccessorGuardReason(PreparedSuggestion parent, string acceptedLiteralId, PreparedSuggestion successor)
	{
		// The accepted literal must exist in the parent, a keyboard target must be present and the
		// epoch must accept ownership; only then is the hop to the successor checked.
		PreparedCandidate? accepted = parent.Candidates.FirstOrDefault(item => item.LiteralId == acceptedLiteralId);
		KeyboardEpochTarget? currentKeyboard = CurrentKeyboardTarget();
		bool manualKeyboardProjection = PostAcceptanceVisualProjectionOwns(parent.SuggestionId);
		if (accepted is null
			|| currentKeyboard is null
			|| keyboardEpoch.ActionOwnershipRejectionReason(parent, accepted, currentKeyboard, manualKeyboardProjection) is not null)
		{
			return "successor_parent";
		}
		return SuccessorTapeHopGuardReason(
			parent,
			acceptedLiteralId,
			keyboardEpoch.Tail,
			successor,
			out _);
	}

	private bool TryParseSuccessorTapes(
		JsonElement command,
		PreparedSuggestion parent,
		out Dictionary<string, IReadOnlyList<PreparedSuggestion>> tapes)
	{
		tapes = new Dictionary<string, IReadOnlyList<PreparedSuggestion>>();
		// Returns false only when "successors" is absent. Otherwise it returns true, with an empty
		// set if parsing yields null or any entry fails a guard, so admission is all or nothing.
		if (!command.TryGetProperty("successors", out _))
		{
			return false;
		}
		IReadOnlyList<ParsedSuccessorTape>? parsedTapes = ParseSuccessorTapeEntries(command);
		if (parsedTapes is null)
		{
			return true;
		}
		// One timestamp is used for the expiry checks of all entries.
		double admittedAt = MonotonicMs();
		foreach (ParsedSuccessorTape entry in parsedTapes)
		{
			IReadOnlyList<PreparedSuggestion> suggestions = entry.Suggestions;
			int acceptedIndex = parent.Candidates.ToList()
				.FindIndex(candidate => candidate.LiteralId.Equals(entry.AcceptedLiteralId, StringComparison.Ordinal));
			// A tape that repeats the parent's own id, or holds an expired item, empties every
			// tape.
			if (suggestions.Any(item => item.SuggestionId == parent.SuggestionId
				|| PrepareTransportExpired(includeTransportDeadline: true, admittedAt, item.ExpiresAtMonotonicMs)))
			{
				tapes.Clear();
				return true;
			}
			// Candidates at index 2 or later may carry only a single-step tape. For example, index
			// 2 with two suggestions is rejected, while index 1 with three is allowed.
			if (acceptedIndex < 0 || (acceptedIndex >= 2 && suggestions.Count > 1))
			{
				tapes.Clear();
				return true;
			}
			// The first successor is checked as a projected hop from the parent; then the whole
			// tape is checked against the keyboard tail.
			if (ProjectedSuccessorGuardReason(parent, entry.AcceptedLiteralId, suggestions[0]) is not null)
			{
				tapes.Clear();
				return true;
			}
			if (SuccessorTapeGuardReason(parent, entry.AcceptedLiteralId, keyboardEpoch.Tail, suggestions) is not null)
			{
				tapes.Clear();
				return true;
			}
			// A repeated accepted literal id overwrites the earlier tape.
			tapes[entry.AcceptedLiteralId] = suggestions;
		}
		return true;
	}
}
