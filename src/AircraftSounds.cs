/*
 * Drives the aircraft's sounds from an AircraftController on the same object. Awake builds one
 * AudioSource per clip through Useful.AddSoundEffect and starts the engine and wind sources, and
 * OnDestroy releases each one. Update sets engine and wind pitch and volume every frame, and fades
 * the alarm out as warningTime runs down. PlayWarningSound shares warningTime with Update: a
 * warning sets the countdown, which starts the alarm and blocks further warnings until the
 * countdown passes 0.
 */
using UnityEngine;

public class AircraftSounds : MonoBehaviour
{
    public enum WarnType
    {
        Warning = 1,
        PullUp = 2,
        Stall = 3,
        SystemFailure = 4,
        SystemRestored = 5,
        SpeedCritical = 6
    }

    [SerializeField]
    private float engineMinThrottlePitch = 0.4f;
    [SerializeField]
    private float engineMaxThrottlePitch = 2;
    [SerializeField, Range(0, 1)]
    private float engineMasterVolume = 0.5f;
    [SerializeField]
    private float engineMinDist = 50;
    [SerializeField]
    private float engineMaxDist = 1000;

    [SerializeField]
    private float windMinPitch = 0.2f;
    [SerializeField]
    private float windMaxPitch = 0.6f;
    [SerializeField]
    private float windMaxSpeed = 100;
    [SerializeField, Range(0, 1)]
    private float windMasterVolume = 0.5f;
    [SerializeField]
    private float windMinDist = 50;
    [SerializeField]
    private float windMaxDist = 100;

    [SerializeField, Range(0, 1)]
    private float gearMasterVolume = 0.5f;
    [SerializeField]
    private float gearMinDist = 50;
    [SerializeField]
    private float gearMaxDist = 100;

    [SerializeField, Range(0, 1)]
    private float alarmMasterVolume = 0.5f;

    [SerializeField, Range(0, 1)]
    private float warningsMasterVolume = 0.9f;
    [SerializeField]
    private float warningsRepeatTime = 2;

    [SerializeField]
    private AudioClip engineSound;
    [SerializeField]
    private AudioClip windSound;
    [SerializeField]
    private AudioClip gearSound;
    [SerializeField]
    private AudioClip alarmSound;
    [SerializeField]
    private AudioClip warningSound;
    [SerializeField]
    private AudioClip pullUpSound;
    [SerializeField]
    private AudioClip stallSound;
    [SerializeField]
    private AudioClip systemFailureSound;
    [SerializeField]
    private AudioClip systemRestoredSound;
    [SerializeField]
    private AudioClip speedCriticalSound;

    private AudioSource engineSoundSource;
    private AudioSource windSoundSource;
    private AudioSource gearSoundSource;
    private AudioSource alarmSoundSource;
    private AudioSource warningSoundSource;
    private AudioSource pullUpSoundSource;
    private AudioSource stallSoundSource;
    private AudioSource systemFailureSoundSource;
    private AudioSource systemRestoredSoundSource;
    private AudioSource speedCriticalSoundSource;

    private AircraftController aircraft;

    /// <summary>
    /// Alarm countdown in seconds: above 0 a warning is active, 0 to -1 is the fade-out window, and
    /// -1 or below is idle.
    /// </summary>
    private float warningTime;

    private void Awake()
    {
        aircraft = GetComponent<AircraftController>();
        
        // Engine and wind are created with volume 0 and start playing at once; Update sets their
        // real volume from the first frame.
        engineSoundSource = Useful.AddSoundEffect(gameObject, engineSound, true, 0, 1, false, -99, 0, engineMinDist, engineMaxDist);
        engineSoundSource.Play();
        windSoundSource = Useful.AddSoundEffect(gameObject, windSound, true, 0, 1, false, -99, 0, windMinDist, windMaxDist);
        windSoundSource.Play();
        gearSoundSource = Useful.AddSoundEffect(gameObject, gearSound, false, gearMasterVolume, 1, false, -99, 0, gearMinDist, gearMaxDist);
        alarmSoundSource = Useful.AddSoundEffect(gameObject, alarmSound, true, 1, 1, false, -99, 99, 1, 500);
        warningSoundSource = Useful.AddSoundEffect(gameObject, warningSound, false, warningsMasterVolume, 1, false, -99, 99, 1, 500);
        pullUpSoundSource = Useful.AddSoundEffect(gameObject, pullUpSound, false, warningsMasterVolume, 1, false, -99, 99, 1, 500);
        stallSoundSource = Useful.AddSoundEffect(gameObject, stallSound, false, warningsMasterVolume, 1, false, -99, 99, 1, 500);
        systemFailureSoundSource = Useful.AddSoundEffect(gameObject, systemFailureSound, false, warningsMasterVolume, 1, false, -99, 99, 1, 500);
        systemRestoredSoundSource = Useful.AddSoundEffect(gameObject, systemRestoredSound, false, warningsMasterVolume, 1, false, -99, 99, 1, 500);
        speedCriticalSoundSource = Useful.AddSoundEffect(gameObject, speedCriticalSound, false, warningsMasterVolume, 1, false, -99, 99, 1, 500);
    }

