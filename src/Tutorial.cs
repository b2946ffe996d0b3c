using UnityEngine;

/// <summary>
/// Shows one hint per step. Steps advance only in flight order; the controller and the input call
/// SetTutorialState every frame, and any step other than the next one changes nothing.
/// </summary>
public class Tutorial : MonoBehaviour
{
    public enum TutorialSteps
    {
        SpeedCheck,
        JoystickPull,
        TakeoffGear,
        ReduceHeight,
        AirBrakesOn,
        SpeedCheckLanding,
        LandingGear
    }

    public static Tutorial instance;

    public GameObject[] Hints;      // One per step, in the order of TutorialSteps

    private int crtStep = -1;       // Before the first step

    private void Awake()
    {
        instance = this;
    }

    public void SetTutorialState(TutorialSteps step)
    {
        if ((int)step != crtStep + 1)
            return;

        if (crtStep >= 0)
            Hints[crtStep].SetActive(false);
        crtStep = (int)step;
        Hints[crtStep].SetActive(true);
    }
}
