/*
 * Static lookups for a three-level upgrade track: capacity bonus per level, price of the next
 * level, and a display label.
 */
namespace bigpimpin.Brothel
{
    public static class BrothelUpgrades
    {
        public const int MaxLevel = 3;

        public static int GetCapacityBonus(int level)
        {
            switch (level)
            {
                case 1:  return 4;
                case 2:  return 8;
                case 3:  return 16;
                default: return 0;
            }
        }

        /// <summary>
        /// Keyed by the level being left, so 0 costs 5000 to reach level 1; MaxLevel and any other
        /// value return 0.
        /// </summary>
        public static int GetUpgradeCost(int currentLevel)
        {
            switch (currentLevel)
            {
                case 0: return 5000;
                case 1: return 12000;
                case 2: return 30000;
                default: return 0;
            }
        }

        public static string GetLevelLabel(int level)
        {
            if (level <= 0) return "Base";
            if (level >= MaxLevel) return $"Lv {level} (Max)";
            return $"Lv {level}";
        }
    }
}
