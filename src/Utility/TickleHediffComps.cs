/*
 * Two hediff components drive the tickle conditions. The being-tickled component stores the
 * tickling actor and the tick of its last refresh. It removes its hediff once the target or actor
 * is gone, the actor has stopped tickling that target, or more than the failsafe tick count has
 * passed without a refresh. The fatigue component counts down a timer each tick; when the timer
 * runs out it lowers severity by a fixed step and restarts, and it removes the hediff when
 * severity reaches about zero. Both components save their counters, so a loaded game resumes the
 * same countdown.
 */
using System;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using TickleYourPawn.DefOfs;
using TickleYourPawn.Jobs;

namespace TickleYourPawn.Utility
{
    public class HediffCompProperties_BeingTickled : HediffCompProperties
    {
        /// <summary>
        /// Ticks allowed without a Refresh call before the hediff removes itself; zero or negative
        /// falls back to 300.
        /// </summary>
        public int failsafeTicks = 300;

        public HediffCompProperties_BeingTickled()
        {
            compClass = typeof(HediffComp_BeingTickled);
        }
    }

    public class HediffComp_BeingTickled : HediffComp
    {
        private Pawn actor;
        private int lastRefreshTick = -1;

        private HediffCompProperties_BeingTickled PropsBeingTickled
        {
            get
            {
                return (HediffCompProperties_BeingTickled)props;
            }
        }

        public Pawn Actor
        {
            get
            {
                return actor;
            }
        }

        /// <summary>
        /// Each call restarts the failsafe window and rebinds the actor that IsValidTickleState
        /// checks.
        /// </summary>
        public void Refresh(Pawn tickleActor)
        {
            actor = tickleActor;
            lastRefreshTick = CurrentTick();
        }

        public bool IsValidTickleState()
        {
            if (Pawn == null || Pawn.Destroyed || Pawn.Dead)
            {
                return false;
            }

            if (actor == null || actor.Destroyed || actor.Dead)
            {
                return false;
            }

            return TickleUtility.ActorIsCurrentlyTicklingTarget(actor, Pawn);
        }

        public override void CompPostPostAdd(DamageInfo? dinfo)
        {
            base.CompPostPostAdd(dinfo);

            // Starts the failsafe window at add time unless a refresh has already set it.
            if (lastRefreshTick < 0)
            {
                lastRefreshTick = CurrentTick();
            }
        }

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            if (parent == null || Pawn == null || Pawn.health == null)
            {
                return;
            }

            if (ShouldRemove())
            {
                Pawn.health.RemoveHediff(parent);
            }
        }

        public override void CompExposeData()
        {
            base.CompExposeData();

            Scribe_References.Look(ref actor, "actor");
            Scribe_Values.Look(ref lastRefreshTick, "lastRefreshTick", -1);
        }

        private bool ShouldRemove()
        {
            if (!IsValidTickleState())
            {
                return true;
            }

            if (lastRefreshTick < 0)
            {
                return false;
            }

            // The comparison is strictly greater: with a 300-tick failsafe and a refresh at tick
            // 1000, the hediff survives at tick 1300 and is removed at 1301.
            return CurrentTick() - lastRefreshTick > SafeFailsafeTicks();
        }

        private int SafeFailsafeTicks()
        {
            if (PropsBeingTickled == null || PropsBeingTickled.failsafeTicks <= 0)
            {
                return 300;
            }

            return PropsBeingTickled.failsafeTicks;
        }

        private static int CurrentTick()
        {
            if (Find.TickManager == null)
            {
                return 0;
            }

            return Find.TickManager.TicksGame;
        }
    }

    public class HediffCompProperties_TickledFatigueDecay : HediffCompProperties
    {
        public int ticksPerSeverityDrop = 2500;
        /// <summary>
        /// Severity removed per step; zero or negative falls back to 0.20.
        /// </summary>
        public float severityDrop = 0.20f;

        public HediffCompProperties_TickledFatigueDecay()
        {
            compClass = typeof(HediffComp_TickledFatigueDecay);
        }
    }
    
    public class HediffComp_TickledFatigueDecay : HediffComp
    {
        /// <summary>
        /// -1 marks an unset timer, as when a save lacks this value; the next tick restarts it.
        /// </summary>
        private int ticksUntilSeverityDrop = -1;

        private HediffCompProperties_TickledFatigueDecay PropsTickled
        {
            get
            {
                return (HediffCompProperties_TickledFatigueDecay)props;
            }
        }

        public override void CompPostPostAdd(DamageInfo? dinfo)
        {
            base.CompPostPostAdd(dinfo);
            ResetDecayTimer();
        }

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);
            if (parent == null || Pawn == null || Pawn.health == null)
            {
                return;
            }

            if (ticksUntilSeverityDrop < 0)
            {
                ResetDecayTimer();
            }

            // Decremented before the check, so a timer reset to 2500 drops severity on the 2500th
            // tick after the reset.
            ticksUntilSeverityDrop--;
            if (ticksUntilSeverityDrop > 0)
            {
                return;
            }

            // Rounding to two decimals keeps repeated steps from drifting. With severity 0.45 and
            // a 0.20 step, the values go 0.25, 0.05, then -0.15, which removes the hediff.
            float newSeverity = RoundSeverity(parent.Severity - SafeSeverityDrop());
            if (newSeverity <= 0.001f)
            {
                Pawn.health.RemoveHediff(parent);
                return;
            }

            parent.Severity = newSeverity;
            ResetDecayTimer();
        }

        public override void CompExposeData()
        {
            base.CompExposeData();
            Scribe_Values.Look(ref ticksUntilSeverityDrop, "ticksUntilSeverityDrop", -1);
        }

        public void ResetDecayTimer()
        {
            ticksUntilSeverityDrop = SafeTicksPerDrop();
        }

        private int SafeTicksPerDrop()
        {
            // The mod setting wins over the def's value. That setting is 2500 when settings are
            // absent, so the def value is used only when the setting is zero or negative.
            if (TickleSettingsUtility.FatigueDropTicks > 0)
            {
                return TickleSettingsUtility.FatigueDropTicks;
            }

            if (PropsTickled == null || PropsTickled.ticksPerSeverityDrop <= 0)
            {
                return 2500;
            }

            return PropsTickled.ticksPerSeverityDrop;
        }

        private float SafeSeverityDrop()
        {
            if (PropsTickled == null || PropsTickled.severityDrop <= 0.0f)
            {
                return 0.20f;
            }

            return PropsTickled.severityDrop;
        }

        private static float RoundSeverity(float value)
        {
            return (float)System.Math.Round(value, 2);
        }
    }
}
