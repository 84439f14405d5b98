/*
 * Plain stand-in for the game's def types and def database, written from the mod's callers: Def and
 * the def classes the mod names, DefDatabase<T>, the [DefOf] attribute with DefOfHelper, the core
 * DefOf classes the mod reads, and Log. The defs are filled from XML by ModLoading.cs.
 */
using System;
using System.Collections.Generic;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static List<T> AllDefsListForReading => defs;

        /// <summary>A def of the same name replaces the earlier one.</summary>
        public static void Add(T def)
        {
            defs.RemoveAll(d => d.defName == def.defName);
            defs.Add(def);
        }

        public static T GetNamedSilentFail(string defName) => defs.Find(d => d.defName == defName);

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null)
            {
                Log.Error($"No {typeof(T).Name} named {defName}");
            }
            return def;
        }
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float initialSeverity = 1f;
        public float maxSeverity = float.MaxValue;
        public List<HediffCompProperties> comps;
        public List<PawnCapacityModifier> capMods;
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class PawnCapacityDef : Def
    {
        /// <summary>A level at or below this makes the pawn incapable of the capacity.</summary>
        public float minForCapable;
    }

    public class PawnCapacityModifier
    {
        public PawnCapacityDef capacity;
        public float offset;
        public float setMax = 999f;
        public float postFactor = 1f;
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }

    public class MessageTypeDef : Def
    {
    }

    public class RulePackDef : Def
    {
    }

    [DefOf]
    public static class PawnCapacityDefOf
    {
        public static PawnCapacityDef Moving;
        public static PawnCapacityDef Manipulation;
        public static PawnCapacityDef Consciousness;
    }

    public static class Log
    {
        public static readonly List<string> Errors = new List<string>();

        public static void Message(string text) => Console.WriteLine(text);

        public static void Warning(string text) => Console.WriteLine("Warning: " + text);

        public static void Error(string text)
        {
            Errors.Add(text);
            Console.Error.WriteLine("Error: " + text);
        }
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOfAttribute : Attribute
    {
    }

    public static class DefOfHelper
    {
        internal static bool bound;

        /// <summary>Warns when a DefOf class is touched before the loader has bound it.</summary>
        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!bound)
            {
                Verse.Log.Warning($"{defOf.Name} was used before its defs were bound");
            }
        }
    }

    public class ThoughtStage
    {
        public string label;
        public string description;
        public float baseMoodEffect;
        public float baseOpinionOffset;
    }

    public class ThoughtDef : Verse.Def
    {
        public Type thoughtClass = typeof(Thought_Memory);
        public float durationDays;
        public int stackLimit = 1;
        public List<ThoughtStage> stages;
    }

    public class InteractionDef : Verse.Def
    {
    }

    public class TraitDef : Verse.Def
    {
    }

    public class PawnRelationDef : Verse.Def
    {
    }

    public class JoyKindDef : Verse.Def
    {
    }

    [DefOf]
    public static class PawnRelationDefOf
    {
        public static PawnRelationDef Lover;
        public static PawnRelationDef Fiance;
        public static PawnRelationDef Spouse;
    }

    [DefOf]
    public static class JoyKindDefOf
    {
        public static JoyKindDef Social;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static Verse.MessageTypeDef NeutralEvent;
    }
}
