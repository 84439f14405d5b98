/*
 * Runs one colonist's tickle job on the pawn in target A. It reserves that pawn, walks to touching
 * range and marks it as being tickled. It then waits out the set duration with a progress bar,
 * refreshing the target's hediff and facing it each tick, and applies the outcome in one instant
 * step. Fail conditions added before the first toil hold throughout, so losing the target or
 * failing the continue check ends the job before the outcome step.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;
using TickleYourPawn.Utility;

namespace TickleYourPawn.Jobs
{
    public class JobDriver_TicklePawn : JobDriver
    {
        private const TargetIndex TargetPawnIndex = TargetIndex.A;

        private Pawn TargetPawn
        {
            get
            {
                if (job == null)
                {
                    return null;
                }

                return job.GetTarget(TargetPawnIndex).Pawn;
            }
        }

        /// <summary>
        /// Caps the reservation at one pawn, so no second tickler can claim the target at the same
        /// time; a null target refuses the job.
        /// </summary>
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            Pawn target = TargetPawn;
            if (target == null)
            {
                return false;
            }

            return pawn.Reserve(target, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Added first so the cleanup also runs when the job fails or is interrupted partway.
            this.AddFinishAction(delegate (JobCondition condition)
            {
                TickleUtility.EndBeingTickled(pawn, TargetPawn);
            });

            this.FailOnDespawnedNullOrForbidden(TargetPawnIndex);
            this.FailOnDestroyedOrNull(TargetPawnIndex);
            this.FailOn(delegate
            {
                return !TickleUtility.CanContinueTickleJob(pawn, TargetPawn, out _);
            });

            yield return Toils_Goto.GotoThing(TargetPawnIndex, PathEndMode.Touch);

            Toil startBeingTickled = new Toil();
            startBeingTickled.initAction = delegate
            {
                TickleUtility.StartBeingTickledJob(pawn, TargetPawn);
            };
            startBeingTickled.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return startBeingTickled;

            // The duration is read once here, so a settings change affects only later jobs.
            Toil tickle = Toils_General.Wait(TickleSettingsUtility.TickleDurationTicks, TargetPawnIndex);
            tickle.handlingFacing = true;
            tickle.tickAction = delegate
            {
                Pawn target = TargetPawn;
                if (pawn != null && target != null && !target.Destroyed)
                {
                    TickleUtility.RefreshBeingTickledHediff(pawn, target);
                    pawn.rotationTracker.FaceTarget(target);
                }
            };
            tickle.WithProgressBarToilDelay(TargetPawnIndex, false, -0.5f);

            yield return tickle;

            Toil result = new Toil();
            result.initAction = delegate
            {
                TickleUtility.ResolveAndApplyTickleOutcome(pawn, TargetPawn);
            };
            result.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return result;
        }
    }
}
