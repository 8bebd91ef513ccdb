// Stand-in for UnityEngine.SceneManagement's Scene (the mod passes a default one to ServerManager.Spawn).
namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}
