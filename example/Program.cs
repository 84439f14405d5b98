/*
 * The start: does the game's part and no more. It loads the repository root as a mod through the
 * game's stand-in in stubs/, prints what was loaded, walks through the settings page, then plays
 * one small colony through the mod's right-click option, jobs, outcomes and conditions over time.
 * The mod's types are used only in methods called after the mod is loaded, as the game loads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RimWorld;
using TickleYourPawn;
using TickleYourPawn.DefOfs;
using TickleYourPawn.Utility;
using Verse;
using Verse.AI;

namespace Example
{
    /// <summary>
    /// Main drives the steps in a fixed order, and the static map, faction and pawn fields below
    /// are shared between them, so RightClickAndJob must run before Outcomes and
    /// ConditionsOverTime.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Set by RightClickAndJob and read by the later steps; RunTickle also reaches dan directly
        /// for its second order.
        /// </summary>
        private static Map map;
        private static Faction colony;
        private static Pawn alice, bob, cara, dan, pris, sam;

        public static void Main(string[] args)
        {
            // With no argument the mod folder is found by climbing from the executable's
            // directory.
            string root = args.Length > 0 ? args[0] : FindModRoot();
            // A fresh folder per run, set before LoadMod because Mod.GetSettings and WriteSettings
            // build the settings path from it; SettingsPage relies on this folder holding exactly
            // one file when it reads it back, and colony.xml is added only later.
            GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "TickleYourPawnExample-" + Guid.NewGuid().ToString("N"));
            ModContentPack pack = LoadedModManager.LoadMod(root);
            Console.WriteLine($"Loaded mod '{pack.Name}' ({pack.PackageId}) from {Path.GetFullPath(root)}");
            PrintLoaded();
            SettingsPage(pack);
            RightClickAndJob();
            Outcomes();
            ConditionsOverTime();
            // Recursive delete, which also removes the colony.xml save written by
            // ConditionsOverTime.
            Directory.Delete(GenFilePaths.ConfigFolderPath, true);
        }

        /// <summary>
        /// Returns the first ancestor of the base directory that holds About/About.xml; if none
        /// does, the climb reaches the root, dir becomes null and Path.Combine throws.
        /// </summary>
        private static string FindModRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "About", "About.xml")))
            {
                // BaseDirectory ends in a separator, and GetDirectoryName of "/a/b/" is "/a/b", so
                // without the TrimEnd the first step would stay put and the loop would never
                // climb.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        private static void Heading(string text) => Console.WriteLine($"{Environment.NewLine}== {text} ==");

        private static void PrintLoaded()
        {
            Heading("Loaded defs");
            PrintDefs<JobDef>();
            PrintDefs<HediffDef>();
            PrintDefs<ThoughtDef>();
            PrintDefs<InteractionDef>();
            // Single expects exactly one Mod subclass in the mod's assemblies, since LoadMod adds
            // one handle per non-abstract subclass; zero or several throw here.
            Console.WriteLine("Settings category: " + LoadedModManager.ModHandles.Single().SettingsCategory());
            Console.WriteLine("Menu providers: " + string.Join(", ", FloatMenuMakerMap.providers.Select(p => p.GetType().FullName)));
            PrintSettings();
        }

        private static void PrintDefs<T>() where T : Def
        {
            // Only names with the TYP_ prefix are listed, which leaves out the core defs loaded
            // before the mod.
            Console.WriteLine($"{typeof(T).Name}: {string.Join(", ", DefDatabase<T>.AllDefsListForReading.Select(d => d.defName).Where(n => n.StartsWith("TYP_")))}");
        }

        private static void PrintSettings()
        {
            // The DeclaringType filter keeps only the settings class's own public fields, dropping
            // inherited ones such as the Mod field of ModSettings; values are read from the static
            // TickleYourPawnMod.Settings.
            Console.WriteLine("Settings: " + string.Join(", ", typeof(TickleYourPawnSettings).GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.DeclaringType == typeof(TickleYourPawnSettings)).Select(f => $"{f.Name}={f.GetValue(TickleYourPawnMod.Settings)}")));
        }

        private static void PrintFrame()
        {
            ImmediateGui.Frame.ForEach(e => Console.WriteLine("  " + e));
        }

        private static void SettingsPage(ModContentPack pack)
        {
            Heading("Settings page");
            var window = new Dialog_ModSettings(LoadedModManager.ModHandles.Single());
            window.DoFrame();
            PrintFrame();

            // The line only announces the inputs; the frame printed after the next DoFrame calls
            // shows how the page took them.
            Console.WriteLine("Typing 900 ticks, a mood multiplier of 5 (past its bound of 3) and 'abc' hours; picking 'Allow maximum fatigue'; ticking the checkbox.");
            ImmediateGui.Type("Tickle duration (ticks)", "900");
            ImmediateGui.Type("Mood impact multiplier", "5");
            ImmediateGui.Type("Mood duration (hours)", "abc");
            ImmediateGui.Click("Allow maximum fatigue");
            ImmediateGui.Click("Target keeps its own job");
            window.DoFrame();
            window.DoFrame();
            PrintFrame();
            // Closing comes before reading the file; Single requires the config folder to hold
            // just this one settings file, which the fresh folder made in Main ensures.
            window.Close();
            Console.WriteLine("Closed; the settings file holds:");
            Console.WriteLine(File.ReadAllText(Directory.GetFiles(GenFilePaths.ConfigFolderPath).Single()));

            // This instance is not added to LoadedModManager.ModHandles, which only LoadMod fills,
            // so later Single calls on ModHandles still find the first mod.
            var reloaded = new TickleYourPawnMod(pack);
            Console.WriteLine("The mod made again from the saved file:");
            PrintSettings();

            Heading("Reset to defaults");
            // The reset runs on the page of the reloaded instance, and its effect is then read
            // back through PrintSettings.
            window = new Dialog_ModSettings(reloaded);
            window.DoFrame();
            ImmediateGui.Click("Reset to defaults");
            window.DoFrame();
            window.DoFrame();
            PrintSettings();

            Heading("Thought defs following the multipliers");
            // These three inputs are followed by one frame, then the thought defs are printed so
            // the stage values can be compared with the output after reset and close.
            ImmediateGui.Type("Mood impact multiplier", "1.5");
            ImmediateGui.Type("Opinion impact multiplier", "0.8");
            ImmediateGui.Type("Mood duration (hours)", "12");
            window.DoFrame();
            PrintThoughtDefs();
            ImmediateGui.Click("Reset to defaults");
            window.DoFrame();
            window.Close();
            Console.WriteLine("After reset and close:");
            PrintThoughtDefs();
        }

        private static void PrintThoughtDefs()
        {
            foreach (ThoughtDef def in DefDatabase<ThoughtDef>.AllDefsListForReading.Where(d => d.defName.StartsWith("TYP_")))
            {
                // Only the first stage of each def is shown; a TYP_ thought def with an empty
                // stages list would throw here.
                ThoughtStage stage = def.stages[0];
                Console.WriteLine($"  {def.defName,-30} mood {stage.baseMoodEffect,3} opinion {stage.baseOpinionOffset,3} duration {def.durationDays:0.###} days");
            }
        }

        private static Pawn Spawn(string name, Faction faction, bool humanlike, int x, int z)
        {
            // The pawn is returned by map.Spawn, so callers get it placed at (x, z).
            return map.Spawn(new Pawn(name, faction, new RaceProperties { Humanlike = humanlike }), new IntVec3(x, z));
        }

        private static void RightClickAndJob()
        {
            Heading("A colony");
            new Game();
            map = new Map(12);
            colony = new Faction("Colony", true);
            var raiders = new Faction("Raiders");
            var traders = new Faction("Traders");
            // Only the raiders are made hostile to the colony; the traders stay neutral.
            raiders.SetHostileTo(colony);
            alice = Spawn("Alice", colony, true, 1, 1);
            bob = Spawn("Bob", colony, true, 6, 4);
            cara = Spawn("Cara", colony, true, 3, 6);
            dan = Spawn("Dan", colony, true, 8, 1);
            pris = Spawn("Pris", raiders, true, 2, 9);
            // Pris is held as a prisoner with resistance 0.05 and will 0.5, values printed before
            // and after her tickle in Outcomes.
            pris.guest.SetGuestStatus(colony, GuestStatus.Prisoner);
            pris.guest.resistance = 0.05f;
            pris.guest.will = 0.5f;
            sam = Spawn("Sam", traders, true, 9, 8);
            sam.guest.SetGuestStatus(colony, GuestStatus.Slave);
            // Sam's suppression starts at 0.4 so Outcomes can show how it moves.
            sam.needs.TryGetNeed<Need_Suppression>().CurLevel = 0.4f;
            Pawn rex = Spawn("Rex the dog", colony, false, 4, 1);
            Pawn raider = Spawn("Raider", raiders, true, 10, 10);
            Pawn hermit = Spawn("Hermit", colony, true, 11, 0);
            // Hermit stands at (11, 0); these three walls fill every neighbouring cell with x at
            // most 11 and z at least 0.
            foreach (var wall in new[] { new IntVec3(10, 0), new IntVec3(10, 1), new IntVec3(11, 1) })
            {
                map.walls.Add(wall);
            }
            // Bob's base opinion of Alice is 30, Cara is Alice's lover and Dan has no relation
            // set, giving Outcomes three kinds of target.
            bob.relations.SetBaseOpinion(alice, 30);
            cara.relations.AddDirectRelation(PawnRelationDefOf.Lover, alice);
            // Wait's driver has a single toil that never completes, so Bob is busy with a job when
            // Alice's tickle reaches him.
            bob.jobs.StartJob(new Job(JobDefOf("Wait"), null));
            Console.WriteLine(string.Join(", ", map.Pawns.Select(p => $"{p.LabelShort} at {p.Position}")));
            Console.WriteLine("Walls at (10, 0), (10, 1), (11, 1) shut Hermit in the corner.");

            Heading("Right-click with Alice selected");
            foreach (Pawn clicked in new[] { bob, alice, rex, raider, hermit })
            {
                List<FloatMenuOption> options = RightClick(alice, clicked);
                Console.WriteLine($"On {clicked.LabelShort}: {(options.Count == 0 ? "no option" : string.Join(", ", options.Select(o => o.Label)))}");
            }

            Heading("Alice picks Tickle on Bob");
            // Single requires exactly one option on Bob and throws if there are none or several.
            RightClick(alice, bob).Single().Chosen();
            RunTickle(alice, bob, verbose: true);

            Heading("Who is likely restrained");
            // These pawns are made but never spawned; each gets one hediff and is used only for
            // the capacity and IsLikelyRestrained readout.
            Pawn downed = new Pawn("Downed Dora", colony, new RaceProperties { Humanlike = true });
            downed.health.AddHediff(HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("Crippled"), downed));
            Pawn limping = new Pawn("Limping Lou", colony, new RaceProperties { Humanlike = true });
            limping.health.AddHediff(HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("BrokenLeg"), limping));
            Pawn sleeping = new Pawn("Sleeping Sid", colony, new RaceProperties { Humanlike = true });
            sleeping.health.AddHediff(HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("Anesthetic"), sleeping));
            foreach (Pawn pawn in new[] { pris, downed, limping, dan, sleeping })
            {
                Console.WriteLine($"  {pawn.LabelShort,-13} Moving {pawn.health.capacities.GetLevel(PawnCapacityDefOf.Moving):0.00} Consciousness {pawn.health.capacities.GetLevel(PawnCapacityDefOf.Consciousness):0.00} downed {pawn.Downed,-5} -> IsLikelyRestrained {TickleUtility.IsLikelyRestrained(pawn)}");
            }
        }

        /// <summary>
        /// GetNamed logs an error and returns null for an unknown name, and a Job with a null def
        /// then fails in StartJob.
        /// </summary>
        private static JobDef JobDefOf(string name) => DefDatabase<JobDef>.GetNamed(name);

        private static List<FloatMenuOption> RightClick(Pawn selected, Pawn clicked)
        {
            // The click is made on the cell where the clicked pawn stands, with only the one pawn
            // selected.
            return FloatMenuMakerMap.GetOptions(new List<Pawn> { selected }, clicked.Position);
        }

        private static string Describe(Pawn pawn)
        {
            string hediffs = string.Join(", ", pawn.health.hediffSet.hediffs.Select(h => $"{h.def.defName} {h.Severity:0.00}"));
            // The text is also RunTickle's change detector, so any field added here changes which
            // ticks are printed.
            return $"{pawn.LabelShort} at {pawn.Position} job {pawn.CurJob?.ToString() ?? "none"}{(hediffs.Length > 0 ? " hediffs " + hediffs : "")}";
        }

        /// <summary>Ticks until both pawns' tickle jobs have ended, printing each change when verbose.</summary>
        private static void RunTickle(Pawn actor, Pawn target, bool verbose = false)
        {
            string last = null;
            bool secondOrdered = false;
            do
            {
                string state = Describe(actor) + " | " + Describe(target);
                if (verbose && state != last)
                {
                    Console.WriteLine($"  tick {Find.TickManager.TicksGame,4}: {state}");
                    last = state;
                }
                // Dan is ordered only once, on the first tick seen with the actor already
                // tickling, so his order tests a target already in use.
                if (verbose && !secondOrdered && actor.CurJobDef == TYP_JobDefOf.TYP_TicklePawn)
                {
                    secondOrdered = true;
                    // TryTakeOrderedJob reports taken only when Dan's current job became this job;
                    // a refused reservation leaves his earlier job in place.
                    bool taken = dan.jobs.TryTakeOrderedJob(new Job(TYP_JobDefOf.TYP_TicklePawn, target));
                    Console.WriteLine($"  Dan is ordered to tickle {target.LabelShort} meanwhile: {(taken ? "taken" : "refused")}, Dan's job {dan.CurJob?.ToString() ?? "none"}");
                }
                Find.TickManager.DoSingleTick();
            }
            while (actor.CurJobDef == TYP_JobDefOf.TYP_TicklePawn || target.CurJobDef == TYP_JobDefOf.TYP_BeingTickled);
            if (verbose)
            {
                // Only the verbose call from RightClickAndJob passes Alice as actor, which the
                // fixed label assumes.
                Console.WriteLine($"  tick {Find.TickManager.TicksGame,4}: {Describe(actor)} | {Describe(target)}; Alice's job ended {actor.jobs.LastEndCondition}");
            }
            PrintOutcome(actor, target);
        }

        private static void PrintOutcome(Pawn actor, Pawn target)
        {
            Console.WriteLine($"  {target.LabelShort}'s memories: {string.Join(", ", target.needs.mood.thoughts.memories.Memories)}");
            // A target with no tickle fatigue hediff shows 0.00.
            Console.WriteLine($"  {target.LabelShort}'s opinion of {actor.LabelShort}: {target.relations.OpinionOf(actor)}; fatigue {target.health.hediffSet.GetFirstHediffOfDef(TYP_HediffDefOf.TYP_Hediff_Tickled)?.Severity ?? 0f:0.00}");
            Console.WriteLine($"  {actor.LabelShort}'s joy {actor.needs.joy.CurLevel:0.000}, TickledSomeone memories {actor.needs.mood.thoughts.memories.NumMemoriesOfDef(TYP_ThoughtDefOf.TYP_TickledSomeone)}");
            // Last throws if the play log is empty, so each tickle is expected to have logged an
            // entry.
            Console.WriteLine($"  play log: {Find.PlayLog.AllEntries.Last()}");
        }

        private static void Tickle(Pawn actor, Pawn target)
        {
            Console.WriteLine($"{actor.LabelShort} tickles {target.LabelShort}:");
            // SingleOrDefault gives null when nothing is offered, which is reported and skipped;
            // more than one option throws.
            FloatMenuOption option = RightClick(actor, target).SingleOrDefault();
            if (option == null)
            {
                Console.WriteLine("  no Tickle option is offered");
                return;
            }
            option.Chosen();
            RunTickle(actor, target);
        }

        private static void Outcomes()
        {
            Heading("Outcomes");
            // A fixed seed, so the random rolls during these tickles come out the same on each
            // run.
            Rand.Seed = 7;
            Console.WriteLine("Cara is Alice's lover; Bob (above) thinks well of Alice; Dan is a stranger to her.");
            Tickle(alice, cara);
            Tickle(alice, dan);
            Console.WriteLine($"Pris before: resistance {pris.guest.resistance:0.000}, will {pris.guest.will:0.000}");
            Tickle(alice, pris);
            Console.WriteLine($"Pris after: resistance {pris.guest.resistance:0.000}, will {pris.guest.will:0.000}, last resistance reducer {pris.guest.lastResistanceReducer?.LabelShort ?? "none"}");
            Console.WriteLine($"Sam's suppression before: {sam.needs.TryGetNeed<Need_Suppression>().CurLevel:0.000}");
            Tickle(alice, sam);
            Console.WriteLine($"Sam's suppression after: {sam.needs.TryGetNeed<Need_Suppression>().CurLevel:0.000}");

            Heading("Bob again and again");
            // Six tickles in a row on Bob build up repeated outcomes before the target rule is
            // changed.
            for (int i = 0; i < 6; i++)
            {
                Tickle(alice, bob);
            }
            Console.WriteLine("The target rule is set to 'Allow maximum fatigue'.");
            // The rule is stored as an int, hence the cast; it is set on the static settings only
            // and not written to the file.
            TickleYourPawnMod.Settings.tickleTargetRule = (int)TickleTargetRule.AllowMaxFatigue;
            Tickle(alice, bob);
            // Set back so later steps run under the default rule.
            TickleYourPawnMod.Settings.tickleTargetRule = (int)TickleTargetRule.Default;
        }

        private static void ConditionsOverTime()
        {
            Heading("Fatigue wearing off");
            // Bob is expected to carry fatigue from the tickles above; with none, fatigue is null
            // and reading Severity throws.
            Hediff fatigue = bob.health.hediffSet.GetFirstHediffOfDef(TYP_HediffDefOf.TYP_Hediff_Tickled);
            string save = Path.Combine(GenFilePaths.ConfigFolderPath, "colony.xml");
            float severity = fatigue.Severity;
            bool saved = false;
            Console.WriteLine($"  tick {Find.TickManager.TicksGame}: Bob's fatigue {severity:0.00}");
            while (bob.health.hediffSet.hediffs.Contains(fatigue))
            {
                Find.TickManager.DoSingleTick();
                // The save is made once, on the first tick that is a multiple of 1000 after
                // severity has dropped below 1.
                if (!saved && severity < 1f && Find.TickManager.TicksGame % 1000 == 0)
                {
                    saved = true;
                    SaveAndLoad(save);
                    // Loading replaces Bob's hediffs with new objects, so the reference is fetched
                    // again; without this Contains would fail on the old object and the loop would
                    // end at once.
                    fatigue = bob.health.hediffSet.GetFirstHediffOfDef(TYP_HediffDefOf.TYP_Hediff_Tickled);
                }
                // Checked after the save step so a hediff missing after the load is reported as
                // gone; GetFirstHediffOfDef then gave null and the loop ends.
                if (!bob.health.hediffSet.hediffs.Contains(fatigue))
                {
                    Console.WriteLine($"  tick {Find.TickManager.TicksGame}: the fatigue is gone");
                }
                else if (fatigue.Severity != severity)
                {
                    severity = fatigue.Severity;
                    Console.WriteLine($"  tick {Find.TickManager.TicksGame}: Bob's fatigue {severity:0.00}");
                }
            }
        }

        /// <summary>
        /// Saves, shows Bob's part of the save, plays 700 more ticks and loads again, so the
        /// printout shows the tick count and Bob's state going back to the saved ones.
        /// </summary>
        private static void SaveAndLoad(string save)
        {
            int savedAt = Find.TickManager.TicksGame;
            Current.Game.Save(save);
            var doc = new XmlDocument();
            doc.Load(save);
            // The indexer finds the child element named by Bob's unique load ID; the line throws
            // if the save holds no such element.
            Console.WriteLine($"  tick {savedAt}: saved; Bob's hediffs in the save: {doc.DocumentElement[bob.GetUniqueLoadID()].InnerXml}");
            for (int i = 0; i < 700; i++)
            {
                Find.TickManager.DoSingleTick();
            }
            Console.WriteLine($"  tick {Find.TickManager.TicksGame}: played on: {Describe(bob)}");
            Current.Game.Load(save);
            Console.WriteLine($"  tick {Find.TickManager.TicksGame}: loaded: {Describe(bob)}; the countdown resumes from the save");
        }
    }
}
