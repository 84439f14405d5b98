/*
 * Binds two job defs to these fields by name so that code can refer to them directly.
 */
using RimWorld;
using Verse;

namespace TickleYourPawn.DefOfs
{
    [DefOf]
    public static class TYP_JobDefOf
    {
        public static JobDef TYP_TicklePawn;
        public static JobDef TYP_BeingTickled;

        static TYP_JobDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(TYP_JobDefOf));
        }
    }
}
