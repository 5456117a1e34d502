/*
 * Supplies Harmony patch targets and postfixes that pass game strings through the VanillaEnglish
 * catalog. Targets yields Localization.Translate(string) first, then Proto's name getter when ids
 * can be protected, then each catalog member's string getter. The postfixes rewrite the returned
 * string only while translation is enabled and a catalog exists, and they swallow any exception so
 * the game's own value stands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ChineseToEnglishModTranslator
{
    public static class VanillaPatches
    {
        public static IEnumerable<MethodBase> Targets(VanillaEnglish catalog)
        {
            var translate = AccessTools.DeclaredMethod(typeof(Localization), "Translate", new Type[] { typeof(string) });
            // Throwing rather than skipping stops patch setup when the method is absent or does
            // not return string.
            if (translate == null || translate.ReturnType != typeof(string)) { throw new MissingMethodException("Localization.Translate(string)"); }
            yield return translate;

            if (catalog.CanProtectIds) { yield return AccessTools.PropertyGetter(typeof(Proto), "name"); }
            // Each member is split on '|' into a type name and a property name; ordinal sorting
            // keeps the patch order stable.
            foreach (var member in catalog.Members.OrderBy(s => s, StringComparer.Ordinal))
            {
                var parts = member.Split('|');
                // The name getter is skipped here because it is yielded above, and only when
                // CanProtectIds holds.
                if (parts[1] == "name") { continue; }
                var type = typeof(Proto).Assembly.GetType(parts[0], true);
                var method = AccessTools.DeclaredPropertyGetter(type, parts[1]);
                if (method == null || method.ReturnType != typeof(string)) { throw new MissingMethodException(type.FullName, "get_" + parts[1]); }
                yield return method;
            }
        }

        public static void TranslatePostfix(string __0, ref string __result)
        {
            try
            {
                var catalog = TranslationRuntime.Vanilla;
                if (TranslationRuntime.Enabled && catalog != null) { __result = catalog.ProtectKey(__0, __result, Localization.isENUS); }
            }
            catch { }
        }

        public static void ProtoPostfix(Proto __instance, MethodBase __originalMethod, ref string __result)
        {
            try
            {
                var catalog = TranslationRuntime.Vanilla;
                if (TranslationRuntime.Enabled && catalog != null && __instance != null)
                {
                    // Maps the patched getter to a field key; any getter other than get_name or
                    // get_description becomes "conclusion".
                    __result = catalog.Protect(__instance.GetType().Name, __instance.ID, __originalMethod.Name == "get_name" ? "name" : __originalMethod.Name == "get_description" ? "description" : "conclusion", __result, Localization.isENUS);
                }
            }
            catch { }
        }
    }
}
