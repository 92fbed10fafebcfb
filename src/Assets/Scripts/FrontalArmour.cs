using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// Mail across a man's front: how much of a shot gets through it (EnemyData's armour fields).
    /// </summary>
    public static class FrontalArmour
    {
        /// <summary>
        /// Whether the armour still holds: armour that falls with the shield goes once the shield
        /// he carried is broken; a man with no shield keeps his.
        /// </summary>
        public static bool Stands(bool fallsWithShield, float shieldHealth, float shieldLeft)
        {
            return !fallsWithShield || shieldHealth <= 0f || shieldLeft > 0f;
        }

        /// <summary>
        /// The share of a shot that lands: armouredDamage when it comes at him within the armoured
        /// arc (degrees, centred on his front), all of it from outside the arc, and all of it when
        /// fired from below his feet and climbing steeper than underAngle, up under the mail.
        /// </summary>
        public static float Factor(Vector3 forward, Vector3 shotDirection, float shotOriginY, float bodyY,
            float armouredDamage, float armouredArc, float underAngle)
        {
            float climb = Mathf.Asin(Mathf.Clamp(shotDirection.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            if (shotOriginY < bodyY && climb > underAngle)
                return 1f;

            Vector3 front = forward;
            front.y = 0f;
            Vector3 from = -shotDirection;
            from.y = 0f;
            return Vector3.Angle(front, from) <= armouredArc * 0.5f ? armouredDamage : 1f;
        }
    }
}
