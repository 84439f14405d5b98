/*
 * Tests the mod settings through three routes: the settings window, the saved settings file, and
 * the step that pushes settings into the thought defs. The window tests type into labelled fields
 * and click toggles between calls to DoFrame. They then read the static
 * TickleYourPawnMod.Settings, or build a new TickleYourPawnMod to check what was written to disk.
 * Every test reads and writes that one static Settings object.
 */
using System.IO;
using System.Linq;
using RimWorld;
using TickleYourPawn;
using TickleYourPawn.DefOfs;
using TickleYourPawn.Utility;
using Verse;
using Xunit;

namespace Tests
{
    public class SettingsTests : Colony
    {
        /// <summary>
        /// Finds the first recorded label with this text and returns the value of the next element.
        /// This relies on each field being drawn straight after its label in the latest frame. If
        /// the label is absent, FindIndex gives -1 and the first element's value is returned.
        /// </summary>
        private static string FieldText(string label)
        {
            int row = ImmediateGui.Frame.FindIndex(e => e.kind == "label" && e.label == label);
            return ImmediateGui.Frame[row + 1].value;
        }

        [Fact]
        public void PageTypedClampedSavedAndReloaded()
        {
            var window = new Dialog_ModSettings(Mod);
            // The first frame builds the fields so they can be typed into. The second frame is
            // what takes in the typed text and the toggles.
            window.DoFrame();
            ImmediateGui.Type("Tickle duration (ticks)", "900");
            ImmediateGui.Type("Mood impact multiplier", "5");
            ImmediateGui.Click("Allow maximum fatigue");
            ImmediateGui.Click("Target keeps its own job");
            window.DoFrame();
            window.Close();

            // Building a fresh mod instance reads the file that Close wrote, so these asserts
            // check the persisted values. The 900-tick being-tickled duration was never typed: it
            // follows the tickle duration. The typed multiplier 5 comes back clamped to 3.
            new TickleYourPawnMod(Pack);
            Assert.Equal(900, TickleYourPawnMod.Settings.tickleDurationTicks);
            Assert.Equal(900, TickleYourPawnMod.Settings.beingTickledDurationTicks);
            Assert.Equal(3f, TickleYourPawnMod.Settings.moodImpactMultiplier);
            Assert.Equal((int)TickleTargetRule.AllowMaxFatigue, TickleYourPawnMod.Settings.tickleTargetRule);
            Assert.True(TickleYourPawnMod.Settings.preserveTargetJobAlways);
        }

        [Fact]
        public void ValuesReadFromTheFileAreClampedAndTheTargetWaitFollowsTheTickle()
        {
            // The config folder has to exist before the file can be written.
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            // Every value here is out of range, and the 5000 being-tickled duration disagrees with
            // the tickle duration. On load: 30 ticks rises to 60, rule 7 falls to 2, 0.2 hours
            // rises to 0.5, -50 rises to -20, 0.9 falls to 0.5, and 20000 falls to 10000. The
            // being-tickled duration is replaced by the clamped 60.
            File.WriteAllText(Mod.SettingsFilePath, "<SettingsBlock><tickleDurationTicks>30</tickleDurationTicks><tickleTargetRule>7</tickleTargetRule>"
                + "<beingTickledDurationTicks>5000</beingTickledDurationTicks><moodDurationHours>0.2</moodDurationHours>"
                + "<actorTickleMoodEffect>-50</actorTickleMoodEffect><slaveSuppressionBase>0.9</slaveSuppressionBase><fatigueDropTicks>20000</fatigueDropTicks></SettingsBlock>");
            new TickleYourPawnMod(Pack);
            Assert.Equal(60, TickleYourPawnMod.Settings.tickleDurationTicks);
            Assert.Equal(60, TickleYourPawnMod.Settings.beingTickledDurationTicks);
            Assert.Equal(2, TickleYourPawnMod.Settings.tickleTargetRule);
            Assert.Equal(0.5f, TickleYourPawnMod.Settings.moodDurationHours);
            Assert.Equal(-20, TickleYourPawnMod.Settings.actorTickleMoodEffect);
            Assert.Equal(0.5f, TickleYourPawnMod.Settings.slaveSuppressionBase);
            Assert.Equal(10000, TickleYourPawnMod.Settings.fatigueDropTicks);
            // opinionDurationHours is not in the file and still ends at 8.
            Assert.Equal(8f, TickleYourPawnMod.Settings.opinionDurationHours);
        }

