// Stand-in for UnityEngine.SceneManagement and UnityEngine.EventSystems: scene loads and the selected UI object.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
    }

    public readonly record struct Scene(string name);

    /// <summary>
    /// LoadScene takes effect at the start of the next frame: objects not kept are destroyed, the
    /// scene is built, then sceneLoaded is raised.
    /// </summary>
    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> Builders = new();
        private static string? _pendingScene;
        private static Scene _activeScene = new("");

        public static event Action<Scene, LoadSceneMode>? sceneLoaded;

        /// <summary>
        /// Names a scene of the build and the code that builds its objects.
        /// </summary>
        public static void RegisterScene(string sceneName, Action build) => Builders[sceneName] = build;

        public static void LoadScene(string sceneName)
        {
            if (!Builders.ContainsKey(sceneName))
            {
                throw new ArgumentException($"Scene '{sceneName}' is not in the build.");
            }

            _pendingScene = sceneName;
        }

        public static Scene GetActiveScene() => _activeScene;

        internal static void Reset()
        {
            Builders.Clear();
            sceneLoaded = null;
            _pendingScene = null;
            _activeScene = new Scene("");
        }

        internal static void LoadPendingScene()
        {
            if (_pendingScene is not { } sceneName)
            {
                return;
            }

            _pendingScene = null;
            foreach (GameObject gameObject in Engine.GameObjects.Where(g => g.transform.parent == null && !g.kept).ToList())
            {
                Engine.DestroyNow(gameObject);
            }

            _activeScene = new Scene(sceneName);
            Builders[sceneName]();
            sceneLoaded?.Invoke(_activeScene, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem? current { get; private set; }

        public GameObject? currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject? selected) => currentSelectedGameObject = selected;

        private void OnEnable() => current = this;
    }
}
