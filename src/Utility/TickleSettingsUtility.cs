/*
 * Exposes the mod's player settings, with fixed defaults used whenever the settings object is
 * absent, and writes the mood and opinion settings into the tickle thought defs.
 * ApplyThoughtDefSettings sets the duration and the first stage's effect on each def in place. It
 * always starts from the base numbers written in its calls, so running it again after a settings
 * change replaces the earlier values instead of compounding them.
 */
using RimWorld;
using Verse;
using TickleYourPawn.DefOfs;

namespace TickleYourPawn.Utility
{
    public static class TickleSettingsUtility
    {
        /// <summary>
        /// Tick length of the tickle wait; 600 ticks when settings are absent.
        /// </summary>
        public static int TickleDurationTicks
        {
            get
            {
                if (Settings != null)
                {
                    return Settings.tickleDurationTicks;
                }
                return TickleYourPawnSettings.DefaultTickleDurationTicks;
            }
        }

        /// <summary>
        /// Always equals the tickle job duration.
        /// </summary>
        public static int BeingTickledDurationTicks
        {
            get
            {
                return TickleDurationTicks;
            }
        }

        public static float PrisonerResistanceBase
        {
            get
            {
                if (Settings != null)
                {
                    return Settings.prisonerResistanceBase;
                }
                return TickleYourPawnSettings.DefaultPrisonerResistanceBase;
            }
        }

        public static float PrisonerWillBase
        {
            get
            {
                if (Settings != null)
                {
                    return Settings.prisonerWillBase;
                }
                return TickleYourPawnSettings.DefaultPrisonerWillBase;
            }
        }

        public static float SlaveSuppressionBase
        {
            get
            {
                if (Settings != null)
                {
                    return Settings.slaveSuppressionBase;
                }
                return TickleYourPawnSettings.DefaultSlaveSuppressionBase;
            }
        }

        /// <summary>
        /// Ticks between fatigue severity drops; the fatigue hediff uses this ahead of its own def
        /// value.
        /// </summary>
        public static int FatigueDropTicks
        {
            get
            {
                if (Settings != null)
                {
                    return Settings.fatigueDropTicks;
                }
                return TickleYourPawnSettings.DefaultFatigueDropTicks;
            }
        }

        public static int ActorTickleMoodEffect
        {
            get
            {
                if (Settings != null)
                {
                    return Settings.actorTickleMoodEffect;
                }
                return TickleYourPawnSettings.DefaultActorTickleMoodEffect;
            }
        }

        public static float ActorTickleJoyBase
        {
            get
            {
                if (Settings != null)
                {
                    return Settings.actorTickleJoyBase;
                }
                return TickleYourPawnSettings.DefaultActorTickleJoyBase;
            }
        }

        /// <summary>
        /// The setting is stored as an integer and maps onto the enum by its numeric value.
        /// </summary>
        public static TickleTargetRule TargetRule
        {
            get
            {
                if (Settings == null)
                {
                    return TickleTargetRule.Default;
                }

                return (TickleTargetRule)Settings.tickleTargetRule;
            }
        }

        /// <summary>
        /// AllowAnyTickle also makes this true, so the two rules nest.
        /// </summary>
        public static bool AllowMaxFatigueTargets
        {
            get
            {
                return TargetRule == TickleTargetRule.AllowMaxFatigue || TargetRule == TickleTargetRule.AllowAnyTickle;
            }
        }

        public static bool AllowAnyTickleTargets
        {
            get
            {
                return TargetRule == TickleTargetRule.AllowAnyTickle;
            }
        }

        public static bool PreserveTargetJobAlways
        {
            get
            {
                return Settings != null && Settings.preserveTargetJobAlways;
            }
        }

        /// <summary>
        /// Every getter reads the mod's static settings on each call, so a change shows up on the
        /// next read.
        /// </summary>
        private static TickleYourPawnSettings Settings
        {
            get
            {
                return TickleYourPawnMod.Settings;
            }
        }

