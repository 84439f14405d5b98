/*
 * A loadable Def holding four string lists: exact def names and name fragments, for hediffs and
 * for jobs, all about preserving the target's job.
 */
using System.Collections.Generic;
using Verse;

namespace TickleYourPawn.Utility
{
    public class TYP_CompatibilityDef : Def
    {
        public List<string> preserveTargetJobHediffDefNames;
        public List<string> preserveTargetJobHediffDefNameContains;
        public List<string> preserveTargetJobDefNames;
        public List<string> preserveTargetJobDefNameContains;
    }
}
