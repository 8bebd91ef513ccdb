// Stand-in for UnityEngine's yield instructions (the coroutine runner honours WaitForSeconds.Seconds).
namespace UnityEngine
{
    public class YieldInstruction : Il2CppSystem.Object
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
}
