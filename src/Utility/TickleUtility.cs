/*
 * Checks whether a colonist may start or keep tickling another pawn, decides how the target
 * reacts, and applies the results. All state lives on the two pawns: a being-tickled hediff, a
 * fatigue hediff whose severity holds a level from 1 to 5 in steps of 0.2, mood and opinion
 * memories, and guest or need values. CanStartTickleJob gates the start. StartBeingTickledJob then
 * marks the target with the being-tickled hediff and may force it into a restrained job.
 * CanContinueTickleJob and CanContinueBeingTickledJob re-check each side while the tickle runs.
 * ResolveAndApplyTickleOutcome rolls a relationship-based outcome, worsens it by fatigue, then
 * applies thoughts, fatigue, captive effects and the actor's joy.
 */
using System.Collections.Generic;
using RimWorld;
using TickleYourPawn.DefOfs;
using Verse;
using Verse.AI;

namespace TickleYourPawn.Utility
{
    /// <summary>
    /// Holds no state of its own, so each method works only from what is on the pawns and in
    /// TickleSettingsUtility at the moment of the call.
    /// </summary>
    public static class TickleUtility
    {
        /// <summary>
        /// Consciousness must be strictly above this value, so a pawn at exactly 0.15 counts as
        /// unconscious in IsConscious.
        /// </summary>
        private const float ConsciousnessRequired = 0.15f;
        /// <summary>
        /// Moving capacity at or below this value makes IsLikelyRestrained report true; for example
        /// 0.2 counts but 0.21 does not.
        /// </summary>
        private const float RestrainedMovingThreshold = 0.2f;
        /// <summary>
        /// Each fatigue level adds this much severity to the fatigue hediff, so level 3 maps to
        /// 0.6.
        /// </summary>
        private const float TickleFatigueSeverityStep = 0.2f;
        /// <summary>
        /// Top fatigue level; it maps to severity 1 and caps the increment in
        /// ApplyTickledFatigueHediff.
        /// </summary>
        private const int TickleFatigueMaxLevel = 5;
        /// <summary>
        /// Tolerance for float rounding when severity is turned back into a level, so 0.5995 and
        /// 0.6000001 both read as level 3.
        /// </summary>
        private const float SeverityEpsilon = 0.001f;

