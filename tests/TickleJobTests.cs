/*
 * Runs the tickle job end to end on a small map. Tests spawn pawns at grid cells, order the job
 * through the right-click float menu and advance time with Tick. They then inspect both pawns'
 * jobs and hediffs. The checks cover the start refusals and how the target rule relaxes them, the
 * restrained heuristic, fatigue, a target already being tickled, and reservation. They also cover
 * keeping the target in its own job, and teardown when the target despawns or the actor goes down.
 * Every test starts with Alice at (1,1) and Bob at (6,4), with Bob in a Wait job.
 */
using System.Linq;
using RimWorld;
using TickleYourPawn;
using TickleYourPawn.DefOfs;
using TickleYourPawn.Utility;
using Verse;
using Verse.AI;
using Xunit;

namespace Tests
{
    public class TickleJobTests : Colony
    {
        private readonly Pawn alice, bob;

        public TickleJobTests()
        {
            alice = Spawn("Alice", 1, 1);
            bob = Spawn("Bob", 6, 4);
            // Bob starts in a Wait job so tests can tell whether tickling replaces it or leaves it
            // running.
            bob.jobs.StartJob(new Job(DefDatabase<JobDef>.GetNamed("Wait"), null));
        }

        /// <summary>
        /// Only the reason is returned and the bool result is dropped, so null means the start is
        /// allowed.
        /// </summary>
        private static string Refusal(Pawn actor, Pawn target)
        {
            TickleUtility.CanStartTickleJob(actor, target, out string reason);
            return reason;
        }

        [Fact]
        public void RightClickOffersTheTickleOption()
        {
            // Single also checks that exactly one option is offered for Bob.
            Assert.Equal("TYP_FloatMenu_TicklePawn".Translate(), RightClick(alice, bob).Single().Label);
        }

        [Fact]
        public void TicklerWalksOverHoldsTheTargetAndBothJobsEndWithTheHediffGone()
        {
            RightClick(alice, bob).Single().Chosen();
            Assert.Equal(TYP_JobDefOf.TYP_TicklePawn, alice.CurJobDef);
            // Within five ticks Alice stands next to Bob. Bob has then been switched to the
            // being-tickled job and carries its hediff.
            Tick(5);
            Assert.True(alice.Position.Touches(bob.Position));
            Assert.Equal(TYP_JobDefOf.TYP_BeingTickled, bob.CurJobDef);
            Assert.NotNull(HediffOf(bob, "TYP_Hediff_BeingTickled"));
            // When Alice's job runs out it succeeds and Bob's job is cleared. The being-tickled
            // hediff gives way to the tickled hediff.
            TickUntilJobEnds(alice);
            Assert.Equal(JobCondition.Succeeded, alice.jobs.LastEndCondition);
            Assert.Null(bob.CurJob);
            Assert.Null(HediffOf(bob, "TYP_Hediff_BeingTickled"));
            Assert.NotNull(HediffOf(bob, "TYP_Hediff_Tickled"));
            // A new tickler can take the job on Bob afterwards, so the earlier reservation was
            // released.
            Assert.True(Spawn("Dan", 8, 1).jobs.TryTakeOrderedJob(new Job(TYP_JobDefOf.TYP_TicklePawn, bob)));
        }

        [Fact]
        public void StartIsRefusedAsAPlayerMeetsItAndTheTargetRuleRelaxesIt()
        {
            Pawn dog = Spawn("Rex", 2, 2, humanlike: false);
            Pawn raider = Spawn("Raider", 9, 9, raiders);
            Pawn sleeper = Spawn("Sid", 3, 3);
            AddHediff(sleeper, "Anesthetic");
            Pawn hermit = Spawn("Hermit", 11, 0);
            // Walls next to Hermit's cell at (11,0) leave no path to him, which gives the
            // reachability refusal.
            map.walls.UnionWith(new[] { new IntVec3(10, 0), new IntVec3(10, 1), new IntVec3(11, 1) });
            Pawn prisoner = Spawn("Pris", 4, 4, raiders);
            prisoner.guest.SetGuestStatus(player, GuestStatus.Prisoner);
            Pawn cripple = Spawn("Lou", 5, 5);
            AddHediff(cripple, "Crippled");

            // Each pawn here trips exactly one check, and the string returned names that check.
            Assert.Equal("self target", Refusal(alice, alice));
            Assert.Equal("target is not humanlike", Refusal(alice, dog));
            Assert.Equal("target is hostile", Refusal(alice, raider));
            Assert.Equal("target is not conscious", Refusal(alice, sleeper));
            Assert.Equal("target is not reachable", Refusal(alice, hermit));
            Assert.Equal("actor is not humanlike", Refusal(dog, bob));
            Assert.Equal("actor is not player controlled", Refusal(prisoner, bob));
            Assert.Equal("actor cannot move or manipulate", Refusal(cripple, bob));
            // A prisoner held by the player is an allowed target.
            Assert.Null(Refusal(alice, prisoner));

            // AllowAnyTickle lifts the humanlike, hostile and conscious checks on the target.
            // Reachability still applies.
            TickleYourPawnMod.Settings.tickleTargetRule = (int)TickleTargetRule.AllowAnyTickle;
            Assert.All(new[] { dog, raider, sleeper }, target => Assert.Null(Refusal(alice, target)));
            Assert.Equal("target is not reachable", Refusal(alice, hermit));
        }

