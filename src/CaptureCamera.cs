/*
 * Captures screenshots with altered scene lighting. Start turns off the assigned lights and can
 * force a white ambient light, the C key saves a PNG, and the V key turns the lights back on and
 * restores the stored ambient colour.
 */
using UnityEngine;

public class CaptureCamera : MonoBehaviour
{
    public Light MainLight;
    public Light AuxLight;
    public bool WhiteAmbient;
    private Color ambient;

    public string FileName = "CapturedImage";

    public int SizeMagnifier = 2;

    private void Start()
    {
        if (MainLight != null)
            MainLight.enabled = false;
        if (AuxLight != null)
            AuxLight.enabled = false;
        ambient = RenderSettings.ambientLight;
        if (WhiteAmbient)
            RenderSettings.ambientLight = Color.white;
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.C))
        {
            // SizeMagnifier is the supersize factor, so the saved image is that many times the
            // screen resolution.
            Application.CaptureScreenshot(FileName + ".png", SizeMagnifier);
            Debug.Log("Screen Captured");
        }
        if (Input.GetKeyDown(KeyCode.V))
        {

            if (MainLight != null)
                MainLight.enabled = true;
            if (AuxLight != null)
                AuxLight.enabled = true;
            if (WhiteAmbient)
                RenderSettings.ambientLight = ambient;
        }
    }
}
