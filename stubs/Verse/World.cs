/*
 * Plain stand-in for the game's world, written from the mod's callers: a small map of cells with
 * walls, things and pawns spawned on it, factions, the game with its TickManager, Find, Rand, the
 * play log, messages and a game save that keeps each pawn's hediffs with their comps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    /// <summary>
    /// Cells carry only x and z in this stub; the game's IntVec3 also has a y coordinate.
    /// </summary>
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int z;

        public IntVec3(int x, int z)
        {
            this.x = x;
            this.z = z;
        }

        /// <summary>True when the cells are the same or neighbours, diagonals included.</summary>
        public bool Touches(IntVec3 other) => Math.Abs(x - other.x) <= 1 && Math.Abs(z - other.z) <= 1;

        public bool Equals(IntVec3 other) => x == other.x && z == other.z;

        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);

        public override int GetHashCode() => x * 7919 + z;

        public override string ToString() => $"({x}, {z})";
    }

    public class Thing : ILoadReferenceable
    {
        private static int nextId;

        public int thingIDNumber = nextId++;
        public string label = "thing";
        public IntVec3 Position;

        public Map Map { get; internal set; }

        public bool Spawned => Map != null;

        public bool Destroyed { get; private set; }

        public virtual string LabelShort => label;

        public void DeSpawn()
        {
            Map?.things.Remove(this);
            Map = null;
        }

        public void Destroy()
        {
            DeSpawn();
            Destroyed = true;
        }

        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;

        public override string ToString() => LabelShort;
    }

    public class Map
    {
        public readonly int Size;
        public readonly HashSet<IntVec3> walls = new HashSet<IntVec3>();
        internal readonly List<Thing> things = new List<Thing>();
        public readonly ReservationManager reservationManager = new ReservationManager();

        public Map(int size)
        {
            Size = size;
            Current.Game?.Maps.Add(this);
        }

        public IEnumerable<Pawn> Pawns => things.OfType<Pawn>();

        public T Spawn<T>(T thing, IntVec3 cell) where T : Thing
        {
            thing.Position = cell;
            thing.Map = this;
            things.Add(thing);
            return thing;
        }

        public IEnumerable<Thing> ThingsAt(IntVec3 cell) => things.Where(t => t.Position.Equals(cell));

        public bool Walkable(IntVec3 c) => c.x >= 0 && c.z >= 0 && c.x < Size && c.z < Size && !walls.Contains(c);

        /// <summary>
        /// The first cell of a shortest walk from start to a cell touching goal, start itself when
        /// it already touches, or null when walls cut goal off.
        /// </summary>
        public IntVec3? NextStepToward(IntVec3 start, IntVec3 goal)
        {
            var cameFrom = new Dictionary<IntVec3, IntVec3> { [start] = start };
            var open = new Queue<IntVec3>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                IntVec3 cell = open.Dequeue();
                if (cell.Touches(goal))
                {
                    while (!cameFrom[cell].Equals(start))
                    {
                        cell = cameFrom[cell];
                    }
                    return cell;
                }
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var next = new IntVec3(cell.x + dx, cell.z + dz);
                        if (Walkable(next) && !cameFrom.ContainsKey(next))
                        {
                            cameFrom[next] = cell;
                            open.Enqueue(next);
                        }
                    }
                }
            }
            return null;
        }
    }

    public class Faction
    {
        public static Faction OfPlayer;

        public readonly string name;
        public readonly bool IsPlayer;
        private readonly HashSet<Faction> hostileTo = new HashSet<Faction>();

        public Faction(string name, bool isPlayer = false)
        {
            this.name = name;
            IsPlayer = isPlayer;
            if (isPlayer)
            {
                OfPlayer = this;
            }
        }

        /// <summary>One-sided: this faction becomes hostile to the other.</summary>
        public void SetHostileTo(Faction other) => hostileTo.Add(other);

        /// <summary>
        /// In the game, hostility is read from a relation kept for both factions, not from a set
        /// held by one side as here.
        /// </summary>
        public bool HostileTo(Faction other) => other != null && hostileTo.Contains(other);

        public override string ToString() => name;
    }

    public class Game
    {
        public readonly TickManager tickManager = new TickManager();
        public readonly PlayLog playLog = new PlayLog();
        public readonly List<Map> Maps = new List<Map>();

        public Game()
        {
            Current.Game = this;
        }

        public IEnumerable<Pawn> AllPawns => Maps.SelectMany(m => m.Pawns);

        /// <summary>Writes the tick count and each pawn's hediffs, comps included.</summary>
        public void Save(string path) => Scribe.SaveTo(path, "savegame", ExposeData);

        /// <summary>Reads a save back onto the same pawns, references resolved by load ID.</summary>
        public void Load(string path)
        {
            foreach (Pawn pawn in AllPawns)
            {
                Scribe.loadables[pawn.GetUniqueLoadID()] = pawn;
            }
            Scribe.LoadFrom(path, ExposeData);
        }

        private void ExposeData()
        {
            int ticks = tickManager.TicksGame;
            Scribe_Values.Look(ref ticks, "ticksGame");
            tickManager.TicksGame = ticks;
            foreach (Pawn pawn in AllPawns.ToList())
            {
                if (Scribe.EnterNode(pawn.GetUniqueLoadID()))
                {
                    pawn.health.ExposeData();
                    Scribe.ExitNode();
                }
            }
        }
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game?.tickManager;

        public static PlayLog PlayLog => Current.Game?.playLog;
    }

    public class TickManager
    {
        public int TicksGame { get; internal set; }

        /// <summary>One game tick: every spawned pawn runs its job, hediffs and needs.</summary>
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (Pawn pawn in Current.Game.AllPawns.ToList())
            {
                if (pawn.Spawned && !pawn.Dead)
                {
                    pawn.Tick();
                }
            }
        }
    }

    public static class Rand
    {
        private static Random random = new Random(0);

        public static int Seed
        {
            set => random = new Random(value);
        }

        /// <summary>A value in [0, 1).</summary>
        public static float Value => random.Next(1 << 24) / (float)(1 << 24);
    }

    public abstract class LogEntry
    {
    }

    public class PlayLog
    {
        public readonly List<LogEntry> AllEntries = new List<LogEntry>();

        public void Add(LogEntry entry) => AllEntries.Add(entry);
    }

    public class PlayLogEntry_Interaction : LogEntry
    {
        public readonly InteractionDef intDef;
        public readonly Pawn initiator;
        public readonly Pawn recipient;

        public PlayLogEntry_Interaction(InteractionDef intDef, Pawn initiator, Pawn recipient, List<RulePackDef> extraSentencePacks)
        {
            this.intDef = intDef;
            this.initiator = initiator;
            this.recipient = recipient;
        }

        public override string ToString() => $"{initiator.LabelShort} {intDef.label} {recipient.LabelShort}";
    }

    public class LookTargets
    {
        public readonly Thing thing;

        public LookTargets(Thing thing)
        {
            this.thing = thing;
        }

        public static implicit operator LookTargets(Thing thing) => new LookTargets(thing);
    }

    public static class Messages
    {
        public static readonly List<string> Received = new List<string>();

        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            Received.Add(text);
            Console.WriteLine("  [message] " + text);
        }
    }
}
