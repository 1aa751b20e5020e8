namespace Taltedex.Optimization.MorphStore
{
    using System;
    using System.Reflection;
    using HarmonyLib;

    /// Postfix for the float-param lookup of a character selector: when the
    /// base lookup found nothing for a "morph: " or "morphOtherGender: " name,
    /// resolve the morph by display name, register its jsonFloat under the
    /// param name, and hand back that exact field. Store-loaded geometry
    /// morphs thereby become visible as registered JSON params.
    /// A morph no lookup ever asks about stays untouched.
    internal static class GeometryParamBind
    {
        private const string MorphPrefix = "morph: ";

        private const string MorphOtherPrefix = "morphOtherGender: ";

        internal static long Bound;

        [ThreadStatic]
        private static bool _busy;

        private static int _reportedErr;

        private static readonly FieldInfo RegisteredNamesField = AccessTools.Field(typeof(DAZCharacterSelector), "registeredMorphNames");

        internal static bool Ready => RegisteredNamesField != null;

        public static void GetFloatJSONParamPostfix(JSONStorable __instance, string name, ref JSONStorableFloat __result)
        {
            if (__result != null || _busy || name == null || MorphStorePlugin.Store == null)
            {
                return;
            }

            DAZCharacterSelector selector = __instance as DAZCharacterSelector;
            if (selector == null)
            {
                return;
            }

            bool other;
            string displayName;
            if (name.StartsWith(MorphPrefix, System.StringComparison.Ordinal))
            {
                other = false;
                displayName = name.Substring(MorphPrefix.Length);
            }
            else if (name.StartsWith(MorphOtherPrefix, System.StringComparison.Ordinal))
            {
                other = true;
                displayName = name.Substring(MorphOtherPrefix.Length);
            }
            else
            {
                return;
            }

            // A name that is only a prefix leaves an empty display name, which is never looked up.
            if (displayName.Length == 0)
            {
                return;
            }

            GenerateDAZMorphsControlUI ui = other ? selector.morphsControlUIOtherGender : selector.morphsControlUI;
            if (ui == null)
            {
                return;
            }

            // Set before any call that might lead back into this lookup on the same thread, so a
            // nested call returns at the guard above instead of recursing.
            _busy = true;
            try
            {
                DAZMorph morph = ui.GetMorphByDisplayName(displayName);
                if (morph == null || morph.jsonFloat == null)
                {
                    return;
                }

                // An already registered name is not registered again, but the morph's own field is
                // still handed back below.
                if (!selector.IsFloatJSONParam(name))
                {
                    // Name and altName are set before RegisterFloat.
                    morph.jsonFloat.name = name;
                    morph.jsonFloat.altName = morph.resolvedDisplayName;
                    selector.RegisterFloat(morph.jsonFloat);

                    // Mirror the selector's own bookkeeping; on demand registrations
                    // must get the same treatment as first-boot ones.
                    if (RegisteredNamesField.GetValue(selector) is System.Collections.Generic.HashSet<string> registered)
                    {
                        registered.Add(name);
                    }

                    Bound++;
                    // Bound keeps counting every binding, but only the first ten are logged.
                    if (Bound <= 10)
                    {
                        Log.Info("morph param bound on demand: " + name);
                    }
                }

                // Hand back the morph's own field.
                __result = morph.jsonFloat;
            }
            catch (System.Exception ex)
            {
                // Post-increment, so only the first ten failures are logged; the exception is
                // swallowed and __result stays null.
                if (_reportedErr++ < 10)
                {
                    Log.Warn("param rebind '" + name + "' failed — " + ex.Message);
                }
            }
            finally
            {
                // Cleared on every exit path, including the early return and exceptions.
                _busy = false;
            }
        }
    }
}
