// Stand-in for the game engine: coroutine handles, yield instructions and asynchronous operations.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>A running coroutine: a stack of enumerators (nested routines run on top of their caller).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int yieldFrame;
        internal bool yieldedAtEndOfFrame;
        internal double resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            this.owner = owner;
            this.root = root;
            stack.Push(root);
        }
    }

    /// <summary>Waits the given seconds of scaled time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>A yield instruction that keeps the coroutine waiting while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Waits the given seconds of unscaled time, counted from the first check.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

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

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    /// <summary>An operation that completes on a later frame.</summary>
    public class AsyncOperation : YieldInstruction
    {
        internal int createdFrame;
        internal Action work;
        Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : allowSceneActivation ? 0f : 0.9f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else completedHandlers += value; }
            remove { completedHandlers -= value; }
        }

        internal AsyncOperation(Action work)
        {
            this.work = work;
            EngineHost.AddAsyncOperation(this);
        }

        internal void Complete()
        {
            try { work?.Invoke(); }
            finally
            {
                isDone = true;
                completedHandlers?.Invoke(this);
            }
        }
    }

    /// <summary>An asynchronous Resources.Load.</summary>
    public class ResourceRequest : AsyncOperation
    {
        readonly string path;
        readonly Type type;
        Object loaded;
        bool hasLoaded;

        internal ResourceRequest(string path, Type type) : base(null)
        {
            this.path = path;
            this.type = type;
            work = Load;
        }

        void Load()
        {
            if (hasLoaded) return;
            loaded = Resources.Load(path, type);
            hasLoaded = true;
        }

        /// <summary>The asset; reading it before the request is done finishes the load at once, as the engine does.</summary>
        public Object asset { get { Load(); return loaded; } }
    }
}
