// Stand-in for MelonLoader's MelonCoroutines: queued IEnumerators that the host steps once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public float WaitUntil = float.MinValue;
            public int Frame;
        }

        private static readonly List<Routine> _running = new List<Routine>();

        // Like Unity's StartCoroutine, the routine runs at once up to its first yield.
        public static object Start(IEnumerator routine)
        {
            var r = new Routine();
            r.Stack.Push(routine);
            _running.Add(r);
            Advance(r);
            return r;
        }

        // Called by the host once a frame (after OnUpdate); a routine advances at most once per Time.frameCount.
        public static void Step()
        {
            foreach (var r in _running.ToArray())
            {
                if (!_running.Contains(r) || r.Frame == Time.frameCount || Time.time < r.WaitUntil) continue;
                Advance(r);
            }
        }

        private static void Advance(Routine r)
        {
            r.Frame = Time.frameCount;
            try
            {
                while (true)
                {
                    var top = r.Stack.Peek();
                    if (!top.MoveNext())
                    {
                        r.Stack.Pop();
                        if (r.Stack.Count == 0) { _running.Remove(r); return; }
                        continue;
                    }
                    var cur = top.Current;
                    if (cur is IEnumerator nested) { r.Stack.Push(nested); continue; }
                    r.WaitUntil = cur is WaitForSeconds w ? Time.time + w.Seconds : float.MinValue;
                    return;
                }
            }
            catch (Exception e)
            {
                _running.Remove(r);
                MelonLogger.Error("Coroutine threw: " + e);
            }
        }
    }
}
