/*
 * Builds the add-on's settings page and holds the tunable values, which other code reads through
 * the static Settings field. The Mod subclass loads the settings object in its constructor. Each
 * frame the page is open, it draws TickleYourPawnSettings inside a fixed-height scroll view,
 * clamps the values and calls TickleSettingsUtility.ApplyThoughtDefSettings; saving repeats the
 * clamp and that call before the base class writes. Each numeric field pairs with a string buffer
 * so that text the user is still typing survives between frames. A value changes only when its
 * buffer parses, and ClampValues also forces the being-tickled duration to equal the tickle
 * duration.
 */
using RimWorld;
using System.Globalization;
using UnityEngine;
using Verse;
using TickleYourPawn.DefOfs;
using TickleYourPawn.Utility;

namespace TickleYourPawn
{
    public class TickleYourPawnMod : Mod
    {
        /// <summary>
        /// Static so other classes can read the settings without a Mod instance; it is set in the
        /// constructor and fetched again if it is null when the page is drawn.
        /// </summary>
        public static TickleYourPawnSettings Settings;
        /// <summary>
        /// Kept on the Mod instance so the scroll offset persists from one frame to the next while
        /// the page is open.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;

        public TickleYourPawnMod(ModContentPack content) : base(content)
        {
            // GetSettings loads the saved values through ExposeData, which clamps them.
            Settings = GetSettings<TickleYourPawnSettings>();
        }

        public override string SettingsCategory()
        {
            return "Tickle Your Pawn";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            if (Settings == null)
            {
                Settings = GetSettings<TickleYourPawnSettings>();
            }

            // The content is a fixed 820 units tall whatever the window size, and 16 narrower than
            // the window to leave room for the vertical scrollbar; rows added past that height
            // would be cut off.
            Rect viewRect = new Rect(0f, 0f, inRect.width - 16f, 820f);

            Widgets.BeginScrollView(inRect, ref scrollPosition, viewRect);

            Listing_Standard listing = new Listing_Standard();
            listing.Begin(viewRect);
            Settings.DrawSettings(listing);
            listing.End();

            Widgets.EndScrollView();

            // This clamp runs right before ApplyThoughtDefSettings, so that call always sees
            // in-range values; both run on every frame the page is drawn, so edits take effect
            // before the window closes.
            Settings.ClampValues();
            TickleSettingsUtility.ApplyThoughtDefSettings();
        }

        public override void WriteSettings()
        {
            if (Settings != null)
            {
                // Clamping before base.WriteSettings means ExposeData serializes values that are
                // already in range, because its own ClampValues only runs after the Look calls
                // have written them.
                Settings.ClampValues();
            }

            TickleSettingsUtility.ApplyThoughtDefSettings();

            base.WriteSettings();
        }
    }

    public class TickleYourPawnSettings : ModSettings
    {
        /// <summary>
        /// These constants feed ExposeData for keys missing from the saved file, ResetToDefaults
        /// and the field initializers below.
        /// </summary>
        public const int DefaultTickleDurationTicks = 600;
        public const int DefaultBeingTickledDurationTicks = 600;
        public const float DefaultMoodImpactMultiplier = 1.0f;
        public const float DefaultOpinionImpactMultiplier = 1.0f;
        public const float DefaultMoodDurationHours = 8.0f;
        public const float DefaultOpinionDurationHours = 8.0f;

        public const int DefaultActorTickleMoodEffect = 2;
        public const float DefaultActorTickleJoyBase = 0.10f;

        public const float DefaultPrisonerResistanceBase = 0.10f;
        public const float DefaultPrisonerWillBase = 0.075f;
        public const float DefaultSlaveSuppressionBase = 0.02f;

        public const int DefaultFatigueDropTicks = 2500;
        /// <summary>
        /// Rule values 0, 1 and 2 match the three radio buttons in DrawTickleTargetRule, and
        /// ClampValues limits the rule to that range.
        /// </summary>
        public const int DefaultTickleTargetRule = 0;
        public const bool DefaultPreserveTargetJobAlways = false;

