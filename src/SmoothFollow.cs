/*
 * Places a camera around Target just before culling, in one of three ways: orbiting at its current
 * distance, swinging to frame a second transform behind the target, or trailing the target's
 * flattened forward direction while sinking or rising against fast vertical motion. After
 * placement it looks at Target, saves the target's height for the next frame's speed estimate, and
 * notifies each listed receiver.
 */
using UnityEngine;

public class SmoothFollow : MonoBehaviour 
{
	public Transform Target; 
	public float Distance = 6;
	public float Height = 0.8f; 
	public float HeightMaxFallBehind = 20;
	public float HeightMaxYSpeed = 300;
	[Range(0.01f, 1)] public float ForwardVectorsSlerp = 0.035f;
	[HideInInspector()] [Range(0f, 1f)] public float HeightLerp = 0.18f;
	[HideInInspector()] [Range(0.01f, 1)] public float RotationLerp = 0.035f;
	public float AutoRotateAngularSpeed = 10;
	public float ChangeTrackingSpeed = 0.5f;
	public CamMoveNotify[] MoveNotify;
	
	public bool AutoRotateAroundTarget { get; set; }
	Transform trackOther;
	float trackTransitionAnim;
	Vector3 pinnedDirection;
	float prevTargetHeight;
	
	// Use this for initialization
	void Start () 
	{
	}

	public void SetTrackOther(Transform trackOther)
	{
		this.trackOther = trackOther;
		// PI starts the swing toward trackOther, and ComputeTracking counts it down to 0.
		trackTransitionAnim = trackOther != null ? Mathf.PI : 0;
	}
		
	void OnPreCull () 
	{
		if( Target == null )
			return;

		if( !AutoRotateAroundTarget )
		{
			if( !ComputeTracking() )
				ComputeFollowNEW();
		}
		else
		{
			ComputeAutoRotate();
		}

		transform.LookAt(Target);
		
		prevTargetHeight = Target.position.y;

		foreach(CamMoveNotify notify in MoveNotify)
			notify.SendMessage(camera);

	}

	void ComputeFollowNEW()
	{
		float deltaTime = Time.deltaTime;

		if( deltaTime == 0 ) return;

		float targetHeight = Target.position.y;
		float sign = targetHeight > prevTargetHeight ? 1 : -1;
		// Example: a rise of 3 units in 0.02 s is 150/s, which gives 0.5 with HeightMaxYSpeed 300,
		// so with the defaults the camera sits 0.8 - 0.5*20 = -9.2 above the target.
		float yspeed = Mathf.InverseLerp(0, HeightMaxYSpeed, (targetHeight - prevTargetHeight) * sign / deltaTime); // <- convert to relative speed 0..1

		Vector3 currForward = Useful.GetPlanarVector(transform.forward, true);
		Vector3 targetForward = Useful.GetPlanarVector(Target.forward, true);

		// Multiplying by deltaTime*60 keeps the turn rate matched to 60 fps: at 1/60 s per frame
		// the slerp factor equals ForwardVectorsSlerp.
		transform.position = Target.position
								+ Vector3.up * (Height - yspeed * sign * HeightMaxFallBehind)
								- Vector3.Slerp(currForward, targetForward, ForwardVectorsSlerp * deltaTime * 60) * Distance;
	}

	void ComputeFollowOLD()
	{
		float wantedRotationAngle = Target.eulerAngles.y;
		float wantedHeight = Target.position.y + Height;
		
		float currentRotationAngle = transform.eulerAngles.y;
		float currentHeight = transform.position.y;

		float coeff = Time.deltaTime * 60;

		currentRotationAngle = Mathf.LerpAngle(currentRotationAngle, wantedRotationAngle, RotationLerp * coeff);				
		currentHeight = Mathf.Lerp(currentHeight, wantedHeight, HeightLerp * coeff);

		Quaternion currentRotation = Quaternion.Euler(0, currentRotationAngle, 0);
		
		transform.position = Target.position;
		transform.position -= currentRotation * Vector3.forward * Distance;

		Vector3 resultPos = transform.position;
		resultPos.y = currentHeight;
		transform.position = resultPos;
	}

	bool ComputeTracking()
	{
		if( trackOther == null )
			return false;

		Vector3 origin = Target.position;

		Vector3 newDir = (trackOther.position - origin);
		float dist = newDir.magnitude;
		if( dist > Distance * 0.5f ) // If not visiable closely, rotation to trackOther
		{
						
			// Aims at a point h below trackOther so that the camera looks down at about 20
			// degrees; at distance 10, h is about 3.64.
			float h = dist * Mathf.Tan(20 * Mathf.Deg2Rad);
			newDir = (trackOther.position - Vector3.up * h) - origin;
			newDir.Normalize();

			if( trackTransitionAnim > 0 )
			{
				// The start direction is captured only on the first frame of the swing, because
				// the counter is exactly PI only then.
				if( trackTransitionAnim == Mathf.PI )
					pinnedDirection = transform.forward;

				trackTransitionAnim = Mathf.Clamp(trackTransitionAnim - Mathf.PI * ChangeTrackingSpeed * Time.deltaTime, 0, Mathf.PI);
				
				if( trackTransitionAnim > 0 )
				{
					// (cos+1)/2 eases from 0 at PI, the pinned direction, to 1 at 0; with
					// ChangeTrackingSpeed 0.5 the swing takes 2 seconds.
					newDir = Vector3.Slerp(pinnedDirection, newDir, (Mathf.Cos(trackTransitionAnim) + 1) * 0.5f);
				}
			}

			transform.position = origin - newDir * Distance;

			return true;
		}

		return false;
	}

	void ComputeAutoRotate()
	{
		Vector3 origin = Target.position;
		Vector3 position = transform.position;
		float dist = Vector3.Distance(position, origin);
		
		// Turns the view direction about world up by AutoRotateAngularSpeed*RealDT degrees and
		// keeps the current distance, so the camera orbits.
		transform.position = origin - Quaternion.Euler(0f, AutoRotateAngularSpeed * Useful.RealDT, 0f) * transform.forward * dist;

	}

	[System.Serializable()]
	public struct CamMoveNotify
	{
		public GameObject Receiver;
		public string FunctionName;

		public void SendMessage(Camera camera)
		{
			if( Receiver == null || string.IsNullOrEmpty(FunctionName) )
				return;

			Receiver.SendMessage(
				FunctionName,
				camera, // The message parameter
				SendMessageOptions.DontRequireReceiver);
		}
	}
}