        /// <summary>
        /// Runs its checks in a fixed order and stops at the first failure, leaving a short English
        /// reason in reason; on success reason stays null. With AllowAnyTickleTargets on, the
        /// target's humanlike, consciousness and hostility checks are skipped. The actor must still
        /// be a player-controlled humanlike who can move and manipulate.
        /// </summary>
        public static bool CanStartTickleJob(Pawn actor, Pawn target, out string reason)
        {
            reason = null;

            // If the actor fails, the target is not checked, so reason names the actor only.
            if (!BasicPawnChecks(actor, "actor", out reason))
            {
                return false;
            }

            if (!BasicPawnChecks(target, "target", out reason))
            {
                return false;
            }

            if (actor == target)
            {
                reason = "self target";
                return false;
            }

            if (actor.jobs == null)
            {
                reason = "actor has no job tracker";
                return false;
            }

            if (target.jobs == null)
            {
                reason = "target has no job tracker";
                return false;
            }

            if (actor.RaceProps == null || !actor.RaceProps.Humanlike)
            {
                reason = "actor is not humanlike";
                return false;
            }

            if (!TickleSettingsUtility.AllowAnyTickleTargets)
            {
                if (target.RaceProps == null || !target.RaceProps.Humanlike)
                {
                    reason = "target is not humanlike";
                    return false;
                }
            }

            if (!IsPlayerControlledActor(actor))
            {
                reason = "actor is not player controlled";
                return false;
            }

            if (!PawnCanMoveAndManipulate(actor))
            {
                reason = "actor cannot move or manipulate";
                return false;
            }

            // Consciousness and hostility are enforced only while AllowAnyTickleTargets is off.
            if (!TickleSettingsUtility.AllowAnyTickleTargets && !IsConscious(target))
            {
                reason = "target is not conscious";
                return false;
            }

            if (!TickleSettingsUtility.AllowAnyTickleTargets && IsHostilePair(actor, target))
            {
                reason = "target is hostile";
                return false;
            }

            // Only a target at level 5 is blocked here, and only when AllowMaxFatigueTargets is
            // off; lower fatigue never blocks a start.
            if (IsTickleFatigueMaxed(target) && !TickleSettingsUtility.AllowMaxFatigueTargets)
            {
                reason = "target has maximum tickle fatigue";
                return false;
            }

            // The check runs twice: once against the target's current job, and once against an
            // active being-tickled hediff. The second is needed because the hediff can be present
            // while the target kept its own job after StartBeingTickledJob preserved it.
            if (target.CurJobDef == TYP_JobDefOf.TYP_BeingTickled)
            {
                reason = "target is already being tickled";
                return false;
            }

            if (HasActiveBeingTickledHediff(target))
            {
                reason = "target is already being tickled";
                return false;
            }

            // Touch requires a path to a cell touching the target; Danger.Deadly allows the path
            // through any danger level.
            if (!ReachabilityUtility.CanReach(actor, target, PathEndMode.Touch, Danger.Deadly))
            {
                reason = "target is not reachable";
                return false;
            }

            return true;
        }
        /// <summary>
        /// Makes the same checks as CanStartTickleJob, except for max fatigue and
        /// already-being-tickled. Once the tickle runs, the target carries the being-tickled hediff
        /// and possibly the TYP_BeingTickled job, and those checks would fail on every re-check.
        /// Some reason texts differ from the start version.
        /// </summary>
        public static bool CanContinueTickleJob(Pawn actor, Pawn target, out string reason)
        {
            reason = null;

            if (!BasicPawnChecks(actor, "actor", out reason))
            {
                return false;
            }

            if (!BasicPawnChecks(target, "target", out reason))
            {
                return false;
            }

            if (actor == target)
            {
                reason = "self target";
                return false;
            }

            // A missing tracker on either pawn fails with one combined reason.
            if (actor.jobs == null || target.jobs == null)
            {
                reason = "missing job tracker";
                return false;
            }

            if (actor.RaceProps == null || !actor.RaceProps.Humanlike)
            {
                reason = "actor is not humanlike";
                return false;
            }

            if (!TickleSettingsUtility.AllowAnyTickleTargets)
            {
                if (target.RaceProps == null || !target.RaceProps.Humanlike)
                {
                    reason = "pawn is not humanlike";
                    return false;
                }
            }

            if (!IsPlayerControlledActor(actor))
            {
                reason = "actor is not player controlled";
                return false;
            }

            if (!PawnCanMoveAndManipulate(actor))
            {
                reason = "actor cannot move or manipulate";
                return false;
            }

            if (!TickleSettingsUtility.AllowAnyTickleTargets && !IsConscious(target))
            {
                reason = "target is not conscious";
                return false;
            }

            if (!TickleSettingsUtility.AllowAnyTickleTargets && IsHostilePair(actor, target))
            {
                reason = "target is hostile";
                return false;
            }

            // Reachability is checked again, so a target that moves out of reach or behind a
            // closed path ends the check with false.
            if (!ReachabilityUtility.CanReach(actor, target, PathEndMode.Touch, Danger.Deadly))
            {
                reason = "target is not reachable";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks a base outcome from relationships, then worsens it by a random shift drawn from
        /// the target's current fatigue level. Example: a Playful base (rank 1) on a target at
        /// fatigue 3 shifts by 2 with 20% chance, giving Annoyed (rank 3), or by 3 otherwise,
        /// giving Humiliated (rank 4). A null pawn yields Playful without any roll.
        /// </summary>
        public static TickleOutcome ResolveTickleOutcome(Pawn actor, Pawn target)
        {
            if (actor == null || target == null)
            {
                return TickleOutcome.Playful;
            }

            TickleOutcome outcome = ResolveBaseOutcome(actor, target);

            // Fatigue is read before this tickle adds its own level, so the first tickle on a
            // fresh target is never shifted.
            int fatigueLevel = GetTickleFatigueLevel(target);
            if (fatigueLevel <= 0)
            {
                return outcome;
            }

            int negativeShift = NegativeShiftForFatigueLevel(fatigueLevel);
            return ShiftOutcomeNegative(outcome, negativeShift);
        }

        /// <summary>
        /// Does nothing unless the pair still passes CanContinueTickleJob. The order matters.
        /// ApplyThoughtDefSettings runs before any thought def is used. The outcome is rolled on
        /// the fatigue level from before this tickle. The fatigue hediff is raised before captive
        /// effects, so those use the newly applied level.
        /// </summary>
        public static void ResolveAndApplyTickleOutcome(Pawn actor, Pawn target)
        {
            if (!CanContinueTickleJob(actor, target, out _))
            {
                return;
            }

            TickleSettingsUtility.ApplyThoughtDefSettings();

            TickleOutcome outcome = ResolveTickleOutcome(actor, target);

            var moodThoughtDef = MoodThoughtForOutcome(outcome);
            var opinionThoughtDef = OpinionThoughtForOutcome(outcome);

            // Holds the level reached after this tickle, from 1 to 5, or 0 if the fatigue hediff
            // could not be made. A 0 later zeroes the captive multiplier, so captives get no
            // progress.
            int appliedFatigueLevel = ApplyTickledFatigueHediff(target);

            ApplyMoodMemory(target, moodThoughtDef);
            ApplyOpinionMemory(target, actor, opinionThoughtDef);

            ApplyCaptiveProgressEffect(target, actor, outcome, appliedFatigueLevel);

            // The actor's joy is scaled by how many TickledSomeone memories they already hold,
            // counted before this tickle adds one.
            ApplyActorTickleReward(actor);

            AddTicklePlayLogEntry(actor, target);

            ShowOutcomeMessage(actor, target, outcome);
        }

        /// <summary>
        /// Always refreshes the being-tickled hediff first. It then forces the target into
        /// TYP_BeingTickled with InterruptForced, except in three cases: the setting preserves all
        /// target jobs, a compatibility def matches the target's hediffs or current job, or the
        /// target is already in that job. A preserved target keeps doing its own job while still
        /// carrying the hediff.
        /// </summary>
        public static void StartBeingTickledJob(Pawn actor, Pawn target)
        {
            if (actor == null || target == null || target.jobs == null)
            {
                return;
            }

            // The new job's target is the actor; it is built here but started only if no early
            // return below applies.
            Job restrainedJob = new Job(TYP_JobDefOf.TYP_BeingTickled, actor);

            RefreshBeingTickledHediff(actor, target);

            if (TickleSettingsUtility.PreserveTargetJobAlways)
            {
                return;
            }

            if (ShouldPreserveTargetCurrentJobFromCompatibility(target))
            {
                return;
            }

            // Starting the same job again would interrupt the one already running, so an existing
            // being-tickled job is left alone.
            if (target.CurJobDef == TYP_JobDefOf.TYP_BeingTickled)
            {
                return;
            }

            target.jobs.StartJob(restrainedJob, JobCondition.InterruptForced, null, false, true);
        }
        /// <summary>
        /// Ensures the target has a being-tickled hediff, creating one at severity 1 if missing,
        /// then passes the current actor to its HediffComp_BeingTickled. Returns quietly if the def
        /// is not loaded or the hediff cannot be made.
        /// </summary>
        public static void RefreshBeingTickledHediff(Pawn actor, Pawn target)
        {
            if (actor == null || target == null || target.health == null || target.health.hediffSet == null || TYP_HediffDefOf.TYP_Hediff_BeingTickled == null)
            {
                return;
            }

            Hediff hediff = target.health.hediffSet.GetFirstHediffOfDef(TYP_HediffDefOf.TYP_Hediff_BeingTickled);
            if (hediff == null)
            {
                hediff = HediffMaker.MakeHediff(TYP_HediffDefOf.TYP_Hediff_BeingTickled, target);
                if (hediff == null)
                {
                    return;
                }

                hediff.Severity = 1f;
                target.health.AddHediff(hediff);
            }

            // Runs for both a new and an existing hediff, passing the current actor each time.
            var beingTickledComp = hediff.TryGetComp<HediffComp_BeingTickled>();
            if (beingTickledComp != null)
            {
                beingTickledComp.Refresh(actor);
            }
        }

        /// <summary>
        /// Removes the being-tickled hediff only when it belongs to this actor or cannot be tied to
        /// an ongoing tickle. That covers no comp, no actor given, no actor recorded, or an invalid
        /// tickle state. If the comp records a different actor and its state is still valid, the
        /// hediff stays, so that actor's tickle is not cut short.
        /// </summary>
        public static void EndBeingTickled(Pawn actor, Pawn target)
        {
            if (target == null || target.health == null || target.health.hediffSet == null || TYP_HediffDefOf.TYP_Hediff_BeingTickled == null)
            {
                return;
            }

            Hediff hediff = target.health.hediffSet.GetFirstHediffOfDef(TYP_HediffDefOf.TYP_Hediff_BeingTickled);
            if (hediff == null)
            {
                return;
            }

            var beingTickledComp = hediff.TryGetComp<HediffComp_BeingTickled>();
            if (beingTickledComp == null || actor == null || beingTickledComp.Actor == null || beingTickledComp.Actor == actor || !beingTickledComp.IsValidTickleState())
            {
                target.health.RemoveHediff(hediff);
            }
        }
        /// <summary>
        /// Re-checks from the target's side. Both pawns must pass the basic checks and differ, and,
        /// unless AllowAnyTickleTargets is on, the target must be conscious and not hostile. It
        /// also fails once the actor's current job is no longer TYP_TicklePawn aimed at this
        /// target, so the target's side can tell when the actor has stopped.
        /// </summary>
        public static bool CanContinueBeingTickledJob(Pawn target, Pawn actor, out string reason)
        {
            reason = null;

            // The target is checked first; if it fails, the actor is not checked and reason names
            // the target.
            if (!BasicPawnChecks(target, "target", out reason) || !BasicPawnChecks(actor, "actor", out reason))
            {
                return false;
            }

            if (actor == target)
            {
                reason = "self target";
                return false;
            }

            if (!TickleSettingsUtility.AllowAnyTickleTargets && !IsConscious(target))
            {
                reason = "target is not conscious";
                return false;
            }

            if (!TickleSettingsUtility.AllowAnyTickleTargets && IsHostilePair(actor, target))
            {
                reason = "target is hostile";
                return false;
            }

            if (!ActorIsCurrentlyTicklingTarget(actor, target))
            {
                reason = "actor is no longer tickling target";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true for a conscious pawn that is a captive, is downed, can barely move, or
        /// carries a hediff that lowers Moving. An unconscious pawn returns false before any of
        /// these checks, even if it is a prisoner or downed.
        /// </summary>
        public static bool IsLikelyRestrained(Pawn pawn)
        {
            if (pawn == null || pawn.Dead || pawn.health == null || pawn.health.capacities == null)
            {
                return false;
            }

            if (!IsConscious(pawn))
            {
                return false;
            }

            if (IsPrisonerOrSlave(pawn))
            {
                return true;
            }

            if (pawn.Downed)
            {
                return true;
            }

            // Example: a pawn not capable of Moving, or with Moving at 0.2 or less, counts as
            // restrained; a pawn at 0.5 falls through to the hediff scan.
            float movingLevel = pawn.health.capacities.GetLevel(PawnCapacityDefOf.Moving);
            if (!pawn.health.capacities.CapableOf(PawnCapacityDefOf.Moving) || movingLevel <= RestrainedMovingThreshold)
            {
                return true;
            }

            return HasMovingReducingHediff(pawn);
        }
        /// <summary>
        /// True if any hediff on the target, or the target's current job def name, matches an entry
        /// in any loaded TYP_CompatibilityDef.
        /// </summary>
        private static bool ShouldPreserveTargetCurrentJobFromCompatibility(Pawn target)
        {
            if (target == null)
            {
                return false;
            }

            if (HasPreservedTargetJobHediff(target))
            {
                return true;
            }

            JobDef targetJob = target.CurJobDef;
            return targetJob != null && IsPreserveTargetJobDefName(targetJob.defName);
        }

        private static bool HasPreservedTargetJobHediff(Pawn pawn)
        {
            if (pawn == null || pawn.health == null || pawn.health.hediffSet == null || pawn.health.hediffSet.hediffs == null)
            {
                return false;
            }

            var hediffs = pawn.health.hediffSet.hediffs;
            for (int i = 0; i < hediffs.Count; i++)
            {
                Hediff hediff = hediffs[i];
                if (hediff != null && hediff.def != null && IsPreserveTargetJobHediffDefName(hediff.def.defName))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsPreserveTargetJobHediffDefName(string defName)
        {
            return CompatibilityDefNameMatches(defName, true);
        }

        private static bool IsPreserveTargetJobDefName(string defName)
        {
            return CompatibilityDefNameMatches(defName, false);
        }

        /// <summary>
        /// Scans every loaded TYP_CompatibilityDef; hediffList chooses between the hediff name
        /// lists and the job name lists. For each def it tries an exact name match, then a
        /// substring match, and the first hit in any def returns true. Comparisons are
        /// case-sensitive, so a fragment "Abc" matches "XAbcY" but not "xabcy".
        /// </summary>
        private static bool CompatibilityDefNameMatches(string defName, bool hediffList)
        {
            if (defName == null)
            {
                return false;
            }

            List<TYP_CompatibilityDef> compatibilityDefs = DefDatabase<TYP_CompatibilityDef>.AllDefsListForReading;
            if (compatibilityDefs == null)
            {
                return false;
            }

            for (int i = 0; i < compatibilityDefs.Count; i++)
            {
                TYP_CompatibilityDef compatibilityDef = compatibilityDefs[i];
                if (compatibilityDef == null)
                {
                    continue;
                }

                List<string> exactNames = hediffList ? compatibilityDef.preserveTargetJobHediffDefNames : compatibilityDef.preserveTargetJobDefNames;
                if (ListContains(exactNames, defName))
                {
                    return true;
                }

                List<string> containsNames = hediffList ? compatibilityDef.preserveTargetJobHediffDefNameContains : compatibilityDef.preserveTargetJobDefNameContains;
                if (ListContainsPartial(containsNames, defName))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ListContains(List<string> values, string value)
        {
            return values != null && value != null && values.Contains(value);
        }

        /// <summary>
        /// Substring test of value against each entry. Null or empty entries are skipped, because
        /// string.Contains with an empty string is true for every value and would make any def name
        /// match.
        /// </summary>
        private static bool ListContainsPartial(List<string> values, string value)
        {
            if (values == null || value == null)
            {
                return false;
            }

            for (int i = 0; i < values.Count; i++)
            {
                string match = values[i];
                if (!string.IsNullOrEmpty(match) && value.Contains(match))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A hediff without the comp counts as active. With the comp, IsValidTickleState decides,
        /// so a hediff whose comp reports an invalid state does not block a new tickle.
        /// </summary>
        private static bool HasActiveBeingTickledHediff(Pawn pawn)
        {
            Hediff hediff = GetBeingTickledHediff(pawn);
            if (hediff == null)
            {
                return false;
            }

            var beingTickledComp = hediff.TryGetComp<HediffComp_BeingTickled>();
            return beingTickledComp == null || beingTickledComp.IsValidTickleState();
        }

        private static Hediff GetBeingTickledHediff(Pawn pawn)
        {
            if (pawn == null || pawn.health == null || pawn.health.hediffSet == null || TYP_HediffDefOf.TYP_Hediff_BeingTickled == null)
            {
                return null;
            }

            return pawn.health.hediffSet.GetFirstHediffOfDef(TYP_HediffDefOf.TYP_Hediff_BeingTickled);
        }

        /// <summary>
        /// Linear scan comparing exact, case-sensitive def names; a null pawn, collection or name
        /// gives false.
        /// </summary>
        private static bool HasHediffByDefName(Pawn pawn, string defName)
        {
            if (pawn == null || pawn.health == null || pawn.health.hediffSet == null || pawn.health.hediffSet.hediffs == null || defName == null)
            {
                return false;
            }

            var hediffs = pawn.health.hediffSet.hediffs;
            for (int i = 0; i < hediffs.Count; i++)
            {
                Hediff hediff = hediffs[i];
                if (hediff != null && hediff.def != null && hediff.def.defName == defName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks null, destroyed, not spawned, dead and no map in that order, and the first
        /// failure wins. The role is prefixed to the reason, for example "target is not spawned".
        /// </summary>
        private static bool BasicPawnChecks(Pawn pawn, string role, out string reason)
        {
            reason = null;

            if (pawn == null)
            {
                reason = role + " is null";
                return false;
            }

            if (pawn.Destroyed)
            {
                reason = role + " is destroyed";
                return false;
            }

            if (!pawn.Spawned)
            {
                reason = role + " is not spawned";
                return false;
            }

            if (pawn.Dead)
            {
                reason = role + " is dead";
                return false;
            }

            if (pawn.Map == null)
            {
                reason = role + " has no map";
                return false;
            }

            return true;
        }

        private static bool IsPlayerControlledActor(Pawn actor)
        {
            if (actor == null)
            {
                return false;
            }

            return actor.IsColonistPlayerControlled;
        }

        /// <summary>
        /// Needs both Moving and Manipulation capability plus consciousness above 0.15; any one
        /// missing gives false.
        /// </summary>
        private static bool PawnCanMoveAndManipulate(Pawn pawn)
        {
            if (pawn == null || pawn.health == null || pawn.health.capacities == null)
            {
                return false;
            }

            return pawn.health.capacities.CapableOf(PawnCapacityDefOf.Moving)
                && pawn.health.capacities.CapableOf(PawnCapacityDefOf.Manipulation)
                && IsConscious(pawn);
        }

        private static bool IsConscious(Pawn pawn)
        {
            if (pawn == null || pawn.health == null || pawn.health.capacities == null)
            {
                return false;
            }

            // Strict comparison: a level of exactly 0.15 fails.
            return pawn.health.capacities.GetLevel(PawnCapacityDefOf.Consciousness) > ConsciousnessRequired;
        }

        /// <summary>
        /// Returns 0 when either pawn or the relations tracker is missing. In ResolveBaseOutcome
        /// that 0 falls below the threshold of 20 and leads to Conflicted.
        /// </summary>
        private static int GetOpinionSafe(Pawn pawn, Pawn other)
        {
            if (pawn == null || other == null || pawn.relations == null)
            {
                return 0;
            }

            return pawn.relations.OpinionOf(other);
        }

        /// <summary>
        /// Counts only direct Lover, Fiance or Spouse relations from pawn to other.
        /// </summary>
        private static bool IsRomanticPartner(Pawn pawn, Pawn other)
        {
            if (pawn == null || other == null || pawn.relations == null)
            {
                return false;
            }

            return pawn.relations.DirectRelationExists(PawnRelationDefOf.Lover, other)
                || pawn.relations.DirectRelationExists(PawnRelationDefOf.Fiance, other)
                || pawn.relations.DirectRelationExists(PawnRelationDefOf.Spouse, other);
        }

        /// <summary>
        /// Looks the trait up by def name on each call and fails quietly; if no def named Masochist
        /// is loaded, no pawn counts as masochist.
        /// </summary>
        private static bool HasMasochistTrait(Pawn pawn)
        {
            if (pawn == null || pawn.story == null || pawn.story.traits == null)
            {
                return false;
            }

            TraitDef masochistTrait = DefDatabase<TraitDef>.GetNamedSilentFail("Masochist");
            return masochistTrait != null && pawn.story.traits.HasTrait(masochistTrait);
        }

        private static bool IsPrisonerOrSlave(Pawn pawn)
        {
            if (pawn == null)
            {
                return false;
            }

            return pawn.IsPrisoner || pawn.IsSlave;
        }

        /// <summary>
        /// Hostility in either direction counts, so a one-sided hostile relation still blocks the
        /// tickle or humiliates the target.
        /// </summary>
        private static bool IsHostilePair(Pawn actor, Pawn target)
        {
            if (actor == null || target == null)
            {
                return false;
            }

            return GenHostility.HostileTo(actor, target)
                || GenHostility.HostileTo(target, actor);
        }

        /// <summary>
        /// True only while the actor's current job is TYP_TicklePawn and its TargetIndex.A pawn is
        /// this target; any other current job gives false.
        /// </summary>
        public static bool ActorIsCurrentlyTicklingTarget(Pawn actor, Pawn target)
        {
            if (actor == null || target == null || actor.CurJob == null || actor.CurJob.def != TYP_JobDefOf.TYP_TicklePawn)
            {
                return false;
            }

            return actor.CurJob.GetTarget(TargetIndex.A).Pawn == target;
        }

        /// <summary>
        /// Walks each hediff's capacity modifiers for Moving and treats any negative offset, a
        /// postFactor below 1, or a setMax from 0 up to just below 1 as reducing. Example: a setMax
        /// of 0.5 counts, while a negative setMax or one of 1 or more is ignored. Raising modifiers
        /// on other hediffs are not weighed against it.
        /// </summary>
        private static bool HasMovingReducingHediff(Pawn pawn)
        {
            if (pawn == null || pawn.health == null || pawn.health.hediffSet == null)
            {
                return false;
            }

            var hediffs = pawn.health.hediffSet.hediffs;
            if (hediffs == null)
            {
                return false;
            }

            for (int i = 0; i < hediffs.Count; i++)
            {
                Hediff hediff = hediffs[i];
                if (hediff == null || hediff.CapMods == null)
                {
                    continue;
                }

                List<PawnCapacityModifier> capMods = hediff.CapMods;
                for (int j = 0; j < capMods.Count; j++)
                {
                    PawnCapacityModifier mod = capMods[j];
                    if (mod == null || mod.capacity != PawnCapacityDefOf.Moving)
                    {
                        continue;
                    }

                    if (mod.offset < 0f || mod.postFactor < 1f || (mod.setMax >= 0f && mod.setMax < 1f))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Precedence is fixed. A captive target or a hostile pair gives Humiliated first, so even
        /// a captive lover is humiliated. Next, a romantic partner enjoys it. Next, a masochist
        /// whose opinion of the actor is 20 or more gets a coin flip between Enjoyed and Playful.
        /// Otherwise opinion 20 or more gives Playful, and everything else, including 19 or missing
        /// relations, gives Conflicted. Annoyed and Torture are reachable only through the fatigue
        /// shift.
        /// </summary>
        private static TickleOutcome ResolveBaseOutcome(Pawn actor, Pawn target)
        {
            int opinion = GetOpinionSafe(target, actor);
            bool prisonerOrSlave = IsPrisonerOrSlave(target);
            bool hostilePair = IsHostilePair(actor, target);

            if (prisonerOrSlave || hostilePair)
            {
                return TickleOutcome.Humiliated;
            }

            if (IsRomanticPartner(target, actor))
            {
                return TickleOutcome.Enjoyed;
            }

            if (HasMasochistTrait(target) && opinion >= 20)
            {
                // Rand.Value lies in [0, 1), so this is an even split between Enjoyed and Playful.
                return Rand.Value < 0.5f ? TickleOutcome.Enjoyed : TickleOutcome.Playful;
            }

            if (opinion >= 20)
            {
                return TickleOutcome.Playful;
            }

            return TickleOutcome.Conflicted;
        }

        /// <summary>
        /// Adds the shift to the outcome's rank and caps it at Torture (5). Example: Conflicted (2)
        /// plus 4 gives 6, which is capped to 5, giving Torture.
        /// </summary>
        private static TickleOutcome ShiftOutcomeNegative(TickleOutcome outcome, int negativeShift)
        {
            int rank = OutcomeRank(outcome) + negativeShift;
            if (rank > OutcomeRank(TickleOutcome.Torture))
            {
                rank = OutcomeRank(TickleOutcome.Torture);
            }

            return OutcomeForRank(rank);
        }

        /// <summary>
        /// One Rand.Value roll picks between two shifts per level. Level 1 gives 0 (60%) or 1,
        /// level 2 gives 1 (30%) or 2, level 3 gives 2 (20%) or 3, and level 4 gives 3 (15%) or 4.
        /// Level 5 or above gives 4 with no roll consulted. From level 2 on, the outcome therefore
        /// drops at least one rank.
        /// </summary>
        private static int NegativeShiftForFatigueLevel(int fatigueLevel)
        {
            if (fatigueLevel <= 0)
            {
                return 0;
            }

            float roll = Rand.Value;
            if (fatigueLevel == 1)
            {
                return roll < 0.6f ? 0 : 1;
            }

            if (fatigueLevel == 2)
            {
                return roll < 0.3f ? 1 : 2;
            }

            if (fatigueLevel == 3)
            {
                return roll < 0.2f ? 2 : 3;
            }

            if (fatigueLevel == 4)
            {
                return roll < 0.15f ? 3 : 4;
            }

            return 4;
        }

        /// <summary>
        /// Ranks run from best (Enjoyed, 0) to worst (Torture, 5); an unlisted value ranks like
        /// Playful.
        /// </summary>
        private static int OutcomeRank(TickleOutcome outcome)
        {
            switch (outcome)
            {
                case TickleOutcome.Enjoyed:
                    return 0;
                case TickleOutcome.Playful:
                    return 1;
                case TickleOutcome.Conflicted:
                    return 2;
                case TickleOutcome.Annoyed:
                    return 3;
                case TickleOutcome.Humiliated:
                    return 4;
                case TickleOutcome.Torture:
                    return 5;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Inverse of OutcomeRank; ranks at or below 0 become Enjoyed, and 5 or above become
        /// Torture.
        /// </summary>
        private static TickleOutcome OutcomeForRank(int rank)
        {
            if (rank <= 0)
            {
                return TickleOutcome.Enjoyed;
            }

            if (rank == 1)
            {
                return TickleOutcome.Playful;
            }

            if (rank == 2)
            {
                return TickleOutcome.Conflicted;
            }

            if (rank == 3)
            {
                return TickleOutcome.Annoyed;
            }

            if (rank == 4)
            {
                return TickleOutcome.Humiliated;
            }

            return TickleOutcome.Torture;
        }

        /// <summary>
        /// Maps each outcome to the target's mood thought; Playful and any unlisted outcome use the
        /// Playful thought.
        /// </summary>
        private static ThoughtDef MoodThoughtForOutcome(TickleOutcome outcome)
        {
            switch (outcome)
            {
                case TickleOutcome.Enjoyed:
                    return TYP_ThoughtDefOf.TYP_Tickled_Enjoyed;
                case TickleOutcome.Annoyed:
                    return TYP_ThoughtDefOf.TYP_Tickled_Annoyed;
                case TickleOutcome.Humiliated:
                    return TYP_ThoughtDefOf.TYP_Tickled_Humiliated;
                case TickleOutcome.Torture:
                    return TYP_ThoughtDefOf.TYP_Tickled_Torture;
                case TickleOutcome.Conflicted:
                    return TYP_ThoughtDefOf.TYP_Tickled_Conflicted;
                default:
                    return TYP_ThoughtDefOf.TYP_Tickled_Playful;
            }
        }

        /// <summary>
        /// Same mapping for the opinion thought the target holds about the actor.
        /// </summary>
        private static ThoughtDef OpinionThoughtForOutcome(TickleOutcome outcome)
        {
            switch (outcome)
            {
                case TickleOutcome.Enjoyed:
                    return TYP_ThoughtDefOf.TYP_TickledOpinion_Enjoyed;
                case TickleOutcome.Annoyed:
                    return TYP_ThoughtDefOf.TYP_TickledOpinion_Annoyed;
                case TickleOutcome.Humiliated:
                    return TYP_ThoughtDefOf.TYP_TickledOpinion_Humiliated;
                case TickleOutcome.Torture:
                    return TYP_ThoughtDefOf.TYP_TickledOpinion_Torture;
                case TickleOutcome.Conflicted:
                    return TYP_ThoughtDefOf.TYP_TickledOpinion_Conflicted;
                default:
                    return TYP_ThoughtDefOf.TYP_TickledOpinion_Playful;
            }
        }

        /// <summary>
        /// Harsher outcomes give more captive progress: 0.3 for Enjoyed, 0.5 for Playful and
        /// unlisted values, 0.8 for Conflicted, and up to 2 for Torture.
        /// </summary>
        private static float CaptiveProgressOutcomeMultiplierForOutcome(TickleOutcome outcome)
        {
            switch (outcome)
            {
                case TickleOutcome.Enjoyed:
                    return 0.30f;
                case TickleOutcome.Annoyed:
                    return 1.00f;
                case TickleOutcome.Humiliated:
                    return 1.50f;
                case TickleOutcome.Torture:
                    return 2.00f;
                case TickleOutcome.Conflicted:
                    return 0.80f;
                default:
                    return 0.50f;
            }
        }

        /// <summary>
        /// Progress peaks at fatigue 3 (1.0) and falls off on either side, to 0.25 at levels 1 and
        /// 5. Any other level gives 0, which cancels the captive effect entirely.
        /// </summary>
        private static float CaptiveProgressMultiplierForFatigueLevel(int fatigueLevel)
        {
            switch (fatigueLevel)
            {
                case 1:
                    return 0.25f;
                case 2:
                    return 0.75f;
                case 3:
                    return 1.00f;
                case 4:
                    return 0.75f;
                case 5:
                    return 0.25f;
                default:
                    return 0.00f;
            }
        }

        /// <summary>
        /// Clears every tickle mood memory first so the target holds only the latest outcome's
        /// mood, then grants the new one.
        /// </summary>
        private static void ApplyMoodMemory(Pawn target, ThoughtDef thoughtDef)
        {
            if (target == null || thoughtDef == null)
            {
                return;
            }

            MemoryThoughtHandler memories = GetMemoryHandler(target);
            if (memories == null)
            {
                return;
            }

            RemoveExistingTickleMoodMemories(memories);
            memories.TryGainMemory(thoughtDef, null);
        }

        /// <summary>
        /// Grants an opinion memory tied to the actor without clearing earlier tickle opinion
        /// memories.
        /// </summary>
        private static void ApplyOpinionMemory(Pawn target, Pawn actor, ThoughtDef thoughtDef)
        {
            if (target == null || actor == null || thoughtDef == null)
            {
                return;
            }

            MemoryThoughtHandler memories = GetMemoryHandler(target);
            if (memories == null)
            {
                return;
            }

            memories.TryGainMemory(thoughtDef, actor, null);
        }

        /// <summary>
        /// Joy is ActorTickleJoyBase times a multiplier taken from the TickledSomeone memories
        /// already held, counted before this call adds another. Example: with 2 such memories the
        /// actor gains base × 0.8, and then a third memory is added. Nothing happens if the
        /// TickledSomeone def is not loaded.
        /// </summary>
        private static void ApplyActorTickleReward(Pawn actor)
        {
            if (actor == null || TYP_ThoughtDefOf.TYP_TickledSomeone == null)
            {
                return;
            }

            int recentTickleCount = CountActorTickledSomeoneMemories(actor);
            GainActorTickleJoy(actor, TickleSettingsUtility.ActorTickleJoyBase * ActorTickleJoyMultiplier(recentTickleCount));
            ApplyActorTickledSomeoneMemory(actor);
        }

        private static int CountActorTickledSomeoneMemories(Pawn actor)
        {
            MemoryThoughtHandler memories = GetMemoryHandler(actor);
            if (memories == null || TYP_ThoughtDefOf.TYP_TickledSomeone == null)
            {
                return 0;
            }

            return memories.NumMemoriesOfDef(TYP_ThoughtDefOf.TYP_TickledSomeone);
        }

        /// <summary>
        /// Falls by 0.1 per existing memory, from 1.0 down to a floor of 0.5 at 5 or more; for
        /// example, 3 memories give 0.7.
        /// </summary>
        private static float ActorTickleJoyMultiplier(int recentTickleCount)
        {
            if (recentTickleCount <= 0)
            {
                return 1.00f;
            }

            if (recentTickleCount == 1)
            {
                return 0.90f;
            }

            if (recentTickleCount == 2)
            {
                return 0.80f;
            }

            if (recentTickleCount == 3)
            {
                return 0.70f;
            }

            if (recentTickleCount == 4)
            {
                return 0.60f;
            }

            return 0.50f;
        }

        /// <summary>
        /// Non-positive amounts are skipped, so a joy base of 0 or less gives no joy.
        /// </summary>
        private static void GainActorTickleJoy(Pawn actor, float amount)
        {
            if (actor == null || actor.needs == null || actor.needs.joy == null || JoyKindDefOf.Social == null || amount <= 0f)
            {
                return;
            }

            actor.needs.joy.GainJoy(amount, JoyKindDefOf.Social);
        }

        private static void ApplyActorTickledSomeoneMemory(Pawn actor)
        {
            MemoryThoughtHandler memories = GetMemoryHandler(actor);
            if (memories == null || TYP_ThoughtDefOf.TYP_TickledSomeone == null)
            {
                return;
            }

            memories.TryGainMemory(TYP_ThoughtDefOf.TYP_TickledSomeone, null);
        }

        /// <summary>
        /// Null when the pawn lacks needs, a mood need or its thought handler; callers treat null
        /// as nothing to do.
        /// </summary>
        private static MemoryThoughtHandler GetMemoryHandler(Pawn pawn)
        {
            if (pawn == null || pawn.needs == null || pawn.needs.mood == null || pawn.needs.mood.thoughts == null)
            {
                return null;
            }

            return pawn.needs.mood.thoughts.memories;
        }
        /// <summary>
        /// Removes memories of all six tickle mood defs, skipping any def that is not loaded.
        /// </summary>
        private static void RemoveExistingTickleMoodMemories(MemoryThoughtHandler memories)
        {
            if (memories == null)
            {
                return;
            }

            RemoveMemoriesOfDefIfValid(memories, TYP_ThoughtDefOf.TYP_Tickled_Playful);
            RemoveMemoriesOfDefIfValid(memories, TYP_ThoughtDefOf.TYP_Tickled_Enjoyed);
            RemoveMemoriesOfDefIfValid(memories, TYP_ThoughtDefOf.TYP_Tickled_Annoyed);
            RemoveMemoriesOfDefIfValid(memories, TYP_ThoughtDefOf.TYP_Tickled_Humiliated);
            RemoveMemoriesOfDefIfValid(memories, TYP_ThoughtDefOf.TYP_Tickled_Torture);
            RemoveMemoriesOfDefIfValid(memories, TYP_ThoughtDefOf.TYP_Tickled_Conflicted);
        }

        private static void RemoveMemoriesOfDefIfValid(MemoryThoughtHandler memories, ThoughtDef thoughtDef)
        {
            if (memories == null || thoughtDef == null)
            {
                return;
            }

            memories.RemoveMemoriesOfDef(thoughtDef);
        }

        /// <summary>
        /// Raises the target's fatigue by one level and returns the new level. A missing hediff is
        /// created at level 1 (severity 0.2). An existing one is read back as a level, increased
        /// and capped at 5. Example: severity 0.6 reads as level 3 and becomes level 4 at severity
        /// 0.8; at severity 1.0 it stays at level 5. Each call resets the decay timer. Returns 0 if
        /// the def is not loaded or the hediff cannot be made.
        /// </summary>
        private static int ApplyTickledFatigueHediff(Pawn target)
        {
            if (target == null || target.health == null || target.health.hediffSet == null || TYP_HediffDefOf.TYP_Hediff_Tickled == null)
            {
                return 0;
            }

            Hediff existing = target.health.hediffSet.GetFirstHediffOfDef(TYP_HediffDefOf.TYP_Hediff_Tickled);
            if (existing == null)
            {
                Hediff hediff = HediffMaker.MakeHediff(TYP_HediffDefOf.TYP_Hediff_Tickled, target);
                if (hediff == null)
                {
                    return 0;
                }

                // Severity is set before AddHediff, so the hediff enters the set already at level
                // 1.
                hediff.Severity = SeverityForFatigueLevel(1);
                target.health.AddHediff(hediff);
                ResetTickledFatigueDecayTimer(hediff);
                return 1;
            }

            int currentFatigueLevel = GetTickleFatigueLevelFromSeverity(existing.Severity);
            int appliedFatigueLevel = currentFatigueLevel + 1;
            if (appliedFatigueLevel > TickleFatigueMaxLevel)
            {
                appliedFatigueLevel = TickleFatigueMaxLevel;
            }

            existing.Severity = SeverityForFatigueLevel(appliedFatigueLevel);
            ResetTickledFatigueDecayTimer(existing);
            return appliedFatigueLevel;
        }

        private static void ResetTickledFatigueDecayTimer(Hediff hediff)
        {
            if (hediff == null)
            {
                return;
            }

            HediffComp_TickledFatigueDecay fatigueDecay = hediff.TryGetComp<HediffComp_TickledFatigueDecay>();
            if (fatigueDecay != null)
            {
                fatigueDecay.ResetDecayTimer();
            }
        }
        /// <summary>
        /// The amount is the setting's base × the outcome multiplier × the fatigue multiplier.
        /// Prisoners of the colony lose resistance and will, slaves of the colony gain suppression,
        /// and any other target gets nothing. Example: Humiliated (1.5) at fatigue 2 (0.75) scales
        /// the base by 1.125.
        /// </summary>
        private static void ApplyCaptiveProgressEffect(Pawn target, Pawn actor, TickleOutcome outcome, int fatigueLevel)
        {
            if (target == null || actor == null)
            {
                return;
            }

            float outcomeMultiplier = CaptiveProgressOutcomeMultiplierForOutcome(outcome);
            float fatigueMultiplier = CaptiveProgressMultiplierForFatigueLevel(fatigueLevel);
            if (outcomeMultiplier <= 0f || fatigueMultiplier <= 0f)
            {
                return;
            }

            if (target.IsPrisonerOfColony)
            {
                ReducePrisonerResistance(target, actor, TickleSettingsUtility.PrisonerResistanceBase * outcomeMultiplier * fatigueMultiplier);
                ReducePrisonerWill(target, TickleSettingsUtility.PrisonerWillBase * outcomeMultiplier * fatigueMultiplier);
                return;
            }

            if (target.IsSlaveOfColony)
            {
                IncreaseSlaveSuppression(target, TickleSettingsUtility.SlaveSuppressionBase * outcomeMultiplier * fatigueMultiplier);
            }
        }

        /// <summary>
        /// Gives 0 when the fatigue hediff is absent or its def is not loaded.
        /// </summary>
        private static int GetTickleFatigueLevel(Pawn pawn)
        {
            if (pawn == null || pawn.health == null || pawn.health.hediffSet == null || TYP_HediffDefOf.TYP_Hediff_Tickled == null)
            {
                return 0;
            }

            Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(TYP_HediffDefOf.TYP_Hediff_Tickled);
            if (hediff == null)
            {
                return 0;
            }

            return GetTickleFatigueLevelFromSeverity(hediff.Severity);
        }

        /// <summary>
        /// Inverse of SeverityForFatigueLevel, with each band edge lowered by SeverityEpsilon.
        /// Severity 0.3 gives level 1, 0.5 gives 2, 0.999 gives 5, and 0.0005 gives 0. Any positive
        /// severity below 0.399 reads as level 1, so a partly decayed severity falls into the band
        /// below it.
        /// </summary>
        private static int GetTickleFatigueLevelFromSeverity(float severity)
        {
            if (severity <= SeverityEpsilon)
            {
                return 0;
            }

            if (severity >= 1f - SeverityEpsilon)
            {
                return TickleFatigueMaxLevel;
            }

            if (severity >= 0.8f - SeverityEpsilon)
            {
                return 4;
            }

            if (severity >= 0.6f - SeverityEpsilon)
            {
                return 3;
            }

            if (severity >= 0.4f - SeverityEpsilon)
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Levels of 5 or more map to exactly 1, levels below 1 map to 0, and the rest are level ×
        /// 0.2.
        /// </summary>
        private static float SeverityForFatigueLevel(int level)
        {
            if (level <= 0)
            {
                return 0f;
            }

            if (level >= TickleFatigueMaxLevel)
            {
                return 1f;
            }

            return level * TickleFatigueSeverityStep;
        }

        private static bool IsTickleFatigueMaxed(Pawn pawn)
        {
            return GetTickleFatigueLevel(pawn) >= TickleFatigueMaxLevel;
        }

        /// <summary>
        /// Adds an interaction entry to the play log with the actor as initiator and the target as
        /// recipient; it is skipped if the interaction def or the play log is missing.
        /// </summary>
        private static void AddTicklePlayLogEntry(Pawn actor, Pawn target)
        {
            if (actor == null || target == null || TYP_InteractionDefOf.TYP_TickleInteraction == null || Find.PlayLog == null)
            {
                return;
            }

            Find.PlayLog.Add(new PlayLogEntry_Interaction(
                TYP_InteractionDefOf.TYP_TickleInteraction,
                actor,
                target,
                null));
        }

        /// <summary>
        /// Lowers resistance by at most its current value; for example, an amount of 3 on
        /// resistance 2 removes 2. The actor is recorded as the last resistance reducer only when
        /// this brings resistance to 0. A non-positive amount changes nothing, because MinPositive
        /// then returns 0.
        /// </summary>
        private static void ReducePrisonerResistance(Pawn target, Pawn actor, float amount)
        {
            if (target == null || actor == null || target.guest == null || target.guest.resistance <= 0f)
            {
                return;
            }

            float actualReduction = MinPositive(amount, target.guest.resistance);
            target.guest.resistance -= actualReduction;

            if (target.guest.resistance <= 0f)
            {
                target.guest.resistance = 0f;
                target.guest.SetLastResistanceReduceData(actor, actualReduction, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Caps the reduction the same way for will but records no reducer; a will already at 0 or
        /// below is left alone.
        /// </summary>
        private static void ReducePrisonerWill(Pawn target, float amount)
        {
            if (target == null || target.guest == null || target.guest.will <= 0f)
            {
                return;
            }

            target.guest.will -= MinPositive(amount, target.guest.will);
            if (target.guest.will < 0f)
            {
                target.guest.will = 0f;
            }
        }

        /// <summary>
        /// Adds to the Suppression need, clamped to the range 0 to 1; for example, 0.9 + 0.25 gives
        /// 1. Pawns without that need are skipped.
        /// </summary>
        private static void IncreaseSlaveSuppression(Pawn target, float amount)
        {
            if (target == null || target.needs == null || amount <= 0f)
            {
                return;
            }

            Need_Suppression suppression = target.needs.TryGetNeed<Need_Suppression>();
            if (suppression != null)
            {
                suppression.CurLevel = Clamp01(suppression.CurLevel + amount);
            }
        }

        /// <summary>
        /// Returns the smaller of two positive values, or 0 if either is 0 or negative; used to cap
        /// a reduction at what is left.
        /// </summary>
        private static float MinPositive(float a, float b)
        {
            if (a <= 0f || b <= 0f)
            {
                return 0f;
            }

            return a < b ? a : b;
        }

        private static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }

            return value > 1f ? 1f : value;
        }
        /// <summary>
        /// The outcome label key is built from the enum member name, for example
        /// TYP_Outcome_Annoyed, so renaming an outcome needs a matching translation key. The
        /// message points at the target.
        /// </summary>
        private static void ShowOutcomeMessage(Pawn actor, Pawn target, TickleOutcome outcome)
        {
            if (actor == null || target == null)
            {
                return;
            }

            string outcomeLabel = ("TYP_Outcome_" + outcome.ToString()).Translate();
            string message = "TYP_Message_Tickled".Translate(actor.LabelShort, target.LabelShort, outcomeLabel);
            Messages.Message(message, target, MessageTypeDefOf.NeutralEvent, false);
        }
    }
}
