/*
 * Plain stand-in for the game's Scribe saving system, written from the mod's callers: one XML file
 * at a time, in saving mode or in two loading passes (values, then cross-references), with
 * Scribe_Values for plain values and Scribe_References for objects saved by their load ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Verse
{
    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        ResolvingCrossRefs
    }

    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XmlElement curNode;
        internal static readonly Dictionary<string, ILoadReferenceable> loadables = new Dictionary<string, ILoadReferenceable>();

        public static void SaveTo(string path, string rootName, Action expose)
        {
            var doc = new XmlDocument();
            curNode = doc.CreateElement(rootName);
            doc.AppendChild(curNode);
            mode = LoadSaveMode.Saving;
            try
            {
                expose();
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
            doc.Save(path);
        }

        /// <summary>Runs expose twice: once reading values, once resolving references.</summary>
        public static void LoadFrom(string path, Action expose)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            try
            {
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs })
                {
                    mode = pass;
                    curNode = doc.DocumentElement;
                    expose();
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                loadables.Clear();
            }
        }

        /// <summary>Writes a child node, or while loading steps into it; false when it is absent.</summary>
        internal static bool EnterNode(string name)
        {
            if (mode == LoadSaveMode.Saving)
            {
                curNode = (XmlElement)curNode.AppendChild(curNode.OwnerDocument.CreateElement(name));
                return true;
            }
            XmlElement child = curNode[name];
            if (child == null)
            {
                return false;
            }
            curNode = child;
            return true;
        }

        internal static void ExitNode() => curNode = (XmlElement)curNode.ParentNode;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement node = Scribe.curNode.OwnerDocument.CreateElement(label);
                // Every value is written here, even one equal to defaultValue, whereas the game's
                // Scribe_Values skips default values unless told to force the save.
                node.InnerText = value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                Scribe.curNode.AppendChild(node);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.curNode[label];
                value = node == null ? defaultValue : (T)Convert.ChangeType(node.InnerText, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : class, ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee != null)
                {
                    XmlElement node = Scribe.curNode.OwnerDocument.CreateElement(label);
                    node.InnerText = refee.GetUniqueLoadID();
                    Scribe.curNode.AppendChild(node);
                }
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                XmlElement node = Scribe.curNode[label];
                refee = node != null && Scribe.loadables.TryGetValue(node.InnerText, out ILoadReferenceable found) ? found as T : null;
            }
        }
    }
}
