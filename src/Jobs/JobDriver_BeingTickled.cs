/*
 * Runs on the pawn being tickled, with target A as the tickler; a single toil waits while turning
 * the pawn toward the tickler every tick and showing a progress bar. The job ends early if the
 * tickler despawns, is destroyed or forbidden, or if TickleUtility.CanContinueBeingTickledJob
 * stops allowing it.
 */
using RimWorld;
using System.Collections.Generic;
using Verse;
using Verse.AI;
using TickleYourPawn.Utility;

namespace TickleYourPawn.Jobs
{
    public class JobDriver_BeingTickled : JobDriver
    {
        private const TargetIndex ActorIndex = TargetIndex.A;

        private Pawn ActorPawn
        {
            get
            {
                if (job == null) return null;
                return job.GetTarget(ActorIndex).Pawn;
            }
        }

        /// <summary>
        /// No reservations are made, so this job cannot fail to start over a reservation.
        /// </summary>
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return true;
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedNullOrForbidden(ActorIndex);
            this.FailOnDestroyedOrNull(ActorIndex);
            this.FailOn(() => !TickleUtility.CanContinueBeingTickledJob(pawn, ActorPawn, out _));

            // The duration is read once, when the toils are built, so a settings change does not
            // stretch a wait that is already running.
            Toil tickled = Toils_General.Wait(TickleSettingsUtility.BeingTickledDurationTicks, ActorIndex);
            tickled.handlingFacing = true;
            tickled.tickAction = delegate
            {
                Pawn target = ActorPawn;
                if (pawn != null && target != null && !target.Destroyed)
                {
                    pawn.rotationTracker.FaceTarget(target);
                }
            };
            tickled.WithProgressBarToilDelay(ActorIndex, false, -0.5f);
            yield return tickled;
        }
    }
}