    private void OnDestroy()
    {
        Useful.RemoveSoundSource(engineSoundSource);
        Useful.RemoveSoundSource(windSoundSource);
        Useful.RemoveSoundSource(gearSoundSource);
        Useful.RemoveSoundSource(alarmSoundSource);
        Useful.RemoveSoundSource(warningSoundSource);
        Useful.RemoveSoundSource(pullUpSoundSource);
        Useful.RemoveSoundSource(stallSoundSource);
        Useful.RemoveSoundSource(systemFailureSoundSource);
        Useful.RemoveSoundSource(systemRestoredSoundSource);
        Useful.RemoveSoundSource(speedCriticalSoundSource);
    }

    private void Update()
    {
        // update the engine sound pitch and volume based on the thrust
        float value = Mathf.InverseLerp(0, aircraft.MaxEngineThrust, aircraft.EngineThrust);
        // value is thrust as a 0..1 share of MaxEngineThrust. Pitch follows value squared, so it
        // rises slowly at low thrust, while volume runs from 20% to 100% of engineMasterVolume.
        // With the defaults at half thrust, pitch is 0.4 + 1.6 × 0.25 = 0.8 and volume is (1 - 0.5
        // × 0.8) × 0.5 = 0.3.
        engineSoundSource.pitch = Mathf.Lerp(engineMinThrottlePitch, engineMaxThrottlePitch, value * value);
        Useful.ChangeSoundSourceVolumeSelf(engineSoundSource, (1 + (1 - value) * -0.8f) * engineMasterVolume);

        // update the wind sound
        value = Mathf.InverseLerp(0, windMaxSpeed, rigidbody.velocity.magnitude);
        // InverseLerp clamps speed to 0..windMaxSpeed, so above that speed pitch and volume stay
        // at their maxima. With the defaults at speed 50, pitch is 0.2 + 0.5 × 0.4 = 0.4 and
        // volume is 0.25.
        windSoundSource.pitch = windMinPitch + (value * (windMaxPitch - windMinPitch));
        Useful.ChangeSoundSourceVolumeSelf(windSoundSource, value * windMasterVolume);

        // stop the warning sound after a while
        if (warningTime > -1)
        {
            warningTime -= Useful.RealDT;
            // value stays 1 while warningTime is at or above 0, then falls from 1 to 0 as
            // warningTime moves from 0 to -1. The 1 - (1 - value)² curve fades slowly at first: at
            // warningTime -0.5, value 0.5 gives 0.75 of alarmMasterVolume.
            value = Mathf.Clamp01(warningTime + 1);
            Useful.ChangeSoundSourceVolumeSelf(alarmSoundSource, (1 - (1 - value) * (1 - value)) * alarmMasterVolume);
            // Stopping at -1 also ends this countdown block until PlayWarningSound sets
            // warningTime again.
            if (warningTime <= -1)
                alarmSoundSource.Stop();
        }
    }

    private void PlayGearSound()
    {
        // A new request is ignored while the gear clip is still playing, so the clip is never
        // restarted mid-play.
        if (!gearSoundSource.isPlaying)
            gearSoundSource.Play();
    }

    private void PlayWarningSound(WarnType warnType)
    {
        // A restore plays after whatever countdown remains plus 0.1 s. Zeroing warningTime makes
        // Update begin the alarm fade on its next frame. For example, 1.5 s left gives a 1.6 s
        // delay.
        if (warnType == WarnType.SystemRestored)
        {
            float time = 0.1f;
            if (warningTime > 0)
            {
                time += warningTime;
                warningTime = 0;
            }
            systemRestoredSoundSource.PlayDelayed(time);
        }
        else
        {
            // Any other warning is dropped while the countdown is above 0, so at most one voice
            // warning starts per warningsRepeatTime. A warning that arrives during the fade window
            // is accepted, and Update then lifts the alarm back to full volume.
            if (warningTime > 0)
                return;
            warningTime = warningsRepeatTime;

            // play the alarm
            switch (warnType)
            {
                case WarnType.Warning:
                    warningSoundSource.PlayDelayed(0.2f);
                    break;
                case WarnType.PullUp:
                    pullUpSoundSource.PlayDelayed(0.2f);
                    break;
                case WarnType.Stall:
                    stallSoundSource.PlayDelayed(0.2f);
                    break;
                case WarnType.SystemFailure:
                    systemFailureSoundSource.PlayDelayed(0.2f);
                    break;
                case WarnType.SpeedCritical:
                    speedCriticalSoundSource.PlayDelayed(0.2f);
                    break;
            }
            if (!alarmSoundSource.isPlaying)
            {
                Useful.ChangeSoundSourceVolumeSelf(alarmSoundSource, alarmMasterVolume);
                alarmSoundSource.Play();
            }
        }
        
    }
}
