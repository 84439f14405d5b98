/*
 * Plain stand-in for the game's pawns, written from the mod's callers: a pawn with its race,
 * faction, guest status and trackers; health with hediffs, comps and capacities computed from the
 * hediffs' modifiers; needs with mood memories and joy; relations with opinions; traits; and the
 * hostility and reachability checks answered from factions and the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    public class RaceProperties
    {
        public bool Humanlike { get; set; }
        public bool IsMechanoid { get; set; }
    }

    public class Pawn : Thing
    {
        public readonly RaceProperties RaceProps;
        public Faction Faction;
        public bool Drafted { get; set; }
        public bool Dead { get; private set; }
        public readonly Pawn_HealthTracker health;
        public readonly Pawn_JobTracker jobs;
        public readonly Pawn_NeedsTracker needs;
        public readonly Pawn_RelationsTracker relations;
        public readonly Pawn_StoryTracker story = new Pawn_StoryTracker();
        public readonly Pawn_GuestTracker guest;
        public readonly Pawn_RotationTracker rotationTracker;

        public Pawn(string name, Faction faction, RaceProperties race)
        {
            label = name;
            Faction = faction;
            RaceProps = race;
            health = new Pawn_HealthTracker(this);
            jobs = new Pawn_JobTracker(this);
            needs = new Pawn_NeedsTracker(this);
            relations = new Pawn_RelationsTracker(this);
            guest = new Pawn_GuestTracker(this);
            rotationTracker = new Pawn_RotationTracker(this);
        }

        public bool IsPrisoner => guest.status == GuestStatus.Prisoner;
        public bool IsSlave => guest.status == GuestStatus.Slave;
        public bool IsPrisonerOfColony => IsPrisoner && guest.HostFaction == Faction.OfPlayer;
        public bool IsSlaveOfColony => IsSlave && guest.HostFaction == Faction.OfPlayer;
        public bool IsColonist => Faction != null && Faction.IsPlayer && RaceProps.Humanlike && !IsPrisoner;
        public bool IsColonistPlayerControlled => Spawned && IsColonist && !Dead;

        public bool Downed => !health.capacities.CapableOf(PawnCapacityDefOf.Moving) || !health.capacities.CapableOf(PawnCapacityDefOf.Consciousness);

        public Job CurJob => jobs.curJob;
        public JobDef CurJobDef => CurJob?.def;

        /// <summary>
        /// Killing here only sets Dead. The game's Kill also takes damage and culprit arguments and
        /// runs the full death handling, such as making a corpse.
        /// </summary>
        public void Kill() => Dead = true;

        /// <summary>One tick: the job, then the hediffs, then the memories.</summary>
        public void Tick()
        {
            jobs.JobTrackerTick();
            health.HealthTick();
            needs.mood?.thoughts.memories.MemoriesTick();
        }
    }

    public struct DamageInfo
    {
    }

    public class Pawn_HealthTracker
    {
        public readonly Pawn pawn;
        public readonly HediffSet hediffSet = new HediffSet();
        public readonly PawnCapacitiesHandler capacities;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            capacities = new PawnCapacitiesHandler(this);
        }

        public void AddHediff(Hediff hediff, DamageInfo? dinfo = null)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
            if (hediff is HediffWithComps withComps)
            {
                withComps.comps.ForEach(c => c.CompPostPostAdd(dinfo));
            }
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        /// <summary>Each hediff still present ages a tick and ticks its comps.</summary>
        public void HealthTick()
        {
            foreach (Hediff hediff in hediffSet.hediffs.ToList())
            {
                hediff.ageTicks++;
                if (hediff is HediffWithComps withComps)
                {
                    foreach (HediffComp comp in withComps.comps.ToList())
                    {
                        if (!hediffSet.hediffs.Contains(hediff))
                        {
                            break;
                        }
                        float severityAdjustment = 0f;
                        comp.CompPostTick(ref severityAdjustment);
                        // A hediff whose severity reaches zero stays in the set here, while the
                        // game removes such hediffs from the pawn.
                        hediff.Severity += severityAdjustment;
                    }
                }
            }
        }

        /// <summary>Saves each hediff as an li node named by its def; loading makes them anew.</summary>
        public void ExposeData()
        {
            if (!Scribe.EnterNode("hediffs"))
            {
                return;
            }
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                foreach (Hediff hediff in hediffSet.hediffs)
                {
                    Scribe.EnterNode("li");
                    Scribe.curNode.SetAttribute("def", hediff.def.defName);
                    hediff.ExposeData();
                    Scribe.ExitNode();
                }
            }
            else
            {
                XmlElement hediffsNode = Scribe.curNode;
                List<XmlElement> nodes = hediffsNode.ChildNodes.OfType<XmlElement>().ToList();
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                {
                    hediffSet.hediffs.Clear();
                    foreach (XmlElement node in nodes)
                    {
                        hediffSet.hediffs.Add(HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed(node.GetAttribute("def")), pawn));
                    }
                }
                for (int i = 0; i < nodes.Count; i++)
                {
                    Scribe.curNode = nodes[i];
                    hediffSet.hediffs[i].ExposeData();
                }
                Scribe.curNode = hediffsNode;
            }
            Scribe.ExitNode();
        }
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class PawnCapacitiesHandler
    {
        private readonly Pawn_HealthTracker health;

        public PawnCapacitiesHandler(Pawn_HealthTracker health)
        {
            this.health = health;
        }

        /// <summary>1 plus the offsets, times the post factors, capped by the lowest setMax.</summary>
        public float GetLevel(PawnCapacityDef capacity)
        {
            // The level here comes only from the hediffs' capacity modifiers, whereas the game
            // computes each capacity through its worker and also weighs the efficiency of body
            // parts.
            List<PawnCapacityModifier> mods = health.hediffSet.hediffs.Where(h => h.CapMods != null).SelectMany(h => h.CapMods).Where(m => m.capacity == capacity).ToList();
            float level = Math.Max(0f, (1f + mods.Sum(m => m.offset)) * mods.Aggregate(1f, (f, m) => f * m.postFactor));
            return mods.Aggregate(level, (l, m) => Math.Min(l, m.setMax));
        }

        public bool CapableOf(PawnCapacityDef capacity) => GetLevel(capacity) > capacity.minForCapable;
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        public int ageTicks;
        private float severity;

        public float Severity
        {
            get => severity;
            set => severity = Math.Max(0f, Math.Min(value, def.maxSeverity));
        }

        public List<PawnCapacityModifier> CapMods => def.capMods;

        public T TryGetComp<T>() where T : HediffComp => (this as HediffWithComps)?.comps.OfType<T>().FirstOrDefault();

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref severity, "severity");
            Scribe_Values.Look(ref ageTicks, "ageTicks");
        }
    }

    public class HediffWithComps : Hediff
    {
        public readonly List<HediffComp> comps = new List<HediffComp>();

        public override void ExposeData()
        {
            base.ExposeData();
            comps.ForEach(c => c.CompExposeData());
        }
    }

    public abstract class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;

        public Pawn Pawn => parent?.pawn;

        public virtual void CompPostPostAdd(DamageInfo? dinfo)
        {
        }

        public virtual void CompPostTick(ref float severityAdjustment)
        {
        }

        public virtual void CompExposeData()
        {
        }
    }

    public static class HediffMaker
    {
        /// <summary>Makes the def's hediff class with a comp for each of the def's comp properties.</summary>
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Severity = def.initialSeverity;
            if (hediff is HediffWithComps withComps && def.comps != null)
            {
                foreach (HediffCompProperties props in def.comps)
                {
                    var comp = (HediffComp)Activator.CreateInstance(props.compClass);
                    comp.parent = withComps;
                    comp.props = props;
                    withComps.comps.Add(comp);
                }
            }
            return hediff;
        }
    }

    public class Pawn_RotationTracker
    {
        private readonly Pawn pawn;
        public string Facing = "south";

        public Pawn_RotationTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void FaceTarget(LocalTargetInfo target)
        {
            int dx = target.Cell.x - pawn.Position.x;
            int dz = target.Cell.z - pawn.Position.z;
            Facing = Math.Abs(dx) > Math.Abs(dz) ? (dx > 0 ? "east" : "west") : (dz > 0 ? "north" : "south");
        }
    }

    public static class GenHostility
    {
        /// <summary>A captive sides with its host faction; hostility is each faction's own view.</summary>
        public static bool HostileTo(Thing a, Thing b) => Side(a) != null && Side(a).HostileTo(Side(b));

        private static Faction Side(Thing thing) => thing is Pawn pawn ? pawn.guest.HostFaction ?? pawn.Faction : null;
    }
}

namespace Verse.AI
{
    public static class ReachabilityUtility
    {
        public static bool CanReach(this Pawn pawn, LocalTargetInfo target, PathEndMode peMode, Danger maxDanger)
        {
            // The path end mode and the danger limit are ignored here, and any next step counts as
            // reachable, while the game's reachability check honours both arguments.
            return pawn.Map != null && target.Thing?.Map == pawn.Map && pawn.Map.NextStepToward(pawn.Position, target.Cell) != null;
        }
    }
}

namespace RimWorld
{
    public enum GuestStatus
    {
        None,
        Prisoner,
        Slave
    }

    public class Pawn_GuestTracker
    {
        private readonly Pawn pawn;
        public Faction HostFaction;
        public GuestStatus status;
        public float resistance;
        public float will;
        public Pawn lastResistanceReducer;
        public float lastResistanceReduction;

        public Pawn_GuestTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>Makes the pawn a captive of host; a slave gains the suppression need.</summary>
        public void SetGuestStatus(Faction host, GuestStatus newStatus)
        {
            HostFaction = host;
            status = newStatus;
            if (newStatus == GuestStatus.Slave && pawn.needs.TryGetNeed<Need_Suppression>() == null)
            {
                pawn.needs.AddNeed(new Need_Suppression(pawn));
            }
        }

        public void SetLastResistanceReduceData(Pawn initiator, float reduction, float moodFactor, float opinionFactor, float otherFactor)
        {
            // The mood, opinion and other factors are dropped here, whereas the game keeps them
            // with the reducer and the reduction.
            lastResistanceReducer = initiator;
            lastResistanceReduction = reduction;
        }
    }

    public abstract class Need
    {
        protected readonly Pawn pawn;
        private float curLevel = 0.5f;

        protected Need(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public float CurLevel
        {
            get => curLevel;
            set => curLevel = Math.Max(0f, Math.Min(1f, value));
        }
    }

    public class Need_Mood : Need
    {
        public readonly ThoughtHandler thoughts;

        public Need_Mood(Pawn pawn) : base(pawn)
        {
            thoughts = new ThoughtHandler(pawn);
        }
    }

    public class Need_Joy : Need
    {
        public Need_Joy(Pawn pawn) : base(pawn)
        {
        }

        /// <summary>
        /// The joy kind is ignored here and the full amount is added. The game scales the gain by
        /// the pawn's tolerance for that kind.
        /// </summary>
        public void GainJoy(float amount, JoyKindDef joyKind) => CurLevel += amount;
    }

    public class Need_Suppression : Need
    {
        public Need_Suppression(Pawn pawn) : base(pawn)
        {
        }
    }

    public class Pawn_NeedsTracker
    {
        private readonly List<Need> needs = new List<Need>();
        public readonly Need_Mood mood;
        public readonly Need_Joy joy;

        /// <summary>Humanlikes have mood and joy; other races have no needs here.</summary>
        public Pawn_NeedsTracker(Pawn pawn)
        {
            if (pawn.RaceProps.Humanlike)
            {
                AddNeed(mood = new Need_Mood(pawn));
                AddNeed(joy = new Need_Joy(pawn));
            }
        }

        public void AddNeed(Need need) => needs.Add(need);

        public T TryGetNeed<T>() where T : Need => needs.OfType<T>().FirstOrDefault();
    }

    public class ThoughtHandler
    {
        public readonly MemoryThoughtHandler memories;

        public ThoughtHandler(Pawn pawn)
        {
            memories = new MemoryThoughtHandler(pawn);
        }
    }

    public class Precept
    {
    }

    public class MemoryThoughtHandler
    {
        private readonly Pawn pawn;
        private readonly List<Thought_Memory> memories = new List<Thought_Memory>();

        public MemoryThoughtHandler(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public List<Thought_Memory> Memories => memories;

        /// <summary>At the def's stack limit the oldest memory of that def and pawn gives way.</summary>
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null, Precept sourcePrecept = null)
        {
            List<Thought_Memory> same = memories.Where(m => m.def == def && m.otherPawn == otherPawn).ToList();
            if (same.Count >= def.stackLimit)
            {
                memories.Remove(same.OrderByDescending(m => m.age).First());
            }
            var memory = (Thought_Memory)Activator.CreateInstance(def.thoughtClass);
            memory.def = def;
            memory.pawn = pawn;
            memory.otherPawn = otherPawn;
            memories.Add(memory);
        }

        public int NumMemoriesOfDef(ThoughtDef def) => memories.Count(m => m.def == def);

        public void RemoveMemoriesOfDef(ThoughtDef def) => memories.RemoveAll(m => m.def == def);

        /// <summary>Memories age a tick and expire after the def's duration, 60,000 ticks a day.</summary>
        public void MemoriesTick()
        {
            memories.ForEach(m => m.age++);
            memories.RemoveAll(m => m.age > m.def.durationDays * 60000f);
        }
    }

    public class Thought_Memory
    {
        public ThoughtDef def;
        public Pawn pawn;
        public Pawn otherPawn;
        public int age;

        /// <summary>
        /// Only the first stage is read here, while the game takes the mood effect of the memory's
        /// current stage.
        /// </summary>
        public float MoodOffset => def.stages[0].baseMoodEffect;

        public override string ToString() => $"{def.defName} ({MoodOffset:+0;-0;0})";
    }

    public class Thought_MemorySocial : Thought_Memory
    {
        public float OpinionOffset => def.stages[0].baseOpinionOffset;

        public override string ToString() => $"{def.defName} about {otherPawn.LabelShort} ({OpinionOffset:+0;-0;0})";
    }

    public class Pawn_RelationsTracker
    {
        private readonly Pawn pawn;
        private readonly Dictionary<Pawn, int> baseOpinion = new Dictionary<Pawn, int>();
        private readonly List<(PawnRelationDef def, Pawn other)> directRelations = new List<(PawnRelationDef, Pawn)>();

        public Pawn_RelationsTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void SetBaseOpinion(Pawn other, int opinion) => baseOpinion[other] = opinion;

        /// <summary>The base opinion plus the offsets of social memories held about other.</summary>
        public int OpinionOf(Pawn other)
        {
            baseOpinion.TryGetValue(other, out int opinion);
            float offsets = pawn.needs.mood?.thoughts.memories.Memories.OfType<Thought_MemorySocial>().Where(m => m.otherPawn == other).Sum(m => m.OpinionOffset) ?? 0f;
            return Math.Max(-100, Math.Min(100, opinion + (int)Math.Round(offsets)));
        }

        /// <summary>Adds the relation on both sides.</summary>
        public void AddDirectRelation(PawnRelationDef def, Pawn other)
        {
            directRelations.Add((def, other));
            other.relations.directRelations.Add((def, pawn));
        }

        public bool DirectRelationExists(PawnRelationDef def, Pawn other) => directRelations.Contains((def, other));
    }

    public class Pawn_StoryTracker
    {
        public readonly TraitSet traits = new TraitSet();
    }

    public class TraitSet
    {
        public readonly List<TraitDef> allTraits = new List<TraitDef>();

        public void GainTrait(TraitDef def) => allTraits.Add(def);

        public bool HasTrait(TraitDef def) => allTraits.Contains(def);
    }
}
