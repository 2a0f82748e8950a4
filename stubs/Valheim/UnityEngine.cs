/*
 * Stand-in for the Unity engine: game objects, components with Awake and OnDestroy, prefabs that
 * Instantiate copies, and a text element.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) => (float)System.Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    /// <summary>Nothing here turns, so a rotation carries no value.</summary>
    public struct Quaternion
    {
        /// <summary>
        /// Unity's identity is (0, 0, 0, 1); default here leaves all four components zero.
        /// </summary>
        public static Quaternion identity => default;
    }

    public class Object
    {
        public string name;

        /// <summary>
        /// Destroys at once and handles only a GameObject; Unity defers destruction to the end of
        /// the frame and also destroys a component passed alone.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!(obj is GameObject gameObject) || !GameObject.s_live.Remove(gameObject)) return;
            foreach (var component in gameObject.m_components.Where(gameObject.m_awoken.Contains).ToList()) component.Send("OnDestroy");
        }

        /// <summary>
        /// Unlike Unity, the clone is always left active, and its components are shallow copies
        /// sharing lists and other referenced objects that Unity would serialize into fresh copies.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = new GameObject(original.name + "(Clone)");
            clone.SetActive(false);
            clone.transform.position = position;
            foreach (var component in original.m_components.Where(component => !(component is Transform))) clone.Add(component.Copy());
            clone.SetActive(true);
            return clone;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_live.Where(gameObject => gameObject.activeSelf).SelectMany(gameObject => gameObject.m_components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly HashSet<Component> m_awoken = new HashSet<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            s_live.Add(this);
        }

        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public static GameObject Find(string name) => s_live.FirstOrDefault(gameObject => gameObject.activeSelf && gameObject.name == name);

        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        /// <summary>Activating wakes the components that have not woken yet, in the order they were added.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) foreach (var component in m_components.Where(m_awoken.Add).ToList()) component.Send("Awake");
        }

        internal Component Add(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            if (activeSelf && m_awoken.Add(component)) component.Send("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component Copy() => (Component)MemberwiseClone();

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent;
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text;
    }
}
