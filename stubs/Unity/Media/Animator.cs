// Stand-in for UnityEngine's Animator: one state whose normalized time grows while the object is active.
using System;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        // Length in seconds of the state's clip, set by the scene stand-in.
        public float clipLength = 1f;

        // Seconds active since last enabled; not copied by Instantiate, so a copy starts over.
        [NonSerialized] float activeTime;

        public Animator() => Engine.Advance += Tick;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo(clipLength > 0f ? activeTime / clipLength : 1f);

        // Inactive time resets the clock, so the state restarts when enabled again.
        void Tick(float deltaTime)
        {
            if (destroyed)
            {
                Engine.Advance -= Tick;
                return;
            }
            activeTime = isActiveAndEnabled ? activeTime + deltaTime : 0f;
        }
    }

    public readonly struct AnimatorStateInfo
    {
        public AnimatorStateInfo(float normalizedTime) => this.normalizedTime = normalizedTime;
        public float normalizedTime { get; }
    }
}
