using UnityEngine;

/// <summary>
/// Small helpers shared by the scripts: message receivers set in the Inspector, sound sources, the
/// unscaled frame time and the touch controls switch.
/// </summary>
public static class Useful
{
    [System.Serializable]
    public class EventReceivers
    {
        public GameObject Receiver;
        public string FunctionName;

        /// <summary>
        /// Sends FunctionName with the value to Receiver, or to sender when no Receiver is set.
        /// </summary>
        public void SendMessage(object value, GameObject sender)
        {
            if (string.IsNullOrEmpty(FunctionName))
                return;

            (Receiver != null ? Receiver : sender).SendMessage(FunctionName, value, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// When on, AircraftUserInput uses the values of the touch widgets and an absolute throttle.
    /// </summary>
    public static bool UseTouchControls;

    /// <summary>
    /// This frame's time, unscaled by Time.timeScale, so it goes on while the game is paused.
    /// </summary>
    public static float RealDT { get { return Time.unscaledDeltaTime; } }

    /// <summary>
    /// A pan outside -1..1 leaves the source centred.
    /// </summary>
    public static AudioSource AddSoundEffect(GameObject obj, AudioClip clip, bool loop, float volume, float pitch,
                                             bool playOnAwake, float pan, int priority, float minDistance, float maxDistance)
    {
        AudioSource source = obj.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = loop;
        source.volume = volume;
        source.pitch = pitch;
        source.playOnAwake = playOnAwake;
        source.pan = Mathf.Abs(pan) <= 1f ? pan : 0f;
        source.priority = priority;
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        return source;
    }

    public static void ChangeSoundSourceVolumeSelf(AudioSource source, float volume)
    {
        source.volume = volume;
    }

    public static void RemoveSoundSource(AudioSource source, GameObject obj = null)
    {
        Object.Destroy(source);
    }

    public static Vector3 GetPlanarVector(Vector3 v, bool normalize)
    {
        v.y = 0f;
        return normalize ? v.normalized : v;
    }
}
