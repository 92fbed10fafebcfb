/*
 * Holds one player gun's settings as a Unity asset created from the Create menu, with no logic of
 * its own. It covers the model, icon and sound sets; firing, magazine and spread figures; recoil,
 * camera kick and body recoil; pump and ready timings; and knockback for a Viking the shot kills
 * or a carrier it leaves standing.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// A gun the player carries: its model and sounds, how it fires, its magazine, handling,
    /// recoil and kick, and how it knocks back what it hits.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/Weapon Data")]
    public class WeaponData : ScriptableObject
    {
        /// <summary>
        /// The fields down to the Fire header have no initializer, so a new asset starts them at
        /// zero, false or null, and each one must be set in the inspector. For the knockback
        /// fields, zero means no effect.
        /// </summary>
        public string displayName;
        public GameObject model;
        public Sprite icon;
        public AudioClip[] shotSounds;
        public AudioClip[] tailSounds;
        public AudioClip[] reloadSounds;
        public int penetration;
        public float shieldDamage;
        public bool staggersLeaders;

        [Header("Knockback (a blast throws the Viking it kills along the shot and shoves a shield carrier or Huscarl it leaves standing; 0: none)")]
        public float knockKillNear;
        public float knockKillFar;
        public float knockLift;
        public float knockSpin;
        public float shoveDistance;
        public float shoveSeconds;

        public bool reloadsPerRound;
        public float scopeZoom;
        public float holdPose;
        public Vector3 gripRestEuler;
        public float chestArch;
        public float upperChestArch;
        public float aimLean;
        public Vector3 stockPull;

        [Header("Pump (a pump-action racks its forend by his left hand after each shot; seconds, metres)")]
        public float pumpStroke;

        [Header("Body recoil (each shot's push through his body, seen only; the aim and the bullets stay on the crosshair)")]
        public float bodyRock;
        public float bodyShoulder;
        public float bodyGunPitch;
        public float bodyHandBack;

        /// <summary>
        /// From here on every field has a default that a newly created asset takes. Changing a
        /// default later leaves assets already saved with their stored values.
        /// </summary>
        [Header("Fire")]
        public float damage = 50f;
        public float fireRate = 10f;
        public bool automatic = true;
        public int pelletsPerShot = 1;
        public float range = 150f;
        /// <summary>
        /// A fraction of the damage: the slider keeps it between 0 and 1 in the inspector, but code
        /// may set it outside that range.
        /// </summary>
        [Range(0f, 1f)] public float damageThroughShield = 0.35f;
        public float muzzleVelocity = 400f;
        public float gravityScale = 1f;
        public float knockFarDistance = 20f;
        public float knockGravity = 18f;
        public float knockFlightMax = 1.5f;

        /// <summary>
        /// A new asset starts with 30 rounds and a reload time of 1.8 seconds, and each gun's asset
        /// may override both.
        /// </summary>
        [Header("Magazine")]
        public int magazineSize = 30;
        public float reloadTime = 1.8f;

        [Header("Handling (angles in degrees)")]
        public float hipSpread = 2f;
        public float adsSpread = 0.3f;
        public float bloomPerShot = 0.4f;
        public float bloomRecovery = 4f;
        public float recoilPitch = 0.5f;
        public float recoilYaw = 0.2f;
        [Range(0f, 1f)] public float recoilRecovery = 0.3f;
        public float adsZoom = 1.3f;
        public float moveSpeedMultiplier = 1f;
        public float pumpDelay = 0.1f;
        public float pumpBackTime = 0.12f;
        public float pumpForwardTime = 0.12f;

        [Header("Kick (each shot's jolt to the camera, on top of the recoil above and gone again; at the hip)")]
        public float kickPitch = 0.8f;
        public float kickYaw = 0.2f;
        public float kickRoll = 0.5f;
        public float kickBack = 0.04f;
        public float kickFov = 1f;
        public float kickReturnTime = 0.15f;
        public float bodyReturnTime = 0.2f;

        [Header("Ready (carried lowered until he aims or fires; seconds)")]
        public float readyTime = 0.15f;
        public float readyFireTime = 0.15f;
        public float readyHoldTime = 1.5f;
        public float readyLowerTime = 0.3f;
    }
}
