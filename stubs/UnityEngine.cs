// Stand-in for the Unity engine's objects: GameObjects with components and transforms, Instantiate's deep copy and
// the lifecycle messages (Awake when an object becomes active in the hierarchy, OnDestroy when it is destroyed).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a && b ? ReferenceEquals(a, b) : !a == !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = Copy(original);
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            GameObject.Wake(copy);
            return copy;
        }

        public static void Destroy(Object o)
        {
            // Destruction happens at once here, with OnDestroy sent during the call, unlike Unity,
            // which defers Destroy to the end of the current frame.
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && c) c.gameObject.Remove(c);
        }

        public static void DestroyImmediate(Object o) => Destroy(o);

        /// <summary>
        /// Only a GameObject is accepted; a component throws an invalid cast here, unlike Unity,
        /// which keeps the component's object.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) => ((GameObject)o).keep = true;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// Copies the tree with its components, then points references inside the tree at their copies and copies the
        /// game's [Serializable] plain classes; other references stay shared.
        private static GameObject Copy(GameObject original)
        {
            Dictionary<Object, Object> map = new();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (Component c in map.Values.OfType<Component>().Where(c => c is not Transform)) Repoint(c, map);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            // Stays inactive until its tree is complete, so that nothing wakes half copied.
            GameObject go = new(original.name) { layer = original.layer, active = false };
            map[original] = go;
            map[original.transform] = go.transform;
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components.Skip(1))
            {
                // MemberwiseClone copies every field, serialized or not, whereas Unity's
                // Instantiate copies only serialized fields.
                Component k = (Component)CloneMethod.Invoke(c, null);
                k.go = go;
                k.awoken = false;
                go.components.Add(k);
                map[c] = k;
            }
            foreach (Transform child in original.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            go.active = original.active;
            return go;
        }

        private static void Repoint(object target, Dictionary<Object, Object> map)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(target);
                    Type type = value?.GetType();
                    if (value is Object o && map.TryGetValue(o, out Object copy)) f.SetValue(target, copy);
                    else if (type != null && value is not Object && type.IsClass && Attribute.IsDefined(type, typeof(SerializableAttribute))
                             && type.Assembly == typeof(Object).Assembly)
                    {
                        object plain = CloneMethod.Invoke(value, null);
                        Repoint(plain, map);
                        f.SetValue(target, plain);
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool active = true, keep;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake is sent here; Unity also sends OnEnable on activation and OnDisable on
        /// deactivation, which this stub never does.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            Wake(this);
        }

        /// Sends Awake to each component not yet awoken, when the object is active in the hierarchy.
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray()) Awake(c);
            foreach (Transform child in go.transform.children.ToArray()) Wake(child.gameObject);
        }

        private static void Awake(Component c)
        {
            if (c.awoken || !c) return;
            c.awoken = true;
            c.Send("Awake");
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new() { go = this };
            components.Add(c);
            if (activeInHierarchy) Awake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);

        internal IEnumerable<GameObject> Tree() => transform.children.SelectMany(c => c.gameObject.Tree()).Prepend(this);

        internal void Remove(Component c)
        {
            if (c.awoken) c.Send("OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyTree()
        {
            if (!this) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.parent?.children.Remove(transform);
            foreach (Component c in components.ToArray()) Remove(c);
            destroyed = true;
            all.Remove(this);
        }

        /// Clears the scene but for the objects kept with DontDestroyOnLoad and their children.
        internal static void Unload()
        {
            // Objects cleared here get no OnDestroy, unlike a Unity scene unload, which sends it.
            foreach (GameObject go in all.Where(g => !g.transform.root.gameObject.keep).ToArray())
            {
                go.destroyed = true;
                go.components.ForEach(c => c.destroyed = true);
                all.Remove(go);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// The lifecycle message such as Awake or FixedUpdate that this component declares with any access, or null.
        internal MethodInfo Handler(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[(type, message)] = method;
            }
            return method;
        }

        internal void Send(string message) => Handler(message)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake is sent to the new instance here, unlike Unity, which calls it on creation.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;
        public Transform root => parent ? parent.root : this;
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? Divide(Quaternion.Inverse(parent.rotation) * (value - parent.position), parent.lossyScale) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => (this.position, this.rotation) = (position, rotation);

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public bool IsChildOf(Transform other) => this == other || parent && parent.IsChildOf(other);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            (Vector3 p, Quaternion r, Vector3 s) = (position, rotation, lossyScale);
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                localScale = newParent ? Divide(s, newParent.lossyScale) : s;
                position = p;
                rotation = r;
            }
            GameObject.Wake(gameObject);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Fixed at Unity's default step and read-only, whereas Unity lets it be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    public static class LayerMask
    {
        /// <summary>
        /// A fixed list whose index is the layer number; Unity reads the layers from the project
        /// settings.
        /// </summary>
        internal static readonly string[] Names = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Sum(n => 1 << NameToLayer(n));
    }

    public sealed class Mesh : Object { }
    public sealed class Material : Object { }
    public sealed class Sprite : Object { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class MeshRenderer : Component { public Material[] sharedMaterials { get; set; } }
    public sealed class SkinnedMeshRenderer : Component { }
    public sealed class Animator : Behaviour { public AnimatorCullingMode cullingMode { get; set; } }
    public enum AnimatorCullingMode { CullUpdateTransforms, AlwaysAnimate }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour { public Sprite overrideSprite { get; set; } }
}

namespace TMPro
{
    public sealed class TMP_Text : UnityEngine.Behaviour { public string text { get; set; } = ""; }
}
