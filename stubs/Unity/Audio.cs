// Stand-in for UnityEngine's audio, particles and animator as plain records of what was played and set.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public class AudioClip : Object
    {
        public float length;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { objectName = name, length = (float)lengthSamples / frequency };
        }
    }

    // plays until its clip's length has passed, or Stop; looped, until Stop
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public int priority = 128;
        public float dopplerLevel = 1f;
        public float maxDistance = 500f;
        public float time;
        public AudioMixerGroup outputAudioMixerGroup;
        // what it played, in order
        [System.NonSerialized] public readonly List<AudioClip> played = new List<AudioClip>();
        [System.NonSerialized] private float endsAt = float.NegativeInfinity;

        public bool isPlaying => loop ? endsAt > Time.time || float.IsPositiveInfinity(endsAt) : Time.time < endsAt;

        public void Play()
        {
            played.Add(clip);
            endsAt = clip == null ? Time.time : loop ? float.PositiveInfinity : Time.time + (clip.length - time) / Mathf.Max(0.01f, Mathf.Abs(pitch));
        }

        public void Stop() => endsAt = float.NegativeInfinity;

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) => played.Add(oneShot);
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying;

        public void Play(bool withChildren = true) => isPlaying = true;

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmittingAndClear) => isPlaying = false;

        public void Clear(bool withChildren = true)
        {
        }
    }

    public struct AnimatorStateInfo
    {
        internal string name;

        /// <summary>
        /// The hash comes from string.GetHashCode here, unlike Unity, where shortNameHash equals
        /// Animator.StringToHash of the state name.
        /// </summary>
        public int shortNameHash => name.GetHashCode();
        public float normalizedTime { get; internal set; }
        public bool IsName(string stateName) => name == stateName;
    }

    // parameters and triggers kept; the current state is the one Play named, Idle otherwise
    public class Animator : Behaviour
    {
        public float speed = 1f;
        [System.NonSerialized] private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        [System.NonSerialized] private string state = "Idle";
        [System.NonSerialized] private float stateTime;

        public void SetTrigger(string name) => parameters[name] = true;
        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public float GetFloat(string name) => parameters.TryGetValue(name, out object value) ? (float)value : 0f;

        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(name);
            SetFloat(name, dampTime > 0f ? current + (value - current) * Mathf.Clamp01(deltaTime / dampTime) : value);
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f)
        {
            state = stateName;
            stateTime = Time.time - normalizedTime;
        }

        /// <summary>
        /// normalizedTime here is the seconds since Play times speed, unlike Unity, where it counts
        /// the state's loops and reaches 1 at the end of one pass.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { name = state, normalizedTime = (Time.time - stateTime) * speed };

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { name = "" };

        /// <summary>
        /// Never in transition here, and the next state is always empty, unlike Unity, where the
        /// controller's transitions set both.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;
    }
}
