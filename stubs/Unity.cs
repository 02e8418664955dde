// Stand-in for the Unity engine: the objects, transforms, maths, frame clock and UI elements that the plugin and
// the game's stand-in use. A host builds the scene with GameObject and AddComponent, and advances Time itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        private protected static readonly List<Component> _live = new List<Component>();
        private bool _destroyed;

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // Components of inactive GameObjects are returned too, unlike Unity, where
            // FindObjectsByType leaves out inactive objects by default.
            return _live.OfType<T>().ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsSortMode.None);
        }

        /// <summary>Sends OnDestroy to the object's components; from then on it equals null.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once in this stub, and OnDestroy runs before Destroy returns;
            // Unity delays it until after the current frame's update.
            if (obj is GameObject go)
            {
                foreach (var c in go.components.ToArray())
                    Destroy(c);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                _live.Remove(c);
                Send(c, "OnDestroy");
            }
            obj._destroyed = true;
        }

        /// <summary>Calls a message method such as Awake, of any visibility, as Unity does.</summary>
        private protected static void Send(Component c, string message)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                             BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(c, null);
                    return;
                }
            }
        }

        /// <summary>A destroyed object equals null, as Unity's objects do.</summary>
        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a._destroyed;
            var bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public string name { get; }

        public Transform transform { get; }

        public bool activeInHierarchy => _active;

        public void SetActive(bool value) => _active = value;

        /// <summary>Adds the component and sends it Awake.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            _live.Add(c);
            // Awake is sent even when the GameObject is inactive, unlike Unity, which waits until
            // the object is activated.
            Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }

        /// <summary>
        /// The old parent keeps this child in its list, unlike Unity, which moves the transform
        /// from the old parent to the new one.
        /// </summary>
        public void SetParent(Transform parent) => parent._children.Add(this);

        /// <summary>A direct child by its GameObject's name, else null.</summary>
        public Transform Find(string name) => _children.FirstOrDefault(t => t.gameObject.name == name);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;

        public static int Min(int a, int b) => a < b ? a : b;
    }

    /// <summary>The frame clock; the host advances it as the game's frames pass.</summary>
    public static class Time
    {
        /// <summary>
        /// Settable here so that a host can move the clock; in Unity, Time.time and Time.frameCount
        /// are read-only.
        /// </summary>
        public static float time { get; set; }

        public static int frameCount { get; set; }
    }

    public readonly record struct Color(float r, float g, float b)
    {
        public static Color white => new Color(1f, 1f, 1f);

        public static Color red => new Color(1f, 0f, 0f);

        public static Color grey => new Color(0.5f, 0.5f, 0.5f);
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }

        public UnityEngine.Color color { get; set; }
    }
}
