/*
 * Builds the end-of-match results screen and sends the match's facts off to be credited.
 * DrawResults rebuilds the results whenever its stale key changes. It then hands the built rows,
 * title, accolades and career numbers to the results view controller, or draws its own OnGUI panel
 * when there is none. For a demolition match, BuildWreckResults fills the shared rows and calls
 * Award, which runs at most once per match. Award submits MatchFacts and registers Earned as the
 * callback. Earned checks the reply against sentMatch, then fills the career, league and season
 * lines and pushes each to the view controller. Rating answers reach the match log only through
 * WriteRating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using L = Cyviro.Core.Loc;

namespace Cyviro
{
	public sealed partial class PrototypeHud : MonoBehaviour
	{
		void WriteRating()
		{
			// The card's Version is compared instead of its answers, so a call with nothing new
			// since the last write adds no duplicate entry to the log.
			if (rating == null || rating.Version == ratingWritten) return;
			ratingWritten = rating.Version;
			matchLog.Rate(rating.Fun, rating.Hits, rating.Carrying);
		}

		/// <summary>The TELEMETRY FEEDBACK strip: three questions the player taps their own answers into.  The answers go with the match log.</summary>
		void DrawRating(float left, float top, float width)
		{
			// The card is created lazily, so the strip can be drawn before any answer exists.
			if (rating == null) rating = new RatingCard();
			const int rowHeight = 36, head = 30, bottom = 6;
			// The panel height grows with the number of questions; with three questions it is 30 +
			// 3 × 36 + 6 = 144 pixels.
			var panel = new Rect(left, top, width, head + RatingCard.Questions.Length * rowHeight + bottom);
			Panel(panel, TelemetryAmber, 0.95f, true);
			Shadowed(new Rect(panel.x, top + 6, width, 20f), "TELEMETRY FEEDBACK  ·  saved with match log", centredSmall, TelemetryAmberGlow);
			for (int q = 0; q < RatingCard.Questions.Length; q++)
			{
				float y = top + head + q * rowHeight;
				// Only the focused question gets the marker; the others are padded with two spaces
				// so the labels stay aligned.
				GUI.Label(new Rect(panel.x + 16, y, 120, rowHeight - 4), (q == rating.Focus ? "› " : "  ") + RatingCard.Questions[q], menuName);
				var answers = RatingCard.Answers[q];
				// Answer buttons share what is left after the 120-pixel label column and 28 pixels
				// of margin; at width 560 with four answers each slot is (560 − 148) / 4 = 103
				// pixels, and each button is drawn 4 pixels narrower to leave a gap.
				float gap = (width - 120 - 28) / answers.Length;
				for (int a = 0; a < answers.Length; a++)
					if (GUI.Button(new Rect(panel.x + 120 + 12 + a * gap, y, gap - 4, rowHeight - 4), answers[a], rating.Chosen(q) == a ? menuFocus : menuRow))
					{ rating.Choose(q, a); WriteRating(); }
			}
		}

		/// <summary>The numbers the left-hand part of the results board reads off — each screen decides which make a good showing of its own kind of win.</summary>
		void YourStats(params (string Value, string What)[] stats) { yourStats.Clear(); yourStats.AddRange(stats); StatsLine(); }

		/// <summary>The single strip of career, league and match numbers under the results.</summary>
		void StatsLine()
		{
			// With career set to Earned 120, Level 7 and Up, this reads "+120 XP · LEVEL 7 · LEVEL
			// UP!", followed by any note; the trailing separator appears only when a career or
			// league part is present.
			string id = career is { } c ? (c.Up ? L.F("+{0} XP · LEVEL {1} · LEVEL UP!", c.Earned, c.Level) : L.F("+{0} XP · LEVEL {1}", c.Earned, c.Level)) + (c.Note != null ? " · " + c.Note : "") + "  ·  " : "";
			if (league != null) id += league + "  ·  ";
			combatStatsLine.Set(id + string.Join(" · ", yourStats.Select(stat => stat.Value + " " + stat.What)));
		}

		static string ModeLine(GameMode mode)
		{
			// A race title wins over the switch below, so any mode for which RaceTitle returns
			// text reads as a street race.
			string race = PrototypeArena.RaceTitle(mode);
			if (race != null) return L.F("STREET RACE · {0}", race);
			return mode switch
			{
				GameMode.LastCarRunning => L.T("LAST CAR RUNNING"),
				GameMode.Wreck => L.T("DEMOLITION"),
				GameMode.Teams => L.T("FLAG CAPTURE · TEAMS"),
				_ => MatchRules.IsThrowdown(mode) ? L.T("DEMOLITION · THROWDOWN") : mode == GameMode.Hitball ? L.T("HITBALL") : mode == GameMode.Zombies ? L.T("HITZOM") : L.T("FLAG CAPTURE"),
			};
		}

		static string ResultsArt(GameMode mode)
		{
			// Picks the art key: race modes first, then zombies, then "wreck" for demolition,
			// last-car and throwdown, and "flag" for everything else.
			if (MatchRules.IsRace(mode)) return "race";
			if (mode == GameMode.Zombies) return "zombie";
			return mode == GameMode.Wreck || mode == GameMode.LastCarRunning || MatchRules.IsThrowdown(mode) ? "wreck" : "flag";
		}

		/// <summary>
		/// Lets the rating be answered from outside the OnGUI strip, creating the card if none
		/// exists yet, and logging the answer straight away.
		/// </summary>
		internal void ChooseRating(int question, int answer)
		{
			rating ??= new RatingCard();
			rating.Choose(question, answer);
			WriteRating();
		}

		void DrawResults(MatchSession session)
		{
			// The key is the history count doubled, plus one for Teams, so any new match event
			// forces a rebuild, and team and non-team keys never coincide (odd versus even); for
			// example, 5 events give 11 in Teams and 10 otherwise.
			if (resultsTitle.Stale(session.History.Count * 2 + (session.Rules.Mode == GameMode.Teams ? 1 : 0)))
			{
				BuildResults(session);
				resultsViewController?.Show(new ResultsViewController.Sheet
				{
					Title = resultsTitle.Text, Color = resultsColor, Mood = resultsMood, Art = ResultsArt(session.Rules.Mode),
					Kicker = ModeLine(session.Rules.Mode), Place = arena.Arena != null ? arena.Arena.Name : "",
					Rows = resultRows, Columns = resultColumns, Career = career, Season = season, Stats = yourStats,
					Accolades = accolades.Select(a => (a.Title, a.Winner, a.Detail, a.Color)).ToList(),
					Pad = PlayerDevice.Pad, Rates = RatingOn,
				});
			}

			// When a view controller exists it does all the drawing and the panel below is
			// skipped; the rating card is passed only while RatingOn holds, and null otherwise.
			if (resultsViewController != null)
			{
				resultsViewController.ShowRating(RatingOn ? rating ??= new RatingCard() : null);
				return;
			}

			const float width = 560f;
			// Accolades sit two to a row, rounded up, so 3 accolades take 2 rows.
			int accoladeRows = (accolades.Count + 1) / 2;
			// Fixed 150 pixels, plus 30 per result row, 38 for the stats pill, 54 per accolade row
			// and 44 for the footer; 4 rows, a stats line and 3 accolades give 150 + 120 + 38 +
			// 108 + 44 = 460.
			resultsHeight = 150 + resultRows.Count * 30 + (combatStatsLine.Text.Length > 0 ? 38 : 0) + accoladeRows * 54 + 44;
			// The panel is centred horizontally, raised 16 pixels above vertical centre, and never
			// placed closer than 12 pixels to the top.
			var panel = new Rect((screenWidth - width) / 2f, Mathf.Max(12f, (screenHeight - resultsHeight) / 2f - 16f), width, resultsHeight);
			Panel(panel, NeonCyan, 0.96f, true);

			/// The header plate.
			const float plateWidth = 240f;
			var plate = new Rect(panel.x + (width - plateWidth) * 0.5f, panel.y + 10, plateWidth, 18);
			MicroPill(plate, NeonCyan, 0.85f);
			Shadowed(new Rect(plate.x, plate.y + 2, plate.width, 16), L.T("RACE TELEMETRY // MATCH RESULTS"), telemetrySub, NeonCyanGlow);
			Shadowed(new Rect(panel.x, panel.y + 28, width, 40), resultsTitle.Text, callout, resultsColor, 1, 2);

			// The divider is tinted at 40% alpha, and GUI.color is reset right after so later
			// draws are not tinted too.
			GUI.color = new Color(NeonCyan.r, NeonCyan.g, NeonCyan.b, 0.4f);
			GUI.DrawTexture(new Rect(panel.x + 20f, panel.y + 70, width - 40, MapEase), Texture2D.whiteTexture);
			GUI.color = Color.white;

			/// Wide left column for name, narrow columns hugging the right edge.
			const float colWidth = 80f;
			// Each ResultColumns entry is treated as a column centre; subtracting 40 centres the
			// 80-pixel cell on it.
			float columnLeft(int i) => panel.x + ResultColumns[i] - 40f;

			float y = panel.y + 76;
			// This panel's headers are fixed text and do not read resultColumns, which reaches
			// only the view controller's sheet.
			GUI.Label(new Rect(panel.x + 24f, y, 220, 20f), L.T("DRIVER / CALLSIGN"), telemetryCardHeader);
			GUI.Label(new Rect(columnLeft(0), y, colWidth, 20f), L.T("CAPTURES"), telemetryCardHeader);
			GUI.Label(new Rect(columnLeft(1), y, colWidth, 20f), L.T("STEALS"), telemetryCardHeader);
			GUI.Label(new Rect(columnLeft(2), y, colWidth, 20f), L.T("POSSESSION"), telemetryCardHeader);

			y += 24;
			for (int i = 0; i < resultRows.Count; i++)
			{
				var row = resultRows[i];
				var rowRect = new Rect(panel.x + 14, y - 2, width - 28, 26);
				// The local player's row gets a highlight box behind it and glow-coloured text.
				if (row.mine) GUI.Box(rowRect, GUIContent.none, activeRowStyle);

				// The shown place is the list position plus one, so the order of resultRows
				// decides the placings.
				Shadowed(new Rect(panel.x + 24f, y, 220, 24f), string.Format("{0}.  <b>{1}</b>", i + 1, row.title), text, row.mine ? NeonCyanGlow : Color.white);
				Shadowed(new Rect(columnLeft(0), y, colWidth, 24f), row.column1, centred, row.mine ? NeonCyanGlow : Color.white);
				Shadowed(new Rect(columnLeft(1), y, colWidth, 24f), row.column2, centred, row.mine ? NeonCyanGlow : Color.white);
				Shadowed(new Rect(columnLeft(2), y, colWidth, 24f), row.column3, centred, row.mine ? NeonCyanGlow : Color.white);
				y += 28;
			}

			/// Stats line, then accolades.
			if (combatStatsLine.Text.Length > 0)
			{
				y += 6;
				var statPill = new Rect(panel.x + 16, y, width - 32, 26);
				MicroPill(statPill, NeonCyan, 0.85f);
				Shadowed(new Rect(statPill.x, statPill.y + 4, statPill.width, 20f), combatStatsLine.Text, telemetrySub, NeonCyanGlow);
				y += 32;
			}

			if (accolades.Count > 0)
			{
				const float pad = 16, gap = 12;
				const float rowHeight = 46;
				/// Two columns per row, each tile a Pill.
				float tileWidth = (width - pad * 2 - gap) / 2f;
				for (int i = 0; i < accolades.Count; i++)
				{
					// Index 3, for example, lands in column 1 of tile row 1.
					int col = i % 2;
					int row_ = i / 2;
					float tileLeft = panel.x + pad + col * (tileWidth + gap);
					float tileTop = y + row_ * (rowHeight + 6);
					var acc = accolades[i];
					var tile = new Rect(tileLeft, tileTop, tileWidth, rowHeight);
					Pill(tile, acc.Color, 0.92f);
					Shadowed(new Rect(tileLeft + 10, tileTop + 5, tileWidth - 20f, 18), acc.Title, badgeStyle, acc.Color);
					Shadowed(new Rect(tileLeft + 10, tileTop + 23, tileWidth - 20f, 18), acc.Winner + "  ·  " + acc.Detail, small, Color.white, 0.9f);
				}
				// Moves y past every tile row drawn above.
				y += accoladeRows * (rowHeight + 6);
			}

			bool pad_ = PlayerDevice.Pad;
			const float homeWidth = 280f;
			// The home hint is pinned 36 pixels above the panel's bottom edge, independent of y.
			var homeRect = new Rect(panel.x + (width - homeWidth) * 0.5f, panel.yMax - 36, homeWidth, 26);
			MicroPill(homeRect, NeonCyan, 0.95f);
			string hint = pad_
				? L.T("PRESS <b>A</b> FOR HOME")
				: L.T("PRESS <b>ENTER</b> FOR HOME");
			Shadowed(new Rect(homeRect.x, homeRect.y + 4, homeRect.width, 20f), hint, centredSmall, NeonCyanGlow);
		}

		internal void GoHome()
		{
			// Checked in order: an online session is left first; a match not started by the player
			// goes to the front door without a reload; otherwise the arena returns to the front
			// door and the scene reloads.
			if (NetSession.Current) { LeaveOnline(); return; }
			if (!PrototypeArena.PlayerLaunch) { BeginFrontDoor(); return; }
			PrototypeArena.ReturnToFrontDoor();
			Reload();
		}

		void CountPlayTime(VehicleMotor me)
		{
			// Time and distance count only while the session is in play.
			if (!arena.Session.InPlay) return;
			playedSeconds += Time.deltaTime;
			// Speeds above 2 in either direction count as active driving, which is sent as
			// ActiveSeconds.
			if (Mathf.Abs(me.Speed) > 2f) movingSeconds += Time.deltaTime;
			movedMetres += Mathf.Abs(me.Speed) * Time.deltaTime;
			// The air timer resets on the ground, so longestAir holds the longest single airborne
			// stretch.
			airSeconds = me.IsGrounded ? 0f : airSeconds + Time.deltaTime;
			longestAir = Mathf.Max(longestAir, airSeconds);
		}

		void Award(int place, int cars, bool won)
		{
			// The flag is set before any check, so an early return below still prevents a second
			// award for the same match.
			if (awarded) return;
			awarded = true;
			var session = arena.Session;
			// Nothing is recorded unless the participant at LocalPlayer exists and is a local
			// human.
			if (session.Participants.Count <= LocalPlayer || session.Participants[LocalPlayer].Controller != ControllerType.LocalHuman) return;
			// Lifetime match and win counts are kept in preferences.
			Preferences.Set("Cyviro.Matches", Preferences.Number("Cyviro.Matches", 0) + 1);
			if (won) Preferences.Set("Cyviro.Wins", Preferences.Number("Cyviro.Wins", 0) + 1);
			var setup = NetSession.Setup;
			// Id is a fresh GUID in "N" format (32 hex digits, no hyphens) that ties the later XP
			// reply to this match; People counts the true entries when the online setup lists any,
			// otherwise 1.
			var facts = new MatchFacts
			{
				Id = Guid.NewGuid().ToString("N"),
				Mode = session.Rules.Mode.ToString(), Place = place, Cars = cars,
				People = setup != null && setup.People.Length > 0 ? setup.People.Count(person => person) : 1,
				Seconds = playedSeconds, ActiveSeconds = movingSeconds, Won = won,
				/// Captures and steals come straight from the match's own history, wrecks from its tally.
				Deliveries = session.History.Count(e => e.Kind == MatchEventKind.FlagCaptured && e.ParticipantId == LocalPlayer),
				Steals = session.History.Count(e => e.Kind == MatchEventKind.FlagStolen && e.ParticipantId == LocalPlayer),
				Knockouts = arena.Wrecking != null ? arena.Wrecking.WrecksBy(LocalPlayer) : 0,
			};
			// Feats also adds the current place to the stored list of places played.
			var feats = Feats(session);
			SteamAchievements.Finished(facts, feats);
			// sentMatch lets Earned ignore replies for any other match; the season XP snapshot
			// lets SeasonLine work out this match's gain.
			sentMatch = facts.Id;
			seasonBefore = PlayerProgress.SeasonXp;
			sentPeople = facts.People;
			// A reported online match waits for the server's credit, which also carries the ranked
			// result; otherwise the facts are submitted directly.
			if (setup != null && setup.Reported)
				PlayerProgress.AwaitServer((earned, ranked) => Earned(facts.Id, earned, ranked)); /// An online match is credited by the server; this screen only waits for its answer.
			else PlayerProgress.Submit(facts, earned => Earned(facts.Id, earned));
		}

		/// <summary>What the achievements read from this match, with the place added to those already played.</summary>
		MatchFeats Feats(MatchSession session)
		{
			var picked = PrototypeArena.CustomArenaOverride;
			// The key comes from the custom arena override, else the arena file's name; an empty
			// key is never recorded.
			string key = picked != null ? PrototypeArena.PlaceKey(null, picked) : arena.ArenaFile ? arena.ArenaFile.name : "";
			// Places are stored as one pipe-separated string, with empty entries dropped.
			var toured = Preferences.Text("Cyviro.PlacesPlayed", "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
			// Only unseen keys are appended, so Places counts distinct places, including this one.
			if (key.Length > 0 && !toured.Contains(key)) { toured.Add(key); Preferences.Set("Cyviro.PlacesPlayed", string.Join("|", toured)); }
			return new MatchFeats
			{
				Walkers = arena.Hunting?.KillsOf(LocalPlayer) ?? 0,
				BestChain = arena.Hunting?.BestChainOf(LocalPlayer) ?? 0,
				Reflected = session.History.Count(e => e.Kind == MatchEventKind.PowerUpReflected && e.ParticipantId == LocalPlayer),
				Dodged = session.History.Count(e => e.Kind == MatchEventKind.PowerUpDodged && e.ParticipantId == LocalPlayer),
				Robbed = session.History.Any(e => e.Kind == MatchEventKind.FlagStolen && e.OtherParticipantId == LocalPlayer),
				Metres = movedMetres, LongestAir = longestAir,
				PickedPlace = picked != null,
				OwnRoute = arena.Racing != null && RacePlan.Choice == 6,
				Rain = arena.Weather != null ? arena.Weather.RainAmount : 0f, Mist = arena.Weather != null ? arena.Weather.Mist : 0f,
				Places = toured.Count,
			};
		}

		void Earned(string match, MatchXp earned, RankedResult ranked = null)
		{
			// Unity's overloaded null check is true once the component is destroyed, so a late
			// callback does nothing; a match id other than sentMatch is also dropped.
			if (this == null || match != sentMatch) return;
			league = LeagueLine(ranked);
			resultsViewController?.ShowLeague(league);
			// Without an earned answer the career shows 0 XP at the current standing, with the
			// reason from NoAnswerNote.
			if (earned != null) career = (earned.Earned, earned.Level, earned.Progress, earned.LevelUp, (int)earned.ToNext, XpNote(earned));
			else
			{
				var standing = PlayerProgress.Standing;
				career = (0, standing.Level, standing.Progress, false, (int)standing.ToNext, NoAnswerNote());
			}
			// The stats strip is rebuilt because the career and league parts it reads have just
			// changed.
			StatsLine();
			resultsViewController?.ShowCareer(career);
			season = SeasonLine(earned);
			resultsViewController?.ShowSeason(season);
		}

		/// <summary>The player's line on the season board: what the season is giving, and what is left to win on it.</summary>
		(string Head, float Progress, string Hint, string Reward)? SeasonLine(MatchXp earned)
		{
			// Without unlock data there is no season line at all.
			if (earned?.Unlocked == null) return null;
			// The snapshot is subtracted only when the reply's season is the current one; from
			// 3,000 before to 3,450 now gives +450.
			long gained = earned.SeasonXp - (earned.Season == Ranked.SeasonFor(DateTime.UtcNow) ? seasonBefore : 0);
			// The hint assumes 1,200 XP per season level: level 3 at 4,500 XP shows 4,800 − 4,500
			// = 300 XP to LV 4; at level 25 or higher a fixed line is shown instead.
			string head = L.F("{0} · LV {1}", SeasonViewController.SeasonName(earned.Season), earned.SeasonLevel) + (gained > 0 ? $"  +{gained:N0}" : "");
			/// A match with nobody else in it moves nobody's standing, and saying so is better than chasing a number that cannot move.
			string hint = earned.SeasonLevel >= 25 ? L.T("THE TRACK IS YOURS")
				: gained <= 0 && sentPeople < 2 ? L.T("ONLY MATCHES WITH ANOTHER PERSON MOVE THE SEASON")
				: L.F("{0:N0} XP TO LV {1}", (earned.SeasonLevel + 1L) * 1200L - earned.SeasonXp, earned.SeasonLevel + 1);
			/// What this match itself won, named: the level's reward and any challenges done.
			string reward = null;
			// Season levels are 1-based, so the reward for SeasonLevel is read at index
			// SeasonLevel − 1 of the track.
			if ((earned.SeasonRewards?.Count ?? 0) > 0 || earned.SeasonCredits > 0) reward = L.F("LEVEL {0} · {1}", earned.SeasonLevel, SeasonViewController.Describe(SeasonTrack.RewardsOf(earned.Season)[earned.SeasonLevel - 1]).What);
			// A single challenge is named, several are counted, and either goes on its own line
			// after any level reward.
			if (earned.ChallengesDone is { Count: > 0 } done) reward = (reward != null ? reward + "\n" : "") + (done.Count == 1 ? L.F("CHALLENGE DONE · {0}", L.Upper(L.T(done[0]))) : L.F("{0, plural, one {# CHALLENGE DONE} other {# CHALLENGES DONE}}", done.Count)) + $" · +{earned.ChallengeXp:N0} XP";
			return (head, earned.SeasonProgress, hint, reward);
		}

		/// <summary>Why there is no XP note to show: offline, or the problem the server reported.</summary>
		static string NoAnswerNote()
		{
			string why = PlayerProgress.Problem;
			// Unreachable or no reported problem both read as offline.
			if (PlayerProgress.Unreachable || string.IsNullOrEmpty(why)) return L.T("OFFLINE · NO XP");
			why = L.Upper(why); /// A server can talk back in lower case; the pill reads in the HUD's own upper case like every other note.
			// The server's text is cut to 40 characters plus an ellipsis to keep the pill short.
			return L.F("NO XP · {0}", why.Length > 40 ? why.Substring(0, 40) + "…" : why);
		}

		/// <summary>The league line for the match that just ended: where the player sits and what it moved, or why this match moved nothing.</summary>
		static string LeagueLine(RankedResult ranked)
		{
			// No ranked result means no league line.
			if (ranked == null) return null;
			if (!ranked.Counted)
			{
				// The note is localized, upper-cased and cut to 32 characters.
				string why = L.Upper(L.T(ranked.Note ?? ""));
				return L.T("LEAGUE · NOT COUNTED") + (why.Length == 0 ? "" : " · " + (why.Length > 32 ? why.Substring(0, 32) + "…" : why));
			}
			string tier = L.Upper(L.T(ranked.Tier ?? ""));
			// Placing above zero means placement matches remain; PlacingBefore above zero with
			// none left means this match finished placement; otherwise the LP change is shown, for
			// example 1,185 to 1,210 as "+25", with a loss showing its own minus sign.
			if (ranked.Placing > 0) return L.F("PLACEMENT · {0} TO GO", ranked.Placing);
			if (ranked.PlacingBefore > 0) return L.F("PLACED · {0} · {1} LP", tier, ranked.Lp);
			int change = ranked.Lp - ranked.LpBefore;
			return $"{tier} · {ranked.Lp} LP · {(change >= 0 ? "+" : "")}{change}";
		}

		/// <summary>The career line's note: why a match earned less than full XP, or nothing.</summary>
		static string XpNote(MatchXp earned)
		{
			// Known server notes map to fixed messages; any other note falls through to the factor
			// check.
			switch (earned.Note)
			{
				case "too short": return L.T("UNDER 2 MINUTES · NO XP");
				case "too long": return L.T("OVER 15 MINUTES · NO XP");
				case "the hour's limit": return L.F("{0} AN HOUR · NO XP", 14);
				case "away": return L.T("STANDING STILL · NO XP");
				case "partly away": return L.T("STANDING STILL · TIME ONLY");
				case "already counted": return L.T("ALREADY COUNTED");
			}
			// A factor below 1 means reduced XP: under 0.5 is labelled a tenth, anything else
			// half.
			if (earned.Factor >= 1f) return null;
			return earned.Factor < 0.5f ? L.T("BOTS ONLY · A TENTH") : L.T("BOTS ONLY · HALF XP");
		}

		bool BuildWreckResults(MatchSession session)
		{
			var wrecking = arena.Wrecking;
			bool throw_ = arena.Throwdown;
			// The columns are assigned even when there is no wrecking, in which case they are
			// null.
			resultColumns = wrecking == null ? null :
				throw_ ? new[] { L.T("POINTS"), L.C("results", "THROWN OFF"), L.T("END") } :
				new[] { arena.LastCar ? L.T("OUTLASTED") : L.T("POINTS"), L.T("WRECKS"), L.T("DAMAGE") };
			// Without wrecking, false is returned and no rows, title or award are produced.
			if (wrecking == null) return false;

			var rows = session.Participants.Select(p => (Id: p.ParticipantId, Score: session.ScoreFor(p.ParticipantId))).ToList();
			// Sorts by score, highest first; equal scores are ordered by damage dealt, highest
			// first.
			rows.Sort((a, b) => b.Score == a.Score ? wrecking.DealtBy(b.Id).CompareTo(wrecking.DealtBy(a.Id)) : b.Score.CompareTo(a.Score));
			int topScore = rows[0].Score;
			// Two or more sharing the top score make a draw, however the damage tie-break ordered
			// them.
			int winners = rows.FindAll(row => row.Score == topScore).Count;
			resultsTitle.Set(winners > 1 ? L.T("DRAW") : rows[0].Id == LocalPlayer ? L.T("YOU WIN") : L.F("{0} WINS", L.Upper(Name(rows[0].Id))));
			resultsColor = winners > 1 ? Color.white : rows[0].Id == LocalPlayer ? NeonCyan : NeonMagenta;
			resultsMood = winners > 1 ? ResultsViewController.Mood.Drawn : rows[0].Id == LocalPlayer ? ResultsViewController.Mood.Won : ResultsViewController.Mood.Lost;

			resultRows.Clear();
			foreach (var row in rows)
				resultRows.Add((Name(row.Id),
					row.Score.ToString(),
					wrecking.WrecksBy(row.Id).ToString(),
					throw_ ? wrecking.IsWrecked(row.Id) ? L.T("OUT") : L.T("STANDING") : $"{wrecking.DealtBy(row.Id):0}",
					row.Id == LocalPlayer));

			accolades.Clear();
			// A throwdown gets no accolades and its own stat pair, and returns before the
			// biggest-hit tile.
			if (throw_)
			{
				int mayhem = rows.FindIndex(row => row.Id == LocalPlayer) + 1;
				Award(mayhem, rows.Count, winners == 1 && rows[0].Id == LocalPlayer);
				YourStats((wrecking.WrecksBy(LocalPlayer).ToString(), L.C("results", "THROWN OFF")),
					(wrecking.IsWrecked(LocalPlayer) ? L.T("OUT") : L.T("STANDING"), L.T("AT THE END")));
				return true;
			}

			/// Biggest single impact of any kind still gets its own accolade next to the winner.
			var mostClean = rows.Select(row => row.Id).OrderByDescending(wrecking.BestHitBy).First();
			if (wrecking.BestHitBy(mostClean) > 0)
				accolades.Add(new Accolade { Title = L.T("BIGGEST HIT"), Winner = Name(mostClean), Detail = L.F("{0:0} damage in one", wrecking.BestHitBy(mostClean)), Color = HotZoneColor });

			// The local player's place is their index in the sorted standings, plus one.
			int place = rows.FindIndex(row => row.Id == LocalPlayer) + 1;
			Award(place, rows.Count, winners == 1 && rows[0].Id == LocalPlayer);
			YourStats((wrecking.WrecksBy(LocalPlayer).ToString(), L.T("WRECKS")), ($"{wrecking.DealtBy(LocalPlayer):0}", L.T("DAMAGE DEALT")),
				($"{wrecking.BestHitBy(LocalPlayer):0}", L.T("BIGGEST HIT")));
			return true;
		}
	}
}
