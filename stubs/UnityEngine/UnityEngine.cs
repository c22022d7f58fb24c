// A stand-in for the Unity engine, which can't be had here: only what the library calls.
// No engine drives frames, so MonoBehaviour.RunFrame() steps each live coroutine once; call it in a loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        bool destroyed;

        public static implicit operator bool(Object o) {
            return o != null && !o.destroyed;
        }

        /// <summary>
        /// In this stub, Destroy marks the object destroyed and calls OnDestroy at once. Unity
        /// instead delays destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object o) {
            if (o) {
                o.OnDestroyed();
            }
        }

        // there are no scenes to load here
        public static void DontDestroyOnLoad(Object o) {
        }

        internal virtual void OnDestroyed() {
            destroyed = true;
        }
    }

    public class GameObject : Object {
        public string name;
        List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name) {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new() {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            component.CallMessage("Awake");
            return component;
        }

        internal override void OnDestroyed() {
            base.OnDestroyed();
            foreach (MonoBehaviour component in components) {
                Destroy(component);
            }
        }
    }

    public class WaitForSeconds {
        internal float seconds;

        public WaitForSeconds(float seconds) {
            this.seconds = seconds;
        }
    }

    public class MonoBehaviour : Object {
        class Routine {
            public MonoBehaviour owner;
            public IEnumerator steps;
            public DateTime wakeUtcTime;
        }

        static List<Routine> running = new List<Routine>();

        public GameObject gameObject { get; internal set; }

        /// <summary>
        /// Runs one frame: steps each live coroutine that isn't waiting once.
        /// </summary>
        public static void RunFrame() {
            foreach (Routine routine in running.ToArray()) {
                if (running.Contains(routine) && routine.wakeUtcTime <= DateTime.UtcNow) {
                    Step(routine);
                }
            }
        }

        /// <summary>
        /// Runs the routine at once up to its first yield; null resumes it next frame.
        /// </summary>
        public void StartCoroutine(IEnumerator steps) {
            // Nothing is returned here, unlike Unity's StartCoroutine, which returns a Coroutine.
            Routine routine = new Routine { owner = this, steps = steps };
            running.Add(routine);
            Step(routine);
        }

        public void StopAllCoroutines() {
            running.RemoveAll(routine => routine.owner == this);
        }

        static void Step(Routine routine) {
            bool more;
            try {
                more = routine.steps.MoveNext();
            } catch (Exception e) {
                Console.Error.WriteLine(e);
                more = false;
            }
            if (!more) {
                running.Remove(routine);
                return;
            }
            WaitForSeconds wait = routine.steps.Current as WaitForSeconds;
            // In this stub, WaitForSeconds wakes by wall-clock UTC time, whereas Unity's
            // WaitForSeconds counts scaled game time.
            routine.wakeUtcTime = wait == null ? DateTime.MinValue : DateTime.UtcNow.AddSeconds(wait.seconds);
        }

        internal void CallMessage(string name) {
            MethodInfo method = GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) {
                method.Invoke(this, null);
            }
        }

        internal override void OnDestroyed() {
            base.OnDestroyed();
            CallMessage("OnDestroy");
            StopAllCoroutines();
        }
    }
}
