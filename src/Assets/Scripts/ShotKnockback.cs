using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The throw of a man a shot kills: along the shot, hardest close to the gun and easing to the
    /// far speed at knockFarDistance, lifted by the weapon's knockLift. CorpseFlight.Velocity is
    /// its grenade twin.
    /// </summary>
    public static class ShotKnockback
    {
        const float minDistance = 0.001f;

        /// <summary>
        /// A shot straight down throws him the fallback way (his back).
        /// </summary>
        public static Vector3 Velocity(WeaponData knock, Vector3 direction, Vector3 back, float distance)
        {
            // 0 at the gun, 1 at knockFarDistance and beyond; a far distance of 0 is floored so it
            // never divides by zero. 4 of 10 gives 0.4.
            float farness = Mathf.Clamp01(distance / Mathf.Max(knock.knockFarDistance, minDistance));
            Vector3 along = direction;
            along.y = 0f;
            if (along.sqrMagnitude < minDistance) along = back;
            along.y = 0f;
            // If back is upright too, world forward still gives a direction.
            along = along.sqrMagnitude < minDistance ? Vector3.forward : along.normalized;
            float speed = Mathf.Lerp(knock.knockKillNear, knock.knockKillFar, farness);
            return along * speed + Vector3.up * knock.knockLift;
        }
    }
}
