// Stand-in for the Unity engine's Object (not the engine): only the members src/ calls.
namespace UnityEngine
{
    public class Object
    {
        bool destroyed;

        // As in the engine, a destroyed object tests false.
        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.destroyed;
        }

        // Destroys at once (the engine waits for the end of the frame).
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                obj.destroyed = true;
                obj.OnDestroyed();
            }
        }

        // There are no scenes to load here, so there is nothing to keep the object from.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void OnDestroyed()
        {
        }
    }
}
