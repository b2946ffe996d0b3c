// A plain stand-in for the Unity engine, not Unity rebuilt: bodies moved by their forces, and a flat
// world for the casts. There is no collision detection: the host sends the contacts.
namespace UnityEngine
{
    public static class LayerMask
    {
        /// <summary>
        /// Names map through a fixed table here, so Terrains and Runway always give 8 and 9, unlike
        /// Unity, which reads user layer names from the project's settings; an unknown name gives
        /// -1 in both.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            switch (layerName)
            {
                case "Default": return 0;
                case "TransparentFX": return 1;
                case "Ignore Raycast": return 2;
                case "Water": return 4;
                case "UI": return 5;
                case "Terrains": return 8;
                case "Runway": return 9;
                default: return -1;
            }
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public Vector3 centerOfMass;
        private Vector3 force, torque;

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void AddForce(Vector3 force) { this.force += force; }
        public void AddTorque(Vector3 torque) { this.torque += torque; }

        internal void Step(float step)
        {
            velocity += (Physics.gravity + force / mass) * step;
            velocity *= Mathf.Max(0f, 1f - step * drag);
            angularVelocity += torque / mass * step;
            angularVelocity *= Mathf.Max(0f, 1f - step * angularDrag);
            transform.position += velocity * step;
            if (angularVelocity != Vector3.zero)
                rotation = Quaternion.AngleAxis(angularVelocity.magnitude * step * Mathf.Rad2Deg, angularVelocity) * rotation;
            force = torque = Vector3.zero;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>Moves every Rigidbody in the scene by one step, then clears its forces.</summary>
        public static void Simulate(float step)
        {
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
                body.Step(step);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return SphereCast(ray, 0f, out hitInfo, maxDistance, layerMask);
        }

        /// <summary>
        /// Each enabled Collider on a layer in the mask is an endless horizontal plane at its height;
        /// gives the nearest that the sphere touches.
        /// </summary>
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit { distance = float.PositiveInfinity };
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0)
                    continue;
                float height = c.transform.position.y;
                float touch = ray.origin.y > height ? height + radius : height - radius;
                // A level ray divides by zero here, giving an infinite or NaN distance that fails
                // the checks, so it never hits.
                float distance = (touch - ray.origin.y) / ray.direction.y;
                if (distance >= 0f && distance <= maxDistance && distance < hitInfo.distance)
                    hitInfo = new RaycastHit { distance = distance, transform = c.transform };
            }
            return hitInfo.transform != null;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public float distance;
        public Transform transform;
    }

    public class Collider : Behaviour { }

    public struct WheelFrictionCurve
    {
        public float stiffness;
    }

    public class WheelCollider : Collider
    {
        /// <summary>
        /// A plain field that the host or a test sets here; in Unity isGrounded is read-only and
        /// worked out by the wheel's own contact with the ground.
        /// </summary>
        public bool isGrounded;
        public float brakeTorque;
        public float steerAngle;
        public WheelFrictionCurve forwardFriction = new WheelFrictionCurve { stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction = new WheelFrictionCurve { stiffness = 1f };
    }

    public class Collision
    {
        public ContactPoint[] contacts;
    }

    public struct ContactPoint
    {
        public Collider thisCollider, otherCollider;
    }
}
