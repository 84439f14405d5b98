/*
 * Checks how the two tickle hediffs live and end, with Alice standing beside Bob. The
 * being-tickled marker lasts while Alice holds the tickle job, up to a failsafe count of ticks,
 * and fatigue drops one step at a set interval until it is gone. The last test saves partway
 * through and loads, checking that the tick count, the marker's tickler and both timers resume
 * where they were.
 */
using System.IO;
using TickleYourPawn;
using TickleYourPawn.DefOfs;
using TickleYourPawn.Utility;
using Verse;
using Verse.AI;
using Xunit;

namespace Tests
{
    public class ConditionTests : Colony
    {
        private readonly Pawn alice, bob;

        public ConditionTests()
        {
            alice = Spawn("Alice", 1, 1);
            bob = Spawn("Bob", 2, 1);
        }

        /// <summary>Alice holds the tickle job on Bob, as the menu gives it, and refreshes his hediff once.</summary>
        private void TickleStartedWithoutRefreshes()
        {
            // The marker's timing in the tests below counts from this one refresh, taken at the
            // current game tick.
            alice.jobs.curJob = new Job(TYP_JobDefOf.TYP_TicklePawn, bob);
            TickleUtility.RefreshBeingTickledHediff(alice, bob);
        }

        private Hediff Fatigue(float severity)
        {
            Hediff fatigue = HediffMaker.MakeHediff(TYP_HediffDefOf.TYP_Hediff_Tickled, bob);
            fatigue.Severity = severity;
            bob.health.AddHediff(fatigue);
            return fatigue;
        }

        [Fact]
        public void BeingTickledHediffIsKeptForTheFailsafeTicksAndRemovedOneTickLater()
        {
            TickleStartedWithoutRefreshes();
            Tick(300);
            Assert.NotNull(HediffOf(bob, "TYP_Hediff_BeingTickled"));
            Tick();
            Assert.Null(HediffOf(bob, "TYP_Hediff_BeingTickled"));
        }

        [Fact]
        public void BeingTickledHediffGoesWhenTheTicklerTurnsToAnotherJob()
        {
            TickleStartedWithoutRefreshes();
            Tick(10);
            alice.jobs.curJob = new Job(DefDatabase<JobDef>.GetNamed("Wait"), null);
            Tick();
            Assert.Null(HediffOf(bob, "TYP_Hediff_BeingTickled"));
        }

        [Fact]
        public void FatigueDropsAStepEveryDropTicksRoundedAndIsRemovedNearZero()
        {
            // Traced: 0.45 holds through 2499 ticks, becomes 0.25 at tick 2500 and 0.05 at tick
            // 5000, and by tick 7500 the hediff has been removed.
            Hediff fatigue = Fatigue(0.45f);
            Tick(2499);
            Assert.Equal(0.45f, fatigue.Severity);
            Tick();
            Assert.Equal(0.25f, fatigue.Severity);
            Tick(2500);
            Assert.Equal(0.05f, fatigue.Severity);
            Tick(2500);
            Assert.DoesNotContain(fatigue, bob.health.hediffSet.hediffs);
        }

        [Fact]
        public void TheFatigueSettingWinsOverTheDefsTicks()
        {
            // With the setting at 250, the first step comes at tick 250 instead of 2500.
            TickleYourPawnMod.Settings.fatigueDropTicks = 250;
            Hediff fatigue = Fatigue(0.4f);
            Tick(249);
            Assert.Equal(0.4f, fatigue.Severity);
            Tick();
            Assert.Equal(0.2f, fatigue.Severity);
        }

        [Fact]
        public void ASavedGameKeepsTheTicklerAndBothCountersThroughALoad()
        {
            // Traced: the marker and fatigue start at game tick 50, and the save is made at 150.
            // After loading, 200 ticks reach 300 since the refresh and one more removes the
            // marker. Then 2198 ticks reach game tick 2549 with fatigue still at 0.6, and tick
            // 2550, which is 2500 after fatigue was added, drops it to 0.4.
            Tick(50);
            TickleStartedWithoutRefreshes();
            Fatigue(0.6f);
            Tick(100);
            string save = Path.Combine(GenFilePaths.ConfigFolderPath, "save.xml");
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            Current.Game.Save(save);
            Tick(2500);
            Assert.Null(HediffOf(bob, "TYP_Hediff_BeingTickled"));

            Current.Game.Load(save);
            Assert.Equal(150, Find.TickManager.TicksGame);
            Hediff beingTickled = HediffOf(bob, "TYP_Hediff_BeingTickled");
            Assert.Same(alice, beingTickled.TryGetComp<HediffComp_BeingTickled>().Actor);
            Tick(200);
            Assert.NotNull(HediffOf(bob, "TYP_Hediff_BeingTickled"));
            Tick();
            Assert.Null(HediffOf(bob, "TYP_Hediff_BeingTickled"));
            Tick(2500 - 100 - 201 - 1);
            Assert.Equal(0.6f, HediffOf(bob, "TYP_Hediff_Tickled").Severity);
            Tick();
            Assert.Equal(0.4f, HediffOf(bob, "TYP_Hediff_Tickled").Severity);
        }
    }
}
