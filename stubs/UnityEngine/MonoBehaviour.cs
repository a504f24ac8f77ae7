// Stand-in for the Unity engine's MonoBehaviour (not the engine): coroutines, and the frame
// step RunFrame() that the host's part calls once a frame, as the engine's player loop would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        class Coroutine
        {
            public MonoBehaviour owner;
            public IEnumerator steps;
            public DateTime resumeAt;
            public bool stopped;
        }

        static readonly List<Coroutine> running = new List<Coroutine>();

        // Resumes every running coroutine once; those started or stopped meanwhile are left alone.
        public static void RunFrame()
        {
            foreach (var coroutine in running.ToArray())
            {
                if (!coroutine.stopped && coroutine.resumeAt <= DateTime.UtcNow)
                {
                    Step(coroutine);
                }
            }
        }

        // As in the engine, the coroutine runs to its first yield at once.
        public void StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, steps = routine };
            running.Add(coroutine);
            Step(coroutine);
        }

        public void StopAllCoroutines()
        {
            foreach (var coroutine in running)
            {
                if (coroutine.owner == this)
                {
                    coroutine.stopped = true;
                }
            }
            running.RemoveAll(coroutine => coroutine.stopped);
        }

        static void Step(Coroutine coroutine)
        {
            bool more;
            try
            {
                more = coroutine.steps.MoveNext();
            }
            catch (Exception e)
            {
                // The engine logs the exception and ends the coroutine.
                Console.Error.WriteLine(e);
                more = false;
            }
            if (!more || coroutine.stopped)
            {
                coroutine.stopped = true;
                running.Remove(coroutine);
                return;
            }
            var wait = coroutine.steps.Current as WaitForSeconds;
            coroutine.resumeAt = wait != null ? DateTime.UtcNow.AddSeconds(wait.seconds) : DateTime.MinValue;
        }

        internal void SendEngineMessage(string name)
        {
            var method = GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(this, null);
            }
        }

        internal override void OnDestroyed()
        {
            StopAllCoroutines();
            SendEngineMessage("OnDestroy");
        }
    }
}