        /// <summary>
        /// ClampValues keeps this between 60 and DefaultFatigueDropTicks (2500), the same bounds
        /// its input row uses.
        /// </summary>
        public int tickleDurationTicks = DefaultTickleDurationTicks;
        public int tickleTargetRule = DefaultTickleTargetRule;
        public bool preserveTargetJobAlways = DefaultPreserveTargetJobAlways;
        /// <summary>
        /// This is never set on its own: no input row is drawn for it, and ClampValues overwrites
        /// it with tickleDurationTicks.
        /// </summary>
        public int beingTickledDurationTicks = DefaultBeingTickledDurationTicks;

        public float moodImpactMultiplier = DefaultMoodImpactMultiplier;
        public float opinionImpactMultiplier = DefaultOpinionImpactMultiplier;
        public float moodDurationHours = DefaultMoodDurationHours;
        public float opinionDurationHours = DefaultOpinionDurationHours;

        public int actorTickleMoodEffect = DefaultActorTickleMoodEffect;
        public float actorTickleJoyBase = DefaultActorTickleJoyBase;

        public float prisonerResistanceBase = DefaultPrisonerResistanceBase;
        public float prisonerWillBase = DefaultPrisonerWillBase;
        public float slaveSuppressionBase = DefaultSlaveSuppressionBase;

        public int fatigueDropTicks = DefaultFatigueDropTicks;

        /// <summary>
        /// These hold the text-field contents, one per numeric setting, so partial input such as
        /// "-" or an empty field is not replaced each frame by the formatted value; they are not
        /// saved and start out null.
        /// </summary>
        private string tickleDurationTicksBuffer;
        private string moodImpactMultiplierBuffer;
        private string opinionImpactMultiplierBuffer;
        private string moodDurationHoursBuffer;
        private string opinionDurationHoursBuffer;
        private string actorTickleMoodEffectBuffer;
        private string actorTickleJoyBaseBuffer;
        private string prisonerResistanceBaseBuffer;
        private string prisonerWillBaseBuffer;
        private string slaveSuppressionBaseBuffer;
        private string fatigueDropTicksBuffer;

        /// <summary>
        /// The same method handles both saving and loading. The final ClampValues repairs
        /// out-of-range values read from the file and copies the tickle duration into the
        /// being-tickled duration.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref tickleDurationTicks, "tickleDurationTicks", DefaultTickleDurationTicks);
            Scribe_Values.Look(ref tickleTargetRule, "tickleTargetRule", DefaultTickleTargetRule);
            Scribe_Values.Look(ref preserveTargetJobAlways, "preserveTargetJobAlways", DefaultPreserveTargetJobAlways);
            Scribe_Values.Look(ref beingTickledDurationTicks, "beingTickledDurationTicks", DefaultBeingTickledDurationTicks);

            Scribe_Values.Look(ref moodImpactMultiplier, "moodImpactMultiplier", DefaultMoodImpactMultiplier);
            Scribe_Values.Look(ref opinionImpactMultiplier, "opinionImpactMultiplier", DefaultOpinionImpactMultiplier);
            Scribe_Values.Look(ref moodDurationHours, "moodDurationHours", DefaultMoodDurationHours);
            Scribe_Values.Look(ref opinionDurationHours, "opinionDurationHours", DefaultOpinionDurationHours);

            Scribe_Values.Look(ref actorTickleMoodEffect, "actorTickleMoodEffect", DefaultActorTickleMoodEffect);
            Scribe_Values.Look(ref actorTickleJoyBase, "actorTickleJoyBase", DefaultActorTickleJoyBase);

            Scribe_Values.Look(ref prisonerResistanceBase, "prisonerResistanceBase", DefaultPrisonerResistanceBase);
            Scribe_Values.Look(ref prisonerWillBase, "prisonerWillBase", DefaultPrisonerWillBase);
            Scribe_Values.Look(ref slaveSuppressionBase, "slaveSuppressionBase", DefaultSlaveSuppressionBase);

