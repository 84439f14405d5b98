/*
 * Adds a tickle entry to the right-click menu. One option is yielded for each clicked pawn that
 * TickleUtility.CanStartTickleJob accepts for the first selected pawn. Choosing the option orders
 * that selected pawn to take the TYP_TicklePawn job on the clicked pawn. Pawns that fail the check
 * get no entry at all rather than a disabled one, since the reason is discarded.
 */
using RimWorld;
using System.Collections.Generic;
using Verse;
using Verse.AI;
using TickleYourPawn.DefOfs;
using TickleYourPawn.Utility;

namespace TickleYourPawn.Jobs
{
    public class FloatMenuOptionProvider_TicklePawn : FloatMenuOptionProvider
    {
        /// <summary>
        /// These overrides tell the base provider to offer the option to drafted and undrafted
        /// pawns but never to mechanoids.
        /// </summary>
        protected override bool Drafted => true;
        protected override bool Undrafted => true;
        protected override bool Multiselect => false;
        protected override bool RequiresManipulation => true;
        protected override bool CanSelfTarget => false;
        protected override bool MechanoidCanDo => false;
        public override bool CanTargetDespawned => false;

        public override IEnumerable<FloatMenuOption> GetOptions(FloatMenuContext context)
        {
            if (context == null || context.FirstSelectedPawn == null || context.ClickedThings == null)
            {
                yield break;
            }

            Pawn actor = context.FirstSelectedPawn;

            foreach (Thing thing in context.ClickedThings)
            {
                if (!(thing is Pawn targetPawn))
                {
                    continue;
                }

                if (!TickleUtility.CanStartTickleJob(actor, targetPawn, out _))
                {
                    continue;
                }

                FloatMenuOption option = new FloatMenuOption(
                    "TYP_FloatMenu_TicklePawn".Translate(),
                    () =>
                    {
                        Job job = new Job(TYP_JobDefOf.TYP_TicklePawn, targetPawn);
                        actor.jobs.TryTakeOrderedJob(job);
                    },
                    MenuOptionPriority.Default
                );

                yield return FloatMenuUtility.DecoratePrioritizedTask(option, actor, targetPawn);
            }
        }
    }
}
