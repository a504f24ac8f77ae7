// Stand-in for the Unity engine's GameObject (not the engine): only the members src/ calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        /// <summary>
        /// The name is dropped in this stub; in Unity the new object takes it as its name.
        /// </summary>
        public GameObject(string name)
        {
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            var behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                behaviour.SendEngineMessage("Awake");
            }
            return component;
        }

        internal override void OnDestroyed()
        {
            foreach (var component in components)
            {
                Destroy(component);
            }
        }
    }
}
