/*
 * Data holder for one saved blackmail entry: its target class, business key, and two flags.
 */
using bigpimpin.Quests;

namespace bigpimpin.Helper
{
    public sealed class BlackmailSaveEntry
    {
        public int TargetClass;
        public string BusinessKey;
        public bool Unlocked;
        public bool Active;
    }
}
