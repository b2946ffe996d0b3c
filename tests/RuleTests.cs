/*
 * Xunit tests of the rules the jobs rest on: inspector speeds turned from km/h into m/s at Start,
 * the conditions under which the reverser takes the thrust, auto-level only on axes at exactly
 * zero, the impact probe's warning chosen by the layer ahead, crash messages naming the part and
 * what was hit, the spacing of voice warnings, and the tutorial's order. They reuse JobTests'
 * helpers and the layer numbers of the stub's LayerMask table.
 */
using UnityEngine;
using Xunit;

/// <summary>The rules that the jobs rest on, through the example's scene and frames.</summary>
public class RuleTests
{
    [Fact]
    public void InspectorSpeedsAreKmhUntilStartThenMs()
    {
        Example e = Example.Build();
        // 420 is the inspector value in km/h; Start turns it into 420 / 3.6 = 116.67 m/s. Likewise
        // 277.78 m/s is 1000 km/h, which must give a vibration factor of 0.5 and
        // speedCriticalSound.
        Assert.Equal(420f, e.Aircraft.GearUpWarningSpeed, 2);
        e.Start();
        Assert.Equal(116.67f, e.Aircraft.GearUpWarningSpeed, 2);
        e.Aircraft.rigidbody.velocity = new Vector3(0, 0, 277.78f);
        e.Frame();
        Assert.Equal(0.5f, e.Aircraft.VibrationFactor, 2);
        e.Run(0.3f);
        Assert.Equal("speedCriticalSound", e.Voice());
    }

    [Theory]
    [InlineData(true, true, 20, 0, 1, true)]
    [InlineData(false, true, 20, 0, 1, false)]      // no brakes
    [InlineData(true, false, 20, 0, 1, false)]      // gear up
    [InlineData(true, true, 80, 0, 1, false)]       // faster than take-off speed
    [InlineData(true, true, 20, 1.2f, 1, false)]    // throttle 0.6
    [InlineData(true, true, 20, 0, 3, false)]       // 2 m or more above the ground
    public void ReverserNeedsBrakesGearDownSlowLowThrottleAndTheGround(bool brakes, bool gearDown, float speed, float throttleSeconds, float height, bool reverser)
    {
        Example e = JobTests.Begin();
        Input.axes["Throttle"] = 1;
        // The throttle ramps at 0.5 a second, so 1.2 s gives 0.6 and 0 leaves it idle.
        e.Run(throttleSeconds);
        Input.axes["Throttle"] = 0;
        Input.axes["Brakes"] = brakes ? 1 : 0;
        if (!gearDown)
            JobTests.Plane(e).SendMessage("Gear", 0f);
        // The plane is placed at 4 + height: 5 for height 1, 7 for height 3.
        e.Aircraft.transform.position = new Vector3(0, 4 + height, 0);
        e.Aircraft.rigidbody.velocity = new Vector3(0, 0, speed);
        e.Run(0.04f);
        // With the reverser, thrust is fixed at 0.4; without it, thrust is Throttle × 4, so 0.6
        // gives 2.4.
        Assert.Equal(reverser ? 0.4f : e.Aircraft.Throttle * 4, e.Aircraft.EngineThrust, 4);
    }

    [Fact]
    public void AutoLevelActsOnlyOnAnAxisWhoseInputIsExactlyZero()
    {
        Example e = JobTests.Begin();
        e.Aircraft.transform.rotation = Quaternion.Euler(0, 0, 30);
        e.Frame();
        Assert.Equal(0.0524f, Mathf.Abs(e.Aircraft.RollInput), 3);
        Assert.Equal(-0.125f, e.Aircraft.PitchInput, 2);
        // Inputs of just 0.01 must pass through unchanged, with no auto-level added.
        Input.axes["Roll"] = 0.01f;
        Input.axes["Pitch"] = 0.01f;
        e.Frame();
        Assert.Equal(0.01f, e.Aircraft.RollInput);
        Assert.Equal(0.01f, e.Aircraft.PitchInput);
    }

