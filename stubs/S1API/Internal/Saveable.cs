// Stand-in for the modding library's save system (S1API.Internal.Abstraction.Saveable, S1API.Saveables).
using System;
using System.Collections.Generic;

namespace S1API.Saveables
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SaveableField : Attribute
    {
        public string SaveName { get; }
        public SaveableField(string saveName) { SaveName = saveName; }
    }
}

namespace S1API.Internal.Abstraction
{
    public abstract partial class Saveable
    {
        // Instances kept for saving, one per type (the latest constructed wins).
        internal static readonly Dictionary<Type, Saveable> Registered = new Dictionary<Type, Saveable>();

        protected Saveable()
        {
            if (!(this is S1API.Entities.NPC) && !(this is S1API.Quests.Quest))
                Registered[GetType()] = this;
        }

        protected virtual void OnCreated() { }
        protected virtual void OnLoaded() { }
        protected virtual void OnSaved() { }

        internal void RaiseCreated() => OnCreated();
        internal void RaiseLoaded() => OnLoaded();
        internal void RaiseSaved() => OnSaved();
    }
}
