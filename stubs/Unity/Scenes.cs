// Stand-in for UnityEngine.SceneManagement: scenes made, found by name, objects moved into them, their root objects.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly SceneManager.SceneData data;

        internal Scene(SceneManager.SceneData data)
        {
            this.data = data;
        }

        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null;

        public GameObject[] GetRootGameObjects()
        {
            SceneManager.SceneData scene = data;
            return GameObject.live.Where(g => g.transform.parent == null && g.sceneData == scene && scene != null && !g.destroyed).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object other) => other is Scene scene && scene.data == data;
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            internal string name;
            internal bool loaded = true;
        }

        internal static readonly List<SceneData> scenes = new List<SceneData>();
        private static SceneData activeScene;
        private static SceneData dontDestroy;

        // the scene new objects go into
        internal static SceneData active => activeScene ??= Add("SampleScene");
        internal static Scene DontDestroyOnLoadScene => new Scene(dontDestroy ??= Add("DontDestroyOnLoad"));

        private static SceneData Add(string name)
        {
            var scene = new SceneData { name = name };
            scenes.Add(scene);
            return scene;
        }

        internal static void Clear()
        {
            scenes.Clear();
            activeScene = null;
            dontDestroy = null;
        }

        /// <summary>
        /// A name already in use adds a second scene here, where Unity throws for a duplicate name.
        /// </summary>
        public static Scene CreateScene(string sceneName) => new Scene(Add(sceneName));

        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.name == name && s.loaded));

        public static void MoveGameObjectToScene(GameObject gameObject, Scene scene)
        {
            // Any object, a child included, is moved without checks; Unity accepts only root
            // objects.
            bool wasRunning = gameObject.Running;
            gameObject.sceneData = scene.data;
            if (!wasRunning) gameObject.WakeTree();
        }
    }
}
