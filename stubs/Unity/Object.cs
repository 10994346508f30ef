// Stand-in for UnityEngine.Object: Unity's null, names, Destroy, DontDestroyOnLoad, Instantiate and the object searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class Object
    {
        // every object alive, assets included, for Resources.FindObjectsOfTypeAll
        internal static readonly List<Object> all = new List<Object>();
        // objects made while this is set are assets: no scene, no messages
        internal static bool building;

        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal string objectName = "";
        public HideFlags hideFlags;

        public Object()
        {
            all.Add(this);
        }

        public string name
        {
            get => this is Component component && component.gameObject is GameObject owner ? owner.objectName : objectName;
            set
            {
                if (this is Component component && component.gameObject is GameObject owner) owner.objectName = value;
                else objectName = value;
            }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        public static void Destroy(Object target, float delay = 0f)
        {
            if (target != null) Frames.destroyAt.Add((target, Time.time + delay));
        }

        public static void DestroyImmediate(Object target)
        {
            if (target is null || target.destroyed) return;
            if (target is GameObject gameObject) gameObject.DestroyTree();
            else if (target is Component component) component.DestroyComponent();
            else
            {
                target.destroyed = true;
                all.Remove(target);
            }
        }

        /// <summary>
        /// A child is handled here by moving its whole root, unlike Unity, which only accepts root
        /// game objects and components on them and warns for any other.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target is Component component ? component.gameObject : target as GameObject;
            if (gameObject != null) SceneManager.MoveGameObjectToScene(gameObject.transform.root.gameObject, SceneManager.DontDestroyOnLoadScene);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.live.Where(g => g.scene.IsValid() && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>().Concat(g is T self ? new[] { self } : Array.Empty<T>()))
                .ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // a new instance of each object and component, its public and serialized fields copied,
        // references into the cloned hierarchy pointed at the clones; placed before it wakes
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            GameObject source = original is Component component ? component.gameObject : (GameObject)(Object)original;

            bool wasBuilding = building;
            building = true;
            GameObject root;
            try
            {
                root = CloneTree(source, map);
            }
            finally
            {
                building = wasBuilding;
            }
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                CopyFields(pair.Key, pair.Value, map);
            }
            root.objectName = source.objectName + "(Clone)";
            if (!building) root.sceneData = SceneManager.active;
            root.transform.SetPositionAndRotation(position, rotation);
            root.WakeTree();
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.objectName, source.transform.GetType());
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.tag = source.tag;
            clone.layer = source.layer;
            clone.active = source.active;
            foreach (Component part in source.components.Skip(1))
            {
                map[part] = clone.AddComponent(part.GetType());
            }
            foreach (Transform child in source.transform.children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(clone.transform, false);
            }
            return clone;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly) continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    field.SetValue(target, Remap(field.GetValue(source), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object unityObject) return map.TryGetValue(unityObject, out Object clone) ? clone : value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub, unlike Unity, which also calls the new
        /// instance's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> found = Object.all.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToList();
            Array result = Array.CreateInstance(type, found.Count);
            for (int i = 0; i < found.Count; i++) result.SetValue(found[i], i);
            return (Object[])result;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => (T[])FindObjectsOfTypeAll(typeof(T));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
