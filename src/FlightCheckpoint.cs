/*
 * Animates a ring checkpoint through the Inactive, Active and Disabled states. Each SetNextState
 * call moves one step and restarts anim at 1, which Update then counts down. In the Active state
 * the inner ring grows and both rings then spin in opposite directions. In the Disabled state the
 * checkpoint holds for a moment and then shrinks to nothing.
 */
using UnityEngine;

public class FlightCheckpoint : MonoBehaviour
{
    public enum State
    {
        Inactive,
        Active,
        Disabled
    }

    private static readonly Vector3 NonUniformScale = new Vector3(1, 1, 1.01f);
    private const float DefaultInnerRingScale = 0.55f;
    /// <summary>
    /// With this speed, the inner ring's growth in the Active state takes 1.2 s.
    /// </summary>
    private const float StateChangeAnimSpeed = 1 / 1.2f;
    private const float WaitTimeBeforeDisable = 1f;
    private const float RotationSpeed = 45;

    public int Id;
    public Transform OuterRing;
    public Transform InnerRing;

    private State crtState;
    private float anim;

    private static Color GizmoColor = new Color(1, 0.5f, 0);

    private void Update()
    {
        if (crtState == State.Active)
        {
            if (anim > 0)
            {
                anim -= Time.deltaTime * StateChangeAnimSpeed;
                // The scale goes from DefaultInnerRingScale at anim 1 to full size at anim 0. Lerp
                // clamps its factor, so an anim that overshoots below 0 still gives a scale of 1.
                InnerRing.localScale = (NonUniformScale * Mathf.Lerp(1, DefaultInnerRingScale, anim));
            }
            else
            {
                Vector3 rot = new Vector3(0, 0, Time.deltaTime * RotationSpeed);
                OuterRing.Rotate(rot, Space.Self);
                InnerRing.Rotate(-rot, Space.Self);
            }
        }
        else if (crtState == State.Disabled)
        {
            if (anim > 0)
            {
                // anim moving from 1 to 0.5 is a pause of WaitTimeBeforeDisable seconds. anim
                // moving from 0.5 to 0 takes 1.2 s, during which the scale falls from 1 to 0 as 2
                // × anim.
                if (anim > 0.5f)
                {
                    anim -= 0.5f * Time.deltaTime / WaitTimeBeforeDisable;
                }
                else
                {
                    anim -= 0.5f * Time.deltaTime * StateChangeAnimSpeed;
                    transform.localScale = NonUniformScale * Mathf.Clamp01(2 * anim);
                }
            }
        }
    }

    public void SetNextState(bool reset = false)
    {
        if (reset)
        {
            crtState = State.Inactive;
            transform.localScale = NonUniformScale;
            OuterRing.localEulerAngles = Vector3.zero;
            InnerRing.localEulerAngles = Vector3.zero;
            InnerRing.localScale = NonUniformScale * DefaultInnerRingScale;
            anim = 0;
        }
        else if(crtState != State.Disabled)
        {
            // This step relies on the enum order; Disabled stays final until a reset.
            crtState = crtState + 1;
            anim = 1;
        }
    }

    public void OnDrawGizmos()
    {
        Gizmos.color = GizmoColor;
        Vector3 pos = transform.position;
        Gizmos.DrawLine(pos, pos + transform.forward * 200);
    }
}
