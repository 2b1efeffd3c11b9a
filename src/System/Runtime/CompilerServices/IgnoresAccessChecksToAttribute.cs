#pragma warning disable CS8019

// IgnoresAccessChecksToAttribute is absent from .NET Framework's BCL, so it is
// declared here.

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// AllowMultiple permits one attribute per assembly whose non-public members are accessed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The body is empty because the compiler only reads the assembly name argument.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
