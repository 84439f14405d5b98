/*
 * Plain stand-in for the game's job system, written from the mod's callers: jobs and targets, a
 * job tracker that makes the driver from the JobDef, takes its reservations and runs its toils
 * tick by tick (instant steps, waits, walking to a target a cell a tick), fail conditions checked
 * every tick, finish actions run however the job ends, and reservations kept per map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse.AI
{
    public enum TargetIndex
    {
        None,
        A,
        B,
        C
    }

    public enum JobCondition
    {
        None,
        Ongoing,
        Succeeded,
        Incompletable,
        InterruptForced,
        Errored
    }

    public enum PathEndMode
    {
        None,
        OnCell,
        Touch
    }

    public enum Danger
    {
        None,
        Some,
        Deadly
    }

    public enum ToilCompleteMode
    {
        Undefined,
        Instant,
        PatherArrival,
        Delay,
        Never
    }

    public struct LocalTargetInfo
    {
        public readonly Thing Thing;

        public LocalTargetInfo(Thing thing)
        {
            Thing = thing;
        }

        public Pawn Pawn => Thing as Pawn;

        public IntVec3 Cell => Thing?.Position ?? default;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing);
    }

    public class Job
    {
        public readonly JobDef def;
        public LocalTargetInfo targetA;

        public Job(JobDef def, LocalTargetInfo targetA)
        {
            this.def = def;
            this.targetA = targetA;
        }

        /// <summary>
        /// Only target A is kept here: B and C give an empty target, whereas the game's Job stores
        /// and returns targetB and targetC too.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : default;

        public override string ToString() => targetA.Thing == null ? def.defName : $"{def.defName} on {targetA.Thing.LabelShort}";
    }

    public class ThinkNode
    {
    }

    public class Toil
    {
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public bool handlingFacing;
        internal TargetIndex gotoIndex;
    }

    public static class Toils_General
    {
        public static Toil Wait(int ticks, TargetIndex face = TargetIndex.None)
        {
            // The face argument is ignored here; in the game a face index other than None makes
            // the pawn turn toward that target each tick.
            return new Toil { defaultCompleteMode = ToilCompleteMode.Delay, defaultDuration = ticks };
        }
    }

    public static class Toils_Goto
    {
        /// <summary>Walks a cell a tick until the pawn touches the target.</summary>
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            return new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival, gotoIndex = ind };
        }
    }

    public static class ToilEffects
    {
        /// <summary>
        /// Returns the toil unchanged; the game attaches a progress bar drawn over the pawn for the
        /// toil's duration.
        /// </summary>
        public static Toil WithProgressBarToilDelay(this Toil toil, TargetIndex ind, bool interpolateBetweenActorAndTarget = false, float offsetZ = -0.5f) => toil;
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        private readonly List<Func<bool>> failConditions = new List<Func<bool>>();
        private readonly List<Action<JobCondition>> finishActions = new List<Action<JobCondition>>();
        private List<Toil> toils;
        private int curToilIndex = -1;
        private int ticksLeftThisToil;
        internal bool ended;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);

        protected abstract IEnumerable<Toil> MakeNewToils();

        public void AddFinishAction(Action<JobCondition> action) => finishActions.Add(action);

        public void FailOn(Func<bool> condition) => failConditions.Add(condition);

        /// <summary>
        /// Checks only that the target is spawned; the game's version also fails the job when the
        /// target is forbidden.
        /// </summary>
        public void FailOnDespawnedNullOrForbidden(TargetIndex ind) => FailOn(() => job.GetTarget(ind).Thing?.Spawned != true);

        public void FailOnDestroyedOrNull(TargetIndex ind) => FailOn(() => job.GetTarget(ind).Thing == null || job.GetTarget(ind).Thing.Destroyed);

        internal void Start()
        {
            toils = MakeNewToils().ToList();
            ReadyForNextToil();
        }

        /// <summary>Starts the next toil; instant toils run straight on; past the last the job succeeds.</summary>
        private void ReadyForNextToil()
        {
            while (!ended)
            {
                curToilIndex++;
                if (curToilIndex >= toils.Count)
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
                    return;
                }
                Toil toil = toils[curToilIndex];
                ticksLeftThisToil = toil.defaultDuration;
                toil.initAction?.Invoke();
                if (ended || toil.defaultCompleteMode != ToilCompleteMode.Instant)
                {
                    return;
                }
            }
        }

        internal void DriverTick()
        {
            if (failConditions.Any(fail => fail()))
            {
                pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                return;
            }
            Toil toil = toils[curToilIndex];
            toil.tickAction?.Invoke();
            if (ended)
            {
                return;
            }
            if (toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0)
            {
                ReadyForNextToil();
            }
            else if (toil.defaultCompleteMode == ToilCompleteMode.PatherArrival)
            {
                Thing target = job.GetTarget(toil.gotoIndex).Thing;
                IntVec3? step = pawn.Map.NextStepToward(pawn.Position, target.Position);
                if (step == null)
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                }
                else if (pawn.Position.Touches(target.Position))
                {
                    ReadyForNextToil();
                }
                else
                {
                    pawn.Position = step.Value;
                }
            }
        }

        internal void Cleanup(JobCondition condition)
        {
            ended = true;
            finishActions.ForEach(action => action(condition));
        }
    }

    /// <summary>The stand-in's own job of standing idle, the core JobDef Wait.</summary>
    public class JobDriver_Wait : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil { defaultCompleteMode = ToilCompleteMode.Never };
        }
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobCondition LastEndCondition;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool TryTakeOrderedJob(Job job)
        {
            StartJob(job, JobCondition.InterruptForced);
            return curJob == job;
        }

        /// <summary>A driver whose reservations are refused starts nothing; else the current job ends.</summary>
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, ThinkNode jobGiver = null, bool resumeCurJobAfterwards = false, bool cancelBusyStances = true)
        {
            var driver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            driver.pawn = pawn;
            driver.job = newJob;
            if (!driver.TryMakePreToilReservations(true))
            {
                return;
            }
            if (curJob != null)
            {
                EndCurrentJob(lastJobEndCondition);
            }
            curJob = newJob;
            curDriver = driver;
            driver.Start();
        }

        public void EndCurrentJob(JobCondition condition)
        {
            JobDriver driver = curDriver;
            if (driver == null || driver.ended)
            {
                return;
            }
            driver.Cleanup(condition);
            pawn.Map?.reservationManager.ReleaseAllForJob(driver.job);
            LastEndCondition = condition;
            if (curDriver == driver)
            {
                curJob = null;
                curDriver = null;
            }
        }

        public void JobTrackerTick() => curDriver?.DriverTick();
    }

    public class ReservationManager
    {
        private readonly List<(Pawn claimant, Job job, Thing target, int maxPawns)> reservations = new List<(Pawn, Job, Thing, int)>();

        /// <summary>Refused when maxPawns other pawns already hold the target.</summary>
        public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target, int maxPawns, bool errorOnFailed)
        {
            if (reservations.Count(r => r.target == target.Thing && r.claimant != claimant) >= maxPawns)
            {
                if (errorOnFailed)
                {
                    Log.Warning($"{claimant.LabelShort} could not reserve {target.Thing.LabelShort}: already reserved");
                }
                return false;
            }
            reservations.Add((claimant, job, target.Thing, maxPawns));
            return true;
        }

        public void ReleaseAllForJob(Job job) => reservations.RemoveAll(r => r.job == job);
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// stackCount and layer are ignored here; the game uses them to reserve part of a stack or
        /// to reserve on a separate layer.
        /// </summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true)
        {
            return p.Map.reservationManager.Reserve(p, job, target, maxPawns, errorOnFailed);
        }
    }

    public class ReservationLayerDef : Def
    {
    }
}
