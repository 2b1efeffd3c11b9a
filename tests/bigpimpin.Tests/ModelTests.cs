/*
 * Checks how Big Pimp's model is set up when the mod's GLB loader is swapped for a test model. The
 * Harmony patch is applied before the new game so the load picks up the test bytes. It is removed
 * in finally, followed by another new game, so later tests in the collection get the shipped model
 * again.
 */
using HarmonyLib;
using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class ModelTests
    {
        private readonly ModHost _host;

        public ModelTests(ModHost host) { _host = host; }

        /// <summary>
        /// Static because the Harmony prefix reading it is static.
        /// </summary>
        private static byte[] _glb;

        /// <summary>
        /// Setting __result and returning false skips the real LoadGLB and returns the test bytes.
        /// </summary>
        private static bool ServeTestModel(ref byte[] __result)
        {
            __result = _glb;
            return false;
        }

        // Big Pimp's model comes from the GLB the mod ships; here the test serves a skinned, animated one 2 m high.
        [Fact]
        public void BigPimpsModelScalesToHisHeightAndLoopsItsClip()
        {
            _glb = GltfImporterTests.BuildSkinnedGlb();
            var harmony = new Harmony("bigpimpin.tests.model");
            harmony.Patch(AccessTools.Method(typeof(bigpimpin.UI.GlbAssetProvider), "LoadGLB"),
                prefix: new HarmonyMethod(typeof(ModelTests), nameof(ServeTestModel)));
            try
            {
                string run = _host.Run("newgame", "wait 5", "npcs");
                Assert.Matches(@"npc big_pimp .* model 'BigPimpModel' scale 0\.95 hidden clip 'Idle' playing looped", run);
            }
            finally
            {
                harmony.UnpatchAll("bigpimpin.tests.model");
                _host.Run("newgame");
            }
        }
    }
}
