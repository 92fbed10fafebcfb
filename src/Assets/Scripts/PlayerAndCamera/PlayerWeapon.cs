using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ChainmailAndLead
{
    /// The player's gun hand: the guns he carries and their magazines, the
    /// shot from the crosshair, reloads whole or a round at a time, the pump,
    /// and the gun carried lowered until he aims or fires. The bullets' own
    /// reports are passed on to whoever listens.
    public class PlayerWeapon : MonoBehaviour
    {
        // Names of the points inside a gun's model.
        private const string muzzleName = "Muzzle";
        private const string ejectorName = "Ejector";
        private const string leftGripName = "LeftGrip";
        private const string leftMagName = "LeftMag";

        // The shortest raise or lower, so a zero time reads as at once.
        private const float quickest = 0.001f;

        [SerializeField] private WeaponData[] weapons;
        [SerializeField] private PlayerCamera playerCamera;
        [SerializeField] private Transform gunSocket;
        [SerializeField] private MuzzleFlash muzzleFlash;
        [SerializeField] private Tracer tracerPrefab;
        [SerializeField] private ImpactEffects effects;
        [SerializeField] private LayerMask hitMask;
        [SerializeField] private int bulletCapacity = 64;

        // Share of the hip kick left when looking down the sights.
        [SerializeField] private float aimedKick = 0.5f;

        private PlayerBullets bullets;
        private InputAction fireAction;
        private InputAction aimAction;
        private InputAction reloadAction;
        private InputAction nextAction;
        private InputAction previousAction;
        private Transform[] models;
        private Transform[] muzzles;
        private Transform[] ejectors;
        private Transform[] leftGrips;
        private Transform[] leftMags;
        private int[] ammo;
        private int index;
        private float cooldown;
        private float bloom;
        private float ready;
        private float sinceUse;
        private bool shotQueued;
        private bool reloading;
        private float reloadTimer;
        private bool aiming;

        public event System.Action Fired;
        public event System.Action ReloadStarted;
        public event System.Action AmmoChanged;
        public event System.Action<HitConfirm> Hit;
        public event System.Action<Enemy, PlayerBullets.ShieldOutcome> ShieldHit;
        public event System.Action<Enemy> ArmourHit;

        public WeaponData Current => weapons[index];
        public IReadOnlyList<WeaponData> Weapons => weapons;
        public int Ammo => ammo[index];

        public bool IsReloading => reloading;

        /// How far through the reload, 0..1: the whole magazine, or the round
        /// going in for a gun loaded a round at a time.
        public float ReloadProgress => reloading ? Mathf.Clamp01(reloadTimer / Current.reloadTime) : 0f;

        public bool IsAiming => aiming;

        /// Down a scope, all the way in: the HUD swaps the crosshair for it.
        public bool IsScoped => aiming && Current.scopeZoom > 0f && playerCamera.AimBlend >= 1f;

        /// The body turns with the view while the gun is up or coming up.
        public bool FacesAim => aiming || sinceUse < Current.readyHoldTime;

        /// 0 carried lowered, 1 raised to the aim.
        public float Ready => ready;

        public float SinceShot { get; private set; }
        public int HeadshotKills => bullets.HeadshotKills;
        public Quaternion GripRest => Quaternion.Euler(Current.gripRestEuler);

        public Transform HeldModel => models[index];
        public Transform LeftGrip => leftGrips[index];
        public Transform LeftMag => leftMags[index];
        public Transform Ejector => ejectors[index];

        private void Awake()
        {
            bullets = new PlayerBullets(bulletCapacity, tracerPrefab, effects, hitMask);
            bullets.ShieldHit += HandleShieldHit;
            bullets.ArmourHit += HandleArmourHit;

            fireAction = InputSystem.actions.FindAction("Player/Attack");
            aimAction = InputSystem.actions.FindAction("Player/Aim");
            reloadAction = InputSystem.actions.FindAction("Player/Reload");
            nextAction = InputSystem.actions.FindAction("Player/Next");
            previousAction = InputSystem.actions.FindAction("Player/Previous");

            // Every gun is in the hand from the start, only the one held shown.
            models = new Transform[weapons.Length];
            muzzles = new Transform[weapons.Length];
            ejectors = new Transform[weapons.Length];
            leftGrips = new Transform[weapons.Length];
            leftMags = new Transform[weapons.Length];
            ammo = new int[weapons.Length];
            for (int i = 0; i < weapons.Length; i++)
            {
                models[i] = Instantiate(weapons[i].model, gunSocket).transform;
                foreach (Transform part in models[i].GetComponentsInChildren<Transform>())
                {
                    if (part.name == muzzleName) muzzles[i] = part;
                    else if (part.name == ejectorName) ejectors[i] = part;
                    else if (part.name == leftGripName) leftGrips[i] = part;
                    else if (part.name == leftMagName) leftMags[i] = part;
                }
                if (muzzles[i] == null) muzzles[i] = models[i];
                models[i].gameObject.SetActive(i == 0);
                ammo[i] = weapons[i].magazineSize;
            }

            index = 0;
            cooldown = 0f;
            bloom = 0f;
            ready = 0f;
            sinceUse = float.PositiveInfinity;
            SinceShot = float.PositiveInfinity;
        }

        private void OnDestroy()
        {
            bullets.ShieldHit -= HandleShieldHit;
            bullets.ArmourHit -= HandleArmourHit;
        }

        private void OnDisable()
        {
            // Dead or the run over: nothing left in the air, the view back out.
            bullets.Clear();
            aiming = false;
            shotQueued = false;
            playerCamera.SetZoom(1f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            WeaponData data = Current;

            if (nextAction.WasPressedThisFrame()) Switch(1);
            else if (previousAction.WasPressedThisFrame()) Switch(-1);
            data = Current;

            if (reloadAction.WasPressedThisFrame() && !reloading && Ammo < data.magazineSize) StartReload();

            aiming = aimAction.IsPressed() && !reloading;
            playerCamera.SetZoom(aiming ? (data.scopeZoom > 0f ? data.scopeZoom : data.adsZoom) : 1f);

            bool trigger = fireAction.IsPressed();
            // A press fires once even when let go before the gun is up; holding
            // fires on only for an automatic.
            if (fireAction.WasPressedThisFrame()) shotQueued = true;
            bool wantsShot = shotQueued || (data.automatic && trigger);

            // A gun loaded a round at a time stops loading to fire what it holds.
            if (wantsShot && reloading && data.reloadsPerRound && Ammo > 0) StopReload();
            if (reloading) shotQueued = wantsShot = false;

            // Raised by aiming or firing, held a while after, then lowered.
            if (aiming || wantsShot) sinceUse = 0f;
            else sinceUse += dt;

            if (aiming || wantsShot)
            {
                float raise = aiming && wantsShot ? Mathf.Min(data.readyTime, data.readyFireTime)
                    : aiming ? data.readyTime : data.readyFireTime;
                ready = Mathf.MoveTowards(ready, 1f, dt / Mathf.Max(raise, quickest));
            }
            else if (sinceUse >= data.readyHoldTime)
            {
                ready = Mathf.MoveTowards(ready, 0f, dt / Mathf.Max(data.readyLowerTime, quickest));
            }

            if (wantsShot && !reloading && Ammo > 0 && ready >= 1f && cooldown <= 0f && Pumped(data))
            {
                Shoot(data);
                cooldown += 1f / data.fireRate;
            }

            // Held, the time a shot was due inside the frame carries to the next;
            // let go, the next press fires at once and no sooner.
            cooldown = Mathf.Max(cooldown - dt, trigger ? -dt : 0f);
            SinceShot += dt;
            bloom = Mathf.Max(0f, bloom - data.bloomRecovery * dt);

            // Dry: load again once the last shot and its pump are done.
            if (!reloading && Ammo == 0 && cooldown <= 0f && Pumped(data)) StartReload();

            if (reloading) Reload(data, dt);

            bullets.Tick(dt);
            if (bullets.Confirmed != HitConfirm.None) Hit?.Invoke(bullets.Confirmed);
        }

        /// Fills the magazine in hand at once, as after a comeback.
        public void RefillMagazine()
        {
            reloading = false;
            reloadTimer = 0f;
            ammo[index] = Current.magazineSize;
            AmmoChanged?.Invoke();
        }

        // A pump gun fires again only once the forend has gone back and forward.
        private bool Pumped(WeaponData data)
        {
            return data.pumpStroke <= 0f
                || SinceShot >= data.pumpDelay + data.pumpBackTime + data.pumpForwardTime;
        }

        private void Shoot(WeaponData data)
        {
            ammo[index]--;
            shotQueued = false;
            SinceShot = 0f;

            // From the view's centre, where the crosshair is; the muzzle only
            // places the glow.
            Transform view = playerCamera.transform;
            Transform muzzle = muzzles[index];
            float aim = playerCamera.AimBlend;
            float spread = Mathf.Lerp(data.hipSpread, data.adsSpread, aim) + bloom;

            bullets.BeginShot();
            for (int i = 0; i < data.pelletsPerShot; i++)
            {
                Vector2 off = Random.insideUnitCircle * Mathf.Tan(spread * Mathf.Deg2Rad);
                Vector3 direction = (view.forward + view.right * off.x + view.up * off.y).normalized;
                bullets.Fire(data, view.position, direction, muzzle.position);
            }

            bloom += data.bloomPerShot;

            playerCamera.AddRecoil(data.recoilPitch, Random.Range(-data.recoilYaw, data.recoilYaw), data.recoilRecovery);
            playerCamera.Kick(data, Mathf.Lerp(1f, aimedKick, aim));
            muzzleFlash.Play(muzzle, ejectors[index], data.staggersLeaders);

            Fired?.Invoke();
            AmmoChanged?.Invoke();
        }

        private void StartReload()
        {
            reloading = true;
            reloadTimer = 0f;
            shotQueued = false;
            ReloadStarted?.Invoke();
            AmmoChanged?.Invoke();
        }

        private void StopReload()
        {
            reloading = false;
            reloadTimer = 0f;
            AmmoChanged?.Invoke();
        }

        // The whole magazine at the end of the reload time, or one round for
        // each reload time until it is full.
        private void Reload(WeaponData data, float dt)
        {
            reloadTimer += dt;
            if (reloadTimer < data.reloadTime) return;

            if (!data.reloadsPerRound)
            {
                ammo[index] = data.magazineSize;
                StopReload();
                return;
            }

            reloadTimer -= data.reloadTime;
            ammo[index]++;
            if (Ammo >= data.magazineSize) StopReload();
            else AmmoChanged?.Invoke();
        }

        // The next or previous gun comes out lowered, its magazine as it was left.
        private void Switch(int step)
        {
            if (weapons.Length < 2) return;

            models[index].gameObject.SetActive(false);
            index = (index + step + weapons.Length) % weapons.Length;
            models[index].gameObject.SetActive(true);

            reloading = false;
            reloadTimer = 0f;
            shotQueued = false;
            cooldown = 0f;
            bloom = 0f;
            ready = 0f;
            SinceShot = float.PositiveInfinity;
            AmmoChanged?.Invoke();
        }

        private void HandleShieldHit(Enemy owner, PlayerBullets.ShieldOutcome outcome)
        {
            ShieldHit?.Invoke(owner, outcome);
        }

        private void HandleArmourHit(Enemy enemy)
        {
            ArmourHit?.Invoke(enemy);
        }
    }
}
