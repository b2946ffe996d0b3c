// A plain stand-in for the Unity engine, not Unity rebuilt: animation, sound, particles, cameras and
// lights keep their state and time; nothing is drawn or heard.
using System.Linq;

namespace UnityEngine
{
    public class AnimationEvent
    {
        public string functionName;
        public float floatParameter;
        public float time;
    }

    public class AnimationClip : Object
    {
        public float length;
        public AnimationEvent[] events = new AnimationEvent[0];
    }

    public class AnimationState
    {
        public AnimationClip clip;
        public float speed = 1f;
        public float time;
        public float length { get { return clip.length; } }
    }

    public class Animation : Behaviour
    {
        private AnimationState state;

        public AnimationClip clip
        {
            get { return state == null ? null : state.clip; }
            set { state = new AnimationState { clip = value }; }
        }

        public bool isPlaying { get; private set; }

        public AnimationState this[string name] { get { return clip != null && clip.name == name ? state : null; } }

        /// <summary>Runs the clip's state from its time at its speed.</summary>
        public void Play() { isPlaying = true; }

        /// <summary>
        /// Reached by the host's Update message: advances the state, sends each event that it passes
        /// and stops at either end.
        /// </summary>
        private void Update()
        {
            if (!isPlaying)
                return;
            float from = state.time;
            state.time = Mathf.Clamp(from + state.speed * Time.deltaTime, 0f, state.length);
            foreach (AnimationEvent e in clip.events)
                if (state.speed > 0f ? e.time > from && e.time <= state.time : e.time < from && e.time >= state.time)
                    gameObject.SendMessage(e.functionName, e.floatParameter);
            if (state.time <= 0f || state.time >= state.length)
                isPlaying = false;
        }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>A blank clip of lengthSamples at frequency.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake;
        public float volume = 1f;
        public float pitch = 1f;
        public float pan;
        public int priority;
        public float minDistance;
        public float maxDistance;
        public bool isPlaying { get; private set; }
        private float delay, played;

        public void Play() { PlayDelayed(0f); }

        public void PlayDelayed(float delay)
        {
            this.delay = delay;
            played = 0f;
            isPlaying = true;
        }

        public void Stop() { isPlaying = false; }

        /// <summary>Reached by the host's Update message: stops once the delay and the clip have passed.</summary>
        private void Update()
        {
            if (!isPlaying || loop)
                return;
            played += Time.deltaTime;
            if (played >= delay + clip.length / Mathf.Abs(pitch))
                isPlaying = false;
        }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }

        /// <summary>There are no particles here to clear.</summary>
        public void Clear(bool withChildren) { }
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        public static Camera[] allCameras { get { return Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); } }
    }

    public class Light : Behaviour { }

    public static class RenderSettings
    {
        public static Color ambientLight;
    }
}
