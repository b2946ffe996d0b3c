/*
 * Passes player controls to AircraftController.Move once per physics step. Keyboard or gamepad
 * axes are read every step. In touch mode, the Receive methods store values that persist until the
 * next touch input, and several of them also advance the Tutorial.
 */
using UnityEngine;

[RequireComponent(typeof(AircraftController))]
public class AircraftUserInput : MonoBehaviour
{
    private AircraftController aircraftCtrl;
    private float roll, pitch, yaw, throttle;
    private bool airBrakes, gear;

    [HideInInspector] public bool Suspended = true;

    public int FixedUpdatesCount { get; private set; }

    private void Start()
    {
        aircraftCtrl = GetComponent<AircraftController>();
    }

    private void FixedUpdate()
    {
        // The count is taken before the Suspended check, so it includes every physics step,
        // suspended or not.
        FixedUpdatesCount++;

        if (Suspended)
            return;

        float dt = Time.fixedDeltaTime;

        bool useTouchInput;

        if (Useful.UseTouchControls)
        {
            useTouchInput = true;
        }
        else
        {
            roll = Input.GetAxis("Roll");
            pitch = Input.GetAxis("Pitch");
            yaw = Input.GetAxis("Yaw");
            throttle = Input.GetAxis("Throttle");
            gear = Input.GetAxis("Gear") > 0;
            airBrakes = Input.GetAxis("Brakes") != 0;

            useTouchInput = false;
        }

        aircraftCtrl.Move(dt, roll, pitch, yaw, throttle, useTouchInput, airBrakes, gear);

        // Gear is a one-step pulse: a press reaches Move once and is then cleared.
        gear = false;
    }

    private void ReceiveRollPitchInput(Vector2 input)
    {
        roll = input.x;
        pitch = input.y;

        if( pitch < -0.1f )
		{
			Tutorial.instance.SetTutorialState(Tutorial.TutorialSteps.TakeoffGear);
		}
    }

    private void ReceiveThrottleInput(Vector2 input)
    {
        throttle = input.y;

        if (throttle > 0.5f)
        {
            Tutorial.instance.SetTutorialState(Tutorial.TutorialSteps.SpeedCheck);
        }

        // A throttle of exactly 0.5 triggers neither tutorial step.
        if (throttle < 0.5f)
        {
            Tutorial.instance.SetTutorialState(Tutorial.TutorialSteps.AirBrakesOn);
        }
    }

    private void ReceiveYawInput(Vector2 input)
    {
        yaw = input.x;
    }

    private void ReceiveGearInput()
    {
        gear = true;
        Tutorial.instance.SetTutorialState(Tutorial.TutorialSteps.ReduceHeight);  
    }

    private void ReceiveBrakeInput()
    {
        // Touch brakes toggle on each press, while the axis path sets them from the current axis
        // value.
        airBrakes = !airBrakes;

        if (airBrakes)
        {
            Tutorial.instance.SetTutorialState(Tutorial.TutorialSteps.SpeedCheckLanding);
        }
    }
}
