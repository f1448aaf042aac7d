using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyviro.Core
{
    /// <summary>The server's own record of a finished match, from which the rating and the
    /// season facts are drawn.</summary>
    public sealed class ServerMatch
    {
        /// <summary>The modes that play as sides rather than free-for-all.</summary>
        public static readonly string[] TeamModes = { "Teams", "Hitball" };

        public string MatchId { get; set; }
        public string Mode { get; set; }
        public string Queue { get; set; }          // absent in Practice
        public List<ServerSeat> Seats { get; set; } // the server's own record of who drove

        public bool TeamPlay => Array.IndexOf(TeamModes, Mode) >= 0;

        /// <summary>
        /// Without teams, each seat's position in Seats is its own side, so every driver stands
        /// alone.
        /// </summary>
        private int Side(ServerSeat seat) => TeamPlay ? seat.Team : Seats.IndexOf(seat);

        /// <summary>The server's own view of a seat, for the season.</summary>
        public MatchFacts Facts(ServerSeat seat)
        {
            return new MatchFacts
            {
                Id = MatchId, Mode = Mode, Place = seat.Place,
                Cars = Seats == null ? 0 : TeamPlay ? Seats.Select(s => s.Team).Distinct().Count() : Seats.Count,
                People = Seats?.Count(s => s.Person) ?? 0,
                Seconds = seat.Seconds, ActiveSeconds = seat.ActiveSeconds, Won = seat.Won,
            };
        }

        /// <summary>Everything the rating needs from one match, or null when the match was not
        /// rated (no queue) or had nobody to rate against. Places are recomputed among the rated
        /// seats alone.</summary>
        public RankedReport RankedMatch()
        {
            if (string.IsNullOrEmpty(Queue) || Seats == null) return null;

            // Only signed-in people are rated; bots and guests drop out, and fewer than two left
            // means no rating.
            var rated = Seats.Where(s => s.Person && !string.IsNullOrEmpty(s.PlayerId)).ToList();
            if (rated.Count < 2) return null;

            return new RankedReport
            {
                MatchId = MatchId,
                Queue = Queue,
                Places = rated.Select(s => new RankedPlace
                {
                    PlayerId = s.PlayerId,
                    Team = Side(s),
                    // 1 + everyone strictly ahead.
                    Place = 1 + rated.Count(o => o.Place < s.Place),
                }).ToList(),
            };
        }
    }

    public sealed class ServerSeat
    {
        public string PlayerId { get; set; }   // present only for a signed-in person
        public bool Person { get; set; }
        public int Team { get; set; }
        public int Place { get; set; }
        public bool Won { get; set; }
        public float Seconds { get; set; }
        public float ActiveSeconds { get; set; }
    }

    /// <summary>Per-player answers from one match — each signed-in driver's own gains.</summary>
    public sealed class ServerAnswer
    {
        public List<ReportedPlayer> Players { get; set; }
    }

    public sealed class ReportedPlayer
    {
        public string PlayerId { get; set; }
        public MatchXp Xp { get; set; }
        public RankedResult Ranked { get; set; }
    }
}
