// Stand-in for the Unity engine's core (UnityEngine): a hierarchy of GameObjects whose transform
// is a RectTransform, their components, cloning, destruction and the frame loop that the host
// runs. Layout and drawing are not rebuilt: a position is the sum of the anchored positions above.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        internal bool destroyed;
        string _name;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>A destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Clones the hierarchy with its components; references inside it point at the copies, and events keep their listeners.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var made = new List<Component>();
            var copy = Clone(original, map, made);
            copy.name = original.name + "(Clone)";
            foreach (var component in made)
            {
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(component);
                        if (value is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(component, mapped);
                        else if (value is UnityEventBase e) field.SetValue(component, e.Copy());
                    }
                }
            }
            copy.transform.SetParent(parent, false);
            return copy;
        }

        static GameObject Clone(GameObject original, Dictionary<Object, Object> map, List<Component> made)
        {
            var transform = (Transform)original.transform.Copy();
            transform.children = new List<Transform>();
            transform._parent = null;
            var go = new GameObject(original.name, transform) { _active = original._active };
            map[original] = go;
            map[original.transform] = transform;
            foreach (var component in original.components.Where(c => c is not Transform))
            {
                var copy = (Component)component.Copy();
                if (copy is MonoBehaviour mb) mb.started = false;
                map[component] = copy;
                go.Attach(copy);
                made.Add(copy);
            }
            foreach (var child in original.transform.children)
                Clone(child.gameObject, map, made).transform.SetParent(transform, false);
            return go;
        }

        Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy.Pointer = NewPointer();
            return copy;
        }

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj) => Application.toDestroy.Add(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.Kill();
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, in the order they were made: what the frame loop runs through.</summary>
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool _active = true;

        /// <summary>
        /// Every GameObject made here gets a RectTransform; Unity's new GameObject(name) gets a
        /// plain Transform.
        /// </summary>
        public GameObject(string name) : this(name, new RectTransform()) { }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            this.transform = transform;
            Attach(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This only flips the flag; Unity also sends OnEnable or OnDisable to the behaviours whose
        /// state changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            Component component;
            if (type.GetConstructor(Type.EmptyTypes) != null) component = (Component)Activator.CreateInstance(type);
            else if (ClassInjector.IsTypeRegisteredInIl2Cpp(type)) component = (Component)Activator.CreateInstance(type, NewPointer());
            else throw new InvalidOperationException($"{type.Name} is not registered in Il2Cpp");
            Attach(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>Self first, then the children depth first; inactive objects only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go._active) return;
                found.AddRange(go.components.OfType<T>());
                foreach (var child in go.transform.children) Walk(child.gameObject);
            }
            if (includeInactive || activeInHierarchy) Walk(this);
            return found.ToArray();
        }

        internal void Kill()
        {
            destroyed = true;
            all.Remove(this);
            foreach (var component in components) component.destroyed = true;
            foreach (var child in transform.children) child.gameObject.Kill();
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Inactive objects are searched too here; Unity's GetComponentInParent without
        /// includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> children = new();

        public Transform parent => _parent;
        public int childCount => children.Count;
        public Vector3 localPosition { get; set; }
        public Vector3 position => _parent == null ? localPosition : _parent.position + localPosition;

        /// <summary>
        /// worldPositionStays is ignored here, so localPosition never changes and the world
        /// position moves with the new parent. Unity, given true, adjusts the local values to keep
        /// the world position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            var siblings = _parent.children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        /// <summary>A child by its path of names, "A/B".</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var name in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == name)) == null) return null;
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = value;
        }

        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        /// <summary>
        /// These four are plain stored values here. In Unity, offsetMin and offsetMax are derived
        /// from anchoredPosition and sizeDelta, and setting them writes through to both.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// This rect is built from sizeDelta alone with a zero origin. Unity's rect also depends on
        /// the anchors and the parent's size, and its origin on the pivot.
        /// </summary>
        public Rect rect => new(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        internal bool started;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Material : Object { }

    /// <summary>The frame loop, which the host runs.</summary>
    public static class Application
    {
        internal static readonly List<Object> toDestroy = new();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new();

        /// <summary>Host: one frame. Start once on new active behaviours, then Update on every active one, then the destroys of the frame.</summary>
        public static void RunFrame()
        {
            InputSystem.Keyboard.current.BeginFrame();
            foreach (var behaviour in ActiveBehaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in ActiveBehaviours().Where(b => b.started)) Send(behaviour, "Update");
            foreach (var obj in toDestroy.ToArray()) Object.DestroyImmediate(obj);
            toDestroy.Clear();
        }

        /// <summary>Host: the game quits, so every active behaviour hears OnApplicationQuit.</summary>
        public static void Quit()
        {
            // This only sends OnApplicationQuit; Unity's Application.Quit also ends the player.
            foreach (var behaviour in ActiveBehaviours()) Send(behaviour, "OnApplicationQuit");
        }

        static List<MonoBehaviour> ActiveBehaviours()
            => GameObject.all.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>())
                .Where(b => b.enabled).ToList();

        static void Send(MonoBehaviour behaviour, string message)
        {
            // A behaviour turned off or destroyed earlier in the same pass hears nothing more.
            if (behaviour == null || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) return;
            var type = behaviour.GetType();
            if (!_messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[(type, message)] = method;
            }
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error: Unity] {e.InnerException}"); }
        }
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);

        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public record struct Vector4(float x, float y, float z, float w);

    public record struct Rect(float x, float y, float width, float height)
    {
        public Vector2 size => new(width, height);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color clear => new(0, 0, 0, 0);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}
