// Stand-in for MelonLoader's MelonLogger (MelonLoader.dll): lines go to standard output as "[ModName] text".
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    public static partial class MelonLogger
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string txt) => Write(Assembly.GetCallingAssembly(), "", txt);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string txt) => Write(Assembly.GetCallingAssembly(), "[WARNING] ", txt);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string txt) => Write(Assembly.GetCallingAssembly(), "[ERROR] ", txt);

        /// <summary>
        /// Unlike MelonLoader, this adds no timestamp and writes nothing to a log file.
        /// </summary>
        internal static void Write(Assembly caller, string mark, string txt)
        {
            string name = Loader.NameFor(caller);
            Console.Out.WriteLine((name != null ? "[" + name + "] " : "") + mark + txt);
        }
    }
}
