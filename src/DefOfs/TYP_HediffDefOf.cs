/*
 * Holds the add-on's two hediff defs, which the game fills from the defs whose names match the
 * fields.
 */
using RimWorld;
using Verse;

namespace TickleYourPawn.DefOfs
{
    [DefOf]
    public static class TYP_HediffDefOf
    {
        public static HediffDef TYP_Hediff_BeingTickled;
        public static HediffDef TYP_Hediff_Tickled;

        static TYP_HediffDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(TYP_HediffDefOf));
        }
    }
}
