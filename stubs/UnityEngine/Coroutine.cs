// Stand-in for UnityEngine's UnityEngine.Coroutine: an iterator run one step per frame by UnityHost, nested iterators first.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private int resumeFrame;
        private float resumeTime;
        private Func<bool> resumeWhen;
        private bool finished;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            running.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in running.Where(c => ReferenceEquals(c.owner, owner)).ToList()) coroutine.Finish();
        }

        internal static void StepAll()
        {
            foreach (Coroutine coroutine in running.ToList())
            {
                if (coroutine.owner == null) coroutine.Finish();
                if (coroutine.finished || !coroutine.Ready()) continue;
                coroutine.Advance();
            }
        }


        internal void Finish()
        {
            finished = true;
            running.Remove(this);
        }

        private bool Ready()
        {
            if (Time.frameCount < resumeFrame || Time.time < resumeTime) return false;
            return resumeWhen == null || resumeWhen();
        }

        private void Advance()
        {
            resumeWhen = null;
            while (!finished)
            {
                if (stack.Count == 0)
                {
                    Finish();
                    return;
                }
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    Finish();
                    return;
                }
                if (finished) return;
                if (!moved)
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                resumeFrame = Time.frameCount + 1;
                resumeTime = 0f;
                switch (current)
                {
                    case WaitForSeconds wait:
                        resumeTime = Time.time + wait.m_Seconds;
                        return;
                    case CustomYieldInstruction custom:
                        if (!custom.keepWaiting) continue;
                        resumeWhen = () => !custom.keepWaiting;
                        return;
                    case Coroutine other:
                        if (other.finished) continue;
                        resumeWhen = () => other.finished;
                        return;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    // Any other yielded value, null included, waits one frame here; Unity gives
                    // some yield types their own timing, such as an AsyncOperation, which waits
                    // until it is done.
                    default:
                        return;
                }
            }
        }
    }
}