        [Fact]
        public void CaptivesDownedAndHurtLegsAreLikelyRestrainedUnlessUnconscious()
        {
            Pawn prisoner = Spawn("Pris", 4, 4, raiders);
            prisoner.guest.SetGuestStatus(player, GuestStatus.Prisoner);
            Pawn downed = Spawn("Dora", 5, 5);
            AddHediff(downed, "Crippled");
            Pawn limping = Spawn("Lou", 3, 3);
            AddHediff(limping, "BrokenLeg");
            Pawn sleepingPrisoner = Spawn("Sid", 2, 2, raiders);
            sleepingPrisoner.guest.SetGuestStatus(player, GuestStatus.Prisoner);
            AddHediff(sleepingPrisoner, "Anesthetic");

            // A broken leg keeps Moving above 0.5, yet the pawn still counts as restrained.
            Assert.True(limping.health.capacities.GetLevel(PawnCapacityDefOf.Moving) > 0.5f);
            Assert.All(new[] { prisoner, downed, limping }, pawn => Assert.True(TickleUtility.IsLikelyRestrained(pawn)));
            // A free colonist, an anesthetized prisoner and null are all not restrained.
            Assert.All(new[] { alice, sleepingPrisoner, null }, pawn => Assert.False(TickleUtility.IsLikelyRestrained(pawn)));
        }

        [Fact]
        public void FatigueAndAnOngoingTickleRefuseTheStart()
        {
            Colony.AddHediff(bob, "TYP_Hediff_Tickled");
            // Severity 1 is maximum fatigue, which refuses the start until the rule is
            // AllowMaxFatigue.
            HediffOf(bob, "TYP_Hediff_Tickled").Severity = 1f;
            Assert.Equal("target has maximum tickle fatigue", Refusal(alice, bob));
            TickleYourPawnMod.Settings.tickleTargetRule = (int)TickleTargetRule.AllowMaxFatigue;
            Assert.Null(Refusal(alice, bob));

            TickleYourPawnMod.Settings.preserveTargetJobAlways = true;
            RightClick(alice, bob).Single().Chosen();
            Tick(6);
            // Bob stays in his own job because of the setting, yet a third tickler is still
            // refused.
            Assert.Equal("target is already being tickled", Refusal(Spawn("Dan", 8, 1), bob));
        }

        [Fact]
        public void ASecondTicklerIsRefusedTheReservedTarget()
        {
            Pawn dan = Spawn("Dan", 8, 1);
            Assert.True(alice.jobs.TryTakeOrderedJob(new Job(TYP_JobDefOf.TYP_TicklePawn, bob)));
            // Alice's ordered job reserves Bob, so Dan's order fails and leaves him with no job.
            Assert.False(dan.jobs.TryTakeOrderedJob(new Job(TYP_JobDefOf.TYP_TicklePawn, bob)));
            Assert.Null(dan.CurJob);
        }

        [Fact]
        public void TheSettingOrAMatchingCompatibilityDefKeepsTheTargetInItsOwnJob()
        {
            TickleYourPawnMod.Settings.preserveTargetJobAlways = true;
            RightClick(alice, bob).Single().Chosen();
            Tick(10);
            Assert.Equal("Wait", bob.CurJobDef.defName);
            Assert.NotNull(HediffOf(bob, "TYP_Hediff_BeingTickled"));
            // Ending the actor's job removes the hediff even though the target never left its own
            // job.
            alice.jobs.EndCurrentJob(JobCondition.InterruptForced);
            Assert.Null(HediffOf(bob, "TYP_Hediff_BeingTickled"));

            TickleYourPawnMod.Settings.preserveTargetJobAlways = false;
            // The def matches "Wait" by substring, so Bob keeps his job with the setting off.
            var compatibility = new TYP_CompatibilityDef { defName = "TYP_Test", preserveTargetJobDefNameContains = new System.Collections.Generic.List<string> { "Wai" } };
            DefDatabase<TYP_CompatibilityDef>.Add(compatibility);
            try
            {
                RightClick(alice, bob).Single().Chosen();
                Tick(10);
                Assert.Equal("Wait", bob.CurJobDef.defName);
                Assert.NotNull(HediffOf(bob, "TYP_Hediff_BeingTickled"));
            }
            finally
            {
                // The def database is static, so the test def is removed even if an assert fails.
                DefDatabase<TYP_CompatibilityDef>.AllDefsListForReading.Remove(compatibility);
            }
        }

        [Fact]
        public void ATargetDespawnedMidwayEndsTheTickleAndRemovesTheHediff()
        {
            RightClick(alice, bob).Single().Chosen();
            Tick(10);
            // The hediff instance is held here because after the despawn the test checks that this
            // exact object is gone.
            Hediff hediff = HediffOf(bob, "TYP_Hediff_BeingTickled");
            bob.DeSpawn();
            // One tick after the despawn, Alice's job ends as incompletable.
            Tick();
            Assert.Equal(JobCondition.Incompletable, alice.jobs.LastEndCondition);
            Assert.Null(alice.CurJob);
            Assert.DoesNotContain(hediff, bob.health.hediffSet.hediffs);
        }

        [Fact]
        public void AnActorDownedMidwayEndsBothSidesAndRemovesTheHediff()
        {
            RightClick(alice, bob).Single().Chosen();
            Tick(10);
            // Crippling Alice ends her job as incompletable. It also clears Bob's job and leaves
            // him with neither hediff, so an interrupted tickle adds no fatigue.
            AddHediff(alice, "Crippled");
            Tick(2);
            Assert.Equal(JobCondition.Incompletable, alice.jobs.LastEndCondition);
            Assert.Null(bob.CurJob);
            Assert.Null(HediffOf(bob, "TYP_Hediff_BeingTickled"));
            Assert.Null(HediffOf(bob, "TYP_Hediff_Tickled"));
        }
    }
}
