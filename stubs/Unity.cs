// Stand-in for the Unity engine (not rebuilt): objects, components and the engine's calls into them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        public static void Destroy(Object obj) => obj.destroyed = true;

        /// <summary>False when null or destroyed, as in the engine.</summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) => this.name = name;

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and calls its Awake, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            SendMessage("Awake", component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>The engine's per-frame call, such as FixedUpdate or LateUpdate, on each component that has it.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToList()) SendMessage(methodName, component);
        }

        private static void SendMessage(string methodName, Component component)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null) continue;
                method.Invoke(component, null);
                return;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Holds the objects it draws.</summary>
    public class LODGroup : Component
    {
        public readonly List<GameObject> objects = new List<GameObject>();
    }
}
