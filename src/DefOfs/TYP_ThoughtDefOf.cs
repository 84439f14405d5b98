/*
 * Gives code typed access to the add-on's thought defs: six TYP_Tickled_* thoughts, one
 * TYP_TickledSomeone thought, and six TYP_TickledOpinion_* thoughts with the same six suffixes.
 * The game fills each field from the def with the same name, and the static constructor call
 * guards against reading the fields before that happens.
 */
using RimWorld;
using Verse;

namespace TickleYourPawn.DefOfs
{
    [DefOf]
    public static class TYP_ThoughtDefOf
    {
        public static ThoughtDef TYP_Tickled_Playful;
        public static ThoughtDef TYP_Tickled_Enjoyed;
        public static ThoughtDef TYP_Tickled_Annoyed;
        public static ThoughtDef TYP_Tickled_Humiliated;
        public static ThoughtDef TYP_Tickled_Torture;
        public static ThoughtDef TYP_Tickled_Conflicted;
        public static ThoughtDef TYP_TickledSomeone;

        public static ThoughtDef TYP_TickledOpinion_Playful;
        public static ThoughtDef TYP_TickledOpinion_Enjoyed;
        public static ThoughtDef TYP_TickledOpinion_Annoyed;
        public static ThoughtDef TYP_TickledOpinion_Humiliated;
        public static ThoughtDef TYP_TickledOpinion_Torture;
        public static ThoughtDef TYP_TickledOpinion_Conflicted;

        static TYP_ThoughtDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(TYP_ThoughtDefOf));
        }
    }
}
