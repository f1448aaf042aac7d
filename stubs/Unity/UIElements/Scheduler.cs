// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): element schedules. An item from
// schedule.Execute runs on the panels' next update after its delay (StartingIn/ExecuteLater),
// again every interval (Every) until its condition holds (Until) or its time is up (ForDuration),
// and only while its element is on a panel. The clock is the engine's unscaled time in ms.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> a); IVisualElementScheduledItem Execute(Action a);
    }

    public partial interface IVisualElementScheduledItem
    {
        VisualElement element { get; } bool isActive { get; } void Resume(); void Pause(); void ExecuteLater(long d); IVisualElementScheduledItem StartingIn(long d); IVisualElementScheduledItem Every(long i); IVisualElementScheduledItem Until(Func<bool> f); IVisualElementScheduledItem ForDuration(long d);
    }

    public partial struct TimerState
    {
        public long start, now;
        public long deltaTime => now - start;
    }

    sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement owner;
        internal Scheduler(VisualElement o) { owner = o; }
        public IVisualElementScheduledItem Execute(Action<TimerState> a) => new ScheduledItem(owner, a);
        public IVisualElementScheduledItem Execute(Action a) => new ScheduledItem(owner, a == null ? null : new Action<TimerState>(_ => a()));

        /// <summary>
        /// One static list holds the items of every element on every panel, unlike Unity, which
        /// keeps a scheduler per panel. An item whose element leaves its panel stays listed and is
        /// skipped.
        /// </summary>
        static readonly List<ScheduledItem> items = new List<ScheduledItem>();
        internal static long Now => (long)(Time.unscaledTimeAsDouble * 1000.0);

        internal static void Add(ScheduledItem i) { if (!items.Contains(i)) items.Add(i); }

        /// <summary>Runs every item that is due, in the order they were scheduled.</summary>
        internal static void Tick()
        {
            long now = Now;
            foreach (var item in items.ToArray()) item.Tick(now);
            items.RemoveAll(i => !i.isActive);
        }
    }

    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action<TimerState> action;
        long startMs, delayMs, intervalMs = -1, durationMs = -1, lastMs = -1;
        Func<bool> until;
        bool active;

        internal ScheduledItem(VisualElement e, Action<TimerState> a)
        {
            element = e;
            action = a;
            startMs = Scheduler.Now;
            Resume();
        }

        public VisualElement element { get; }
        public bool isActive => active;

        public void Resume()
        {
            active = true;
            Scheduler.Add(this);
        }

        public void Pause() => active = false;

        public void ExecuteLater(long d)
        {
            startMs = Scheduler.Now;
            delayMs = d;
            lastMs = -1;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long d) { delayMs = d; return this; }
        public IVisualElementScheduledItem Every(long i) { intervalMs = Math.Max(0, i); return this; }
        public IVisualElementScheduledItem Until(Func<bool> f) { until = f; return this; }
        public IVisualElementScheduledItem ForDuration(long d) { durationMs = d; return this; }

        internal void Tick(long now)
        {
            if (!active || element.attachedPanel == null) return;
            if (now < startMs + delayMs) return;
            if (lastMs >= 0 && (intervalMs < 0 || now - lastMs < intervalMs)) return;
            if (until != null && until()) { active = false; return; }
            if (durationMs >= 0 && now - startMs - delayMs > durationMs) { active = false; return; }
            var state = new TimerState { start = lastMs >= 0 ? lastMs : startMs, now = now };
            lastMs = now;
            if (intervalMs < 0) active = false;
            try { action?.Invoke(state); }
            catch (Exception x) { Debug.LogException(x); }
        }
    }
}
