/*
 * Tests how a tickle's outcome is chosen and what applying it changes, with Alice at (1,1) and Bob
 * beside her at (2,1). ResolveTickleOutcome is checked case by case in its order of precedence and
 * under fatigue. ResolveAndApplyTickleOutcome is checked for moods, opinion, fatigue levels,
 * prisoner resistance and will, slave suppression and the tickler's joy. Where a roll decides, the
 * test reseeds Rand, draws the roll itself, then reseeds so the code draws the same value.
 */
using System.Linq;
using RimWorld;
using TickleYourPawn.DefOfs;
using TickleYourPawn.Utility;
using Verse;
using Xunit;

namespace Tests
{
    public class OutcomeTests : Colony
    {
        private readonly Pawn alice, bob;

        public OutcomeTests()
        {
            alice = Spawn("Alice", 1, 1);
            bob = Spawn("Bob", 2, 1);
        }

        private static float Fatigue(Pawn pawn) => HediffOf(pawn, "TYP_Hediff_Tickled")?.Severity ?? 0f;

        [Fact]
        public void AJobRunAppliesThoughtsFatigueJoyLogAndMessage()
        {
            // With an opinion of 30 the outcome is Playful. Bob's opinion of Alice rises by 2 to
            // 32, and his fatigue goes from none to the first level, 0.2.
            bob.relations.SetBaseOpinion(alice, 30);
            TickleThroughMenu(alice, bob);
            Assert.Equal("Alice tickled Bob: " + "TYP_Outcome_Playful".Translate() + ".", Messages.Received.Last());
            var memories = bob.needs.mood.thoughts.memories;
            Assert.Equal(1, memories.NumMemoriesOfDef(TYP_ThoughtDefOf.TYP_Tickled_Playful));
            Assert.Equal(32, bob.relations.OpinionOf(alice));
            Assert.Equal(0.2f, Fatigue(bob));
            Assert.Equal(0.6f, alice.needs.joy.CurLevel, 4);
            Assert.Equal(1, alice.needs.mood.thoughts.memories.NumMemoriesOfDef(TYP_ThoughtDefOf.TYP_TickledSomeone));
            var entry = (PlayLogEntry_Interaction)Find.PlayLog.AllEntries.Single();
            Assert.Same(alice, entry.initiator);
            Assert.Same(bob, entry.recipient);
        }

        [Fact]
        public void BaseOutcomeTakesCaptivesAndHostilesBeforeLoversBeforeMasochistsBeforeOpinion()
        {
            // A prisoner who loves Alice is still Humiliated, so captivity is weighed before love.
            // A spouse at opinion -50 is Enjoyed, so love is weighed before opinion.
            Pawn captiveLover = Spawn("Pris", 3, 3, raiders);
            captiveLover.guest.SetGuestStatus(player, GuestStatus.Prisoner);
            captiveLover.relations.AddDirectRelation(PawnRelationDefOf.Lover, alice);
            Assert.Equal(TickleOutcome.Humiliated, TickleUtility.ResolveTickleOutcome(alice, captiveLover));
            Assert.Equal(TickleOutcome.Humiliated, TickleUtility.ResolveTickleOutcome(alice, Spawn("Raider", 4, 4, raiders)));

            Pawn spouse = Spawn("Sue", 5, 5);
            spouse.relations.AddDirectRelation(PawnRelationDefOf.Spouse, alice);
            spouse.relations.SetBaseOpinion(alice, -50);
            Assert.Equal(TickleOutcome.Enjoyed, TickleUtility.ResolveTickleOutcome(alice, spouse));

            bob.story.traits.GainTrait(DefDatabase<TraitDef>.GetNamed("Masochist"));
            bob.relations.SetBaseOpinion(alice, 20);
            // Reseeding to 3 before and after the test's own draw makes the masochist's roll equal
            // the value behind expected. This holds provided the roll is the first Rand.Value the
            // call draws.
            Rand.Seed = 3;
            TickleOutcome expected = Rand.Value < 0.5f ? TickleOutcome.Enjoyed : TickleOutcome.Playful;
            Rand.Seed = 3;
            Assert.Equal(expected, TickleUtility.ResolveTickleOutcome(alice, bob));

            Pawn friend = Spawn("Dan", 6, 6);
            friend.relations.SetBaseOpinion(alice, 20);
            // Opinion 20 still gives Playful; 19 falls to Conflicted.
            Assert.Equal(TickleOutcome.Playful, TickleUtility.ResolveTickleOutcome(alice, friend));
            friend.relations.SetBaseOpinion(alice, 19);
            Assert.Equal(TickleOutcome.Conflicted, TickleUtility.ResolveTickleOutcome(alice, friend));
        }

        [Fact]
        public void FatigueShiftsTheOutcomeByARollAndAtLevelFiveWithoutOne()
        {
            bob.relations.SetBaseOpinion(alice, 20);
            AddHediff(bob, "TYP_Hediff_Tickled");
            HediffOf(bob, "TYP_Hediff_Tickled").Severity = 0.6f;
            // At fatigue 0.6 and opinion 20, a roll below 0.2 gives Annoyed and any other roll
            // gives Humiliated. At severity 1 with opinion 0, the outcome is Torture with no roll
            // to match.
            Rand.Seed = 11;
            TickleOutcome expected = Rand.Value < 0.2f ? TickleOutcome.Annoyed : TickleOutcome.Humiliated;
            Rand.Seed = 11;
            Assert.Equal(expected, TickleUtility.ResolveTickleOutcome(alice, bob));

            bob.relations.SetBaseOpinion(alice, 0);
            HediffOf(bob, "TYP_Hediff_Tickled").Severity = 1f;
            Assert.Equal(TickleOutcome.Torture, TickleUtility.ResolveTickleOutcome(alice, bob));
        }

