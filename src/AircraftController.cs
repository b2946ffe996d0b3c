/*
 * Flies an arcade-style aircraft on a Unity Rigidbody. A caller passes stick, throttle, airbrake
 * and gear inputs to Move each physics step, and Move runs a fixed chain of private steps: speed
 * and throttle, attitude angles, drag, velocity alignment, auto-levelling, forces, torques,
 * altitude, gear, animated parts, warnings and G load. The steps share state through the read-only
 * properties such as ForwardSpeed, GroundDist, Throttle and the Input values, so their order
 * matters. Move relies on Start having run, because Start converts the Inspector speeds and angles
 * and caches the rest pose of each control surface. Collision callbacks set Crashed to a message;
 * after that Move forces idle throttle and airbrakes and stops applying thrust and lift.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class AircraftController : MonoBehaviour
{
    [System.Serializable]
    public class ControlSurface
    {
        /// <summary>
        /// Picks which aircraft value UpdateControlSurfaces passes to Rotate for this surface.
        /// </summary>
        public enum TypeSurf
        {
            Flaps,
            Aileron,
            Rudder,
            Elevator,
            Airbrake,
            Reverser
        }

        /// <summary>
        /// Local axis about which Rotate turns the surface by Angle times input.
        /// </summary>
        public enum TypeAxis
        {
            X,
            Y,
            Z
        }

        public TypeSurf Surface;
        public Transform Trans;
        public TypeAxis Axis;
        /// <summary>
        /// Deflection in degrees at input 1; input -1 deflects the same amount the other way.
        /// </summary>
        public float Angle;
        /// <summary>
        /// Local position the part reaches at input 1. Leaving it at the zero vector turns off
        /// translation, so a part cannot be deployed to exactly the local origin.
        /// </summary>
        public Vector3 DeployedPos = Vector3.zero;
        /// <summary>
        /// Captured in Start; Rotate builds every deflection on top of this rest pose.
        /// </summary>
        [HideInInspector]
        public Quaternion DefaultLocalRotation;
        [HideInInspector]
        public Vector3 DefaultLocalPosition;


        /// <summary>
        /// Slerp fraction per second. With dt 0.02 each call closes 10% of the remaining angle, so
        /// surfaces ease toward their target instead of snapping.
        /// </summary>
        private static readonly float Smoothing = 5f;

        /// <summary>
        /// Example: Angle 20, Axis Y, input -0.5 aims at -10° about local Y relative to the rest
        /// pose.
        /// </summary>
        public void Rotate(float dt, float input)
        {
            float val = Angle * input;
            Quaternion rot;
            if (Axis == TypeAxis.X)
            {
                rot = Quaternion.Euler(val, 0f, 0f);
            }
            else if (Axis == TypeAxis.Y)
            {
                rot = Quaternion.Euler(0f, val, 0f);
            }
            else
            {
                rot = Quaternion.Euler(0f, 0f, val);
            }
            // The rest pose is on the left, so the deflection is applied in the surface's own rest
            // frame.
            rot = DefaultLocalRotation * rot;
            Trans.localRotation = Quaternion.Slerp(Trans.localRotation, rot, Smoothing * dt);

            if (DeployedPos != Vector3.zero)
            {
                // Position is set at once, with no smoothing, by linear interpolation. Input 0.5
                // puts the part halfway to DeployedPos, and a negative input moves it past the
                // rest position the other way.
                Trans.localPosition = DefaultLocalPosition + input * (DeployedPos - DefaultLocalPosition);
            }
        }
    }

    [System.Serializable]
    public class Propeller
    {
        public enum Spin
        {
            CW,
            CCW
        }

        public Transform Trans;
        public float StartSequenceTime;
        /// <summary>
        /// UpdatePropellers turns CCW propellers about local forward and CW ones about local back.
        /// </summary>
        public Spin SpinDir;
    }

    [System.Serializable]
    public class ParticlesGenerators
    {
        /// <summary>
        /// EmitParticles starts every generator whose EmitSituation matches the requested value.
        /// </summary>
        public enum Situation
        {
            Explosion,
            WingFireL,
            WingFireR,
            WheelSmokeL,
            WheelSmokeR,
            WingCondensL,
            WingCondensR,
            Jet,
            Afterburner
        }

        public Situation EmitSituation;
        public ParticleSystem ParticleSys;
    }

    /// <summary>
    /// Name of a method sent with SendMessage each time a gear animation starts; an empty name
    /// sends nothing.
    /// </summary>
    [SerializeField]
    private string gearCallbackFunction;
    /// <summary>
    /// Enabled before the gear extends, and disabled once the gear is up and its animation has
    /// finished.
    /// </summary>
    [SerializeField]
    private GameObject gearParentObject = null;
    /// <summary>
    /// A value of 1 or less uses takeOffSpeed as the full-lift speed and a constant alignment rate.
    /// Higher values derive fullLiftSpeed in Start and weaken alignment while the gear is down.
    /// </summary>
    [SerializeField]
    private int simPhysVersion = 1;
    /// <summary>
    /// Also sets the drag coefficient in Start, so top speed follows from this value together with
    /// maxSpeed.
    /// </summary>
    [SerializeField]
    private float maxEngineThrust = 4f;
    /// <summary>
    /// maxSpeed, takeOffSpeed, stallSpeed and criticalSpeed are entered in km/h. Start divides each
    /// by 3.6 once, so 900 becomes 250 m/s.
    /// </summary>
    [SerializeField]
    private float maxSpeed = 900f;
    [SerializeField]
    private float takeOffSpeed = 280f;
    /// <summary>
    /// Lift begins to ramp in above this speed. Below it, and more than 4 above the ground,
    /// IsStalling is true.
    /// </summary>
    [SerializeField]
    private float stallSpeed = 180f;
    /// <summary>
    /// VibrationFactor ramps from 0 at maxSpeed to 1 at this speed.
    /// </summary>
    [SerializeField]
    private float criticalSpeed = 1100f;
    /// <summary>
    /// Thrust and lift fade linearly over the last 1000 units below this height and are zero at or
    /// above it.
    /// </summary>
    [SerializeField]
    private float maxAltitude = 8000f;
    [SerializeField]
    private float rollEffect = 1.5f;
    [SerializeField]
    private float pitchEffect = 1.5f;
    [SerializeField]
    private float yawEffect = 1f;
    /// <summary>
    /// Sets how strongly velocity is pulled onto the nose direction and the nose onto the velocity.
    /// </summary>
    [SerializeField]
    private float aerodynamicEffect = 0.03f;
    /// <summary>
    /// Yaw torque in proportion to the sine of the roll angle, so banking turns the aircraft.
    /// </summary>
    [SerializeField]
    private float bankedTurnEffect = 0.5f;
    /// <summary>
    /// With no pitch input, pitch input is lowered by sin²(roll) times this value.
    /// </summary>
    [SerializeField]
    private float autoTurnPitch = 0.5f;
    /// <summary>
    /// When the roll input is exactly zero, RollInput becomes -RollAngle (in radians) times this
    /// value.
    /// </summary>
    [SerializeField]
    private float autoRollLevel = 0.1f;
    [SerializeField]
    private float autoPitchLevel = 0.1f;
    /// <summary>
    /// Entered in degrees; Start converts it to radians.
    /// </summary>
    [SerializeField]
    private float autoPitchMaxAngle = 10f;
    [SerializeField]
    private WheelCollider steerableWheel;
    [SerializeField]
    private float airBrakesEffect = 20f;
    /// <summary>
    /// Throttle change per second, as a fraction of full throttle.
    /// </summary>
    [SerializeField]
    private float throttleChangeSpeed = 0.5f;
    /// <summary>
    /// Share of maxEngineThrust applied backward while the reverser is engaged.
    /// </summary>
    [Range(0f, 0.5f), SerializeField]
    private float reverserPercentage = 0.1f;
    /// <summary>
    /// Height of the pivot above the wheels. It is subtracted from altitude and from the ground
    /// raycast distance, and it is the radius of the impact SphereCast.
    /// </summary>
    [SerializeField]
    private float groundClearance = 4f;
    /// <summary>
    /// Brake torque set on each wheel while airbrakes are on.
    /// </summary>
    [SerializeField]
    private float gearBrakesEffect = 40f;
    [SerializeField]
    private float gearAddedDragFactor = 6f;
    /// <summary>
    /// Lets terrain count as a landing surface for the impact warning. It also lets wheel contacts
    /// with any layer except water pass without a crash.
    /// </summary>
    [SerializeField]
    private bool allowAllWheelCollisions = false;
    /// <summary>
    /// CheckCrashed compares a contact collider's parent with this transform to tell which side of
    /// the contact is this aircraft.
    /// </summary>
    [SerializeField]
    private Transform ParentColliders;
    [SerializeField]
    private Collider BackFuselageCollider;
    [SerializeField]
    private Collider LeftWingCollider;
    [SerializeField]
    private Collider RightWingCollider;
    /// <summary>
    /// A ground hit predicted within this many seconds triggers a warning.
    /// </summary>
    [SerializeField]
    private float warningGroundImpactTime = 3f;
    [SerializeField]
    private Useful.EventReceivers[] warningEventReceivers;
    /// <summary>
    /// Vibration phase rate in radians per second; 20π gives 10 cycles per second.
    /// </summary>
    [SerializeField]
    private float frequencyVibration = 20f * Mathf.PI;
    [SerializeField]
    private float amplitudeVibration = 1000f;
    /// <summary>
    /// Propeller speed is interpolated between this value and propFullRPM by Throttle.
    /// </summary>
    [SerializeField]
    private float propIdleRPM = 900f;
    [SerializeField]
    private float propFullRPM = 1500f;

    [SerializeField]
    private ControlSurface[] controlSurfaces;
    [SerializeField]
    private Propeller[] propellers;
    [SerializeField]
    private ParticlesGenerators[] particlesGenerators;

    public float Altitude { get; private set; }
    public float GroundDist { get; private set; }
    public float Throttle { get; private set; }
    public bool AirBrakes { get; private set; }
    public float ForwardSpeed { get; private set; }
    /// <summary>
    /// In m/s after Start: 280 km/h is about 77.8 m/s, so the warning speed is about 116.7 m/s.
    /// </summary>
    public float GearUpWarningSpeed { get { return takeOffSpeed * 1.5f; } }
    public bool IsGrounded { get; private set; }   // Any wheel grounded
    public bool IsAirborne
    {
        get { return GroundDist > 2f || ForwardSpeed >= takeOffSpeed; } // Leeway values for ground effect
    }
    public bool IsStalling
    {
        get { return GroundDist > 4f && ForwardSpeed < stallSpeed; }    // Leeway values for ground effect
    }

    public float EngineThrust { get; private set; }
    public float MaxEngineThrust { get { return maxEngineThrust; } }
    public float GroundClearance { get { return groundClearance; } }
    
    public float RollAngle { get; private set; }
    public float PitchAngle { get; private set; }
    public float RollInput { get; private set; }
    public float PitchInput { get; private set; }
    public float YawInput { get; private set; }
    public float ThrottleInput { get; private set; }
    public bool GearDown { get; private set; }
    public string Crashed { get; private set; }     // Contain the cause if crashed, otherwise null
    public Useful.EventReceivers[] WarningReceivers { get { return warningEventReceivers; } }
    /// <summary>
    /// Change in velocity over one step, divided by dt·g. It is set by CalculateGFactor.
    /// </summary>
    public float GFactor { get; private set; }

    /// <summary>
    /// Write-only. While true, Move replaces pilot input with fixed values and CheckForEmergencies
    /// sends SystemFailure every step.
    /// </summary>
    public bool SystemFailure
    {
        set
        {
            systemFailure = value;
            // Clearing the failure sends SystemRestored.
            SendWarningEventMessage(value ? AircraftSounds.WarnType.SystemFailure : AircraftSounds.WarnType.SystemRestored);
        }
    }
    /// <summary>
    /// Only the part of the wind along the aircraft's right axis is applied, and only when
    /// airborne.
    /// </summary>
    public Vector3 WindForce { get; set; }
    /// <summary>
    /// Read only in Start, so it must be set before Start to affect wheel friction. Example: 0.5
    /// gives forward stiffness 0.5 and sideways stiffness 0.1.
    /// </summary>
    public float WetFactor { get; set; }
    /// <summary>
    /// Example: maxSpeed 250 m/s, criticalSpeed about 305.6 m/s, speed 278 m/s gives about 0.5. It
    /// is 0 at or below maxSpeed.
    /// </summary>
    public float VibrationFactor { get { return Mathf.InverseLerp(maxSpeed, criticalSpeed, ForwardSpeed); } }

    private float originalDrag;
    private float originalAngularDrag;
    private float fullLiftSpeed;
    private float bankedTurnAmount;
    /// <summary>
    /// 1 while reverse thrust is engaged. It flips the sign of the thrust and drives the Reverser
    /// surfaces.
    /// </summary>
    private int reverserState;

    private WheelCollider[] wheelColliders;
    private int layerMask;
    private int terrainLayer;
    private int waterLayer;
    private int runwayLayer;
    /// <summary>
    /// Limits the OnCollisionStay checks; it counts down in CheckForEmergencies.
    /// </summary>
    private float verifyContactPointsTime;
    private float checkGroundImpactTime;
    /// <summary>
    /// Velocity from the previous Move, used by CalculateGFactor.
    /// </summary>
    private Vector3 prevVelo = Vector3.zero;
    private bool systemFailure = false;
    /// <summary>
    /// Vibration phase, kept in the range 0 to 2π.
    /// </summary>
    private float vibration;

    private const float VerifyContactPointsRepeatTime = 0.1f;
    public const float CheckImpactRepeatTime = 1f;
    /// <summary>
    /// 1 rpm equals 6° per second.
    /// </summary>
    private const float RPMtoDegPerSec = 360f / 60f;


    private void Start()
    {
        maxSpeed /= 3.6f;
        takeOffSpeed /= 3.6f;
        stallSpeed /= 3.6f;
        criticalSpeed /= 3.6f;
        autoPitchMaxAngle *= Mathf.Deg2Rad;

        rigidbody.centerOfMass = Vector3.zero;      // avoid bad values in the Inspector!
        // Chosen so that drag times speed equals maxEngineThrust at maxSpeed with no extra drag.
        // Example: 4 / 250³ ≈ 2.56e-7.
        originalDrag = maxEngineThrust / Mathf.Pow(maxSpeed, 3);
        originalAngularDrag = rigidbody.angularDrag;

        // Example for versions above 1: g 9.81, thrust 4, takeOff 77.8 m/s. 4·sin20° ≈ 1.37, so
        // fullLift ≈ 9.81·77.8/8.44 ≈ 90 m/s. The Min caps fullLiftSpeed at twice takeOffSpeed.
        if (simPhysVersion <= 1)
        {
            fullLiftSpeed = takeOffSpeed;
        }
        else
        {
            var g = Physics.gravity.magnitude;
            fullLiftSpeed = g*takeOffSpeed / (g - Mathf.Min(g*0.5f, maxEngineThrust * Mathf.Sin(20f * Mathf.Deg2Rad)));
        }

        wheelColliders = GetComponentsInChildren<WheelCollider>();
        // A WetFactor of zero leaves the wheel friction as authored.
        if (WetFactor != 0f)
        {
            var val = 1f - WetFactor;
            var sideVal = val*0.2f;
            foreach (var wheelCollider in wheelColliders)
            {
                WheelFrictionCurve fFriction = wheelCollider.forwardFriction;
                fFriction.stiffness = val;
                wheelCollider.forwardFriction = fFriction;
                WheelFrictionCurve sFriction = wheelCollider.sidewaysFriction;
                sFriction.stiffness = sideVal;
                wheelCollider.sidewaysFriction = sFriction;
            }
        }

        // Rest poses must be cached before the first Move, since Rotate offsets every deflection
        // from them.
        foreach (var cs in controlSurfaces)
        {
            cs.DefaultLocalRotation = cs.Trans.localRotation;
            cs.DefaultLocalPosition = cs.Trans.localPosition;
        }

        // Every layer except the aircraft's own, so ground raycasts skip colliders on that layer.
        layerMask = ~(1 << gameObject.layer);
        // NameToLayer returns -1 for a missing layer name, and then checks against that layer
        // never match.
        terrainLayer = LayerMask.NameToLayer("Terrains");
        waterLayer = LayerMask.NameToLayer("Water");
        runwayLayer = LayerMask.NameToLayer("Runway");
        // Starts with the gear down, which matches the wheel colliders as found.
        GearDown = true;
        Crashed = null;
    }

    /// <summary>
    /// With throttleAbsolute true, throttleInput is a target from 0 to 1; with it false, it is a
    /// rate from -1 to 1. Inputs are clamped, so values beyond ±1 are treated as full deflection.
    /// </summary>
    public void Move(float dt, float rollInput, float pitchInput, float yawInput, 
                     float throttleInput, bool throttleAbsolute, bool airBrakes, bool gear)
    {
        if (Crashed == null)
        {
            if (!systemFailure)
            {
                RollInput = Mathf.Clamp(rollInput, -1f, 1f);
                PitchInput = Mathf.Clamp(pitchInput, -1f, 1f);
                YawInput = Mathf.Clamp(yawInput, -1f, 1f);
                ThrottleInput = Mathf.Clamp(throttleInput, throttleAbsolute ? 0f : -1f, 1f);
                AirBrakes = airBrakes;
            }
            else
            {
                // Fixed roll and yaw inputs replace the pilot's, and the throttle goes to idle.
                // PitchInput and AirBrakes keep their last values.
                RollInput = 0.2f;
                YawInput = -0.2f;
                ThrottleInput = (throttleAbsolute ? 0 : -1);
            }
        }
        else
        {
            // After a crash the stick inputs keep their last values; only the throttle and
            // airbrakes are forced.
            ThrottleInput = (throttleAbsolute ? 0 : -1);
            AirBrakes = true;
        }

        // Wrapping keeps the phase small no matter how long the flight runs.
        vibration = (vibration + dt * frequencyVibration) % (2f * Mathf.PI);

        // Attitude angles must be computed before AutoLevel and CalculateTorque read them.
        // Altitude and GroundDist are updated later, so the earlier steps use the previous step's
        // values.
        CalculateForwardSpeedAndThrust(dt, throttleAbsolute);
        CalculateRollAndPitchAngles();
        CalculateDrag();
        var aeroFactor = CalculateAerodynamicEffect(dt);
        AutoLevel();
        CalculateLinearForces();
        CalculateTorque(aeroFactor);
        CalculateAltitudeAndGroundDist();
        UpdateLandingGear(gear, dt);
        UpdateControlSurfaces(dt);
        UpdatePropellers(dt);
        CheckForEmergencies(dt);
        CalculateGFactor(dt);

        // Uses the full velocity, vertical part included. Between 89 and 115 m/s both tutorial
        // calls are made in the same step.
        if (rigidbody.velocity.magnitude > 89)
        {
            Tutorial.instance.SetTutorialState(Tutorial.TutorialSteps.JoystickPull);
        }

        if(rigidbody.velocity.magnitude < 115)
        {
            //Call landing gear Tutorial
            Tutorial.instance.SetTutorialState(Tutorial.TutorialSteps.LandingGear);
        }
    }

    /// <summary>
    /// Returns the forward acceleration, which Move ignores. ForwardSpeed is clamped at zero, so
    /// moving backward reads as 0.
    /// </summary>
    private float CalculateForwardSpeedAndThrust(float dt, bool throttleAbsolute)
    {
        var localVel = transform.InverseTransformDirection(rigidbody.velocity);
        float prevSpeed = ForwardSpeed;
        ForwardSpeed = Mathf.Max(0f, localVel.z);

        if (throttleAbsolute)
        {
            // Throttle moves toward the target without overshoot. Example: rate 0.5, dt 0.02, from
            // 0.2 toward 1 gives 0.21.
            if (ThrottleInput > Throttle)
            {
                Throttle = Mathf.Min(Throttle + throttleChangeSpeed * dt, ThrottleInput);
            }
            else if (ThrottleInput < Throttle)
            {
                Throttle = Mathf.Max(ThrottleInput, Throttle - throttleChangeSpeed * dt);
            }
        }
        else
        {
            Throttle = Mathf.Clamp01(Throttle + ThrottleInput * throttleChangeSpeed * dt);
        }

        // The reverser engages only on or near the ground with gear down, airbrakes on, throttle
        // at half or less and speed at or below take-off speed.
        if (AirBrakes && GearDown && ForwardSpeed <= takeOffSpeed && Throttle <= 0.5f && GroundDist < 2f)
        {
            EngineThrust = reverserPercentage * maxEngineThrust;
            reverserState = 1;
        }
        else
        {
            EngineThrust = Throttle * maxEngineThrust;
            reverserState = 0;
        }

        return dt > 0f ? (ForwardSpeed - prevSpeed) / dt : 0f;
    }

    /// <summary>
    /// Angles are in radians and come from the horizontal heading expressed in local space. When
    /// the nose points straight up or down, the heading has no horizontal part and both angles keep
    /// their previous values.
    /// </summary>
    private void CalculateRollAndPitchAngles()
    {
        var forwardY0 = transform.forward;
        forwardY0.y = 0f;
        if (forwardY0.sqrMagnitude > 0f)
        {
            forwardY0.Normalize();

            var localForwardY0 = transform.InverseTransformDirection(forwardY0);
            PitchAngle = Mathf.Atan2(localForwardY0.y, localForwardY0.z);

            var lateralY0 = Vector3.Cross(Vector3.up, forwardY0);
            var localLateralY0 = transform.InverseTransformDirection(lateralY0);
            RollAngle = Mathf.Atan2(localLateralY0.y, localLateralY0.x);
        }
    }

    private void CalculateDrag()
    {
        float extraDrag = 1f;
        if (AirBrakes)
        {
            // Example with gear down: airbrakes at standstill add 20·2 = 40, and at half maxSpeed
            // or above they add 20. With the gear factor 6 this gives a total of 47 or 27.
            extraDrag += airBrakesEffect * (GearDown ? 1f + Mathf.InverseLerp(maxSpeed*0.5f, 0f, ForwardSpeed) : 1f);
        }
        if (GearDown)
        {
            extraDrag += gearAddedDragFactor;
        }
        if (Crashed != null)
        {
            extraDrag += 10f;
        }
        // Unity's linear drag scales with speed, so this quadratic coefficient gives a
        // deceleration that grows with the cube of speed.
        rigidbody.drag = rigidbody.velocity.sqrMagnitude * originalDrag * extraDrag;
        // Angular damping grows with forward speed and never drops below the authored value.
        rigidbody.angularDrag = Mathf.Max(originalAngularDrag, originalAngularDrag * ForwardSpeed);
    }

    private float CalculateAerodynamicEffect(float dt)
    {
        if (rigidbody.velocity.sqrMagnitude > 0.1f)
        {
            // Ramps from 0 at half the stall speed to 1 at the midpoint of the stall and take-off
            // speeds.
            var factor = Mathf.InverseLerp(stallSpeed*0.5f, (stallSpeed + takeOffSpeed)*0.5f, ForwardSpeed);
            var alignment = Vector3.Dot(transform.forward, rigidbody.velocity.normalized)*factor;
            alignment *= alignment;

            var aeroMul = simPhysVersion <= 1
                              ? aerodynamicEffect*dt
                              : aerodynamicEffect*dt*
                                (!GearDown
                                     ? 1f
                                     : Mathf.InverseLerp((stallSpeed + takeOffSpeed)*0.5f, fullLiftSpeed, ForwardSpeed));

            // Example: alignment 1, speed 100, effect 0.03, dt 0.02 gives a lerp fraction of 0.06.
            // Lerp clamps the fraction at 1.
            rigidbody.velocity = Vector3.Lerp(rigidbody.velocity, transform.forward*ForwardSpeed, 
                                              alignment*ForwardSpeed*aeroMul);

            if (ForwardSpeed > 0.01f)
            {
                // The nose is turned toward the velocity, so the aircraft points along its path.
                rigidbody.rotation = Quaternion.Slerp(rigidbody.rotation, 
                                                      Quaternion.LookRotation(rigidbody.velocity, transform.up), 
                                                      aeroMul);
            }
            // The squared alignment is returned for CalculateTorque, so control authority fades at
            // low speed or in sideslip.
            return alignment;
        }
        return 0f;
    }

    private void AutoLevel()
    {
        // Sine of roll, reused for the banked-turn yaw torque and for the auto pitch in turns.
        bankedTurnAmount = Mathf.Sin(RollAngle);
        // Auto roll levelling applies only when the roll input is exactly zero.
        if (RollInput == 0f)
        {
            RollInput = -RollAngle*autoRollLevel;
        }
        if (PitchInput == 0f)
        {
            // Some kind of auto pitch down at high speeds
            if (ForwardSpeed > takeOffSpeed)
            {
                var pitchSign = Mathf.Sign(PitchAngle);
                // Correction is strongest when level and fades to zero at autoPitchMaxAngle. The
                // Clamp01 term ramps it in over the first degree. Example: max 10°, pitch 5°:
                // strength 0.5, so the magnitude is 0.5·0.1 = 0.05.
                var strength = Mathf.Max(0f, (autoPitchMaxAngle - pitchSign*PitchAngle) / autoPitchMaxAngle);
                PitchInput = -pitchSign*strength*autoPitchLevel*Mathf.Clamp01(pitchSign*PitchAngle*Mathf.Rad2Deg);
            }

            // Example: a 30° bank gives sin² = 0.25, and with autoTurnPitch 0.5 this lowers the
            // pitch input by 0.125.
            PitchInput -= Mathf.Abs(bankedTurnAmount*bankedTurnAmount*autoTurnPitch);
        }
    }

    private void CalculateLinearForces()
    {
        if (Crashed == null)
        {
            // When reverserState is 1, the factor 1-2·1 = -1 points the thrust backward.
            Vector3 force = EngineThrust*transform.forward*(1-2*reverserState);
            // Lift along the aircraft's up axis, with the magnitude of gravity scaled from 0 at
            // stallSpeed to 1 at fullLiftSpeed.
            force += transform.up*Physics.gravity.magnitude*Mathf.InverseLerp(stallSpeed, fullLiftSpeed, ForwardSpeed);
            // Example: 500 below maxAltitude, thrust and lift are halved.
            force *= Mathf.InverseLerp(maxAltitude, maxAltitude - 1000, Altitude);

            if (!IsGrounded && GroundDist > 1f)
            {
                force += transform.right * Vector3.Dot(WindForce, transform.right);
            }
            rigidbody.AddForce(force);
        }
    }

    private void CalculateTorque(float aeroFactor)
    {
        Vector3 tq = Vector3.zero;
        // Every control torque is multiplied by ForwardSpeed and aeroFactor below, so the controls
        // do nothing at a standstill.
        tq += PitchInput * pitchEffect * transform.right;
        tq += YawInput * yawEffect * transform.up;
        tq += -RollInput * rollEffect * transform.forward;
        tq += bankedTurnAmount * bankedTurnEffect * transform.up;

        // Not scaled by aeroFactor, so it acts even at low alignment.
        Vector3 vibrationTorque = Vector3.zero;
        if (ForwardSpeed > maxSpeed)
        {
            // Oscillating torque about the forward axis that grows with VibrationFactor.
            vibrationTorque = VibrationFactor * transform.forward * Mathf.Sin(vibration) * amplitudeVibration;
            if (VibrationFactor >= 1f)
            {
                // At or above criticalSpeed, a constant torque about the right axis is added as
                // well.
                vibrationTorque += amplitudeVibration * transform.right;
            }
        }

        rigidbody.AddTorque(tq*ForwardSpeed*aeroFactor + vibrationTorque);
    }

    private void CalculateAltitudeAndGroundDist()
    {
        // Height above world y = 0, not above the terrain.
        Altitude = transform.position.y - groundClearance;
        Ray ray = new Ray(transform.position, -Vector3.up);
        RaycastHit hit;
        // Looks straight down up to 10000. If nothing is hit, GroundDist falls back to Altitude.
        if (Physics.Raycast(ray, out hit, 10000f, layerMask))
        {
            GroundDist = hit.distance - groundClearance;
        }
        else
        {
            GroundDist = Altitude;
        }
    }

    private void UpdateLandingGear(bool gear, float dt)
    {
        // The gear flag is a toggle request. It is ignored while the gear animation is playing or
        // within 1 of the ground.
        if (gear && !animation.isPlaying && GroundDist > 1f)
        {
            string animState = animation.clip.name;
            AnimationState state = animation[animState];
            // The clip plays forward from the start when the gear is down and backward from the
            // end when it is up. GearDown itself is changed only in Gear.
            if (GearDown)
            {
                state.speed = 1f;
                state.time = 0f;
            }
            else
            {
                if (gearParentObject != null)
                {
                    gearParentObject.SetActive(true);
                }
                state.speed = -1f;
                state.time = state.length;
            }
            animation.Play();

            if (!string.IsNullOrEmpty(gearCallbackFunction))
            {
                SendMessage(gearCallbackFunction, SendMessageOptions.DontRequireReceiver);
            }
        }

        // IsGrounded is cleared every step and set again only by grounded wheels while the gear is
        // down.
        if (IsGrounded)
        {
            IsGrounded = false;
        }

        if (GearDown)
        {
            foreach (var wheelCollider in wheelColliders)
            {
                wheelCollider.brakeTorque = AirBrakes ? gearBrakesEffect : 0f;
                if (!IsGrounded && wheelCollider.isGrounded)
                {
                    IsGrounded = true;
                }

                if (wheelCollider == steerableWheel)
                {
                    float curAngle = wheelCollider.steerAngle;
                    // Equals 70·yaw·2^(-16·v/vT): 70° at rest, 35° at one-sixteenth of take-off
                    // speed, and about 0.001° at take-off speed.
                    float steerAmount = 70f*YawInput*Mathf.Pow(2, 16f*(1f - ForwardSpeed/takeOffSpeed))/65536f;
			
                    // The steering angle changes by at most 40° per second.
                    if (steerAmount > curAngle)
                    {
                        wheelCollider.steerAngle = Mathf.Min(curAngle + 40f*dt, steerAmount);
                    }
                    else if (steerAmount < curAngle)
                    {
                        wheelCollider.steerAngle = Mathf.Max(steerAmount, curAngle - 40f*dt);
                    }
                }
            }
        }
        else if (gearParentObject != null && gearParentObject.activeSelf && !animation.isPlaying)
        {
            gearParentObject.SetActive(false);
        }
    }

    private void UpdateControlSurfaces(float dt)
    {
        foreach (var cs in controlSurfaces)
        {
            switch (cs.Surface)
            {
                case ControlSurface.TypeSurf.Aileron:
                    {
                        cs.Rotate(dt, RollInput);
                        break;
                    }
                case ControlSurface.TypeSurf.Flaps:
                    {
                        // Flaps input is 1 - f³. At half take-off speed it is 0.875, and at or
                        // above take-off speed it is 0.
                        float f = Mathf.InverseLerp(0f, takeOffSpeed, ForwardSpeed);
                        cs.Rotate(dt, 1f-f*f*f);
                        break;
                    }
                case ControlSurface.TypeSurf.Rudder:
                    {
                        cs.Rotate(dt, YawInput);
                        break;
                    }
                case ControlSurface.TypeSurf.Elevator:
                    {
                        cs.Rotate(dt, PitchInput);
                        break;
                    }
                case ControlSurface.TypeSurf.Airbrake:
                    {
                        cs.Rotate(dt, AirBrakes ? 1 : 0);
                        break;
                    }
                case ControlSurface.TypeSurf.Reverser:
                    {
                        // Half the dt makes reversers move at half the smoothing rate of other
                        // surfaces.
                        cs.Rotate(dt * 0.5f, reverserState);
                        break;
                    }
            }
        }
    }

    private void UpdatePropellers(float dt)
    {
        // Example: throttle 0.5 gives 1200 rpm, which is 7200° per second and 144° in a 0.02 step.
        float dps = Mathf.Lerp(propIdleRPM, propFullRPM, Throttle)*RPMtoDegPerSec*dt;
        foreach (var prop in propellers)
        {
            var dir = prop.SpinDir == Propeller.Spin.CCW ? Vector3.forward : Vector3.back;
            prop.Trans.Rotate(dir, dps, Space.Self);
        }
    }

    private void CheckForEmergencies(float dt)
    {
        // Failure or crash takes priority and repeats every step. Otherwise stall wins, and
        // otherwise the impact check and the overspeed warning run.
        if (systemFailure || Crashed != null)
        {
            SendWarningEventMessage(AircraftSounds.WarnType.SystemFailure);
        }
        else if (IsStalling)
        {
            SendWarningEventMessage(AircraftSounds.WarnType.Stall);
        }
        else
        {
            checkGroundImpactTime -= dt;
            // The impact sweep runs once per CheckImpactRepeatTime, not every step.
            if (checkGroundImpactTime <= 0f)
            {
                checkGroundImpactTime = CheckImpactRepeatTime;

                float velMag = rigidbody.velocity.magnitude;

                if (velMag > 10f && GroundDist > 4f)        // like numbers of IsStalling
                {
                    Ray ray = new Ray(transform.position, rigidbody.velocity);
                    RaycastHit hit;
                    // Sweeps a sphere with the radius of groundClearance along the velocity, up to
                    // 1000 ahead.
                    if (Physics.SphereCast(ray, groundClearance, out hit, 1000f, layerMask))
                    {
                        // Example: a hit 300 ahead at 120 m/s gives 2.5 s, which is within the
                        // default 3 s threshold.
                        float impactTime = hit.distance / velMag;

                        if (impactTime <= warningGroundImpactTime)
                        {
                            int layer = hit.transform.gameObject.layer;
                            if (layer == runwayLayer || 
                                (layer == terrainLayer && allowAllWheelCollisions))
                            {
                                // Landing on runway, not so dangerous, so warn only when showing that it's unsafe to land
                                if (!GearDown || (GroundDist > 20f && velMag > GearUpWarningSpeed))
                                {
                                    SendWarningEventMessage(AircraftSounds.WarnType.PullUp);
                                }
                            }
                            else if (layer == terrainLayer || layer == waterLayer)
                            {
                                SendWarningEventMessage(AircraftSounds.WarnType.PullUp);
                            }
                            else
                            {
                                // Any other layer, such as another object, gives a general warning
                                // instead of PullUp.
                                SendWarningEventMessage(AircraftSounds.WarnType.Warning);
                            }
                        }
                    }
                }
            }
            if (VibrationFactor > 0f)
            {
                SendWarningEventMessage(AircraftSounds.WarnType.SpeedCritical);
            }
        }

        // Counts down the OnCollisionStay limit set in that callback.
        if (verifyContactPointsTime > 0f)
        {
            verifyContactPointsTime -= dt;
        }
    }
    
    /// <summary>
    /// Sends the warning to every configured receiver. Ongoing conditions call this every step, so
    /// receivers get repeated messages.
    /// </summary>
    private void SendWarningEventMessage(AircraftSounds.WarnType warnType)
    {
        foreach (var receiver in warningEventReceivers)
        {
            receiver.SendMessage(warnType, gameObject);
        }
    }

    private void CalculateGFactor(float dt)
    {
        var velo = rigidbody.velocity;
        // Example: a change of 0.2 m/s in 0.02 s with g 9.81 gives about 1.02.
        GFactor = (velo - prevVelo).magnitude / (dt * Physics.gravity.magnitude);
        prevVelo = velo;
    }

    /// <summary>
    /// A positive value lowers the gear. It also enables or disables every wheel collider to match
    /// and sets the centre of mass back to zero as in Start.
    /// </summary>
    private void Gear(float down)
    {
        GearDown = down > 0f;
        if (wheelColliders != null)
        {
            foreach (WheelCollider wc in wheelColliders)
            {
                wc.enabled = GearDown;
            }
            rigidbody.centerOfMass = Vector3.zero;
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Once crashed, further contacts are ignored, so the first cause is kept.
        if (Crashed != null) return;

        CheckCrashed(collision);
    }

    private void OnCollisionStay(Collision collision)
    {
        // Contacts that persist are rechecked at most once per VerifyContactPointsRepeatTime.
        if (Crashed != null || verifyContactPointsTime > 0f) return;

        CheckCrashed(collision);
        verifyContactPointsTime = VerifyContactPointsRepeatTime;
    }

    /// <summary>
    /// The first contact that is not a normal wheel landing sets Crashed and ends the loop. If
    /// every contact is a normal landing, nothing changes.
    /// </summary>
    private void CheckCrashed(Collision collision)
    {
        ContactPoint[] contacts = collision.contacts;
        for (int i = 0; i < contacts.Length; i++)
        {
            ContactPoint contact = contacts[i];

            int otherLayer;
            Collider myCollider;
            // If this side's collider is not under ParentColliders, the pair is swapped and the
            // other side is treated as the aircraft.
            if (contact.thisCollider.transform.parent == ParentColliders)
            {
                myCollider = contact.thisCollider;
                otherLayer = contact.otherCollider.gameObject.layer;
            }
            else
            {
                myCollider = contact.otherCollider;
                otherLayer = contact.thisCollider.gameObject.layer;
            }

            string hitPart;     // part of aircraft that we hit someting with
            if (myCollider is WheelCollider)
            {
                if (otherLayer == runwayLayer || (allowAllWheelCollisions && otherLayer != waterLayer))
                    continue;   // landed normally
                hitPart = "the landing gear";
            }
            else if (myCollider == LeftWingCollider)
            {
                hitPart = "a wing";
                EmitParticles(ParticlesGenerators.Situation.WingFireL);
                if (RightWingCollider == LeftWingCollider)  // It's one monolythic collider
                    EmitParticles(ParticlesGenerators.Situation.WingFireR);
            }
            else if (myCollider == RightWingCollider)
            {
                hitPart = "a wing";
                EmitParticles(ParticlesGenerators.Situation.WingFireR);
            }
            else
            {
                // Any aircraft collider that is not a wheel or a wing counts as fuselage and
                // starts both wing fire effects.
                hitPart = myCollider == BackFuselageCollider ? "the back fuselage" : "the fuselage";
                EmitParticles(ParticlesGenerators.Situation.WingFireL);
                EmitParticles(ParticlesGenerators.Situation.WingFireR);
            }

            string hitObject;   // What our aircraft part hit?
            if (otherLayer == waterLayer)
                hitObject = "the water";
            else if (otherLayer == terrainLayer)
                hitObject = "the ground";
            else if (otherLayer == runwayLayer)
                hitObject = "the runway";
            else
                hitObject = "an object";

            // Example: "You hit the ground with a wing!".
            Crashed = string.Format("You hit {0} with {1}!", hitObject, hitPart);
            break;  // end loop after the first contact
        }
    }

    /// <summary>
    /// Every matching generator is activated if needed, cleared and restarted, so a repeat hit
    /// restarts the effect.
    /// </summary>
    private void EmitParticles(ParticlesGenerators.Situation emitSituation)
    {
        foreach (var pg in particlesGenerators)
        {
            if (pg.EmitSituation != emitSituation)
                continue;

            ParticleSystem ps = pg.ParticleSys;
            if (!ps.gameObject.activeSelf)
                ps.gameObject.SetActive(true);
            ps.Clear(true);
            ps.Play();
        }
    }
}