            Scribe_Values.Look(ref fatigueDropTicks, "fatigueDropTicks", DefaultFatigueDropTicks);

            ClampValues();
        }

        /// <summary>
        /// Clamping first means the buffers seeded by EnsureBuffers show in-range numbers; the
        /// sections are then drawn top to bottom, and a final clamp runs at the end.
        /// </summary>
        public void DrawSettings(Listing_Standard listing)
        {
            if (listing == null) return;

            ClampValues();
            EnsureBuffers();

            listing.Label("TYP_Settings_JobSection".Translate());
            // The upper bound matches ClampValues, so typing 5000 stores 2500 and typing 30 stores
            // 60.
            DrawIntInput(listing, "TYP_Settings_TickleDurationTicks", ref tickleDurationTicks, ref tickleDurationTicksBuffer, 60, DefaultFatigueDropTicks);
            listing.Gap(6f);
            DrawTickleTargetRule(listing);
            listing.Gap(6f);
            listing.CheckboxLabeled("TYP_Settings_PreserveTargetJobAlways".Translate(), ref preserveTargetJobAlways, "TYP_Settings_PreserveTargetJobAlways_Tooltip".Translate());
            listing.Gap(10f);

            listing.Label("TYP_Settings_ThoughtSection".Translate());
            DrawFloatInput(listing, "TYP_Settings_MoodImpactMultiplier", ref moodImpactMultiplier, ref moodImpactMultiplierBuffer, 0f, 3f, "0.00");
            DrawFloatInput(listing, "TYP_Settings_OpinionImpactMultiplier", ref opinionImpactMultiplier, ref opinionImpactMultiplierBuffer, 0f, 3f, "0.00");
            DrawFloatInput(listing, "TYP_Settings_MoodDurationHours", ref moodDurationHours, ref moodDurationHoursBuffer, 0.5f, 72f, "0.0");
            DrawFloatInput(listing, "TYP_Settings_OpinionDurationHours", ref opinionDurationHours, ref opinionDurationHoursBuffer, 0.5f, 72f, "0.0");
            DrawIntInput(listing, "TYP_Settings_ActorTickleMoodEffect", ref actorTickleMoodEffect, ref actorTickleMoodEffectBuffer, -20, 20);
            DrawFloatInput(listing, "TYP_Settings_ActorTickleJoyBase", ref actorTickleJoyBase, ref actorTickleJoyBaseBuffer, 0f, 1f, "0.000");
            listing.Label("TYP_Settings_ActorTickleRewardHint".Translate());
            listing.Gap(10f);

            listing.Label("TYP_Settings_CaptiveSection".Translate());
            DrawFloatInput(listing, "TYP_Settings_PrisonerResistanceBase", ref prisonerResistanceBase, ref prisonerResistanceBaseBuffer, 0f, 0.5f, "0.000");
            DrawFloatInput(listing, "TYP_Settings_PrisonerWillBase", ref prisonerWillBase, ref prisonerWillBaseBuffer, 0f, 0.5f, "0.000");
            DrawFloatInput(listing, "TYP_Settings_SlaveSuppressionBase", ref slaveSuppressionBase, ref slaveSuppressionBaseBuffer, 0f, 0.5f, "0.000");
            listing.Label("TYP_Settings_CaptiveHint".Translate());
            listing.Gap(10f);

            listing.Label("TYP_Settings_FatigueSection".Translate());
            DrawIntInput(listing, "TYP_Settings_FatigueDropTicks", ref fatigueDropTicks, ref fatigueDropTicksBuffer, 250, 10000);

            listing.Gap(18f);
            // The buffers must be rewritten after a reset, because otherwise the next frame's
            // DrawIntInput and DrawFloatInput calls would parse the old text and restore the
            // previous values.
            if (listing.ButtonText("TYP_Settings_ResetDefaults".Translate()))
            {
                ResetToDefaults();
                SyncBuffersFromValues();
            }

            ClampValues();
        }