        [Fact]
        public void TextThatDoesNotParseKeepsTheValueAndANumberIsClampedAsTyped()
        {
            var window = new Dialog_ModSettings(Mod);
            window.DoFrame();
            // "abc" and "1,5" are not accepted, so fatigueDropTicks stays 2500 and the opinion
            // multiplier stays 1. The number -5 is taken and clamped up to the 60-tick minimum.
            ImmediateGui.Type("Ticks per fatigue drop", "abc");
            ImmediateGui.Type("Opinion impact multiplier", "1,5");
            ImmediateGui.Type("Tickle duration (ticks)", "-5");
            window.DoFrame();
            Assert.Equal(2500, TickleYourPawnMod.Settings.fatigueDropTicks);
            Assert.Equal(1f, TickleYourPawnMod.Settings.opinionImpactMultiplier);
            Assert.Equal(60, TickleYourPawnMod.Settings.tickleDurationTicks);
        }

        [Fact]
        public void ResetRewritesTheFieldTexts()
        {
            var window = new Dialog_ModSettings(Mod);
            window.DoFrame();
            ImmediateGui.Type("Tickle duration (ticks)", "900");
            window.DoFrame();
            ImmediateGui.Click("Reset to defaults");
            // One frame handles the reset click and a second one draws the fields. Only then does
            // the field text show the reset value 600.
            window.DoFrame();
            window.DoFrame();
            Assert.Equal("600", FieldText("Tickle duration (ticks)"));
            Assert.Equal(600, TickleYourPawnMod.Settings.tickleDurationTicks);
        }

        [Fact]
        public void ThoughtDefsRoundHalvesAwayFromZeroAndTakeHoursAsDays()
        {
            TickleYourPawnMod.Settings.moodImpactMultiplier = 1.5f;
            TickleYourPawnMod.Settings.opinionImpactMultiplier = 0.8f;
            TickleYourPawnMod.Settings.moodDurationHours = 12f;
            TickleYourPawnMod.Settings.actorTickleMoodEffect = 3;
            // The expected mood effects of 5, -5 and -2 and the opinion offset of -2 are the
            // rounded products of the stage values and the 1.5 or 0.8 multipliers. The actor
            // effect of 3 passes through unscaled. Durations are hours divided by 24: 12 hours
            // becomes 0.5 days, and the opinion duration of 8 hours becomes 8/24.
            TickleSettingsUtility.ApplyThoughtDefSettings();
            Assert.Equal(5f, TYP_ThoughtDefOf.TYP_Tickled_Playful.stages[0].baseMoodEffect);
            Assert.Equal(-5f, TYP_ThoughtDefOf.TYP_Tickled_Annoyed.stages[0].baseMoodEffect);
            Assert.Equal(-2f, TYP_ThoughtDefOf.TYP_Tickled_Conflicted.stages[0].baseMoodEffect);
            Assert.Equal(3f, TYP_ThoughtDefOf.TYP_TickledSomeone.stages[0].baseMoodEffect);
            Assert.Equal(-2f, TYP_ThoughtDefOf.TYP_TickledOpinion_Conflicted.stages[0].baseOpinionOffset);
            Assert.Equal(0.5f, TYP_ThoughtDefOf.TYP_Tickled_Torture.durationDays);
            Assert.Equal(8f / 24f, TYP_ThoughtDefOf.TYP_TickledOpinion_Torture.durationDays);
        }
    }
}
