// Stand-in for Unity: MonoBehaviour (coroutines, Invoke, destroy token) and the yield instructions coroutines wait on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, enableSent, started, startQueued;
        internal readonly int order;
        internal readonly long sequence = PlayerLoop.NextSequence();
        CancellationTokenSource destroyToken;

        public MonoBehaviour() { order = Messages.For(GetType()).Order; }

        public Coroutine StartCoroutine(IEnumerator e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            if (!isActiveAndEnabled && (owner == null || !owner.activeInHierarchy))
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return PlayerLoop.Start(this, e);
        }
        public void StopCoroutine(Coroutine c) { if (c != null && c.owner == this) c.done = true; }
        public void StopCoroutine(IEnumerator c) => PlayerLoop.StopCoroutines(this, c);
        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this, null);

        public void Invoke(string m, float t) => PlayerLoop.Invoke(this, m, t, -1f);
        public void InvokeRepeating(string m, float t, float r) => PlayerLoop.Invoke(this, m, t, r);
        public void CancelInvoke() => PlayerLoop.CancelInvoke(this, null);
        public void CancelInvoke(string m) => PlayerLoop.CancelInvoke(this, m);
        public bool IsInvoking(string m) => PlayerLoop.IsInvoking(this, m);

        public bool useGUILayout { get; set; } = true;
        public CancellationToken destroyCancellationToken
        {
            get
            {
                destroyToken ??= new CancellationTokenSource();
                // Read after the object is destroyed, this stub returns an already cancelled
                // token, unlike Unity, which throws MissingReferenceException.
                if (destroyed) destroyToken.Cancel();
                return destroyToken.Token;
            }
        }
        internal override void Detached() => destroyToken?.Cancel();
        public static void print(object o) => Debug.Log(o);
    }

    public partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal object waitingOn;
        internal double resumeAt;
        internal int steppedFrame;
        internal bool done;
        internal Coroutine() { }
    }

    public partial class YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float s) { seconds = s; }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float s) { waitTime = s; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public partial class WaitForEndOfFrame : YieldInstruction { }
    public partial class WaitForFixedUpdate : YieldInstruction { }

    public partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> f) { predicate = f; }
        public override bool keepWaiting => !predicate();
    }

    public partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> f) { predicate = f; }
        public override bool keepWaiting => predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        bool finished;
        float progressValue;
        Action<AsyncOperation> completedHandlers;
        public bool isDone => finished;
        public float progress => finished ? 1f : progressValue;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (finished) value?.Invoke(this); else completedHandlers += value; }
            remove => completedHandlers -= value;
        }
        internal void Finish()
        {
            if (finished) return;
            finished = true;
            progressValue = 1f;
            completedHandlers?.Invoke(this);
        }
    }
}
