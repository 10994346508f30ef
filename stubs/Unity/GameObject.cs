// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour, with Unity's creation and destruction messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// FindGameObjectsWithTag gives an empty array in this stub for any tag that matches no running
    /// object, unlike Unity, which throws when the tag is not defined in the tag manager.
    /// </summary>
    public sealed class GameObject : Object
    {
        // every live game object, assets included
        internal static readonly List<GameObject> live = new List<GameObject>();

        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal SceneManager.SceneData sceneData;
        [NonSerialized] internal bool active = true;
        public string tag = "Untagged";
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            objectName = name;
            live.Add(this);
            if (!building) sceneData = SceneManager.active;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Attach((Component)Activator.CreateInstance(transformType, true));
            foreach (Type type in components.Where(t => t != transformType)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public Scene scene => new Scene(transform.root.gameObject.sceneData);
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // in a scene and active: it gets Unity's messages
        internal bool Running => !destroyed && scene.IsValid() && activeInHierarchy;

        public void SetActive(bool value)
        {
            if (active == value) return;
            if (!value) ForTree(g => g.Running, g => g.Send(b => b.Disable()));
            active = value;
            if (value) WakeTree();
        }

        public static GameObject[] FindGameObjectsWithTag(string tag) => live.Where(g => g.Running && g.tag == tag).ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (Running && component is Behaviour behaviour) behaviour.Wake();
            return component;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            ForTree(g => includeInactive || g.activeInHierarchy, g => found.AddRange(g.components.OfType<T>()));
            return found.ToArray();
        }

        /// <summary>
        /// This stub walks the parents whether or not their game objects are active, unlike Unity,
        /// whose GetComponentInParent skips components on inactive game objects unless
        /// includeInactive is passed.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // depth first through this object and its children
        internal void ForTree(Func<GameObject, bool> filter, Action<GameObject> action)
        {
            if (filter(this)) action(this);
            foreach (Transform child in transform.children.ToList()) child.gameObject.ForTree(filter, action);
        }

        internal void Send(Action<Behaviour> message)
        {
            foreach (Behaviour behaviour in components.OfType<Behaviour>().ToList()) message(behaviour);
        }

        internal void WakeTree() => ForTree(g => g.Running, g => g.Send(b => b.Wake()));

        internal void DestroyTree()
        {
            ForTree(g => g.Running, g => g.Send(b => b.Disable()));
            var tree = new List<GameObject>();
            ForTree(g => true, tree.Add);
            // the transforms go last, so that the tree holds together while its components go
            foreach (GameObject g in tree)
            {
                foreach (Component component in g.components.Skip(1).ToList()) component.DestroyComponent();
            }
            transform.parent?.children.Remove(transform);
            foreach (GameObject g in tree)
            {
                g.transform.destroyed = g.destroyed = true;
                live.Remove(g);
                all.Remove(g);
                all.Remove(g.transform);
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is Behaviour behaviour)
            {
                if (owner.Running) behaviour.Disable();
                if (behaviour.awoken) behaviour.Message("OnDestroy");
            }
            destroyed = true;
            owner.components.Remove(this);
            all.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();

        [SerializeField] private bool m_Enabled = true;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        [NonSerialized] private bool onEnabled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!value) Disable();
                else if (gameObject.Running) Wake();
            }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Message("Awake");
            }
            if (m_Enabled && !onEnabled && !destroyed)
            {
                onEnabled = true;
                Message("OnEnable");
            }
        }

        internal void Disable()
        {
            if (!onEnabled) return;
            onEnabled = false;
            Message("OnDisable");
        }

        // Unity's messages are found by name, private ones too
        internal void Message(string name, params object[] arguments)
        {
            MethodInfo method = Find(GetType(), name, arguments.Length);
            if (method == null) return;
            try
            {
                method.Invoke(this, arguments);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string name, int arguments)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, name, arguments), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && found == null; t = t.BaseType)
                {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == arguments);
                }
                messages[(type, name, arguments)] = found;
                return found;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// On a game object that is not running, this stub's first Step marks the coroutine done
        /// without any message, unlike Unity, which logs an error that the coroutine couldn't be
        /// started because the game object is inactive.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Frames.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private Func<bool> ready = () => true;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // runs the routine up to its next wait; nested routines run in its place
        internal void Step()
        {
            while (!done)
            {
                if (owner == null || !owner.gameObject.Running)
                {
                    done = true;
                    return;
                }
                if (!ready()) return;
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    done = true;
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    done = stack.Count == 0;
                    ready = () => true;
                    continue;
                }
                object current = top.Current;
                switch (current)
                {
                    case IEnumerator nested:
                        stack.Push(nested);
                        ready = () => true;
                        continue;
                    case WaitForSeconds wait:
                        float until = Time.time + wait.seconds;
                        ready = () => Time.time >= until;
                        break;
                    case WaitUntil wait:
                        ready = wait.predicate;
                        break;
                    case Coroutine other:
                        ready = () => other.done;
                        break;
                    default:
                        int frame = Time.frameCount;
                        ready = () => Time.frameCount > frame;
                        break;
                }
                return;
            }
        }
    }
}
