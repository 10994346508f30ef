// Stand-in for Unity's player loop and Time. Frames.Run and Frames.Clear are the stand-in's own:
// the host's part (the example, the tests) runs frames with the one and clears the world with the other.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Frames
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object target, float at)> destroyAt = new List<(Object, float)>();

        // runs frames as Unity's player loop does: Start before the first Update, the trigger messages, Update,
        // coroutines, LateUpdate, the UI's mesh rebuild, then the objects destroyed this frame
        public static void Run(int frames = 1, float step = 0.02f)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                Time.deltaTime = step;
                Time.time += step;
                Time.unscaledTime += step;
                Time.frameCount++;
                foreach (Behaviour behaviour in Running())
                {
                    if (behaviour.started || !behaviour.isActiveAndEnabled || behaviour.destroyed) continue;
                    behaviour.started = true;
                    behaviour.Message("Start");
                }
                Triggers();
                Send("Update");
                foreach (Coroutine coroutine in coroutines.ToList()) coroutine.Step();
                coroutines.RemoveAll(c => c.done);
                Send("LateUpdate");
                UI.Graphic.RebuildDirty();
                foreach ((Object target, float at) in destroyAt.Where(d => d.at <= Time.time).ToList())
                {
                    destroyAt.Remove((target, at));
                    Object.DestroyImmediate(target);
                }
            }
        }

        // destroys every object and scene, for a fresh world
        public static void Clear()
        {
            foreach (GameObject gameObject in GameObject.live.Where(g => g.transform.parent == null).ToList()) Object.DestroyImmediate(gameObject);
            foreach (Object leftover in Object.all.ToList()) leftover.destroyed = true;
            Object.all.Clear();
            GameObject.live.Clear();
            coroutines.Clear();
            destroyAt.Clear();
            SceneManager.Clear();
            Random.InitState(0);
        }

        private static List<Behaviour> Running() => GameObject.live.Where(g => g.Running).SelectMany(g => g.components.OfType<Behaviour>()).ToList();

        private static void Send(string message)
        {
            foreach (Behaviour behaviour in Running())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled && !behaviour.destroyed) behaviour.Message(message);
            }
        }

        // OnTriggerStay on the object of each trigger box that a character controller stands in
        private static void Triggers()
        {
            List<CharacterController> controllers = GameObject.live.Where(g => g.Running).SelectMany(g => g.GetComponents<CharacterController>()).Where(c => c.enabled).ToList();
            foreach (BoxCollider trigger in Physics.Boxes(~0, QueryTriggerInteraction.Collide).Where(b => b.isTrigger).ToList())
            {
                foreach (CharacterController controller in controllers.Where(c => c.bounds.Intersects(trigger.bounds)))
                {
                    foreach (Behaviour behaviour in trigger.gameObject.GetComponents<Behaviour>().Where(b => b.started && b.isActiveAndEnabled)) behaviour.Message("OnTriggerStay", controller);
                }
            }
        }
    }
}
