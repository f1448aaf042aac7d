using System;

namespace Cyviro.Core
{
    public static partial class Ranked
    {
        /// <summary>The season a moment falls in: 0 from FirstSeason (and before it), one more each SeasonMonths.</summary>
        public static int SeasonFor(DateTime now)
        {
            now = now.ToUniversalTime();
            int months = (now.Year - FirstSeason.Year) * 12 + now.Month - FirstSeason.Month;
            return Math.Max(0, months / SeasonMonths);
        }

        /// <summary>When a season closes, the moment the next one starts.</summary>
        public static DateTime SeasonEnd(int season) => FirstSeason.AddMonths(SeasonMonths * (season + 1));
    }
}
