/*
 * Plain stand-in for the game's immediate-mode UI and right-click menu, written from the mod's
 * callers. Nothing is painted: each frame records what was drawn (kind, label, rect, value), and
 * input for the next frame is given by label. The mod settings window draws a frame at a time and
 * writes the settings when it closes. The menu maker asks each provider for its options,
 * honouring the provider's flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class DrawnElement
    {
        public string kind;
        public string label;
        public Rect rect;
        public string value;

        public override string ToString() => $"{kind,-8} {rect,-22} {label}{(value == null ? "" : " = " + value)}";
    }

    public static class ImmediateGui
    {
        public static readonly List<DrawnElement> Frame = new List<DrawnElement>();
        private static readonly Dictionary<string, string> typed = new Dictionary<string, string>();
        private static readonly HashSet<string> clicked = new HashSet<string>();
        private static string lastLabel;

        /// <summary>Types text into the field whose row is labelled label, in the next frame.</summary>
        public static void Type(string label, string text) => typed[label] = text;

        /// <summary>Clicks the checkbox, radio button or button labelled label, in the next frame.</summary>
        public static void Click(string label) => clicked.Add(label);

        internal static void BeginFrame()
        {
            Frame.Clear();
            lastLabel = null;
        }

        internal static void Record(string kind, string label, Rect rect, string value = null)
        {
            Frame.Add(new DrawnElement { kind = kind, label = label, rect = rect, value = value });
            if (kind == "label")
            {
                lastLabel = label;
            }
        }

        internal static string TakeTyped(string text)
        {
            if (lastLabel != null && typed.TryGetValue(lastLabel, out string input))
            {
                typed.Remove(lastLabel);
                return input;
            }
            return text;
        }

        internal static bool TakeClick(string label) => clicked.Remove(label);
    }

    public static class Widgets
    {
        /// <summary>
        /// This stub ignores outRect and scrollPosition and neither clips nor scrolls, and
        /// EndScrollView below is empty. In the game, BeginScrollView opens a scrolled, clipped GUI
        /// group that EndScrollView closes.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) => ImmediateGui.Record("scroll", "", viewRect);

        public static void EndScrollView()
        {
        }

        public static void Label(Rect rect, string label) => ImmediateGui.Record("label", label, rect);

        /// <summary>The field belongs to the label drawn just before it.</summary>
        public static string TextField(Rect rect, string text)
        {
            text = ImmediateGui.TakeTyped(text);
            ImmediateGui.Record("field", "", rect, text);
            return text;
        }
    }

    public class Listing_Standard
    {
        private Rect area;
        private float curY;

        public void Begin(Rect rect)
        {
            area = rect;
            curY = 0f;
        }

        public void End()
        {
        }

        /// <summary>Lays rows top to bottom, 2 apart.</summary>
        public Rect GetRect(float height)
        {
            var rect = new Rect(area.x, area.y + curY, area.width, height);
            curY += height + 2f;
            return rect;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        public void Label(string label) => Widgets.Label(GetRect(22f), label);

        /// <summary>
        /// The tooltip is ignored here, as it is in RadioButton below; the game shows it when the
        /// mouse is over the row.
        /// </summary>
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (ImmediateGui.TakeClick(label))
            {
                checkOn = !checkOn;
            }
            ImmediateGui.Record("checkbox", label, GetRect(24f), checkOn ? "[x]" : "[ ]");
        }

        public bool RadioButton(string label, bool active, float tabIn = 0f, string tooltip = null)
        {
            Rect rect = GetRect(24f);
            ImmediateGui.Record("radio", label, new Rect(rect.x + tabIn, rect.y, rect.width - tabIn, rect.height), active ? "(o)" : "( )");
            return ImmediateGui.TakeClick(label);
        }

        public bool ButtonText(string label)
        {
            ImmediateGui.Record("button", label, GetRect(30f));
            return ImmediateGui.TakeClick(label);
        }
    }

    /// <summary>The mod settings window: one frame per DoFrame, settings written on Close.</summary>
    public class Dialog_ModSettings
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
        }

        public void DoFrame()
        {
            ImmediateGui.BeginFrame();
            mod.DoSettingsWindowContents(new Rect(0f, 0f, 860f, 584f));
        }

        public void Close() => mod.WriteSettings();
    }

    public enum MenuOptionPriority
    {
        Low,
        Default,
        High
    }

    public class FloatMenuOption
    {
        public readonly string Label;
        public readonly Action action;
        public readonly MenuOptionPriority Priority;

        public FloatMenuOption(string label, Action action, MenuOptionPriority priority = MenuOptionPriority.Default)
        {
            Label = label;
            this.action = action;
            Priority = priority;
        }

        public void Chosen() => action();
    }

    public class FloatMenuContext
    {
        public readonly List<Pawn> allSelectedPawns;
        public readonly IntVec3 ClickedCell;
        public List<Thing> ClickedThings;

        public FloatMenuContext(List<Pawn> selectedPawns, IntVec3 clickedCell, List<Thing> clickedThings)
        {
            allSelectedPawns = selectedPawns;
            ClickedCell = clickedCell;
            ClickedThings = clickedThings;
        }

        public Pawn FirstSelectedPawn => allSelectedPawns.FirstOrDefault();
    }

    public abstract class FloatMenuOptionProvider
    {
        protected abstract bool Drafted { get; }
        protected abstract bool Undrafted { get; }
        protected abstract bool Multiselect { get; }
        protected virtual bool RequiresManipulation => false;
        protected virtual bool CanSelfTarget => false;
        protected virtual bool MechanoidCanDo => false;
        public virtual bool CanTargetDespawned => false;

        public virtual IEnumerable<FloatMenuOption> GetOptions(FloatMenuContext context)
        {
            yield break;
        }

        /// <summary>Asks for options only where the provider's flags allow the selection and targets.</summary>
        internal IEnumerable<FloatMenuOption> OptionsHonouringFlags(FloatMenuContext context)
        {
            Pawn pawn = context.FirstSelectedPawn;
            if ((context.allSelectedPawns.Count > 1 && !Multiselect) || (pawn.Drafted ? !Drafted : !Undrafted)
                || (RequiresManipulation && !pawn.health.capacities.CapableOf(PawnCapacityDefOf.Manipulation))
                || (pawn.RaceProps.IsMechanoid && !MechanoidCanDo))
            {
                return Enumerable.Empty<FloatMenuOption>();
            }
            context.ClickedThings = context.ClickedThings.Where(t => (CanSelfTarget || t != pawn) && (CanTargetDespawned || t.Spawned)).ToList();
            return GetOptions(context);
        }
    }

    public static class FloatMenuMakerMap
    {
        public static readonly List<FloatMenuOptionProvider> providers = new List<FloatMenuOptionProvider>();

        /// <summary>The options a right-click on cell offers the selected pawns.</summary>
        public static List<FloatMenuOption> GetOptions(List<Pawn> selectedPawns, IntVec3 cell)
        {
            var options = new List<FloatMenuOption>();
            foreach (FloatMenuOptionProvider provider in providers)
            {
                var context = new FloatMenuContext(selectedPawns, cell, selectedPawns[0].Map.ThingsAt(cell).ToList());
                options.AddRange(provider.OptionsHonouringFlags(context));
            }
            return options;
        }
    }

    public static class FloatMenuUtility
    {
        /// <summary>
        /// This stub returns the option unchanged. The game's version adjusts the option for a
        /// prioritized task, for instance by adding to its label which other pawn has reserved the
        /// target.
        /// </summary>
        public static FloatMenuOption DecoratePrioritizedTask(FloatMenuOption option, Pawn pawn, LocalTargetInfo target) => option;
    }
}
