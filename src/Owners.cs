using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;

namespace BaconTranslations
{
    /// <summary>
    /// Finds out which mod a string belongs to by looking at which assembly the code that asked
    /// about it is defined in. Only names, never the code; if nobody can be determined, the line
    /// counts as the game's own.
    /// </summary>
    internal static class Owners
    {
        private static readonly Dictionary<Assembly, string> Names = new Dictionary<Assembly, string>();
        private static readonly Assembly Own = typeof(Owners).Assembly;
        private static readonly Assembly Tmp = typeof(TMPro.TMP_Text).Assembly;

        /// <summary>
        /// Returns the first owner found below the caller. If no frame qualifies or the stack can't
        /// be read, the text counts as "Game".
        /// </summary>
        internal static string FromStack()
        {
            try
            {
                // 2: skip this method and the one that called it.
                var stack = new StackTrace(2, false);
                for (int i = 0; i < stack.FrameCount; i++)
                {
                    Type type = stack.GetFrame(i)?.GetMethod()?.DeclaringType;
                    if (type == null) continue;
                    Assembly assembly = type.Assembly;
                    // This plugin, TextMeshPro and the engine, runtime and mod-loader assemblies
                    // are passed over. The first frame from game or mod code decides the owner.
                    if (assembly == Own || assembly == Tmp || Skipped(assembly)) continue;
                    return NameOf(assembly);
                }
            }
            catch (Exception) { }
            return "Game";
        }

        private static bool Skipped(Assembly assembly)
        {
            string name = assembly.GetName().Name;
            return name.StartsWith("UnityEngine") || name.StartsWith("Unity.")
                || name.StartsWith("0Harmony") || name.StartsWith("Harmony")
                || name.StartsWith("MonoMod") || name.StartsWith("System")
                || name == "mscorlib" || name == "netstandard"
                || name.StartsWith("XUnity") || name.StartsWith("BepInEx");
        }

        private static string NameOf(Assembly assembly)
        {
            // Stays uncached until every plugin has loaded; see below.
            if (Names.TryGetValue(assembly, out string cached)) return cached;
            string name = null;
            foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // A plugin is matched through the assembly of its instance, so a plugin whose
                // instance doesn't exist yet matches nothing.
                if (info.Instance != null && info.Instance.GetType().Assembly == assembly)
                {
                    name = info.Metadata.Name;
                    break;
                }
            }
            // The game's own assemblies have no plugin on them; instead of their assembly names
            // they're called "Game".
            if (name == null)
            {
                string asm = assembly.GetName().Name;
                // Any other assembly with no plugin keeps its own assembly name as the owner.
                name = asm == "Assembly-CSharp" || asm == "Assembly-CSharp-firstpass" ? "Game" : asm;
            }
            // Cache only once every plugin has finished loading, or a class resolved while mod
            // DLLs are still loading would permanently mislabel all of that mod's lines.
            if (Chainloader.PluginInfos.Values.All(p => p.Instance != null))
                Names[assembly] = name;
            return name;
        }
    }
}
