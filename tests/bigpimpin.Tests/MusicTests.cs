/*
 * Checks the mod's sound through the host's audio command. The brothel ambient must be audible
 * near the brothel, with the tattoo shop's track muted. The announcer's "meetpimp" line must play
 * once, only after Nelson's call is answered and near Big Pimp, and stay played after a reload.
 * Counts are taken relative to a first reading, since the counter survives scene loads.
 */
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

        // The announcer's source lives across scene loads: count its one-shots of the line.
        private int MeetLinesPlayed()
        {
            var m = System.Text.RegularExpressions.Regex.Match(_host.Run("audio"), @"one-shot 'meetpimp' on \S+, (\d+) played");
            // Returns 0 when the audio output lists no such one-shot, i.e. it has never been set
            // up.
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        [Fact]
        public void MeetTheBigPimpLinePlaysOnceNearHimAfterTheCallAndStaysPlayedAcrossALoad()
        {
            _host.NewGame();
            int before = MeetLinesPlayed();
            _host.Run("goto big_pimp", "wait 3");
            // Going near Big Pimp before the call adds no play.
            Assert.Equal(before, MeetLinesPlayed());

            _host.Run("goto 0 0 0", "know salvador", "wait 15", "answer", "goto big_pimp", "wait 8");
            Assert.Equal(before + 1, MeetLinesPlayed());

            _host.Run("wait 3", "save", "load", "goto big_pimp", "wait 3");
            // The played state survives save and load, so a new visit does not replay it.
            Assert.Equal(before + 1, MeetLinesPlayed());
        }
    }
}
