// Stand-in for Unity (UnityEngine.SceneManagement): only the members FutureTrain's scripts call; written from those callers.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly int handle;
        private readonly string scenePath;
        internal Scene(int handle, string path) { this.handle = handle; scenePath = path; }
        public string path => scenePath ?? "";
        public bool IsValid() => handle != 0;
    }

    public class AsyncOperation { }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => EngineLoop.ActiveScene;
        /// <summary>The active scene is replaced at the end of the frame; an unknown path logs an error and gives null.</summary>
        public static AsyncOperation LoadSceneAsync(string path) => EngineLoop.RequestScene(path) ? new AsyncOperation() : null;
    }
}