    [Theory]
    [InlineData(8, true, 100, "pullUpSound")]       // terrain
    [InlineData(4, true, 100, "pullUpSound")]       // water
    [InlineData(9, true, 100, "-")]                 // runway, safe to land
    [InlineData(9, false, 100, "pullUpSound")]      // runway, gear up
    [InlineData(9, true, 150, "pullUpSound")]       // runway, too fast
    [InlineData(0, true, 100, "warningSound")]      // another object
    public void ImpactProbeWarnsByWhatLiesAhead(int layer, bool gearDown, float speed, string voice)
    {
        Example e = JobTests.Begin();
        // The ground plane of the stub's casts takes the layer under test; the plane, 150 m up
        // with its nose 45° down, flies toward it.
        Example.Find("Ground").layer = layer;
        if (!gearDown)
            JobTests.Plane(e).SendMessage("Gear", 0f);
        e.Aircraft.transform.position = new Vector3(0, 150, 0);
        e.Aircraft.transform.rotation = Quaternion.Euler(45, 0, 0);
        e.Aircraft.rigidbody.velocity = e.Aircraft.transform.forward * speed;
        e.Run(0.5f);
        Assert.Equal(voice, e.Voice());
    }

    [Theory]
    [InlineData("RightWingCollider", 4, "You hit the water with a wing!")]
    [InlineData("BackFuselageCollider", 9, "You hit the runway with the back fuselage!")]
    [InlineData("Fuselage", 0, "You hit an object with the fuselage!")]
    [InlineData("NoseWheel", 8, "You hit the ground with the landing gear!")]
    public void CrashNamesThePartAndWhatItHit(string part, int layer, string crashed)
    {
        Example e = JobTests.Begin();
        // Each row pairs a part with the layer of what it hit: 4 water, 9 runway, 0 an object, 8
        // ground.
        var other = new GameObject("Other") { layer = layer }.AddComponent<Collider>();
        JobTests.Plane(e).SendMessage("OnCollisionEnter", JobTests.Hit(Example.Find(part).GetComponent<Collider>(), other));
        Assert.Equal(crashed, e.Aircraft.Crashed);
    }

    [Fact]
    public void OneWarningPerWindow_RestoredWaitsForTheWindowToEnd()
    {
        Example e = JobTests.Begin();
        // The same 30 then 100 m/s step as the stall job gives a warning first, so the failure
        // voice must wait: silent at 1.5 s, playing by 2.1 s.
        e.Aircraft.rigidbody.velocity = new Vector3(0, 0, 30);
        e.Frame();
        e.Aircraft.rigidbody.velocity = new Vector3(0, 0, 100);
        e.Aircraft.SystemFailure = true;
        e.Run(1.5f);
        AudioSource failure = JobTests.Source(e, "systemFailureSound");
        Assert.False(failure.isPlaying);
        e.Run(0.6f);
        Assert.True(failure.isPlaying);

        e.Aircraft.SystemFailure = false;
        AudioSource restored = JobTests.Source(e, "systemRestoredSound");
        // After clearing, systemRestoredSound must be playing by 2.8 s and stopped by 3.2 s.
        e.Run(2.8f);
        Assert.True(restored.isPlaying);
        e.Run(0.4f);
        Assert.False(restored.isPlaying);
    }

    [Fact]
    public void TutorialSkipsNoStepAndRepeatsNone()
    {
        Example e = JobTests.Begin();
        e.Tutorial.SetTutorialState(Tutorial.TutorialSteps.SpeedCheck);
        // Skipping to TakeoffGear and repeating SpeedCheck must change nothing, leaving hint 0 on;
        // only JoystickPull then moves on to hint 1.
        e.Tutorial.SetTutorialState(Tutorial.TutorialSteps.TakeoffGear);
        e.Tutorial.SetTutorialState(Tutorial.TutorialSteps.SpeedCheck);
        Assert.True(e.Tutorial.Hints[0].activeSelf);
        e.Tutorial.SetTutorialState(Tutorial.TutorialSteps.JoystickPull);
        Assert.False(e.Tutorial.Hints[0].activeSelf);
        Assert.True(e.Tutorial.Hints[1].activeSelf);
        Assert.False(e.Tutorial.Hints[2].activeSelf);
    }
}
