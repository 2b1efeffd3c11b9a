using Xunit;

namespace bigpimpin.Tests
{
    [Collection("Mod")]
    public class MusicTests
    {
        private readonly ModHost _host;

        public MusicTests(ModHost host) { _host = host; }

        [Fact]
        public void BrothelAmbientPlaysNearTheBrothelWithTheTattooShopMuted()
        {
            _host.NewGame();
            string near = _host.Run("goto brothel", "wait 5", "audio");
            Assert.Matches(@"audio 'BrothelAmbient' .* audible", near);
            Assert.Matches(@"audio 'Take The Lead' .* muted", near);

            string away = _host.Run("goto 0 0 0", "audio");
            Assert.Matches(@"audio 'BrothelAmbient' .* not audible", away);
        }
    }
}
