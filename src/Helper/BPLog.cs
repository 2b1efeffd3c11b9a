using MelonLoader;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Internal MelonLogger wrapper gated by ModConfig.Debug.
    ///
    /// * <see cref="Debug"/> / <see cref="DebugWarn"/>: plain messages
    ///   written only when ModConfig.Debug is on.
    /// * <see cref="Trace"/> / <see cref="TraceWarn"/>: messages prefixed with
    ///   `[bigpimpin][category]`, written only when ModConfig.Debug is on.
    /// </summary>
    public static class BPLog
    {
        /// <summary>
        /// The caller builds the message string even when Debug is off. It is simply never written.
        /// </summary>
        public static void Debug(string msg)
        {
            if (ModConfig.Debug) MelonLogger.Msg(msg);
        }

        public static void DebugWarn(string msg)
        {
            if (ModConfig.Debug) MelonLogger.Warning(msg);
        }

        /// <summary>
        /// Trace and TraceWarn swallow logger exceptions. Debug and DebugWarn let them reach the
        /// caller.
        /// </summary>
        public static void Trace(string category, string msg)
        {
            if (!ModConfig.Debug) return;
            try { MelonLogger.Msg("[bigpimpin][" + category + "] " + msg); }
            catch { }
        }

        public static void TraceWarn(string category, string msg)
        {
            if (!ModConfig.Debug) return;
            try { MelonLogger.Warning("[bigpimpin][" + category + "] " + msg); }
            catch { }
        }
    }
}
