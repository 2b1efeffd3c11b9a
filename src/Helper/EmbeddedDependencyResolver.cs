using System;
using System.Reflection;
using MelonLoader;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Loads the embedded NVorbis assembly from a manifest resource when the runtime cannot find it,
    /// by handling AppDomain.AssemblyResolve.
    /// Byte arrays for managed assemblies are read from embedded resources by
    /// <see cref="EmbeddedWav.ReadEmbeddedBytes"/>, same as PCM audio.
    /// </summary>
    internal static class EmbeddedDependencyResolver
    {
        private static readonly object _lock = new object();
        private static bool _installed;
        private static Assembly _nvorbis;

        // Manifest resource name of the embedded NVorbis assembly.
        private const string NVorbisResource = "bigpimpin.thirdparty.NVorbis.dll";
        private const string NVorbisName = "NVorbis";

        /// <summary>Subscribe to AppDomain.AssemblyResolve. Idempotent and safe to call on every decode.</summary>
        public static void Install()
        {
            // _installed is set before subscribing, so a failed subscription is logged once and
            // not retried.
            if (_installed) return;
            lock (_lock)
            {
                if (_installed) return;
                _installed = true;
                try
                {
                    AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[bigpimpin] embedded dependency resolver could not be installed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs for every assembly the domain cannot resolve. Anything other than NVorbis returns
        /// null so other handlers can answer.
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string requested;
                try { requested = new AssemblyName(args.Name).Name; }
                catch { return null; }
                if (!string.Equals(requested, NVorbisName, StringComparison.OrdinalIgnoreCase)) return null;

                // Loads the bytes only once. A second Assembly.Load would produce a distinct
                // assembly whose types do not match the first.
                if (_nvorbis != null) return _nvorbis;

                byte[] bytes = EmbeddedWav.ReadEmbeddedBytes(NVorbisResource);
                if (bytes == null || bytes.Length == 0)
                {
                    Log(true, "[bigpimpin] embedded resource '" + NVorbisResource + "' missing - ogg audio cannot be decoded");
                    return null;
                }

                Assembly asm = Assembly.Load(bytes);
                _nvorbis = asm;
                Log(false, "[bigpimpin] NVorbis loaded from embedded resource (" + bytes.Length + " bytes)");
                return asm;
            }
            catch (Exception ex)
            {
                Log(true, "[bigpimpin] resolving '" + args.Name + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Never throws. If MelonLogger fails, it falls back to the console.
        /// </summary>
        private static void Log(bool error, string message)
        {
            try
            {
                if (error) MelonLogger.Error(message);
                else MelonLogger.Msg(message);
            }
            catch
            {
                try { System.Console.WriteLine(message); } catch { }
            }
        }
    }
}
