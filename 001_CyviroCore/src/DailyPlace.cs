using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cyviro.Core
{
    /// <summary>
    /// The everyday place: one place a day, dealt from a fixed pool and the votes it got.
    /// 
    /// The rule: not a place played in the fourteen days before, not a place in the
    /// city of one played in the two days before (unless that leaves nothing), and
    /// among what is left, the place the votes rate best. On Wednesdays a place with
    /// few votes yet is preferred, the one with the highest starting quality.
    /// </summary>
    public static class DailyPlace
    {
        /// <summary>The places that can be dealt. Identifier, city, and starting quality.</summary>
        public static readonly (string Id, string City, double Quality)[] Pool =
            { ("TimesSquare", "New York", 0.5),
              ("BrandenburgGate", "Berlin", 0.5),
              ("ShibuyaCrossing", "Tokyo", 0.5) };

        /// <summary>Is this place part of the everyday game at all?</summary>
        public static bool InPool(string place) => Pool.Any(entry => entry.Id == place);

        /// <summary>Not played again for this many days.</summary>
        public const int CooldownDays = 14;

        /// <summary>Not another place in the same city for this many days.</summary>
        public const int CityGapDays = 2;

        /// <summary>How many votes make a new place an old one.</summary>
        public const int NewUnderVotes = 30;

        /// <summary>How long a vote is counted: the last two months.</summary>
        public const int VoteDays = 60;

        /// <summary>The day a new place is preferred.</summary>
        public const DayOfWeek NewPlaceDay = DayOfWeek.Wednesday;

        /// <summary>From this hour, tomorrow's place is announced and known.</summary>
        public const int AnnounceHour = 12;

        /// <summary>How many ratings a record remembers.</summary>
        private const int RatedRemembered = 30;

        /// <summary>
        /// Two-sided 95% normal quantile used by Score; a larger value pulls low-vote places
        /// further down.
        /// </summary>
        private const double Z = 1.96;

        /// <summary>A calendar day, as the key it is looked up by.</summary>
        public static string Key(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// How a place's votes turn into one comparable number: the lower bound
        /// of the Wilson interval for the share of up votes.
        /// </summary>
        public static double Score(int up, int down)
        {
            // Negative counts are clamped to zero, so bad data can never raise a score or make n
            // negative.
            var n = Math.Max(0, up) + Math.Max(0, down);
            // No votes scores 0, the floor, so an unvoted place only wins Pick when nothing else
            // scores above 0.
            if (n == 0) return 0;
            // Worked number: up 8, down 2 gives n 10 and p 0.8, and the bound comes out near 0.49,
            // well under 0.8, because ten votes say little.
            var p = Math.Max(0, up) / (double)n;
            var z2 = Z * Z;
            // The Wilson lower bound ranks 90 of 100 above 9 of 10, which a plain up share would
            // tie.
            return (p + z2 / (2 * n) - Z * Math.Sqrt((p * (1 - p) + z2 / (4 * n)) / n)) / (1 + z2 / n);
        }

        /// <summary>
        /// The place for a day: of the places not played in the fourteen days
        /// before and not in the city of a place played in the two days before
        /// (dropping the city rule if that leaves nothing), on a Wednesday the
        /// place with fewer than thirty votes and the highest quality, otherwise
        /// the best-scored. When every place of the pool is cooling, the one
        /// played longest ago.
        /// </summary>
        public static string Pick(DateTime day, IReadOnlyList<PlaceStanding> pool, IReadOnlyList<string> before)
        {
            if (pool == null || pool.Count == 0) return null;
            before = before ?? Array.Empty<string>();
            // Duplicate ids keep the first entry's city; null ids are dropped so ToDictionary
            // cannot throw on a null key.
            var cityOf = pool.Where(place => place.Id != null).GroupBy(place => place.Id)
                .ToDictionary(group => group.Key, group => group.First().City);
            // before is nearest first, so Take keeps the last fourteen days; null entries for
            // unknown days land in the set harmlessly.
            var cooling = new HashSet<string>(before.Take(CooldownDays));
            // Only the two nearest days block a city, and ids missing from the pool or with no
            // city block nothing.
            var cities = new HashSet<string>(before.Take(CityGapDays)
                .Where(id => id != null && cityOf.ContainsKey(id)).Select(id => cityOf[id])
                .Where(city => !string.IsNullOrEmpty(city)));
            var usable = pool.Where(place => !cooling.Contains(place.Id) && !cities.Contains(place.City)).ToList();
            // The city rule is the first to give way when it leaves nothing; the cooldown still
            // holds here.
            if (usable.Count == 0) usable = pool.Where(place => !cooling.Contains(place.Id)).ToList();
            // Everything is cooling: the place whose last play is furthest back wins, and a place
            // never in before counts as oldest (int.MaxValue). Ties go to the ordinal-smallest id.
            if (usable.Count == 0)
                return pool.OrderByDescending(place => { var last = IndexOf(before, place.Id); return last >= 0 ? last : int.MaxValue; })
                    .ThenBy(place => place.Id, StringComparer.Ordinal).First().Id;
            if (day.DayOfWeek == NewPlaceDay)
            {
                // On the new-place day, fresh places outrank every scored place, whatever their
                // score.
                var fresh = usable.Where(place => place.Up + place.Down < NewUnderVotes)
                    .OrderByDescending(place => place.Quality).ThenBy(place => place.Id, StringComparer.Ordinal).FirstOrDefault();
                // With no fresh place usable, the day falls through to the normal score pick.
                if (fresh != null) return fresh.Id;
            }
            // Every ordering ends on an ordinal id tie-break, so the same inputs always give the
            // same place.
            return usable.OrderByDescending(place => Score(place.Up, place.Down))
                .ThenBy(place => place.Id, StringComparer.Ordinal).First().Id;
        }

        /// <summary>Every place of the pool, with its votes in the sixty days up to the day - counting no place that is not dealt.</summary>
        public static List<PlaceStanding> Standings(
            PlaceVotes votes, DateTime day, IReadOnlyList<(string Id, string City, double Quality)> pool = null)
        {
            // The window is VoteDays calendar days and includes the day itself: day minus 59
            // through day.
            var since = Key(day.Date.AddDays(-(VoteDays - 1)));
            var until = Key(day.Date);
            return (pool ?? Pool).Select(entry =>
            {
                var standing = new PlaceStanding { Id = entry.Id, City = entry.City, Quality = entry.Quality };
                // The "yyyy-MM-dd" keys sort the same ordinally as by date, which makes the string
                // range test a date range test.
                if (votes?.Places != null && votes.Places.TryGetValue(entry.Id, out var days))
                    foreach (var pair in days.Where(pair => string.CompareOrdinal(pair.Key, since) >= 0
                                                         && string.CompareOrdinal(pair.Key, until) <= 0))
                    {
                        // A short or empty vote array counts its missing slots as zero rather than
                        // throwing.
                        standing.Up += pair.Value.Length > 0 ? pair.Value[0] : 0;
                        standing.Down += pair.Value.Length > 1 ? pair.Value[1] : 0;
                    }
                return standing;
            }).ToList();
        }

        /// <summary>The places of the fourteen days before the day, nearest first; null where none is known.</summary>
        public static List<string> Before(DailySchedule schedule, DateTime day)
        {
            var result = new List<string>();
            // Index 0 is yesterday and index 13 is fourteen days back, the nearest-first order
            // Pick relies on.
            for (var days = 1; days <= CooldownDays; days++)
                result.Add(schedule?.Days != null && schedule.Days.TryGetValue(Key(day.Date.AddDays(-days)), out var id) ? id : null);
            return result;
        }

        /// <summary>
        /// Deals today's place if it is still missing, and tomorrow's from the
        /// announce hour on, then lets go of days older than the cooldown.
        /// Returns whether anything changed.
        /// </summary>
        public static bool Plan(DailySchedule schedule, PlaceVotes votes, DateTime now,
            IReadOnlyList<(string Id, string City, double Quality)> pool = null)
        {
            var changed = false;
            // Plan mutates schedule in place and throws if schedule itself is null.
            if (schedule.Days == null) schedule.Days = new Dictionary<string, string>();
            bool Answer(DateTime day)
            {
                // A day already dealt is never re-picked, so later votes cannot change an
                // announced place.
                if (schedule.Days.ContainsKey(Key(day))) return false;
                // Standings are taken at now for both days, so tomorrow's pick uses today's votes.
                var place = Pick(day, Standings(votes, now, pool), Before(schedule, day));
                if (place == null) return false;
                schedule.Days[Key(day)] = place;
                return true;
            }
            // Today is dealt before tomorrow, so Before sees today's place when tomorrow is picked
            // and the cooldown and city gap apply to it.
            changed |= Answer(now.Date);
            if (now.Hour >= AnnounceHour) changed |= Answer(now.Date.AddDays(1));
            // Keys strictly older than now minus fourteen days are removed, which still covers the
            // fourteen days before tomorrow.
            var oldest = Key(now.Date.AddDays(-CooldownDays));
            // ToList snapshots the keys first, because removing from a dictionary while
            // enumerating it throws.
            foreach (var day in schedule.Days.Keys.Where(day => string.CompareOrdinal(day, oldest) < 0).ToList())
            {
                schedule.Days.Remove(day);
                changed = true;
            }
            return changed;
        }

        /// <summary>What has been answered for today and tomorrow; null where nothing is known.</summary>
        public static DailyPlaceAnswer Answer(DailySchedule schedule, DateTime now)
        {
            string On(DateTime day) => schedule?.Days != null && schedule.Days.TryGetValue(Key(day), out var id) ? id : null;
            return new DailyPlaceAnswer { Day = Key(now.Date), Today = On(now.Date), Tomorrow = On(now.Date.AddDays(1)) };
        }

        /// <summary>
        /// May this record still rate this place today? Only dealt places, once
        /// per day and place - and remembered in the record, or a restart would
        /// give another vote.
        /// </summary>
        public static bool MayRate(ProgressRecord record, string place, DateTime now)
        {
            // Ids outside the static Pool are refused even if a custom pool was passed to
            // Standings.
            if (!InPool(place)) return false;
            record.Rated ??= new List<string>();
            // Keying on day plus place allows one rating per place per day, with no carry-over to
            // the next day.
            var key = Key(now.Date) + ":" + place;
            if (record.Rated.Contains(key)) return false;
            record.Rated.Add(key);
            // Only the newest thirty keys survive, oldest dropped first; with more than thirty
            // rated places in one day an early one could be rated again.
            if (record.Rated.Count > RatedRemembered) record.Rated.RemoveRange(0, record.Rated.Count - RatedRemembered);
            return true;
        }

        private static int IndexOf(IReadOnlyList<string> list, string id)
        {
            for (var i = 0; i < list.Count; i++)
                if (list[i] == id) return i;
            return -1;
        }
    }

    /// <summary>Which place is known for which day. Days are keyed "yyyy-MM-dd"; days not yet known are simply absent.</summary>
    public sealed class DailySchedule
    {
        public Dictionary<string, string> Days { get; set; }
    }

    /// <summary>Every place's votes.</summary>
    public sealed class PlaceVotes
    {
        /// <summary>Place -> day -> [up, down].</summary>
        public Dictionary<string, Dictionary<string, int[]>> Places { get; set; }
    }

    /// <summary>Today and tomorrow's places.</summary>
    public sealed class DailyPlaceAnswer
    {
        public string Day { get; set; }
        public string Today { get; set; }
        public string Tomorrow { get; set; }
    }

    /// <summary>One place, with its votes of the last two months.</summary>
    public sealed class PlaceStanding
    {
        public string Id { get; set; }
        public string City { get; set; }
        public int Up { get; set; }
        public int Down { get; set; }
        public double Quality { get; set; }
    }
}
