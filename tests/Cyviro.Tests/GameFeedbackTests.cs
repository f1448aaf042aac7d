using Xunit;
using static Cyviro.Tests.GameLocal;

namespace Cyviro.Tests;

[Collection("Game")]
public class GameFeedbackTests
{
    // The feedback form's Send: the report goes to the feedback address (here the local server) and is stored there.
    [Fact]
    public void FeedbackSentReachesTheServerAndIsStored()
    {
        Fresh();
        Serve();
        string text = "the flag sank into the road " + Guid.NewGuid();
        var (ok, code) = Heard<(bool, long)>(h => Beta.SendFeedback(text, "", "front", (sent, status) => h((sent, status))));
        Assert.True(ok, "answered " + code);
        Assert.Contains(text, File.ReadAllText(Path.Combine(Store, "feedback.jsonl")));
    }

    // A report that finds no server is kept in the outbox and goes out at the next launch.
    [Fact]
    public void FeedbackThatCannotGoIsSentAtTheNextLaunch()
    {
        Fresh();
        Unserve();
        string text = "kept for later " + Guid.NewGuid();
        Assert.False(Heard<bool>(h => Beta.SendFeedback(text, "", "front", (sent, _) => h(sent))));

        Serve();
        Beta.SendWaiting();
        string stored = Path.Combine(Store, "feedback.jsonl");
        for (int wait = 0; wait < 1000 && !(File.Exists(stored) && File.ReadAllText(stored).Contains(text)); wait++) Thread.Sleep(10);
        Assert.Contains(text, File.ReadAllText(stored));
    }
}
