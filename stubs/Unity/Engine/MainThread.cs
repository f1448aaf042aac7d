// Stand-in for Unity: the main thread's SynchronizationContext. As in Unity, an await in the game's code comes back
// to the main thread: posted work is queued and run by the player loop once a frame, after Update. It is current
// while the loop runs the game (Boot, each frame), so code outside the loop keeps its own context.
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    sealed class MainThreadContext : SynchronizationContext
    {
        internal static readonly MainThreadContext Instance = new();
        static readonly ConcurrentQueue<(SendOrPostCallback work, object state)> queue = new();
        static Thread main;

        /// <summary>Makes the calling thread the main thread, with this context current on it until the scope ends.</summary>
        internal static Scope Enter()
        {
            main = Thread.CurrentThread;
            var before = Current;
            SetSynchronizationContext(Instance);
            return new Scope(before);
        }

        internal readonly struct Scope : System.IDisposable
        {
            readonly SynchronizationContext before;
            public Scope(SynchronizationContext before) { this.before = before; }
            public void Dispose() => SetSynchronizationContext(before);
        }

        public override void Post(SendOrPostCallback work, object state) => queue.Enqueue((work, state));

        public override void Send(SendOrPostCallback work, object state)
        {
            if (Thread.CurrentThread == main) { work(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { work(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs what was posted before this call; what those post in turn waits for the next frame.</summary>
        internal static void RunPosted()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
            {
                try { item.work(item.state); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }
    }
}
