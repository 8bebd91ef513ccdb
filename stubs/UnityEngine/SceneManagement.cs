// Stand-in for UnityEngine.SceneManagement's Scene (a loaded scene's identity; the host names the scenes).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
        public int buildIndex;
        public Scene(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
        public bool IsValid() => name != null;
    }
}
