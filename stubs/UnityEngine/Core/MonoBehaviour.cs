// Stand-in for UnityEngine's MonoBehaviour, coroutines and yield instructions: the engine host calls the
// script's Awake/OnEnable/Start/FixedUpdate/Update/LateUpdate/OnDisable/OnDestroy and steps its coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Host;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, startQueued;

        /// <summary>Runs the routine to its first yield now; returns null (and logs) on an inactive object, as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogWarning("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            Engine.coroutines.Add(co);
            Engine.Resume(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is not null && routine.owner == this) routine.done = true;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in Engine.coroutines)
                if (co.owner == this && co.routine == routine) co.done = true;
        }

        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int resumeFrame;
        internal double resumeTime;
        internal object waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartupAsDouble + time; }
        public override bool keepWaiting => Time.realtimeSinceStartupAsDouble < until - 1e-9;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    /// <summary>A coroutine that yields one waits until isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }
}
