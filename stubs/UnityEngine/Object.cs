// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform, Resources):
// a small live scene in memory. Objects are registered while alive; a destroyed one compares equal to
// null, a GameObject taking its components and children along.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<KeyValuePair<float, Object>> Pending = new List<KeyValuePair<float, Object>>();
        private int _id;
        private string _name = "";
        internal bool destroyed;

        public Object() { Register(); }
        private void Register() { _id = ++_nextId; destroyed = false; Live.Add(this); }

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o && this == o; }
        public override int GetHashCode() { return _id; }
        /// <summary>
        /// Gives only the name here; Unity's ToString adds the type in parentheses after it.
        /// </summary>
        public override string ToString() { return name; }

        /// <summary>
        /// Marks the object destroyed at once, so it compares equal to null right after the call;
        /// Unity waits until the current Update loop is over.
        /// </summary>
        public static void Destroy(Object obj) { if (!(obj is null)) obj.Kill(); }
        public static void Destroy(Object obj, float t) { if (!(obj is null)) Pending.Add(new KeyValuePair<float, Object>(Time.time + t, obj)); }
        internal virtual void Kill() { destroyed = true; }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only GameObject originals are handled: a Component passed here fails the cast, where
            // Unity copies its GameObject and returns the copy's matching component.
            GameObject copy = ((GameObject)(Object)original).Clone();
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return (T)(Object)copy;
        }

        internal Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Type type)
        {
            return Find(type, o => (o as GameObject ?? (o as Component)?.gameObject)?.activeInHierarchy == true);
        }

        internal static Il2CppReferenceArray<Object> Find(Type type, Predicate<Object> keep)
        {
            List<Object> found = new List<Object>();
            foreach (Object o in Live)
                if (!o.destroyed && type.IsInstanceOfType(o) && keep(o)) found.Add(o);
            return new Il2CppReferenceArray<Object>(found.ToArray());
        }

        // The engine's frame: time moves on, the delayed destroys that are due are carried out.
        internal static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                if (Pending[i].Key > Time.time) continue;
                Object o = Pending[i].Value;
                Pending.RemoveAt(i);
                Destroy(o);
            }
            Live.RemoveAll(o => o.destroyed);
        }

        // Unloading the scene destroys every GameObject in it; assets (poses, clips, materials) stay.
        internal static void UnloadScene()
        {
            foreach (Object o in Live.ToArray())
                if (o is GameObject g && g.transform.parent is null) Destroy(g);
            Live.RemoveAll(o => o.destroyed);
        }
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Type type) { return Object.Find(type, o => true); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value) { activeSelf = value; }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive gets a box collider: boxes are all the physics stand-in computes.
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component, new() { return Attach(new T()); }
        private T Attach<T>(T c) where T : Component { c.gameObject = this; components.Add(c); return c; }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default(T);
        }
        public Il2CppArrayBase<T> GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components) if (c is T t) found.Add(t);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (c is T t) found.Add(t);
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        internal override void Kill()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (Component c in components) c.destroyed = true;
            transform.parent?.children.Remove(transform);
        }

        internal GameObject Clone()
        {
            GameObject go = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            go.transform.localPosition = transform.localPosition;
            go.transform.localRotation = transform.localRotation;
            go.transform.localScale = transform.localScale;
            foreach (Component c in components)
                if (!(c is Transform)) go.Attach((Component)c.CloneObject());
            foreach (Transform child in transform.children) child.gameObject.Clone().transform.SetParent(go.transform, false);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        /// <summary>
        /// Destroying a Transform removes it from its GameObject here; Unity refuses that with an
        /// error.
        /// </summary>
        internal override void Kill()
        {
            destroyed = true;
            gameObject.components.Remove(this);
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Il2CppArrayBase<T> GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInChildren<T>()
        {
            Il2CppArrayBase<T> all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : default(T);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive GameObjects are searched too, while Unity's GetComponentInParent without
            // includeInactive returns components only from active ones.
            for (Transform t = transform; !(t is null); t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return _parent; } }
        public Transform root { get { return _parent is null ? this : _parent.root; } }
        public Vector3 position
        {
            get { return _parent is null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent is null ? value : _parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return _parent is null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }
        public Vector3 lossyScale { get { return _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent is null ? q : _parent.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotation) * ((_parent is null ? p : _parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = newParent is null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; !(t is null); t = t._parent) if (ReferenceEquals(t, ancestor)) return true;
            return false;
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.World) rotation = Quaternion.Euler(eulers.x, eulers.y, eulers.z) * rotation;
            else localRotation = localRotation * Quaternion.Euler(eulers.x, eulers.y, eulers.z);
        }
    }
}
