// Stand-in for Unity's legacy Animation: named clip states with their play settings; nothing is animated and time doesn't advance by itself.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        ClampForever = 8,
    }

    public enum PlayMode
    {
        StopSameLayer = 0,
        StopAll = 4,
    }

    public enum AnimationCullingType
    {
        AlwaysAnimate = 0,
        BasedOnRenderers = 1,
    }

    /// <summary>A clip: its name and length (no curves here).</summary>
    public sealed class AnimationClip : Object
    {
        /// <summary>Seconds. Settable here, as clips have no keyframes to measure.</summary>
        public float length { get; set; }
    }

    /// <summary>One clip's playback state on an Animation.</summary>
    [Serializable]
    public sealed class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
        }

        public AnimationClip clip { get; private set; }
        public string name { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; }
        public bool enabled { get; set; }
        public WrapMode wrapMode { get; set; } = WrapMode.Once;
        public float length => clip != null ? clip.length : 0f;
    }

    /// <summary>
    /// Play and CrossFade enable the named state (weight 1) and, with StopAll, disable the others;
    /// they do nothing when the name is unknown. isPlaying is true while any state is enabled.
    /// </summary>
    public sealed class Animation : Behaviour, IEnumerable
    {
        private List<AnimationState> _states = new List<AnimationState>();

        public bool playAutomatically { get; set; } = true;
        public AnimationCullingType cullingType { get; set; } = AnimationCullingType.AlwaysAnimate;

        public bool isPlaying
        {
            get
            {
                foreach (AnimationState s in _states)
                {
                    if (s.enabled)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>The state of that name, or null.</summary>
        public AnimationState this[string name]
        {
            get
            {
                foreach (AnimationState s in _states)
                {
                    if (s.name == name)
                    {
                        return s;
                    }
                }

                return null;
            }
        }

        /// <summary>Adds a clip under a name (replacing a state of the same name).</summary>
        public void AddClip(AnimationClip clip, string newName)
        {
            AnimationState existing = this[newName];
            if (existing != null)
            {
                _states.Remove(existing);
            }

            _states.Add(new AnimationState(clip, newName));
        }

        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);

        /// <summary>Unity doesn't rewind a state that is already playing; neither does this.</summary>
        public bool Play(string animation, PlayMode mode)
        {
            AnimationState state = this[animation];
            if (state == null)
            {
                return false;
            }

            StartState(state);
            return true;
        }

        public void CrossFade(string animation, float fadeLength) => CrossFade(animation, fadeLength, PlayMode.StopSameLayer);

        /// <summary>The fade is immediate here.</summary>
        public void CrossFade(string animation, float fadeLength, PlayMode mode)
        {
            AnimationState state = this[animation];
            if (state != null)
            {
                StartState(state);
            }
        }

        /// <summary>Stops every state and rewinds it.</summary>
        public void Stop()
        {
            foreach (AnimationState s in _states)
            {
                s.enabled = false;
                s.weight = 0f;
                s.time = 0f;
            }
        }

        /// <summary>Would pose the model at the current state times; there is no model to pose.</summary>
        public void Sample()
        {
        }

        public IEnumerator GetEnumerator() => _states.GetEnumerator();

        private void StartState(AnimationState state)
        {
            // Every state shares layer 0 here, so StopSameLayer and StopAll both stop the others.
            foreach (AnimationState s in _states)
            {
                if (s != state)
                {
                    s.enabled = false;
                    s.weight = 0f;
                    s.time = 0f;
                }
            }

            state.enabled = true;
            state.weight = 1f;
        }
    }
}
