// Stand-in for MelonLoader's MelonCoroutines (MelonLoader.dll): coroutines run on the engine stand-in's frame loop.
using System.Collections;

namespace MelonLoader
{
    public static partial class MelonCoroutines
    {
        public static object Start(IEnumerator routine) => UnityEngine.Engine.StartCoroutine(routine);
    }
}
