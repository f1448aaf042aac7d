using UnityEngine.UIElements;
using Xunit;

namespace Cyviro.Tests;

/// <summary>The match HUD (UI/HudOverlay) as the start shows it, read from the panels by its elements' names.</summary>
[Collection("Game")]
public class GameHudTests
{
    static readonly string Data = Path.Combine(Path.GetTempPath(), "cyviro-game-match");

    // A flag match with bots plays until the HUD shows a score; then its clock, both scores and every standing are the
    // session's own.
    [Fact]
    public void TheHudShowsTheMatchClockAndScores() => GameCopy.Run(typeof(GameHudTests), nameof(FlagMatch), Data);

    static void FlagMatch(string data)
    {
        GameCopy.Play(data, 120, arena => Text("score-cyan-label") is not (null or "0") || Text("score-pink-label") is not (null or "0"), arena =>
        {
            var session = arena.Session;
            int you = arena.LocalParticipant, seconds = UnityEngine.Mathf.CeilToInt((float)session.Remaining);
            var rivals = session.Participants.Where(p => p.ParticipantId != you).Select(p => session.ScoreFor(p.ParticipantId));
            Assert.Equal($"{seconds / 60:00}:{seconds % 60:00}", Text("match-timer-label"));
            Assert.Equal(session.ScoreFor(you).ToString(), Text("score-cyan-label"));
            Assert.Equal(rivals.Max().ToString(), Text("score-pink-label"));
            Assert.True(session.Participants.Any(p => session.ScoreFor(p.ParticipantId) > 0), "nobody scored");
            for (int i = 0; i < session.Participants.Count; i++)
                Assert.Equal(session.ScoreFor(session.Participants[i].ParticipantId).ToString(), Text("standing-score-" + i));
        }, "-mode", "ffa", "-cars", "4", "-match", "90", "-traffic", "off", "-arena", "Foundation fixture");
    }

    // At a match's end the results (UI/ResultsOverlay) show the career's XP and the season line, and HOME goes back
    // to the front door.
    [Fact]
    public void TheResultsShowXpAndGoHome() => GameCopy.Run(typeof(GameHudTests), nameof(MatchEnd), Data);

    static void MatchEnd(string data)
    {
        string xp = null, season = null;
        bool clicked = false;
        GameCopy.Play(data, 150, arena =>
        {
            if (xp != null) return Panels.Find("results-root") == null && Panels.Find("menu-root") != null;
            // The career lines show once the record's answer is in.
            if (Panels.Find("results-root") == null || Text("results-xp") == null) return false;
            (xp, season, clicked) = (Text("results-xp"), Text("results-season-line"), Panels.Click("results-home"));
            return false;
        }, arena =>
        {
            Assert.Matches(@"^\+[\d,]+ XP$", xp);
            Assert.False(string.IsNullOrEmpty(season), "no season line");
            Assert.True(clicked, "no HOME button");
            Assert.Null(Panels.Find("results-root"));
            Assert.NotNull(Panels.Find("menu-root"));
        }, "-mode", "ffa", "-cars", "4", "-match", "20", "-traffic", "off", "-arena", "Foundation fixture");
    }

    static string Text(string name) => Panels.Find<Label>(name)?.text;
}
