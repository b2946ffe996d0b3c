/*
 * Xunit tests that drive the example scene through Frame and Run and check each flying job:
 * throttle and stall, keyboard and touch input, gear, brakes and reverser, control surfaces,
 * sounds, crashes, system failure, wind and wet runway, the tutorial, the chase camera,
 * checkpoints, thunder, screen capture and the UI camera. Every test starts from Example.Build,
 * mostly through Begin. Tests then set Input.axes or Input.keysDown, or send messages to the
 * aircraft's GameObject, and assert on the aircraft, its AudioSources and scene objects found by
 * name. Begin, Plane, Source and Hit are shared with RuleTests.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The scene, the input and the tutorial are one process-wide state, as in Unity.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One test a job of ../shared/JOBS.md, through the scene and the frames of example/.</summary>
public class JobTests
{
    /// <summary>
    /// Builds and starts at once; tests that must change a setting in between, such as WetFactor or
    /// the capture options, call Build and Start themselves.
    /// </summary>
    internal static Example Begin()
    {
        Example e = Example.Build();
        e.Start();
        return e;
    }

    internal static AudioSource Source(Example e, string clip)
    {
        // First throws InvalidOperationException when no source has that clip, so a missing clip
        // fails here rather than at an assertion.
        return e.Aircraft.GetComponentsInChildren<AudioSource>().First(s => s.clip.name == clip);
    }

    internal static GameObject Plane(Example e) { return e.Aircraft.gameObject; }

    [Fact]
    public void Fly_ThrottleSpeedsUpAndHoldsHeight_IdleAndPulledUpStalls()
    {
        Example e = Begin();
        Input.axes["Throttle"] = 1;
        e.Run(1);
        // Full input ramps the throttle rather than setting it: 0.5 after one second, the same
        // ramp that makes RuleTests' 1.2 s give 0.6.
        Assert.Equal(0.5f, e.Aircraft.Throttle, 2);
        e.Run(4);
        Assert.True(e.Aircraft.ForwardSpeed > 105 && e.Aircraft.Altitude >= 995.9f && e.Aircraft.IsAirborne);
        Assert.False(e.Aircraft.IsStalling);

        // Idle throttle with the nose pulled up must end in a stall after Run(8), with the
        // throttle at 0 and positive load.
        Input.axes["Throttle"] = -1;
        Input.axes["Pitch"] = -0.3f;
        e.Run(8);
        Assert.True(e.Aircraft.IsStalling);
        Assert.True(e.Aircraft.Throttle == 0 && e.Aircraft.GFactor > 0);
    }

    [Fact]
    public void KeyboardAxesReachTheController_SuspendedStopsInputButCounts()
    {
        Example e = Begin();
        Input.axes["Roll"] = 0.5f;
        Input.axes["Pitch"] = -0.4f;
        Input.axes["Yaw"] = 0.3f;
        Input.axes["Brakes"] = 1;
        e.Frame();
        Assert.Equal(new[] { 0.5f, -0.4f, 0.3f }, new[] { e.Aircraft.RollInput, e.Aircraft.PitchInput, e.Aircraft.YawInput });
        Assert.True(e.Aircraft.AirBrakes);

        // While Suspended the last inputs stay, so AirBrakes remains on with Brakes at 0, yet
        // FixedUpdatesCount still rises by one per frame.
        e.UserInput.Suspended = true;
        Input.axes["Brakes"] = 0;
        int count = e.UserInput.FixedUpdatesCount;
        e.Frame();
        Assert.True(e.Aircraft.AirBrakes);
        Assert.Equal(count + 1, e.UserInput.FixedUpdatesCount);
    }

    [Fact]
    public void TouchThrottleIsAbsolute_BrakeMessagesToggle_GearMessageIsOneRequest()
    {
        Example e = Begin();
        Useful.UseTouchControls = true;
        Input.axes["Throttle"] = 1;     // ignored in touch mode
        // The vector's y becomes the throttle itself, 0.3, not a rate of change.
        Plane(e).SendMessage("ReceiveThrottleInput", new Vector2(0, 0.3f));
        // Each brake message flips AirBrakes; the second one below turns them off.
        Plane(e).SendMessage("ReceiveBrakeInput");
        // One gear message is one request: the gear is up after Run(2) and Run(3) more shows no
        // second toggle.
        Plane(e).SendMessage("ReceiveGearInput");
        e.Run(2);
        Assert.Equal(0.3f, e.Aircraft.Throttle, 4);
        Assert.True(e.Aircraft.AirBrakes);
        Assert.False(e.Aircraft.GearDown);
        e.Run(3);
        Assert.False(e.Aircraft.GearDown);

        Plane(e).SendMessage("ReceiveBrakeInput");
        e.Frame();
        Assert.False(e.Aircraft.AirBrakes);
    }

    [Fact]
    public void GearRetractsForwardAndLowersBackward_ThroughTheClipEvent()
    {
        Example e = Begin();
        GameObject gearObject = Example.Find("GearObject");
        WheelCollider[] wheels = e.Aircraft.GetComponentsInChildren<WheelCollider>();
        // Held for one frame and released, so it counts as a single press.
        Input.axes["Gear"] = 1;
        e.Frame();
        Input.axes["Gear"] = 0;
        Assert.True(e.Aircraft.animation.isPlaying && e.Aircraft.GearDown);
        Assert.True(Source(e, "gearSound").isPlaying);
        // The retract must end within 1.6 s: gear up, every WheelCollider disabled and GearObject
        // hidden.
        e.Run(1.6f);
        Assert.False(e.Aircraft.GearDown);
        Assert.All(wheels, w => Assert.False(w.enabled));
        Assert.False(gearObject.activeSelf);

        Input.axes["Gear"] = 1;
        e.Frame();
        Input.axes["Gear"] = 0;
        // Lowering shows GearObject at once, but GearDown turns true only after the animation.
        Assert.True(gearObject.activeSelf && !e.Aircraft.GearDown);
        e.Run(1.6f);
        Assert.True(e.Aircraft.GearDown);
        Assert.All(wheels, w => Assert.True(w.enabled));

        // With the gear down, full brakes put 40 on the wheels; full yaw gives almost no steer
        // while moving but 0.8 at zero velocity, so steering must fall with speed.
        Input.axes["Brakes"] = 1;
        Input.axes["Yaw"] = 1;
        e.Frame();
        Assert.Equal(40f, wheels[0].brakeTorque);
        Assert.True(wheels[0].steerAngle < 0.001f);
        e.Aircraft.rigidbody.velocity = Vector3.zero;
        e.Frame();
        Assert.Equal(0.8f, wheels[0].steerAngle, 3);
    }

    [Fact]
    public void AirBrakesAddDrag_OnTheGroundTheReverserPushesBack()
    {
        Example e = Begin();
        // One frame first, so drag is the value without brakes.
        e.Frame();
        float drag = e.Aircraft.rigidbody.drag;
        Input.axes["Brakes"] = 1;
        e.Frame();
        Assert.True(e.Aircraft.rigidbody.drag > 2 * drag);

        // Brakes are still held from above: placed 5 m up and rolling at 20, the reverser must fix
        // thrust at 0.4, cut more than 0.03 of speed in 0.1 s and turn the Reverser part.
        e.Aircraft.transform.position = new Vector3(0, 5, 0);
        e.Aircraft.rigidbody.velocity = new Vector3(0, 0, 20);
        Transform reverser = Example.Find("Reverser").transform;
        e.Run(0.1f);
        Assert.Equal(0.4f, e.Aircraft.EngineThrust, 4);
        Assert.True(e.Aircraft.rigidbody.velocity.z < 19.97f);
        Assert.NotEqual(0f, reverser.localRotation.x);
    }

    [Fact]
    public void ControlSurfacesFollowInputs_PropellerSpinsFasterWithThrottle()
    {
        Example e = Begin();
        float idle = PropellerTurn(e);
        Transform flaps = Example.Find("Flaps").transform;
        Assert.Equal(0f, flaps.localEulerAngles.x);         // in above take-off speed
        Input.axes["Roll"] = 1;
        Input.axes["Pitch"] = 1;
        Input.axes["Yaw"] = 1;
        Input.axes["Brakes"] = 1;
        Input.axes["Throttle"] = 1;
        // localEulerAngles wraps to 0–360, so these 30° checks rely on each +1 input giving a
        // positive deflection; precision 0 rounds to whole degrees.
        e.Run(2);
        Assert.True(PropellerTurn(e) > idle + 60);
        Assert.Equal(30f, Example.Find("Aileron").transform.localEulerAngles.x, 0);
        Assert.Equal(30f, Example.Find("Elevator").transform.localEulerAngles.x, 0);
        Assert.Equal(30f, Example.Find("Rudder").transform.localEulerAngles.y, 0);
        Assert.Equal(30f, Example.Find("Airbrake").transform.localEulerAngles.x, 0);
        e.Aircraft.rigidbody.velocity = Vector3.zero;
        e.Run(1);
        Assert.Equal(30f, flaps.localEulerAngles.x, 0);    // out at a standstill
    }

    /// <summary>
    /// Angle turned in one Frame: between unit quaternions it is 2·acos|dot|; Abs counts q and -q
    /// as the same rotation, and Min keeps rounding above 1 from making Acos give NaN. Equal
    /// rotations give dot 1 and an angle of 0.
    /// </summary>
    private static float PropellerTurn(Example e)
    {
        Transform prop = Example.Find("Propeller").transform;
        Quaternion before = prop.localRotation;
        e.Frame();
        Quaternion after = prop.localRotation;
        float dot = before.x * after.x + before.y * after.y + before.z * after.z + before.w * after.w;
        return 2 * (float)Math.Acos(Math.Min(1, Math.Abs(dot))) * Mathf.Rad2Deg;
    }

    [Fact]
    public void StallWarningSpeaksAndTheAlarmLoopsThenFades()
    {
        Example e = Begin();
        // After one frame at 30 and a jump to 100, the test expects the stall voice within 0.5 s
        // and a looping alarm at 0.5 that fades over Run(2) and stops 0.6 s later.
        e.Aircraft.rigidbody.velocity = new Vector3(0, 0, 30);
        e.Frame();
        e.Aircraft.rigidbody.velocity = new Vector3(0, 0, 100);
        e.Run(0.5f);
        Assert.Equal("stallSound", e.Voice());
        AudioSource alarm = Source(e, "alarmSound");
        Assert.True(alarm.isPlaying && alarm.loop);
        Assert.Equal(0.5f, alarm.volume);
        e.Run(2);
        Assert.True(alarm.volume < 0.5f && alarm.isPlaying);
        e.Run(0.6f);
        Assert.False(alarm.isPlaying);
    }

    [Fact]
    public void EnginePitchFollowsThrust_WindFollowsAirspeed()
    {
        Example e = Begin();
        e.Frame();
        AudioSource engine = Source(e, "engineSound"), wind = Source(e, "windSound");
        // Pitch and volume follow thrust: 0.4 and 0.1 at idle, 2 and 0.5 after two seconds at full
        // throttle, five times as much each.
        Assert.Equal(0.4f, engine.pitch, 3);
        Assert.Equal(0.1f, engine.volume, 3);
        Assert.Equal(0.5f, wind.volume, 3);
        Assert.Equal(0f, engine.pan);                       // -99 is centred
        Input.axes["Throttle"] = 1;
        e.Run(2);
        Assert.Equal(2f, engine.pitch, 3);
        Assert.Equal(0.5f, engine.volume, 3);
        e.Aircraft.rigidbody.velocity = new Vector3(0, 0, 50);
        e.Frame();
        Assert.True(wind.volume < 0.3f && wind.pitch < 0.5f);
    }

    [Fact]
    public void CrashNamesWhatWasHitWithWhichPart_RunwayWheelsLand()
    {
        Example e = Begin();
        Input.axes["Throttle"] = 1;
        e.Run(2);
        // Layer 9 is Runway in the stub's table; a nose-wheel contact with it must not count as a
        // crash.
        var runway = new GameObject("Runway") { layer = LayerMask.NameToLayer("Runway") }.AddComponent<Collider>();
        var ground = Example.Find("Ground").GetComponent<Collider>();
        Plane(e).SendMessage("OnCollisionEnter", Hit(Example.Find("NoseWheel").GetComponent<Collider>(), runway));
        Assert.Null(e.Aircraft.Crashed);

        // The ground is passed as thisCollider and the wing as otherCollider, the reverse of the
        // runway contact, yet the message must still name both, so either order of the contact has
        // to work.
        Plane(e).SendMessage("OnCollisionEnter", Hit(ground, Example.Find("LeftWingCollider").GetComponent<Collider>()));
        Assert.Equal("You hit the ground with a wing!", e.Aircraft.Crashed);
        GameObject fire = Example.Find("WingFireL");
        Assert.True(fire.activeSelf && fire.GetComponent<ParticleSystem>().isPlaying);
        // A second after the crash the throttle must be at 0.5 and the voice systemFailureSound.
        e.Run(1);
        Assert.Equal(0.5f, e.Aircraft.Throttle, 2);
        Assert.Equal("systemFailureSound", e.Voice());
    }

    internal static Collision Hit(Collider thisCollider, Collider otherCollider)
    {
        // A Collision with a single ContactPoint, built by hand because the stub detects no
        // collisions.
        return new Collision { contacts = new[] { new ContactPoint { thisCollider = thisCollider, otherCollider = otherCollider } } };
    }

    [Fact]
    public void SystemFailureForcesRollAndYaw_ClearingItSpeaksTheRestoredVoice()
    {
        Example e = Begin();
        Input.axes["Throttle"] = 1;
        e.Run(2);
        // The failure must force YawInput to -0.2 and bring the throttle to 0.5 within Run(1).
        e.Aircraft.SystemFailure = true;
        e.Run(1);
        Assert.Equal(0.2f, e.Aircraft.YawInput * -1, 4);
        Assert.Equal(0.5f, e.Aircraft.Throttle, 2);
        Assert.Equal("systemFailureSound", e.Voice());
        // Clearing starts systemRestoredSound at once, before any frame; after 3.2 s Voice reports
        // "-", no voice.
        e.Aircraft.SystemFailure = false;
        Assert.True(Source(e, "systemRestoredSound").isPlaying);
        e.Run(3.2f);
        Assert.Equal("-", e.Voice());
    }

    [Fact]
    public void CrossWindPushesSideways_WetRunwayLowersWheelFriction()
    {
        // Built without Start so WetFactor is set when Start runs.
        Example e = Example.Build();
        e.Aircraft.WetFactor = 0.3f;
        e.Start();
        WheelCollider wheel = e.Aircraft.GetComponentsInChildren<WheelCollider>()[0];
        // From the stub's starting stiffness of 1, a WetFactor of 0.3 must leave forward friction
        // at 0.7 and sideways at 0.14.
        Assert.Equal(0.7f, wheel.forwardFriction.stiffness, 4);
        Assert.Equal(0.14f, wheel.sidewaysFriction.stiffness, 4);

        e.Aircraft.WindForce = new Vector3(5, 0, 0);
        e.Run(1);
        Assert.True(e.Aircraft.transform.position.x > 1);
    }

    [Fact]
    public void TutorialAdvancesOnlyInOrderThroughItsCallers()
    {
        Example e = Begin();
        Useful.UseTouchControls = true;
        Plane(e).SendMessage("ReceiveGearInput");     // not the first step: nothing
        e.Frame();
        Assert.DoesNotContain(e.Tutorial.Hints, h => h.activeSelf);

        Plane(e).SendMessage("ReceiveThrottleInput", new Vector2(0, 0.8f));
        Assert.Equal(new[] { "SpeedCheck" }, Shown(e));
        e.Frame();                                        // faster than 89 m/s
        Assert.Equal(new[] { "JoystickPull" }, Shown(e));
        // These four messages complete their steps in order without a frame between them.
        Plane(e).SendMessage("ReceiveRollPitchInput", new Vector2(0, -0.5f));
        Plane(e).SendMessage("ReceiveGearInput");
        Plane(e).SendMessage("ReceiveThrottleInput", new Vector2(0, 0.2f));
        Plane(e).SendMessage("ReceiveBrakeInput");
        Assert.Equal(new[] { "SpeedCheckLanding" }, Shown(e));
        e.Frame();                                        // slower than 115 m/s
        Assert.Equal(new[] { "LandingGear" }, Shown(e));
    }

    private static string[] Shown(Example e)
    {
        // Names of the active hints in Hints order; empty when none is shown.
        return e.Tutorial.Hints.Where(h => h.activeSelf).Select(h => h.name).ToArray();
    }

    /// <summary>
    /// Gets the Camera through the follower's MoveNotify; CameraMoved is reached only by the name
    /// given in FunctionName.
    /// </summary>
    private class CameraReceiver : MonoBehaviour
    {
        public Camera Received;

        private void CameraMoved(Camera camera) { Received = camera; }
    }

    [Fact]
    public void ChaseCameraFollowsTracksAndCircles()
    {
        Example e = Begin();
        var receiver = new GameObject("Receiver").AddComponent<CameraReceiver>();
        e.Follow.MoveNotify = new[] { new SmoothFollow.CamMoveNotify { Receiver = receiver.gameObject, FunctionName = "CameraMoved" } };
        Transform cam = e.Follow.transform, plane = e.Aircraft.transform;
        e.Run(0.1f);
        Assert.Same(cam.GetComponent<Camera>(), receiver.Received);
        // After 0.1 s the camera sits 6 behind and 0.8 above the plane, the offsets that the later
        // checks build on.
        Assert.Equal(plane.position.z - 6, cam.position.z, 1);
        Assert.Equal(plane.position.y + 0.8f, cam.position.y, 1);

        plane.position += new Vector3(0, 3, 0);             // climbing 150 m/s
        // 3 m in one frame at 150 m/s means a 0.02 s frame; the camera must lag more than 5 m
        // below.
        e.Frame();
        Assert.True(cam.position.y < plane.position.y - 5);

        e.Checkpoint.transform.position = plane.position + new Vector3(3000, 0, 0);
        e.Follow.SetTrackOther(e.Checkpoint.transform);
        e.Run(0.5f);
        float halfway = cam.position.x - plane.position.x;
        Assert.True(halfway < 0 && halfway > -5.5f);
        // Once settled, the 6 m offset tilts 20° toward the target: 6·cos 20° ≈ 5.64 along x and
        // 6·sin 20° ≈ 2.05 above.
        e.Run(1.6f);
        Assert.Equal(-5.6f, cam.position.x - plane.position.x, 1);  // cos 20° of the distance
        Assert.Equal(2.05f, cam.position.y - plane.position.y, 0.01f);  // looking down 20°
        e.Follow.SetTrackOther(null);
        e.Frame();
        Assert.Equal(0.8f, cam.position.y - plane.position.y, 1);

        Transform still = e.Checkpoint.transform;
        // Circling a still target must keep the distance and turn the horizontal offset by 10°
        // over Run(1).
        e.Follow.Target = still;
        e.Follow.AutoRotateAroundTarget = true;
        e.Frame();
        Vector3 before = cam.position - still.position;
        e.Run(1);
        Vector3 after = cam.position - still.position;
        Assert.Equal(before.magnitude, after.magnitude, 1);
        Assert.Equal(10f, Mathf.Rad2Deg * (float)Math.Acos(Vector3.Dot(Useful.GetPlanarVector(before, true), Useful.GetPlanarVector(after, true))), 1);
    }

    [Fact]
    public void CheckpointGrowsSpinsThenShrinks_ResetRestoresIt()
    {
        Example e = Begin();
        FlightCheckpoint c = e.Checkpoint;
        // With true the checkpoint resets, putting the inner ring at 0.55 scale.
        c.SetNextState(true);
        Assert.Equal(0.55f, c.InnerRing.localScale.x, 3);
        c.SetNextState();
        // The inner ring grows from 0.55 to 1 in about 1.3 s, then the rings spin 45° a second in
        // opposite directions: 360 - outer - 45 is the outer angle mirrored.
        e.Run(0.6f);
        Assert.InRange(c.InnerRing.localScale.x, 0.7f, 0.85f);
        e.Run(0.7f);
        Assert.Equal(1f, c.InnerRing.localScale.x, 2);
        float outer = c.OuterRing.localEulerAngles.z;
        e.Run(1);
        Assert.Equal(outer + 45, c.OuterRing.localEulerAngles.z, 1);
        Assert.Equal(360 - outer - 45, c.InnerRing.localEulerAngles.z, 1);

        // Full scale is held for 0.9 s, then the checkpoint shrinks to 0 by 2.4 s.
        c.SetNextState();
        e.Run(0.9f);
        Assert.Equal(1f, c.transform.localScale.x);
        e.Run(1.5f);
        Assert.Equal(0f, c.transform.localScale.x);
        c.SetNextState();                                 // Disabled is final
        e.Run(0.5f);
        Assert.Equal(0f, c.transform.localScale.x);

        // Reset after Disabled restores scale (1, 1, 1.01) and the outer ring's angle of 0.
        c.SetNextState(true);
        Assert.Equal(new Vector3(1, 1, 1.01f), c.transform.localScale);
        Assert.Equal(0f, c.OuterRing.localEulerAngles.z);
    }

    [Fact]
    public void ThunderPlaysByDistanceAndSide_ThenRemovesItself()
    {
        Example e = Begin();
        var thunder = new GameObject("Thunder").AddComponent<Thunder>();
        // 88200 samples at 44100 Hz is a 2 s clip; at pitch 0.5 it plays 4 s, between the 3.9 s
        // and 4.1 s checks below.
        var sound = new TimeWeatherManager.ThunderSound { Clip = AudioClip.Create("thunder", 88200, 1, 44100, false), Volume = 0.8f, Dist = 1, Side = 0 };
        thunder.SetSound(sound, 3, 2);
        AudioSource source = thunder.GetComponent<AudioSource>();
        Assert.True(source.isPlaying);
        Assert.Equal(new[] { 0.4f, 0.5f, 0.5f }, new[] { source.volume, source.pitch, source.pan });
        e.Run(3.9f);
        Assert.Contains(thunder.gameObject, Object.FindObjectsOfType<GameObject>());
        e.Run(0.2f);
        Assert.DoesNotContain(thunder.gameObject, Object.FindObjectsOfType<GameObject>());
        Assert.Null(thunder.GetComponent<AudioSource>());
    }

    [Fact]
    public void CaptureCameraDarkensAtStart_CSaves_VRestores()
    {
        Example e = Example.Build();
        CaptureCamera capture = e.Follow.GetComponent<CaptureCamera>();
        capture.WhiteAmbient = true;
        // A unique temp name so runs can't overwrite each other's capture; the png is deleted
        // after the check.
        capture.FileName = Path.Combine(Path.GetTempPath(), "capture-" + Guid.NewGuid());
        // Read before Start, so V is checked against the ambient from before WhiteAmbient.
        Color ambient = RenderSettings.ambientLight;
        e.Start();
        Assert.False(capture.MainLight.enabled || capture.AuxLight.enabled);
        Assert.Equal(Color.white, RenderSettings.ambientLight);

        Input.keysDown.Add(KeyCode.C);
        e.Frame();
        Assert.True(File.Exists(capture.FileName + ".png"));
        File.Delete(capture.FileName + ".png");
        Input.keysDown.Add(KeyCode.V);
        e.Frame();
        Assert.True(capture.MainLight.enabled && capture.AuxLight.enabled);
        Assert.Equal(ambient, RenderSettings.ambientLight);
    }

    [Fact]
    public void CamUITakesTheUICameraAndItsSizes()
    {
        // Build alone, without Start, must already set CamUI's sizes.
        Example.Build();
        Assert.Equal(Example.Find("UICamera"), CamUI.Camera.gameObject);
        Assert.Equal(new[] { 5f, 10f }, new[] { CamUI.HalfHeight, CamUI.Height });
        // HalfWidth is HalfHeight × 16/9: 5 × 1.7778 = 8.889, and Width doubles it to 17.778.
        Assert.Equal(8.889f, CamUI.HalfWidth, 3);
        Assert.Equal(17.778f, CamUI.Width, 3);
    }
}
