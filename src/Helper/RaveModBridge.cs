/*
 * Reads another mod's state by reflection, without a compile-time reference to it. It finds the
 * loaded assembly by name, looks up static booking fields on its RaveConfig type and a rave-active
 * property or field on RaveEventManager, and caches the results. The lookup happens once, on the
 * first property read, and every later read uses the cached members. ShouldHideBigPimpForRave
 * combines the booking flag with the rave-active flag.
 */
using System;
using System.Linq;
using System.Reflection;

namespace bigpimpin.Helper
{
    internal static class RaveModBridge
    {
        private const string RaveAssemblyName = "IllegalRave";
        private static bool _resolved;
        private static FieldInfo _djLudapimpField;
        private static FieldInfo _djDanField;
        private static FieldInfo _djGirlField;
        private static FieldInfo _djCutChemistField;
        private static PropertyInfo _isRaveActiveProp;
        private static FieldInfo _isRaveActiveField;
        private static bool _warnedOnce;

        /// <summary>
        /// True only when the DJLudapimpBooked field was found, not merely when the assembly is
        /// loaded.
        /// </summary>
        public static bool IsRaveModLoaded
        {
            get
            {
                EnsureResolved();
                return _djLudapimpField != null;
            }
        }

        public static bool IsRaveActive
        {
            get
            {
                EnsureResolved();
                try
                {
                    // The property is preferred over the private field; a null value or a failed
                    // read yields false.
                    if (_isRaveActiveProp != null)
                        return (bool)(_isRaveActiveProp.GetValue(null) ?? false);
                    if (_isRaveActiveField != null)
                        return (bool)(_isRaveActiveField.GetValue(null) ?? false);
                }
                catch { }
                return false;
            }
        }

        public static bool IsBigPimpBookedAsDj
        {
            get
            {
                EnsureResolved();
                return ReadBoolField(_djLudapimpField);
            }
        }

        public static bool ShouldHideBigPimpForRave =>
            IsBigPimpBookedAsDj && IsRaveActive;

        private static bool ReadBoolField(FieldInfo field)
        {
            if (field == null) return false;
            // A null value reads as false, and a read that throws, such as a non-bool value
            // failing the cast, also returns false.
            try { return (bool)(field.GetValue(null) ?? false); }
            catch { return false; }
        }

        private static void EnsureResolved()
        {
            if (_resolved) return;
            // Marked before the lookup, so a missing assembly or a thrown exception is never
            // retried and the members simply stay null.
            _resolved = true;

            try
            {
                // Assembly names compare case-insensitively, and the first match among the loaded
                // assemblies is used; an assembly loaded after the first call is never seen.
                var asm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, RaveAssemblyName,
                        StringComparison.OrdinalIgnoreCase));

                if (asm == null)
                {
                    BPLog.Debug("[bigpimpin] RaveModBridge: Illegal Rave mod not loaded — Big Pimp visibility unaffected.");
                    return;
                }

                var cfgType = asm.GetType("RaveConfig", false);
                var mgrType = asm.GetType("RaveEventManager", false);

                if (cfgType != null)
                {
                    // Static members of any visibility are searched, and a missing field just
                    // leaves its FieldInfo null.
                    const BindingFlags cfgFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    _djLudapimpField = cfgType.GetField("DJLudapimpBooked", cfgFlags);
                    _djDanField = cfgType.GetField("DJDanBooked", cfgFlags);
                    _djGirlField = cfgType.GetField("DJGirlBooked", cfgFlags);
                    _djCutChemistField = cfgType.GetField("DJCutChemistBooked", cfgFlags);
                }

                if (mgrType != null)
                {
                    const BindingFlags mgrFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    _isRaveActiveProp = mgrType.GetProperty("IsRaveActive", mgrFlags);
                    _isRaveActiveField = mgrType.GetField("_raveActive", mgrFlags);
                }

                if (_djLudapimpField != null)
                {
                    BPLog.Debug($"[bigpimpin] RaveModBridge: Illegal Rave detected (asm={asm.GetName().Name} v{asm.GetName().Version}). " +
                        $"DJLudapimp hook={(_djLudapimpField != null)}, RaveActive hook={(_isRaveActiveProp != null || _isRaveActiveField != null)}.");
                }
                else if (!_warnedOnce)
                {
                    // _warnedOnce limits the mismatch and exception warnings to a single message
                    // between them.
                    _warnedOnce = true;
                    BPLog.DebugWarn("[bigpimpin] RaveModBridge: Illegal Rave assembly found but DJLudapimpBooked field missing — API mismatch?");
                }
            }
            catch (Exception e)
            {
                if (!_warnedOnce)
                {
                    _warnedOnce = true;
                    BPLog.DebugWarn("[bigpimpin] RaveModBridge.EnsureResolved: " + e.Message);
                }
            }
        }
    }
}
