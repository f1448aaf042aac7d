using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cyviro.Core
{
    // Ranked play: a rating per player per queue, moved by each result with
    // TrueSkill, LP and a tier built on it, and a fresh start each season.
    public static partial class Ranked
    {
        // The prior: a new player is 25 plus or minus 8.33.
        public const double Mu = 25;
        public const double Sigma = 25.0 / 3;
        public const double Beta = Sigma / 2;

        // LP per unit of ordinal, counted from OrdinalZero.
        public const double LpPerOrdinal = 20;
        /// <summary>
        /// An ordinal of -25 is worth 0 LP. The prior gives an ordinal of 25 - 3 * 8.33 = 0, worth
        /// 20 * 25 = 500 LP, the Silver floor.
        /// </summary>
        public const double OrdinalZero = -25;

        // A win pays no less than this, and a loss costs no more.
        public const int MinWin = 5;
        public const int PlacementMatches = 5;

        // The highest LP the placement matches can give.
        public const int PlacementCap = 900;

        // The dynamics factor and the lower bound on a sigma's shrink.
        public const double Tau = 0.08333333333333333;
        public const double Kappa = 0.0001;

        public const int Spread = 25;

        // The most LP a gap between rating and LP adds or takes per match.
        public const int Pull = 15;

        // A season is a calendar quarter, and the new one starts part way back.
        public const int SeasonMonths = 3;
        public const double SeasonKeep = 0.5;
        public const double SeasonSigma = 6;

        // The fewest and most cars in a ranked match.
        public const int FewestCars = 2;
        public const int MostCars = 8;

        public static readonly string[] Tiers =
            { Loc.N("Bronze"), Loc.N("Silver"), Loc.N("Gold"), Loc.N("Platinum"), Loc.N("Diamond"), Loc.N("Champion") };

        /// <summary>
        /// The floors run parallel to Tiers and must rise, because TierFor walks them in order.
        /// </summary>
        public static readonly int[] TierFloors = { 0, 500, 700, 900, 1050, 1250 };

        // The matches remembered per player, so a report sent twice is not
        // counted twice.
        private const int Remembered = 20;
        public static readonly DateTime FirstSeason = new DateTime(2027, 3, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A queue name is a lowercase letter followed by 1 to 23 letters, digits or hyphens.
        /// </summary>
        private static readonly Regex QueueName = new Regex("^[a-z][a-z0-9-]{1,23}$");

        public static double Ordinal(double mu, double sigma)
        {
            // A conservative skill estimate. A high sigma pulls it down, so uncertain players show
            // less.
            return mu - 3 * sigma;
        }

        // What a rating is worth, in LP, never below zero.
        public static int Worth(double mu, double sigma)
        {
            // The result is rounded before the clamp, so any ordinal at or below -25 gives 0.
            return Math.Max(0, (int)Math.Round(LpPerOrdinal * (Ordinal(mu, sigma) - OrdinalZero)));
        }

        public static int TierFor(int lp)
        {
            int tier = 0;
            // The result is the last floor at or below lp. An lp of 899 is Gold and 900 is
            // Platinum.
            while (tier + 1 < TierFloors.Length && lp >= TierFloors[tier + 1])
            {
                tier++;
            }
            return tier;
        }

        // The LP a place among places is worth, pulled toward what the rating
        // is worth, with a win always gaining and a last place always losing.
        public static int LpChange(int place, int places, int lp, int worth)
        {
            // A match with fewer than two places moves no LP. This also keeps the division by
            // places - 1 below from dividing by zero.
            if (places < 2)
            {
                return 0;
            }
            // Places outside 1..places are clamped rather than rejected.
            place = Math.Max(1, Math.Min(places, place));

            // The amount runs from +25 for first to -25 for last. With 4 places, first is 25 * 3 /
            // 3 = 25 and last is 25 * -3 / 3 = -25.
            int delta = (int)Math.Round(Mu * (places + 1 - 2.0 * place) / (places - 1));

            // The gap between worth and LP adds a tenth, capped at 15. A gap of 200 would give 20
            // and is capped to 15.
            delta += Math.Max(-Pull, Math.Min(Pull, (int)Math.Round((worth - lp) / 10.0)));

            // Applied after the pull, so the pull cannot turn a win into a loss or a last place
            // into a gain.
            if (place == 1)
            {
                delta = Math.Max(delta, MinWin);
            }
            else if (place == places)
            {
                delta = Math.Min(delta, -MinWin);
            }
            return delta;
        }

        // TrueSkill for teams of one or more, shared places as ties. Each team
        // is given with its place, 1 being best. Returns each player's new
        // (mu, sigma), team by team.
        public static List<(double, double)[]> Rate(IReadOnlyList<(int, (double, double)[])> teams)
        {
            int count = teams.Count;
            // Every sigma is widened by Tau before rating, so a sigma never reaches zero across
            // matches.
            var players = teams.Select(team => team.Item2.Select(p =>
                (p.Item1, Math.Sqrt(p.Item2 * p.Item2 + Tau * Tau))).ToArray()).ToArray();
            double[] by = players.Select(side => side.Sum(p => p.Item1)).ToArray();
            double[] variance = players.Select(side => side.Sum(p => p.Item2 * p.Item2)).ToArray();

            // One shared c for the whole match, from every team's variance plus Beta squared per
            // team.
            double c = Math.Sqrt(variance.Sum(v => v + Beta * Beta));
            double[] exponent = by.Select(m => Math.Exp(m / c)).ToArray();
            double[] meeting = new double[count];
            int[] among = new int[count];
            for (int i = 0; i < count; i++)
            {
                for (int b = 0; b < count; b++)
                {
                    // meeting[i] sums the exponent over teams placed at or below i, that is, the
                    // teams i could still lose to.
                    if (teams[b].Item1 >= teams[i].Item1)
                    {
                        meeting[i] += exponent[b];
                    }
                    // among[i] counts the teams sharing i's place, with i included, so ties split
                    // their share.
                    if (teams[b].Item1 == teams[i].Item1)
                    {
                        among[i]++;
                    }
                }
            }

            var result = new List<(double, double)[]>(count);
            for (int i = 0; i < count; i++)
            {
                double omega = 0;
                double delta = 0;
                for (int b = 0; b < count; b++)
                {
                    // Only teams placed at or above i take part in i's update.
                    if (teams[b].Item1 <= teams[i].Item1) // place 1 is best
                    {
                        double probability = exponent[i] / meeting[b];
                        delta += probability * (1 - probability) / among[b];
                        omega += ((b == i ? 1 - probability : -probability) / among[b]);
                    }
                }
                omega *= variance[i] / c;
                delta *= variance[i] / (c * c) * (Math.Sqrt(variance[i]) / c);

                result.Add(players[i].Select(p =>
                {
                    // Each player takes the team's update in proportion to their share of the team
                    // variance.
                    double ratio = p.Item2 * p.Item2 / variance[i];
                    return (p.Item1 + ratio * omega,
                        p.Item2 * Math.Sqrt(Math.Max(1 - ratio * delta, Kappa)));
                }).ToArray());
            }
            return result;
        }

        // Settles one match's report into the records, creating any record or
        // queue rating that is missing. A match already counted for a player
        // is reported back with a note and not counted again.
        public static List<RankedResult> Apply(RankedReport report,
            IDictionary<string, RankedRecord> records, DateTime now)
        {
            if (report == null || string.IsNullOrEmpty(report.MatchId))
            {
                throw new ArgumentException("no match");
            }
            if (string.IsNullOrEmpty(report.Queue) || !QueueName.IsMatch(report.Queue))
            {
                throw new ArgumentException("no such queue: " + report.Queue);
            }

            var places = report.Places ?? new List<RankedPlace>();
            if (places.Count < FewestCars || places.Count > MostCars)
            {
                throw new ArgumentException(
                    string.Format("{0} cars: a ranked match has {1} to {2}", places.Count, FewestCars, MostCars));
            }
            // Player ids must be present and unique, or the ratings dictionary below would mix two
            // places into one.
            if (places.Any(p => string.IsNullOrEmpty(p.PlayerId))
                || places.Select(p => p.PlayerId).Distinct().Count() != places.Count)
            {
                throw new ArgumentException("a player missing, or twice");
            }

            // The season is read once, so every player in the match is moved into the same season.
            int season = SeasonFor(now);
            // Teams, each at the best place one of its players reached.
            var teams = places
                .GroupBy(p => p.Team)
                .Select(side => ((int)Math.Max(1, side.Min(p => p.Place)), side.ToList()))
                .ToList();

            // Every player's rating in this queue, moved into the current
            // season if it is from an earlier one.
            var ratings = new Dictionary<string, QueueRating>();
            foreach (var place in places)
            {
                // A missing or null record is replaced in the caller's dictionary. Records are
                // changed in place.
                if (!records.TryGetValue(place.PlayerId, out var record) || record == null)
                {
                    records[place.PlayerId] = record = new RankedRecord();
                }
                if (record.Queues == null) record.Queues = new Dictionary<string, QueueRating>();
                if (record.Recent == null) record.Recent = new List<string>();

                if (!record.Queues.TryGetValue(report.Queue, out var rating) || rating == null)
                {
                    record.Queues[report.Queue] = rating = new QueueRating
                    {
                        Mu = Mu, Sigma = Sigma, Placing = PlacementMatches, Season = season
                    };
                }
                // Only older seasons are reset. A rating from a later season is left as it is.
                if (rating.Season < season)
                {
                    NewSeason(rating, season);
                }
                ratings[place.PlayerId] = rating;
            }

            // All teams are rated from the ratings as they stood before this match, before any
            // player's rating is written.
            var sides = Rate(teams
                .Select(team => (team.Item1, team.Item2.Select(p =>
                {
                    var rating = ratings[p.PlayerId];
                    return (rating.Mu, rating.Sigma);
                }).ToArray()))
                .ToList());

            var results = new List<RankedResult>();
            for (int side = 0; side < teams.Count; side++)
            {
                for (int slot = 0; slot < teams[side].Item2.Count; slot++)
                {
                    string id = teams[side].Item2[slot].PlayerId;
                    var record = records[id];
                    var rating = ratings[id];
                    var result = new RankedResult
                    {
                        PlayerId = id, Queue = report.Queue,
                        LpBefore = rating.Lp, PlacingBefore = rating.Placing,
                    };
                    results.Add(result);

                    // A repeat is checked per player, so one report sent twice changes nobody the
                    // second time.
                    if (record.Recent.Contains(report.MatchId))
                    {
                        Fill(result, rating, Loc.N("already counted"));
                        continue;
                    }
                    record.Recent.Add(report.MatchId);
                    // Only the last 20 match ids are kept. A report older than that would be
                    // counted again.
                    if (record.Recent.Count > Remembered)
                    {
                        record.Recent.RemoveRange(0, record.Recent.Count - Remembered);
                    }

                    (rating.Mu, rating.Sigma) = sides[side][slot];
                    rating.Matches++;
                    if (teams[side].Item1 == 1)
                    {
                        rating.Wins++;
                    }

                    int worth = Worth(rating.Mu, rating.Sigma);
                    // During placement LP stays as it is. On the last placement match it is set
                    // from worth, at most 900.
                    if (rating.Placing > 0)
                    {
                        rating.Placing--;
                        if (rating.Placing == 0)
                        {
                            rating.Lp = Math.Min(worth, PlacementCap);
                        }
                    }
                    else
                    {
                        // LP never goes below zero. The last place penalty can be cut short at 0.
                        rating.Lp = Math.Max(0, rating.Lp + LpChange(teams[side].Item1, teams.Count, rating.Lp, worth));
                    }
                    result.Counted = true;
                    Fill(result, rating, null);
                }
            }
            return results;
        }

        public static RankedStanding Standing(RankedRecord record, string queue, DateTime now)
        {
            QueueRating rating = null;
            // An unknown queue or a missing record shows the prior and a full set of placement
            // matches, without creating a record.
            record?.Queues?.TryGetValue(queue ?? "", out rating);
            if (rating == null)
            {
                rating = new QueueRating
                {
                    Mu = Mu, Sigma = Sigma, Placing = PlacementMatches, Season = SeasonFor(now),
                };
            }

            int season = SeasonFor(now);
            // A rating from an earlier season shows as unplaced before Apply resets it.
            int placing = rating.Season < season ? PlacementMatches : rating.Placing;
            var standing = new RankedStanding
            {
                Queue = queue, Season = season, Placing = placing,
                Matches = rating.Matches, Wins = rating.Wins,
            };
            if (placing > 0)
            {
                return standing; // a rank is not shown until the placing matches are done
            }

            int index = TierFor(rating.Lp);
            standing.Lp = rating.Lp;
            standing.Tier = Tiers[index];
            // At Champion, the top tier, ToNextTier is 0.
            standing.ToNextTier = index + 1 < TierFloors.Length
                ? TierFloors[index + 1] - rating.Lp : 0;
            return standing;
        }

        // A new season: the mean moves part way back to the prior, the sigma
        // is clamped between SeasonSigma and the prior's, and the placing
        // matches start again.
        private static void NewSeason(QueueRating rating, int season)
        {
            // Halves the distance to the prior. A mu of 35 becomes 30.
            rating.Mu = Mu + (rating.Mu - Mu) * SeasonKeep;
            // Sigma is clamped between 6 and the prior's 8.33, so returning players regain some
            // uncertainty.
            rating.Sigma = Math.Min(Sigma, Math.Max(rating.Sigma, SeasonSigma));
            rating.Placing = PlacementMatches;
            rating.Lp = 0;
            rating.Season = season;
        }

        private static void Fill(RankedResult result, QueueRating rating, string note)
        {
            result.Lp = rating.Lp;
            result.Placing = rating.Placing;
            result.Tier = rating.Placing > 0 ? null : Tiers[TierFor(rating.Lp)];
            // TierBefore comes from the values captured before this match, so a repeat report
            // shows the same tier before and after.
            result.TierBefore = result.PlacingBefore > 0 ? null : Tiers[TierFor(result.LpBefore)];
            result.Ordinal = Ordinal(rating.Mu, rating.Sigma);
            result.Matches = rating.Matches;
            result.Wins = rating.Wins;
            result.Season = rating.Season;
            result.Note = note;
        }
    }

    // One match's result: every player, the team they raced as, and the
    // place they finished in.
    public sealed class RankedReport
    {
        public string MatchId { get; set; }
        public string Queue { get; set; }
        public List<RankedPlace> Places { get; set; }
    }

    public sealed class RankedPlace
    {
        public string PlayerId { get; set; }
        public int Team { get; set; }
        public int Place { get; set; }
    }

    // What one player has done in ranked play: a rating per queue and the
    // matches most recently counted.
    public sealed class RankedRecord
    {
        public Dictionary<string, QueueRating> Queues { get; set; }
        public List<string> Recent { get; set; }
    }

    public sealed class QueueRating
    {
        public double Mu { get; set; }
        public double Sigma { get; set; }
        // The points a player shows. 0 while Placing is unfinished.
        public int Lp { get; set; }
        public int Placing { get; set; }
        public int Matches { get; set; }
        public int Wins { get; set; }
        public int Season { get; set; }
    }

    // What one match did to one player's rating.
    public sealed class RankedResult
    {
        public string PlayerId { get; set; }
        public string Queue { get; set; }
        public bool Counted { get; set; }
        public int LpBefore { get; set; }
        public int Lp { get; set; }
        public int PlacingBefore { get; set; }
        public int Placing { get; set; }
        // Null while placing matches are unfinished.
        public string TierBefore { get; set; }
        public string Tier { get; set; }
        public double Ordinal { get; set; }
        public int Matches { get; set; }
        public int Wins { get; set; }
        public int Season { get; set; }
        // Why nothing was counted, when it was not.
        public string Note { get; set; }
    }

    public sealed class RankedStanding
    {
        public string Queue { get; set; }
        public int Season { get; set; }
        // Placing matches still unfinished, out of five.
        public int Placing { get; set; }
        // Null while Placing is above zero.
        public string Tier { get; set; }
        public int Lp { get; set; }
        // Points to the next step up; 0 at the top tier.
        public int ToNextTier { get; set; }
        public int Matches { get; set; }
        public int Wins { get; set; }
    }
}
