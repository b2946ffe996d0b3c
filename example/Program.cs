/*
 * Builds a flight scene in code and runs it the way a Unity player loop would, for a command-line
 * run or for tests. Build empties the scene and resets the static Input and Time state. It then
 * creates the aircraft, sets its private fields by reflection, and adds the tutorial hints, the
 * ground, the cameras and a checkpoint. Start sends Awake and Start, and each Frame sends
 * FixedUpdate, steps the physics, sends Update and then OnPreCull. Main reads axes, keys and a
 * duration from the arguments and prints one status line for each simulated second.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Does Unity's part for the scripts in src/: builds the scene as a scene file would, sends Awake
/// and Start, then runs frames at a fixed step. The tests run the code through it too.
/// </summary>
public class Example
{
    /// <summary>
    /// Every Time delta is set to this value, and Run turns seconds into frames with it, so one
    /// second is Math.Round(1 / 0.02) = 50 frames.
    /// </summary>
    public const float Step = 0.02f;
    public const int AircraftLayer = 10;
    /// <summary>
    /// Voice() reports only the clips named here. Build names each clip after its AudioSounds
    /// field, so a playing clip's name matches its entry.
    /// </summary>
    public static readonly string[] Voices = { "warningSound", "pullUpSound", "stallSound", "systemFailureSound", "systemRestoredSound", "speedCriticalSound" };
    private static readonly string[] OtherSounds = { "engineSound", "windSound", "gearSound", "alarmSound" };

    public AircraftController Aircraft;
    public AircraftUserInput UserInput;
    public Tutorial Tutorial;
    public SmoothFollow Follow;
    public FlightCheckpoint Checkpoint;
    public float Seconds;

    /// <summary>
    /// Replaces the scene: the aircraft level at 1000 m and 100 m/s, the tutorial, the ground, the
    /// main camera, the UI camera and a checkpoint.
    /// </summary>
    public static Example Build()
    {
        foreach (GameObject old in Object.FindObjectsOfType<GameObject>())
        {
            // This host's Object.Destroy only removes the object from the scene list, so OnDestroy
            // is sent by hand first. Emptying the scene lets a second Build, as in the tests,
            // start from nothing.
            old.SendMessage("OnDestroy", SendMessageOptions.DontRequireReceiver);
            Object.Destroy(old);
        }
        // Input, Time and Useful are static and outlive the scene, so each Build resets them;
        // otherwise keys or axes from an earlier run would carry over.
        Useful.UseTouchControls = false;
        Input.axes.Clear();
        Input.keysDown.Clear();
        // All three deltas equal Step, so animations and sounds advanced in Update move by the
        // same 0.02 s as the physics step.
        Time.deltaTime = Time.fixedDeltaTime = Time.unscaledDeltaTime = Step;
        RenderSettings.ambientLight = new Color(0.2f, 0.2f, 0.2f);
        var example = new Example();

        var plane = new GameObject("Aircraft") { layer = AircraftLayer };
        plane.transform.position = new Vector3(0, 1000, 0);
        example.Aircraft = plane.AddComponent<AircraftController>();
        plane.AddComponent<AircraftSounds>();
        example.UserInput = plane.AddComponent<AircraftUserInput>();
        // At 100 m/s along +z, the checkpoint at z = 3000 is 30 s ahead if the speed holds.
        example.Aircraft.rigidbody.velocity = new Vector3(0, 0, 100);
        example.Aircraft.rigidbody.angularDrag = 0.3f;

        // The Animation host sends an event only when play passes it in the current direction.
        // Played forward at speed 1, the clip reaches 1.5 s after 75 frames and sends Gear(0). The
        // event at time 0 fires only when the clip plays backward and reaches 0, and it sends
        // Gear(1).
        var gearClip = new AnimationClip { name = "GearAnim", length = 1.5f };
        gearClip.events = new[]
        {
            new AnimationEvent { functionName = "Gear", floatParameter = 0, time = gearClip.length },
            new AnimationEvent { functionName = "Gear", floatParameter = 1, time = 0 }
        };
        plane.AddComponent<Animation>().clip = gearClip;

        var colliders = Child(plane, "Colliders").transform;
        // The nose wheel must stay first, because index 0 becomes the steerable wheel.
        var wheels = new[] { "NoseWheel", "LeftWheel", "RightWheel" }
            .Select(n => Child(colliders.gameObject, n).AddComponent<WheelCollider>()).ToArray();
        // The field names must match the target's declared fields exactly. Otherwise GetField
        // returns null and Set throws.
        Set(example.Aircraft, "ParentColliders", colliders);
        Set(example.Aircraft, "steerableWheel", wheels[0]);
        foreach (string part in new[] { "LeftWingCollider", "RightWingCollider", "BackFuselageCollider" })
            Set(example.Aircraft, part, Child(colliders.gameObject, part).AddComponent<Collider>());
        // This collider sits under Colliders but is assigned to no field.
        Child(colliders.gameObject, "Fuselage").AddComponent<Collider>();
        Set(example.Aircraft, "gearParentObject", Child(plane, "GearObject"));
        Set(example.Aircraft, "gearCallbackFunction", "PlayGearSound");
        Set(example.Aircraft, "warningEventReceivers", new[] { new Useful.EventReceivers { FunctionName = "PlayWarningSound" } });

        // There is one surface per TypeSurf value, each on a child named after the value. The
        // rudder turns about Y and every other surface about X, each by up to 30 degrees.
        Set(example.Aircraft, "controlSurfaces", Enum.GetValues<AircraftController.ControlSurface.TypeSurf>()
            .Select(s => new AircraftController.ControlSurface
            {
                Surface = s,
                Trans = Child(plane, s.ToString()).transform,
                Axis = s == AircraftController.ControlSurface.TypeSurf.Rudder ? AircraftController.ControlSurface.TypeAxis.Y : AircraftController.ControlSurface.TypeAxis.X,
                Angle = 30
            }).ToArray());
        Set(example.Aircraft, "propellers", new[] { new AircraftController.Propeller { Trans = Child(plane, "Propeller").transform } });
        Set(example.Aircraft, "particlesGenerators", Enum.GetValues<AircraftController.ParticlesGenerators.Situation>()
            .Select(s =>
            {
                var go = Child(plane, s.ToString());
                go.SetActive(false);
                return new AircraftController.ParticlesGenerators { EmitSituation = s, ParticleSys = go.AddComponent<ParticleSystem>() };
            }).ToArray());
        // Each clip is 44100 samples at 44100 Hz, so 1 s long. A non-looping source at pitch 1
        // therefore stops after 50 frames in this host.
        foreach (string sound in OtherSounds.Concat(Voices))
            Set(plane.GetComponent<AircraftSounds>(), sound, AudioClip.Create(sound, 44100, 1, 44100, false));

        var tutorial = new GameObject("Tutorial");
        example.Tutorial = tutorial.AddComponent<Tutorial>();
        // The hints are created in TutorialSteps order, so each array index equals the step value
        // SetTutorialState uses. They all start inactive, so Main can report the first active hint
        // as the current step.
        example.Tutorial.Hints = Enum.GetNames<Tutorial.TutorialSteps>().Select(n =>
        {
            var hint = Child(tutorial, n);
            hint.SetActive(false);
            return hint;
        }).ToArray();

        new GameObject("Ground") { layer = LayerMask.NameToLayer("Terrains") }.AddComponent<Collider>();

        var mainCamera = new GameObject("MainCamera");
        // The camera starts 1 m above and 6 m behind the aircraft.
        mainCamera.transform.position = new Vector3(0, 1001, -6);
        mainCamera.AddComponent<Camera>();
        example.Follow = mainCamera.AddComponent<SmoothFollow>();
        example.Follow.Target = plane.transform;
        var capture = mainCamera.AddComponent<CaptureCamera>();
        capture.MainLight = Child(mainCamera, "MainLight").AddComponent<Light>();
        capture.AuxLight = Child(mainCamera, "AuxLight").AddComponent<Light>();

        new GameObject("UICamera") { layer = LayerMask.NameToLayer("UI") }.AddComponent<Camera>().orthographicSize = 5;

        var checkpoint = new GameObject("Checkpoint");
        checkpoint.transform.position = new Vector3(0, 1000, 3000);
        example.Checkpoint = checkpoint.AddComponent<FlightCheckpoint>();
        example.Checkpoint.OuterRing = Child(checkpoint, "OuterRing").transform;
        example.Checkpoint.InnerRing = Child(checkpoint, "InnerRing").transform;
        return example;
    }

    /// <summary>Awake, then Start, to every object, as a scene load does; then the flight begins.</summary>
    public void Start()
    {
        // Every object gets Awake before any gets Start, as at a scene load, so a Start can use
        // what another object's Awake set, such as Tutorial.instance.
        Send("Awake");
        Send("Start");
        UserInput.Suspended = false;
    }

    /// <summary>One frame: FixedUpdate, the physics step, Update, then OnPreCull to the cameras.</summary>
    public void Frame()
    {
        // Keys are cleared only after all the messages, so a key in keysDown reads as pressed for
        // exactly one frame.
        Send("FixedUpdate");
        Physics.Simulate(Step);
        Send("Update");
        foreach (Camera camera in Camera.allCameras)
            camera.gameObject.SendMessage("OnPreCull", SendMessageOptions.DontRequireReceiver);
        Input.keysDown.Clear();
        Seconds += Step;
    }

    public void Run(float seconds)
    {
        // Math.Round rounds halves to even: Run(1) is 50 frames, Run(0.01) is Round(0.5) = 0
        // frames and Run(0.03) is Round(1.5) = 2 frames.
        for (int i = (int)Math.Round(seconds / Step); i > 0; i--)
            Frame();
    }

    public static GameObject Find(string name)
    {
        // First throws when no object has the name. When several do, it returns the earliest
        // created.
        return Object.FindObjectsOfType<GameObject>().First(go => go.name == name);
    }

    /// <summary>The warning voice playing, if any.</summary>
    public string Voice()
    {
        AudioSource voice = Aircraft.GetComponentsInChildren<AudioSource>().FirstOrDefault(s => s.isPlaying && Voices.Contains(s.clip.name));
        return voice == null ? "-" : voice.clip.name;
    }

    private static void Send(string message)
    {
        // This reaches inactive objects too, such as the hidden hints, because FindObjectsOfType
        // here does not filter them.
        foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
            go.SendMessage(message, SendMessageOptions.DontRequireReceiver);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name) { layer = parent.layer };
        child.transform.parent = parent.transform;
        return child;
    }

    /// <summary>Sets a serialized field, private or not, as the scene loader does.</summary>
    private static void Set(object target, string field, object value)
    {
        // This throws when no instance field has that name on the runtime type or when the value's
        // type does not fit.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }

    /// <summary>
    /// seconds=N; Roll, Pitch, Yaw, Throttle, Gear and Brakes as Axis=value, held for the whole run;
    /// touch to send them as the touch widgets do; C and V pressed in the first frame.
    /// </summary>
    public static void Main(string[] args)
    {
        Example example = Build();
        float seconds = 30;
        foreach (string arg in args)
        {
            // "seconds=N" sets the duration and "Name=value" sets an axis. Any other argument
            // except "touch" must name a KeyCode, or Enum.Parse throws. Keys added here, before
            // Start, are cleared after the first Frame.
            string[] pair = arg.Split('=');
            if (pair.Length == 2 && pair[0] == "seconds")
                seconds = float.Parse(pair[1], CultureInfo.InvariantCulture);
            else if (pair.Length == 2)
                Input.axes[pair[0]] = float.Parse(pair[1], CultureInfo.InvariantCulture);
            else if (arg != "touch")
                Input.keysDown.Add(Enum.Parse<KeyCode>(arg));
        }
        example.Start();

        if (args.Contains("touch"))
        {
            // The touch messages are sent once, after Start, not every frame. Throttle travels in
            // the y component and yaw in the x component. Gear is sent only for a positive axis,
            // and Brakes for any nonzero one.
            Useful.UseTouchControls = true;
            GameObject plane = example.Aircraft.gameObject;
            plane.SendMessage("ReceiveRollPitchInput", new Vector2(Input.GetAxis("Roll"), Input.GetAxis("Pitch")));
            plane.SendMessage("ReceiveThrottleInput", new Vector2(0, Input.GetAxis("Throttle")));
            plane.SendMessage("ReceiveYawInput", new Vector2(Input.GetAxis("Yaw"), 0));
            if (Input.GetAxis("Gear") > 0)
                plane.SendMessage("ReceiveGearInput");
            if (Input.GetAxis("Brakes") != 0)
                plane.SendMessage("ReceiveBrakeInput");
        }

        // The half-step margin absorbs float error from adding 0.02 repeatedly. Because each pass
        // runs a whole second, seconds=2.5 runs three passes: 3 s and three lines.
        while (example.Seconds < seconds - Step / 2)
        {
            example.Run(1);
            AircraftController a = example.Aircraft;
            GameObject hint = example.Tutorial.Hints.FirstOrDefault(h => h.activeSelf);
            // Speed is in m/s times 3.6, so the starting 100 m/s prints as 360.0 km/h.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "t={0,3:F0}s speed={1,6:F1} km/h altitude={2,7:F1} ground={3,7:F1} throttle={4:F2} gear={5} voice={6} hint={7} camera={8}",
                example.Seconds, a.rigidbody.velocity.magnitude * 3.6f, a.Altitude, a.GroundDist, a.Throttle,
                a.GearDown ? "down" : "up", example.Voice(), hint == null ? "-" : hint.name, example.Follow.transform.position));
        }
        if (example.Aircraft.Crashed != null)
            Console.WriteLine("Crashed: " + example.Aircraft.Crashed);
    }
}
