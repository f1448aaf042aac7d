using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyviro.Core
{
    /// <summary>
    /// What the scoreboard shows and what the end screen awards — resolved in ONE place.
    ///
    /// The best score decides; the higher tie-break, then the lower id, orders sides with equal
    /// scores, but a side only wins when it stands alone on the top score.
    /// </summary>
    public static class Standings
    {
        /// <summary>Each car's place (`1`, `2`, …) and whether its side stands alone on top.
        /// Without teams, players rank as one-car "sides".</summary>
        public static Dictionary<int, (int Place, bool Won)> Places(IReadOnlyList<Car> cars, bool teams)
        {
            // A team's score is its best car's, but its tie-break is the sum over its cars.
            var sides = cars.GroupBy(car => teams ? car.Team : car.Id)
                .Select(side => (Id: side.Key, Best: side.Max(c => c.Score), Tie: side.Sum(c => c.TieBreak),
                    Cars: side.ToList()))
                .OrderByDescending(side => side.Best).ThenByDescending(side => side.Tie).ThenBy(side => side.Id).ToList();

            var places = new Dictionary<int, (int, bool)>();
            // Only a side alone on the best score wins. Sides tied on score but split by tie-break
            // still get distinct places, yet the first of them is not a winner.
            bool someonesFirst = sides.Count > 0 && sides.Count(side => side.Best == sides[0].Best) == 1;
            for (int i = 0; i < sides.Count; i++)
                foreach (var car in sides[i].Cars)
                    places[car.Id] = (i + 1, i == 0 && someonesFirst);
            return places;
        }

        /// <summary>Seconds each participant spent with the flag in hand, from the match's
        /// event history.</summary>
        public static Dictionary<int, double> Held(IEnumerable<MatchEvent> history)
        {
            var held = new Dictionary<int, double>();
            int? holder = null;
            double since = 0;
            foreach (var e in history)
            {
                // A steal closes the old holder's time and opens the new holder's.
                bool ends = e.Kind == MatchEventKind.FlagStolen || e.Kind == MatchEventKind.FlagDropped
                            || e.Kind == MatchEventKind.FlagCaptured || e.Kind == MatchEventKind.MatchEnded;
                // Closing the old holding must run before the new holder is set below, or a steal
                // would credit the thief's time to no one.
                if (ends && holder != null) held[holder.Value] = (held.TryGetValue(holder.Value, out double h) ? h : 0) + e.Time - since;
                if (ends) holder = null;
                // A stolen flag both ends the previous holding and starts a new one; an event with
                // no participant opens nothing.
                if ((e.Kind == MatchEventKind.FlagAcquired || e.Kind == MatchEventKind.FlagStolen) && e.ParticipantId != null)
                {
                    holder = e.ParticipantId;
                    since = e.Time;
                }
            }
            return held;
        }

        public struct Car
        {
            public int Id;
            public int Team;
            public double Score;
            public double TieBreak;
        }
    }
}
