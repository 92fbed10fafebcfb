namespace ChainmailAndLead
{
    /// <summary>
    /// Short lessons, each shown once: how to get past a shield, and where to hit a man in chainmail.
    /// </summary>
    public class WeaponLessons
    {
        /// <summary>
        /// Says how to beat the shield, for a shot the shield stopped.
        /// </summary>
        public const string Shield = "SHIELD\n" + "SHOTGUN OR GRENADE BREAKS IT";

        /// <summary>
        /// Says how to beat chainmail.
        /// </summary>
        public const string Mail = "CHAINMAIL\n" + "GO FOR THE HEAD";

        private bool shieldTold;
        private bool mailTold;

        /// <summary>
        /// The shield lesson the first time a shield blocks a weapon that has no way through it,
        /// otherwise null.
        /// </summary>
        public string ShieldHit(PlayerBullets.ShieldOutcome outcome, WeaponData gun)
        {
            //Nothing to teach while the weapon still has a way through: a weapon that damages the shield,
            //or one that goes past it, is working as intended.
            bool goesThrough = gun.penetration > 0 && gun.damageThroughShield > 0f;
            // Each lesson is given at most once per WeaponLessons instance.
            if (shieldTold || outcome != PlayerBullets.ShieldOutcome.Blocked || gun.shieldDamage > 0f || goesThrough)
            {
                return null;
            }
            // Set only when the lesson is returned, so hits that teach nothing do not use it up.
            shieldTold = true;
            return Shield;
        }

        /// <summary>
        /// The chainmail lesson the first time it applies to the enemy's kind, otherwise null.
        /// </summary>
        public string ArmourHit(EnemyData kind)
        {
            // Only kinds whose headshotMultiplier is zero or less get the lesson. Hits on other
            // kinds leave it for later.
            if (mailTold || kind.headshotMultiplier > 0f)
            {
                return null;
            }
            mailTold = true;
            return Mail;
        }
    }
}