        public static void ApplyThoughtDefSettings()
        {
            // Without settings, the multipliers default to 1 and the durations to 8 hours, which
            // leaves the base numbers below unscaled.
            float moodMultiplier = Settings == null ? TickleYourPawnSettings.DefaultMoodImpactMultiplier : Settings.moodImpactMultiplier;
            float opinionMultiplier = Settings == null ? TickleYourPawnSettings.DefaultOpinionImpactMultiplier : Settings.opinionImpactMultiplier;
            float moodDurationHours = Settings == null ? TickleYourPawnSettings.DefaultMoodDurationHours : Settings.moodDurationHours;
            float opinionDurationHours = Settings == null ? TickleYourPawnSettings.DefaultOpinionDurationHours : Settings.opinionDurationHours;
            int actorMood = ActorTickleMoodEffect;

            SetMoodThought(TYP_ThoughtDefOf.TYP_Tickled_Playful, 3, moodMultiplier, moodDurationHours);
            SetMoodThought(TYP_ThoughtDefOf.TYP_Tickled_Enjoyed, 5, moodMultiplier, moodDurationHours);
            SetMoodThought(TYP_ThoughtDefOf.TYP_Tickled_Annoyed, -3, moodMultiplier, moodDurationHours);
            SetMoodThought(TYP_ThoughtDefOf.TYP_Tickled_Humiliated, -6, moodMultiplier, moodDurationHours);
            SetMoodThought(TYP_ThoughtDefOf.TYP_Tickled_Torture, -10, moodMultiplier, moodDurationHours);
            SetMoodThought(TYP_ThoughtDefOf.TYP_Tickled_Conflicted, -1, moodMultiplier, moodDurationHours);
            // The actor's thought takes its value straight from the setting with a multiplier of
            // 1, so the mood multiplier does not scale it.
            SetMoodThought(TYP_ThoughtDefOf.TYP_TickledSomeone, actorMood, 1.0f, moodDurationHours);

            SetOpinionThought(TYP_ThoughtDefOf.TYP_TickledOpinion_Playful, 2, opinionMultiplier, opinionDurationHours);
            SetOpinionThought(TYP_ThoughtDefOf.TYP_TickledOpinion_Enjoyed, 3, opinionMultiplier, opinionDurationHours);
            SetOpinionThought(TYP_ThoughtDefOf.TYP_TickledOpinion_Annoyed, -3, opinionMultiplier, opinionDurationHours);
            SetOpinionThought(TYP_ThoughtDefOf.TYP_TickledOpinion_Humiliated, -6, opinionMultiplier, opinionDurationHours);
            SetOpinionThought(TYP_ThoughtDefOf.TYP_TickledOpinion_Torture, -10, opinionMultiplier, opinionDurationHours);
            SetOpinionThought(TYP_ThoughtDefOf.TYP_TickledOpinion_Conflicted, -2, opinionMultiplier, opinionDurationHours);
        }

        /// <summary>
        /// Writes the first stage only; any further stages of the def keep their values.
        /// </summary>
        private static void SetMoodThought(ThoughtDef thoughtDef, int baseMoodEffect, float multiplier, float durationHours)
        {
            if (thoughtDef == null)
            {
                return;
            }

            // The duration is written before the stage check, so a def with no stages still gets
            // the new duration.
            thoughtDef.durationDays = HoursToDays(durationHours);
            if (thoughtDef.stages == null || thoughtDef.stages.Count == 0 || thoughtDef.stages[0] == null)
            {
                return;
            }

            // Example: a base of -3 with multiplier 1.5 gives -4.5, which rounds to -5.
            thoughtDef.stages[0].baseMoodEffect = RoundToInt(baseMoodEffect * multiplier);
        }

        /// <summary>
        /// Mirrors SetMoodThought but writes the stage's opinion offset instead of its mood effect.
        /// </summary>
        private static void SetOpinionThought(ThoughtDef thoughtDef, int baseOpinionOffset, float multiplier, float durationHours)
        {
            if (thoughtDef == null)
            {
                return;
            }

            thoughtDef.durationDays = HoursToDays(durationHours);
            if (thoughtDef.stages == null || thoughtDef.stages.Count == 0 || thoughtDef.stages[0] == null)
            {
                return;
            }

            thoughtDef.stages[0].baseOpinionOffset = RoundToInt(baseOpinionOffset * multiplier);
        }
        /// <summary>
        /// Clamps to at least half an hour before converting: 8 hours gives 0.333 days, and 0.2
        /// hours is raised to 0.5, giving about 0.0208 days.
        /// </summary>
        private static float HoursToDays(float hours)
        {
            if (hours < 0.5f)
            {
                hours = 0.5f;
            }

            return hours / 24.0f;
        }

        /// <summary>
        /// Rounds halves away from zero by shifting 0.5 toward the sign before the truncating cast:
        /// 4.5 gives 5, -4.5 gives -5, and -2.4 gives -2.
        /// </summary>
        private static int RoundToInt(float value)
        {
            if (value >= 0.0f)
            {
                return (int)(value + 0.5f);
            }

            return (int)(value - 0.5f);
        }
    }
}
