// Stand-in for Unity's Animator and RuntimeAnimatorController: the playback speed and controller kept; nothing is animated.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
}
