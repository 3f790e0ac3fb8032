// Stand-in for R2API (namespace R2API): it keeps the tokens and content that a plugin adds, where
// the host can read them.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public static void Add(string key, string value) { tokens[key] = value; }
    }

    public static class ContentAddition
    {
        public static readonly List<Type> entityStates = new List<Type>();
        public static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        public static readonly List<GameObject> effects = new List<GameObject>();

        public static void AddEntityState<T>(out bool wasAdded) where T : EntityState { wasAdded = AddOnce(entityStates, typeof(T)); }
        public static bool AddSkillDef(SkillDef skillDef) { return AddOnce(skillDefs, skillDef); }
        public static bool AddEffect(GameObject effect) { return AddOnce(effects, effect); }

        // Content is registered once; a second add of the same thing is refused.
        private static bool AddOnce<T>(List<T> list, T item)
        {
            if (list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
    }
}
