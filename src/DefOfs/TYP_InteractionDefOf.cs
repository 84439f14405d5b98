/*
 * Binds the add-on's single interaction def by name for typed access from code.
 */
using RimWorld;

namespace TickleYourPawn.DefOfs
{
    [DefOf]
    public static class TYP_InteractionDefOf
    {
        public static InteractionDef TYP_TickleInteraction;

        static TYP_InteractionDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(TYP_InteractionDefOf));
        }
    }
}
