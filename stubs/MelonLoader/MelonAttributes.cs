// Stand-in for MelonLoader's MelonInfo assembly attribute (MelonLoader.dll).
using System;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public partial class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        /// <summary>
        /// Version and author are dropped, unlike MelonLoader's attribute, which keeps them.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }
    }
}