        [Fact]
        public void EachTickleRaisesFatigueOneLevelFromTheBandItReadsUpToFive()
        {
            // Traced: no fatigue becomes 0.2. Then 0.45 is read in the 0.4 band and raised to 0.6,
            // not 0.65. Three more tickles give 0.8, then 1, then 1 again, held at the fifth
            // level.
            TickleUtility.ResolveAndApplyTickleOutcome(alice, bob);
            Assert.Equal(0.2f, Fatigue(bob));
            HediffOf(bob, "TYP_Hediff_Tickled").Severity = 0.45f;
            TickleUtility.ResolveAndApplyTickleOutcome(alice, bob);
            Assert.Equal(0.6f, Fatigue(bob));
            for (int i = 0; i < 3; i++)
            {
                TickleUtility.ResolveAndApplyTickleOutcome(alice, bob);
            }
            Assert.Equal(1f, Fatigue(bob));
        }

        [Fact]
        public void PrisonerLosesResistanceUpToWhatIsLeftAndWillAndTheReducerIsRecordedOnlyAtZero()
        {
            Pawn pris = Spawn("Pris", 3, 3, raiders);
            pris.guest.SetGuestStatus(player, GuestStatus.Prisoner);
            pris.guest.resistance = 0.05f;
            pris.guest.will = 0.5f;
            // Traced: resistance loses 0.1 × 1.5 × 0.25 = 0.0375, going from 0.05 to 0.0125. Will
            // loses 0.075 × 1.5 × 0.25 = 0.028125. Resistance is not yet zero, so no reducer is
            // recorded.
            TickleUtility.ResolveAndApplyTickleOutcome(alice, pris);
            Assert.Equal(0.05f - 0.1f * 1.5f * 0.25f, pris.guest.resistance, 5);
            Assert.Equal(0.5f - 0.075f * 1.5f * 0.25f, pris.guest.will, 5);
            Assert.Null(pris.guest.lastResistanceReducer);

            // With only 0.02 left, which is less than 0.0375, resistance stops at 0. The recorded
            // reduction is the 0.02 actually removed, with Alice as the reducer.
            pris.guest.resistance = 0.02f;
            TickleUtility.ResolveAndApplyTickleOutcome(alice, pris);
            Assert.Equal(0f, pris.guest.resistance);
            Assert.Same(alice, pris.guest.lastResistanceReducer);
            Assert.Equal(0.02f, pris.guest.lastResistanceReduction);
        }

        [Fact]
        public void SlaveSuppressionRisesAndIsHeldAtOne()
        {
            Pawn sam = Spawn("Sam", 3, 3, raiders);
            sam.guest.SetGuestStatus(player, GuestStatus.Slave);
            Need_Suppression suppression = sam.needs.TryGetNeed<Need_Suppression>();
            suppression.CurLevel = 0.4f;
            // Traced: 0.02 × 1.5 × 0.25 = 0.0075 takes 0.4 to 0.4075, and 0.995 + 0.0075 = 1.0025
            // is held at 1.
            TickleUtility.ResolveAndApplyTickleOutcome(alice, sam);
            Assert.Equal(0.4f + 0.02f * 1.5f * 0.25f, suppression.CurLevel, 5);
            suppression.CurLevel = 0.995f;
            TickleUtility.ResolveAndApplyTickleOutcome(alice, sam);
            Assert.Equal(1f, suppression.CurLevel);
        }

        [Fact]
        public void TicklerJoyFallsWithEarlierTickledSomeoneMemories()
        {
            float joy = alice.needs.joy.CurLevel;
            // Each earlier TickledSomeone memory cuts the gain by 0.01, giving 0.1, then 0.09,
            // then 0.08. A new target is spawned each time, so no target's own state carries into
            // the next tickle.
            foreach (float gain in new[] { 0.1f, 0.09f, 0.08f })
            {
                TickleUtility.ResolveAndApplyTickleOutcome(alice, Spawn("Target", 1, 2));
                Assert.Equal(joy + gain, alice.needs.joy.CurLevel, 5);
                joy = alice.needs.joy.CurLevel;
            }
        }

        [Fact]
        public void TheNewMoodMemoryReplacesAnEarlierTickleMood()
        {
            var memories = bob.needs.mood.thoughts.memories;
            // A Torture memory already present is gone after a Playful tickle at opinion 30,
            // leaving only the one Playful memory.
            memories.TryGainMemory(TYP_ThoughtDefOf.TYP_Tickled_Torture);
            bob.relations.SetBaseOpinion(alice, 30);
            TickleUtility.ResolveAndApplyTickleOutcome(alice, bob);
            Assert.Equal(0, memories.NumMemoriesOfDef(TYP_ThoughtDefOf.TYP_Tickled_Torture));
            Assert.Equal(1, memories.NumMemoriesOfDef(TYP_ThoughtDefOf.TYP_Tickled_Playful));
        }
    }
}
