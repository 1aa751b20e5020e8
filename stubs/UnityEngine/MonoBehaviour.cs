// Stand-in for Unity's Behaviour, MonoBehaviour, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken, started, onEnabled;
        public bool enabled
        {
            get { return _enabled; }
            set { if (_enabled == value) return; _enabled = value; Engine.EnabledChanged(this); }
        }
        public bool isActiveAndEnabled { get { return !destroyed && _enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even when the GameObject is inactive; Unity logs an error and
            // does not start it.
            var co = new Coroutine(routine);
            coroutines.Add(co);
            co.Step();              // Unity runs a coroutine up to its first yield at once
            return co;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class AsyncOperation : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _waitUntil = -1f;
        private Coroutine _waitFor;
        internal bool done;

        internal Coroutine(IEnumerator routine) { _stack.Push(routine); }

        // One step: resumes the innermost routine unless it waits on time or on another coroutine.
        internal void Step()
        {
            if (done) return;
            if (_waitUntil >= 0f && Time.time < _waitUntil) return;
            if (_waitFor != null && !_waitFor.done) return;
            _waitUntil = -1f; _waitFor = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) { _waitUntil = Time.time + w.seconds; return; }
                if (y is Coroutine c) { _waitFor = c; return; }
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                return;             // null, WaitForEndOfFrame, AsyncOperation: the next frame
            }
            done = true;
        }
    }
}
