// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): only the members FutureTrain's scripts call; written from those callers.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Lookups over an element and its descendants (the full hierarchy, depth first, parents before children):
    /// an element matches when it is a T, has the name (if given) and the class (if given).
    /// </summary>
    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            Q<VisualElement>(e, name, className);

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e == null ? throw new ArgumentNullException(nameof(e)) : Find<T>(e, name, className);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className);

        internal static bool Matches<T>(VisualElement e, string name, string className) where T : VisualElement =>
            e is T && (name == null || e.name == name) && (className == null || e.ClassListContains(className));

        static T Find<T>(VisualElement e, string name, string className) where T : VisualElement
        {
            if (Matches<T>(e, name, className)) return (T)e;
            foreach (var c in e.HierarchyChildren)
            {
                var hit = Find<T>(c, name, className);
                if (hit != null) return hit;
            }
            return null;
        }

        internal static void FindAll<T>(VisualElement e, string name, string className, List<T> into) where T : VisualElement
        {
            if (Matches<T>(e, name, className)) into.Add((T)e);
            foreach (var c in e.HierarchyChildren) FindAll(c, name, className, into);
        }
    }

    /// <summary>The matches of a Query, found when used (a snapshot, so callbacks may change the tree).</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name, className;

        public UQueryBuilder(VisualElement root, string name, string className)
        {
            this.root = root ?? throw new ArgumentNullException(nameof(root));
            this.name = name; this.className = className;
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            UQueryExtensions.FindAll(root, name, className, list);
            return list;
        }

        public void ForEach(Action<T> funcCall) { foreach (var e in ToList()) funcCall(e); }
    }
}
