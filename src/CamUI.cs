/*
 * Caches the first camera on the UI layer and its view size once, on first use of CamUI; if no
 * camera matches, the fields stay null and 0.
 */
using UnityEngine;

public static class CamUI
{
    public static Camera Camera;

    public static float Width;
    public static float Height;

    public static float HalfWidth;
    public static float HalfHeight;

    static CamUI()
    {
        foreach (Camera c in Camera.allCameras)
        {
            if (c.gameObject.layer == LayerMask.NameToLayer("UI"))
            {
                Camera = c;
                HalfHeight = c.orthographicSize;
                // Width follows the screen aspect: an orthographic size of 5 at 1920×1080 gives a
                // HalfWidth of about 8.89.
                HalfWidth = HalfHeight * Screen.width / Screen.height;
                Height = HalfHeight * 2;
                Width = HalfWidth * 2;
                break;
            }
        }
    }
}
