// Stand-in for the Unity engine: game objects holding components, the keyboard, and a frame that
// the host runs. Not the engine itself.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Escape = 27, F = 102, RightControl = 305, LeftControl = 306 }

    public class Object
    {
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        /// <summary>Every live game object; there are no scene loads, so none is destroyed.</summary>
        public static readonly List<GameObject> All = new List<GameObject>();
        public string name;
        public readonly List<MonoBehaviour> Components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            Components.Add(component);
            return component;
        }
    }

    public class MonoBehaviour : Object { }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();

        /// <summary>A key pressed in this frame is down and held in it.</summary>
        public static bool GetKeyDown(KeyCode key) => s_keys.Contains(key);
        public static bool GetKey(KeyCode key) => s_keys.Contains(key);

        /// <summary>The host runs one frame with these keys pressed: Update on each live MonoBehaviour.</summary>
        public static void RunFrame(params KeyCode[] keys)
        {
            s_keys.Clear();
            s_keys.UnionWith(keys);
            foreach (var gameObject in GameObject.All.ToArray())
                foreach (var component in gameObject.Components)
                    component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(component, null);
            s_keys.Clear();
        }
    }
}
