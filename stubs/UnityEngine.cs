// Stand-in for the Unity engine, which can't be had here: objects live in plain memory, and only
// the members that the plugin, the example and the tests call are here. AddComponent sends Awake
// and Destroy sends OnDestroy, as the engine does; a destroyed object compares equal to null.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_lastInstanceId;
        private int m_instanceId = ++s_lastInstanceId;
        private bool m_destroyed;

        public string name { get; set; }

        public int GetInstanceID() => m_instanceId;

        /// <summary>
        /// Destruction takes effect at once in this stub, whereas Unity defers destroying an object
        /// until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.m_destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject.Components.ToArray()) Destroy(component);
            }
            else if (obj is MonoBehaviour)
            {
                obj.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(obj, null);
            }
        }

        /// <summary>A copy of the object and its components, named with the "(Clone)" suffix.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = new GameObject(original.name + "(Clone)");
            foreach (var component in original.Components)
            {
                // Clones get no Awake call in this stub, unlike Unity, which sends Awake to the
                // MonoBehaviours of a newly instantiated active object.
                var clone = (Component)component.MemberwiseClone();
                ((Object)clone).m_instanceId = ++s_lastInstanceId;
                copy.Attach(clone);
            }
            return copy;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.m_destroyed;
            bool bGone = b is null || b.m_destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj && this == obj;

        public override int GetHashCode() => m_instanceId;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            if (component is MonoBehaviour)
            {
                typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in Components)
            {
                if (component is T found) return found;
            }
            return default;
        }

        /// <summary>This stand-in has no child objects, so these are the object's own components.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (var component in Components)
            {
                if (component is T match) found.Add(match);
            }
            return found.ToArray();
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public struct Vector3
    {
        public static Vector3 zero => new Vector3();
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
    }
}