        public void ResetToDefaults()
        {
            tickleDurationTicks = DefaultTickleDurationTicks;
            tickleTargetRule = DefaultTickleTargetRule;
            preserveTargetJobAlways = DefaultPreserveTargetJobAlways;
            beingTickledDurationTicks = DefaultBeingTickledDurationTicks;
            moodImpactMultiplier = DefaultMoodImpactMultiplier;
            opinionImpactMultiplier = DefaultOpinionImpactMultiplier;
            moodDurationHours = DefaultMoodDurationHours;
            opinionDurationHours = DefaultOpinionDurationHours;

            actorTickleMoodEffect = DefaultActorTickleMoodEffect;
            actorTickleJoyBase = DefaultActorTickleJoyBase;

            prisonerResistanceBase = DefaultPrisonerResistanceBase;
            prisonerWillBase = DefaultPrisonerWillBase;
            slaveSuppressionBase = DefaultSlaveSuppressionBase;

            fatigueDropTicks = DefaultFatigueDropTicks;
        }

        /// <summary>
        /// The ranges here match the min and max passed to each input row, so typed values and
        /// loaded values end up in the same bounds; for example, a moodDurationHours of 0.2 becomes
        /// 0.5 and a fatigueDropTicks of 20000 becomes 10000.
        /// </summary>
        public void ClampValues()
        {
            tickleDurationTicks = ClampInt(tickleDurationTicks, 60, DefaultFatigueDropTicks);
            tickleTargetRule = ClampInt(tickleTargetRule, 0, 2);
            // This ties the target's wait to the tickler's duration, so a tickle duration of 900
            // ticks also gives a being-tickled duration of 900.
            beingTickledDurationTicks = tickleDurationTicks;

            moodImpactMultiplier = ClampFloat(moodImpactMultiplier, 0f, 3f);
            opinionImpactMultiplier = ClampFloat(opinionImpactMultiplier, 0f, 3f);
            moodDurationHours = ClampFloat(moodDurationHours, 0.5f, 72f);
            opinionDurationHours = ClampFloat(opinionDurationHours, 0.5f, 72f);

            actorTickleMoodEffect = ClampInt(actorTickleMoodEffect, -20, 20);
            actorTickleJoyBase = ClampFloat(actorTickleJoyBase, 0f, 1f);

            prisonerResistanceBase = ClampFloat(prisonerResistanceBase, 0f, 0.5f);
            prisonerWillBase = ClampFloat(prisonerWillBase, 0f, 0.5f);
            slaveSuppressionBase = ClampFloat(slaveSuppressionBase, 0f, 0.5f);

            fatigueDropTicks = ClampInt(fatigueDropTicks, 250, 10000);
        }

        /// <summary>
        /// Only the first buffer is tested because SyncBuffersFromValues fills all eleven together,
        /// and no buffer is assigned before that call.
        /// </summary>
        private void EnsureBuffers()
        {
            if (tickleDurationTicksBuffer == null)
            {
                SyncBuffersFromValues();
            }
        }

