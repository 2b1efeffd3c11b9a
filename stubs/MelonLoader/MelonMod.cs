// Stand-in for MelonLoader's MelonMod base class (MelonLoader.dll).
namespace MelonLoader
{
    public abstract partial class MelonMod
    {
        public MelonInfoAttribute Info { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }
}
