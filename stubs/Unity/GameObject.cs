// Stand-in for Unity's UnityEngine.GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        // Builds T, links it to this object and runs its Awake before returning.
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            UnityStandIn.Engine.Register(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        // The first live component of type T on the same GameObject, or null.
        public T GetComponent<T>()
        {
            foreach (Component c in gameObject.components)
            {
                if (c is T found && !c.destroyed)
                    return found;
            }
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine up to its first yield before returning.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return UnityStandIn.Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.Stop();
        }
    }
}