        /// <summary>
        /// It uses invariant culture and the same format strings as the input rows, so the text
        /// parses back under DrawIntInput and DrawFloatInput; for example, 1f becomes "1.00" and
        /// 0.075f becomes "0.075".
        /// </summary>
        private void SyncBuffersFromValues()
        {
            tickleDurationTicksBuffer = tickleDurationTicks.ToString(CultureInfo.InvariantCulture);
            moodImpactMultiplierBuffer = moodImpactMultiplier.ToString("0.00", CultureInfo.InvariantCulture);
            opinionImpactMultiplierBuffer = opinionImpactMultiplier.ToString("0.00", CultureInfo.InvariantCulture);
            moodDurationHoursBuffer = moodDurationHours.ToString("0.0", CultureInfo.InvariantCulture);
            opinionDurationHoursBuffer = opinionDurationHours.ToString("0.0", CultureInfo.InvariantCulture);
            actorTickleMoodEffectBuffer = actorTickleMoodEffect.ToString(CultureInfo.InvariantCulture);
            actorTickleJoyBaseBuffer = actorTickleJoyBase.ToString("0.000", CultureInfo.InvariantCulture);
            prisonerResistanceBaseBuffer = prisonerResistanceBase.ToString("0.000", CultureInfo.InvariantCulture);
            prisonerWillBaseBuffer = prisonerWillBase.ToString("0.000", CultureInfo.InvariantCulture);
            slaveSuppressionBaseBuffer = slaveSuppressionBase.ToString("0.000", CultureInfo.InvariantCulture);
            fatigueDropTicksBuffer = fatigueDropTicks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A radio button returns true on the frame it is clicked and then writes its index; the
        /// button drawn as selected is the one whose index equals the current rule.
        /// </summary>
        private void DrawTickleTargetRule(Listing_Standard listing)
        {
            listing.Label("TYP_Settings_TickleTargetRule".Translate());

            if (listing.RadioButton("TYP_Settings_TickleTargetRule_Default".Translate(), tickleTargetRule == 0, 12f, "TYP_Settings_TickleTargetRule_Default_Tooltip".Translate()))
            {
                tickleTargetRule = 0;
            }

            if (listing.RadioButton("TYP_Settings_TickleTargetRule_AllowMaxFatigue".Translate(), tickleTargetRule == 1, 12f, "TYP_Settings_TickleTargetRule_AllowMaxFatigue_Tooltip".Translate()))
            {
                tickleTargetRule = 1;
            }

            if (listing.RadioButton("TYP_Settings_TickleTargetRule_AllowAny".Translate(), tickleTargetRule == 2, 12f, "TYP_Settings_TickleTargetRule_AllowAny_Tooltip".Translate()))
            {
                tickleTargetRule = 2;
            }
        }

        /// <summary>
        /// Each row is 30 units high, with the label on the left ending 170 from the right edge and
        /// a 150-wide field flush right. The buffer keeps exactly what was typed. The value changes
        /// only when the text parses as an invariant integer and is then clamped: "abc" leaves it
        /// unchanged, and "-5" in a 60 to 2500 field stores 60 while the field still shows "-5".
        /// </summary>
        private static void DrawIntInput(Listing_Standard listing, string labelKey, ref int value, ref string buffer, int min, int max)
        {
            Rect rect = listing.GetRect(30f);
            Rect labelRect = new Rect(rect.x, rect.y, rect.width - 170f, rect.height);
            Rect inputRect = new Rect(rect.x + rect.width - 150f, rect.y, 150f, rect.height);

            Widgets.Label(labelRect, labelKey.Translate());
            // The ?? fallback applies only when a null buffer is passed, because DrawSettings
            // seeds every buffer through EnsureBuffers before drawing.
            buffer = Widgets.TextField(inputRect, buffer ?? value.ToString(CultureInfo.InvariantCulture));

            if (int.TryParse(buffer, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                value = ClampInt(parsed, min, max);
            }
        }

        /// <summary>
        /// This uses the same row layout and parse-then-clamp steps as DrawIntInput.
        /// NumberStyles.Float under the invariant culture accepts "1.5" or "1e-1" but rejects
        /// "1,5", which leaves the value as it was.
        /// </summary>
        private static void DrawFloatInput(Listing_Standard listing, string labelKey, ref float value, ref string buffer, float min, float max, string format)
        {
            Rect rect = listing.GetRect(30f);
            Rect labelRect = new Rect(rect.x, rect.y, rect.width - 170f, rect.height);
            Rect inputRect = new Rect(rect.x + rect.width - 150f, rect.y, 150f, rect.height);

            Widgets.Label(labelRect, labelKey.Translate());
            buffer = Widgets.TextField(inputRect, buffer ?? value.ToString(format, CultureInfo.InvariantCulture));

            if (float.TryParse(buffer, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                value = ClampFloat(parsed, min, max);
            }
        }

        /// <summary>
        /// Both bounds are inclusive, so ClampInt(2500, 60, 2500) returns 2500 and ClampInt(59, 60,
        /// 2500) returns 60.
        /// </summary>
        private static int ClampInt(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        private static float ClampFloat(float value, float min, float max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
