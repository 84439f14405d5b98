/*
 * Builds the fixture every test class derives from. The first construction points the config
 * folder at a fresh temp directory and loads the repository as a mod. Every construction then
 * clears saved settings, starts a new Game with a 12-cell map, makes the raiders hostile and
 * reseeds Rand. Current.Game, Rand, the mod handle and the settings are static, so tests must run
 * one at a time, and the assembly attribute enforces that.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Loads the repository root as a mod once, as the game does, then gives each test a fresh
    /// game with a small map. The mod's types are named only in test bodies, which run after the
    /// load has registered the mod's assembly.
    /// </summary>
    public class Colony
    {
        public static readonly string Root = FindRoot();
        private static ModContentPack pack;

        public readonly Map map;
        public readonly Faction player = new Faction("Colony", true);
        public readonly Faction raiders = new Faction("Raiders");

        public Colony()
        {
            if (pack == null)
            {
                GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "TickleYourPawnTests-" + Guid.NewGuid().ToString("N"));
                pack = LoadedModManager.LoadMod(Root);
            }
            File.Delete(Mod.SettingsFilePath);
            ResetSettings();
            // Game's constructor sets Current.Game, and Map's constructor adds itself to
            // Current.Game.Maps, so the game must come first. In the other order, the map would
            // join the previous test's game and this game's ticks would never reach its pawns.
            new Game();
            map = new Map(12);
            raiders.SetHostileTo(player);
            Rand.Seed = 0;
        }

        public static ModContentPack Pack => pack;

        public static Mod Mod => LoadedModManager.ModHandles.Single();

        /// <summary>
        /// Keeps the mod's types out of the constructor's compiled code, so the JIT resolves them
        /// only when this method runs, after LoadMod has registered the mod's assembly.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ResetSettings()
        {
            TickleYourPawn.TickleYourPawnMod.Settings = Mod.GetSettings<TickleYourPawn.TickleYourPawnSettings>();
            TickleYourPawn.TickleYourPawnMod.Settings.ResetToDefaults();
            TickleYourPawn.Utility.TickleSettingsUtility.ApplyThoughtDefSettings();
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "About", "About.xml")))
            {
                // Trimming the trailing separator makes GetDirectoryName return the parent folder
                // rather than the same one.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        public Pawn Spawn(string name, int x, int z, Faction faction = null, bool humanlike = true)
        {
            return map.Spawn(new Pawn(name, faction ?? player, new RaceProperties { Humanlike = humanlike }), new IntVec3(x, z));
        }

        public static void AddHediff(Pawn pawn, string defName)
        {
            pawn.health.AddHediff(HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed(defName), pawn));
        }

        public static void Tick(int ticks = 1)
        {
            for (int i = 0; i < ticks; i++)
            {
                Find.TickManager.DoSingleTick();
            }
        }

        /// <summary>Right-clicks the target with the actor selected; the options offered.</summary>
        public static System.Collections.Generic.List<FloatMenuOption> RightClick(Pawn actor, Pawn target)
        {
            return FloatMenuMakerMap.GetOptions(new System.Collections.Generic.List<Pawn> { actor }, target.Position);
        }

        /// <summary>Picks the tickle option and ticks until the tickler's job has ended.</summary>
        public static void TickleThroughMenu(Pawn actor, Pawn target)
        {
            RightClick(actor, target).Single().Chosen();
            TickUntilJobEnds(actor);
        }

        public static void TickUntilJobEnds(Pawn actor)
        {
            JobDef def = actor.CurJobDef;
            // Stops when the job def changes or becomes null, or after at most 5000 ticks; an
            // actor with no job at the start gets no ticks at all.
            for (int i = 0; i < 5000 && def != null && actor.CurJobDef == def; i++)
            {
                Tick();
            }
        }

        public static Hediff HediffOf(Pawn pawn, string defName)
        {
            return pawn.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed(defName));
        }
    }
}
