// Stand-in for the Unity engine (not Unity's code): objects, GameObjects, components, transforms
// and the attributes that the game's scripts carry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = "";

        public string name
        {
            get => this is Component component && component.gameObject is not null ? component.gameObject.name : objectName;
            set { if (this is Component component && component.gameObject is not null) component.gameObject.name = value; else objectName = value; }
        }

        private static bool IsNull(Object value) => value is null || value.destroyed;
        /// <summary>A destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>Takes effect at the end of the frame, or once t seconds of game time have passed.</summary>
        public static void Destroy(Object obj, float t = 0f) => Runtime.ScheduleDestroy(obj, t);

        public static T Instantiate<T>(T original) where T : Object => Runtime.Instantiate(original, null, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Runtime.Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Runtime.Instantiate(original, position, rotation, parent);

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (T found in Runtime.FindAll<T>()) return found;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            new List<T>(Runtime.FindAll<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool isPrefab;
        internal bool active = true;
        public int layer;

        /// <summary>A RectTransform in the list takes the Transform's place.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            Runtime.objects.Add(this);
            foreach (Type type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal bool IsPrefab => transform.root.gameObject.isPrefab;

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Runtime.ActivationChanged(this, !was);
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the [RequireComponent] types first.</summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in required.Types)
                    if (needed != null && GetComponent(needed) is null) AddComponent(needed);
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Runtime.ComponentAdded(component);
            return component;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (type.IsInstanceOfType(component)) return component;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T found) return found;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in components)
                if (component is T match) found.Add(match);
            return found.ToArray();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>This object and its children, depth first.</summary>
        internal IEnumerable<GameObject> Hierarchy(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject descendant in child.gameObject.Hierarchy(includeInactive))
                    yield return descendant;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (T found in GetComponentsInChildren<T>(includeInactive)) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            foreach (GameObject item in Hierarchy(includeInactive))
                foreach (Component component in item.components)
                    if (component is T match) found.Add(match);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform item = transform; item is not null; item = item.parent)
            {
                T found = item.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Active objects only.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject item in Runtime.objects)
                if (item.name == name && item.activeInHierarchy && !item.IsPrefab && !item.destroyed) return item;
            return null;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;
        public void SetParent(Transform value) => SetParent(value, true);

        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        }

        public Transform root => parentTransform is null ? this : parentTransform.root;

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position), scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        private static float Divide(float value, float by) => by == 0f ? 0f : value / by;

        /// <summary>True for itself too.</summary>
        public bool IsChildOf(Transform other)
        {
            for (Transform item = this; item is not null; item = item.parentTransform)
                if (ReferenceEquals(item, other)) return true;
            return false;
        }

        /// <summary>Turns about an axis in local space.</summary>
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour script) Runtime.EnabledChanged(script);
            }
        }

        public bool isActiveAndEnabled => enabledFlag && !destroyed && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal int resumeFrame;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started, live;

        /// <summary>Runs to the first yield at once; `yield return null` resumes next frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine, owner = this };
            if (Runtime.Step(coroutine)) Runtime.coroutines.Add(coroutine);
            return coroutine;
        }

        public void Invoke(string methodName, float time) => Runtime.invokes.Add((this, methodName, Time.time + time));
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] Types;
        public RequireComponent(Type type) { Types = new[] { type }; }
        public RequireComponent(Type type, Type type2, Type type3) { Types = new[] { type, type2, type3 }; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public enum RuntimeInitializeLoadType { BeforeSceneLoad, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public readonly RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}
