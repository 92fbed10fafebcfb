using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// One fallen man's flight: kinematics that
    /// touch no transform — the launch before it, the landing after it.
    /// </summary>
    public class CorpseFlight
    {
        const float minDistance = 0.001f;
        Vector3 velocity;
        float gravity;
        float spin;
        float left;
        public bool Active { get; private set; }
        public bool Descending { get { return velocity.y < 0f; } }
        public float Spin { get { return spin; } }

        /// <summary>
        /// His flight: away from the burst with height and distance
        /// falling in it — a man at the rim is lifted too, not
        /// left standing. The roll (0-1) breaks ties so men against a
        /// wall scatter instead of shearing.
        /// </summary>
        public static Vector3 Velocity(GrenadeData data, Vector3 away,
            Vector3 fallback, float distance, float roll)
        {
            // Nearness is 1 at the centre and 0 at the rim or beyond, so a blast radius of 5 at
            // distance 2 gives 0.6. The Max keeps a zero radius from dividing by zero.
            float nearness = 1f - Mathf.Clamp01(distance
                / Mathf.Max(data.blastRadius, minDistance));
            away.y = 0f;
            // A direction that is straight up or zero has no horizontal part, so the fallback is
            // used, flattened the same way.
            if (away.sqrMagnitude < minDistance) away = fallback;
            away.y = 0f;
            // If the fallback is flat too, the man is thrown forward rather than left with no
            // direction.
            away = away.sqrMagnitude < minDistance
                ? Vector3.forward : away.normalized;
            // The roll scales the launch between 0.85 and 1.15 of its value.
            float noise = 0.85f + 0.3f * Mathf.Clamp01(roll);
            float speed = Mathf.Lerp(data.launchHorizontal.x,
                data.launchHorizontal.y, nearness) * noise;
            float height = Mathf.Lerp(data.launchVertical.x,
                data.launchVertical.y, nearness) * noise;
            return away * speed + Vector3.up * height;
        }

        /// <summary>
        /// Seconds in the air for a launch at this much height: lift
        /// divided by gravity, doubled — climb and fall.
        /// </summary>
        public static float Airtime(Vector3 velocity, float gravity)
        {
            // Only upward speed counts, and a gravity of zero is floored to avoid dividing by it.
            // For example, a lift of 10 under a gravity of 20 gives 1 second.
            return 2f * Mathf.Max(velocity.y, 0f)
                / Mathf.Max(gravity, minDistance);
        }
        public void Begin(Vector3 velocity, float gravity, float spin,
            float flightMax)
        {
            this.velocity = velocity;
            this.gravity = gravity;
            this.spin = spin;
            this.left = flightMax;
            Active = true;
        }

        /// <summary>
        /// The arc: position += velocity * dt, changed only by gravity.
        /// Returns the displacement to apply to the transform.
        /// </summary>
        public Vector3 Advance(float dt)
        {
            Vector3 from = velocity;
            // Velocity is changed before the return, so the step uses the average of the old and
            // new speeds. This is exact under constant gravity.
            velocity.y -= gravity * dt;
            left -= dt;
            // the mean of both ends is the integral of the linear change over the slice
            return (from + velocity) * (0.5f * dt);
        }
        /// <summary>
        /// This ends the flight after flightMax seconds even if no landing happened.
        /// </summary>
        public bool TimedOut { get { return left <= 0f; } }
        /// <summary>
        /// With the velocity zeroed, Descending reads false after landing.
        /// </summary>
        public void Land() { Active = false; velocity = Vector3.zero; }
    }
}
