using UnityEngine;
using UnityEngine.Audio;

namespace ChainmailAndLead
{
    // Spawns hit responses: sparks, splinters off a breaking shield, a blood
    // burst with a stain on the ground, and surface bursts where a shot hits
    // the ground. Sounds go through a small pool of spatialised sources so a
    // volley cannot exhaust the platform's audio channels.
    public class ImpactEffects : MonoBehaviour
    {
        private const float groundProbe = 3f;
        private const float fleshSoundInterval = 0.06f;
        private const int splintersPerBreak = 24;
        private const int effectsReady = 24;
        private const float surfaceSoundInterval = 0.07f;
        private const int surfaceVoiceCount = 4;

        [SerializeField] private PooledEffect sparkPrefab;
        [SerializeField] private PooledEffect bloodPrefab;
        [SerializeField] private Material bulletHoleMaterial;
        [SerializeField] private Material bloodMaterial;
        [SerializeField] private int bulletHoleCount = 64;
        [SerializeField] private int bloodStainCount = 48;
        [SerializeField] private LayerMask groundMask;
        [SerializeField] private AudioClip[] fleshHitSounds;

        private ObjectPool<PooledEffect> sparkPool;
        private ObjectPool<PooledEffect> bloodPool;
        private System.Action<PooledEffect> releaseSpark;
        private System.Action<PooledEffect> releaseBlood;

        // Shield and armour hits.
        [SerializeField] private AudioClip shieldHitSound;
        [SerializeField] private AudioClip[] shieldCrackSounds;
        [SerializeField] private AudioClip[] shieldBreakSounds;
        [SerializeField] private AudioClip[] armourHitSounds;
        [SerializeField] private ParticleSystem splinterPrefab;
        private ParticleSystem splinters;

        // What the ground a shot hits is made of: a particle burst and a
        // sound picked to match.
        [SerializeField] private SurfaceEmitters surfaceEmittersPrefab;
        [SerializeField] private SurfaceImpactData dirtSurface;
        [SerializeField] private SurfaceImpactData stoneSurface;
        [SerializeField] private SurfaceImpactData woodSurface;
        [SerializeField] private SurfaceImpactData waterSurface;

        // Without surface emitters, ground hits fall back to the plain spark
        // and bullet hole.
        private SurfaceEmitters surfaceEmitters;
        private SurfaceImpactData[] surfaces;
        /// <summary>
        /// Holds one time per SurfaceKind. Starting at -1 lets the first sound of each kind
        /// through.
        /// </summary>
        private readonly float[] lastSurfaceSound = new float[] { -1f, -1f, -1f, -1f };
        [SerializeField] private float waterLevel = -1000f;
        [SerializeField] private AudioMixerGroup output;
        private SurfaceMap surfaceMap;
        private int nextSurfaceVoice;

        private DecalRing bulletHoles;
        private DecalRing bloodStains;

        /// <summary>
        /// Must be at least one, or PlayAt's round robin divides by zero.
        /// </summary>
        [SerializeField] private int voiceCount = 8;
        private AudioSource[] voices;
        private int nextVoice;
        private float lastFleshSound;
        private float lastShieldSound;
        private float lastBreakSound;
        private float lastArmourSound;

        // A crack sound is held back to the end of the frame, and dropped
        // if the shield breaks in that frame.
        private bool crackDue;
        private Vector3 crackPoint;

        private void Awake()
        {
            sparkPool = new ObjectPool<PooledEffect>(sparkPrefab, null, effectsReady);
            bloodPool = new ObjectPool<PooledEffect>(bloodPrefab, null, effectsReady);
            // The delegates are made once here, so a hit does not create a new one each time.
            releaseSpark = sparkPool.Release;
            releaseBlood = bloodPool.Release;

            Transform effects = new GameObject("ImpactEffects").transform;

            // The prefabs are templates; the scene gets its own instances.
            if (splinterPrefab != null)
                splinters = Instantiate(splinterPrefab, effects);

            // This order must follow SurfaceKind, since the array is indexed by (int)kind.
            surfaces = new SurfaceImpactData[] { dirtSurface, stoneSurface, woodSurface, waterSurface };
            if (surfaceEmittersPrefab != null)
                surfaceEmitters = Instantiate(surfaceEmittersPrefab, effects);

            bulletHoles = new DecalRing("BulletHole", bulletHoleMaterial, bulletHoleCount, effects);
            bloodStains = new DecalRing("BloodStain", bloodMaterial, bloodStainCount, effects);

            // The four voices past voiceCount are kept for ground hits.
            voices = new AudioSource[voiceCount + surfaceVoiceCount];
            for (int i = 0; i < voices.Length; i++)
            {
                GameObject go = new GameObject("Voice");
                go.transform.SetParent(effects, false);
                AudioSource source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 3f;
                source.maxDistance = 80f;
                source.outputAudioMixerGroup = output;
                voices[i] = source;
            }

            nextVoice = 0;
            nextSurfaceVoice = 0;
            lastFleshSound = -1f;
            lastShieldSound = -1f;
            lastBreakSound = -1f;
            lastArmourSound = -1f;
            crackDue = false;
        }

        private void Start()
        {
            // The map is only built when emitters exist. Without it surfaceMap stays null and
            // HitWorld takes the plain path.
            if (surfaceEmitters != null) surfaceMap = SurfaceMap.Build(Terrain.activeTerrains, surfaces, waterLevel);
        }

        private void LateUpdate()
        {
            if (!crackDue) return;

            crackDue = false;
            // Played here, after the frame's Updates, so that a BreakShield earlier in the frame
            // has already cancelled it.
            PlayAt(Any(shieldCrackSounds), crackPoint, 0.8f);
        }

        // A shot struck the ground: the surface decides what comes off it.
        // With no surfaces wired in, the plain spark and bullet hole.
        public void HitWorld(Collider collider, Vector3 point, Vector3 normal, Vector3 direction)
        {
            if (surfaceMap == null) { HitWorldPlain(point, normal); return; }

            SurfaceKind kind = surfaceMap.Classify(collider, point);
            // The entry is null when that surface was not assigned.
            SurfaceImpactData surface = surfaces[(int)kind];
            if (surface == null) { HitWorldPlain(point, normal); return; }

            if (kind == SurfaceKind.Water)
            {
                // A water hit is moved to where the shot crosses the water level, facing up.
                point = SurfaceMap.WaterSurfacePoint(point, direction, surfaceMap.WaterLevel);
                normal = Vector3.up;
            }

            surfaceEmitters.Burst(surface, point, normal);

            if (surface.leavesHole)
                bulletHoles.Place(point, normal, surface.holeSize, Random.Range(surface.holeCellMin, surface.holeCellMax));

            // Each surface kind has its own spacing of 0.07 seconds.
            if (Time.time - lastSurfaceSound[(int)kind] < surfaceSoundInterval) return;
            lastSurfaceSound[(int)kind] = Time.time;

            AudioClip clip = Any(surface.sounds);
            if (clip == null) return;

            // Ground hits use their own voices so they never cut off a
            // sound playing on the shared ones.
            AudioSource voice = voices[voiceCount + nextSurfaceVoice];
            // Round robin over the four reserved voices, so a fifth quick ground sound restarts
            // the oldest one.
            nextSurfaceVoice = (nextSurfaceVoice + 1) % surfaceVoiceCount;
            Play(voice, clip, point, surface.volume);
        }

        private void HitWorldPlain(Vector3 point, Vector3 normal)
        {
            sparkPool.Get(point, Quaternion.LookRotation(normal)).Play(releaseSpark);

            // Upward faces and walls take different hole cells.
            int cell = normal.y > 0.6f ? Random.Range(2, 4) : Random.Range(0, 2);
            bulletHoles.Place(point, normal, 0.3f, cell);
        }

        // A hit on a shield: a spark, and either a crack sound at the end of
        // the frame when the hit bites, or a plain hit sound at once.
        public void HitShield(Vector3 point, Vector3 normal, bool bites)
        {
            sparkPool.Get(point, Quaternion.LookRotation(normal)).Play(releaseSpark);

            // A hit inside the spacing still gives a spark, but no sound and no crack.
            if (!Due(ref lastShieldSound)) return;

            // A biting hit with no crack clips falls back to the plain hit sound.
            if (bites && shieldCrackSounds != null && shieldCrackSounds.Length > 0)
            {
                crackDue = true;
                // Only the last crack point in a frame is kept.
                crackPoint = point;
            }
            else PlayAt(shieldHitSound, point, 0.8f);
        }

        // The shield breaking: splinters and the break sound, which replaces
        // any pending crack.
        public void BreakShield(Vector3 point)
        {
            if (splinters != null)
            {
                splinters.transform.position = point;
                splinters.Emit(splintersPerBreak);
            }

            // Cleared even when the break sound is not due, so a break always silences the crack.
            crackDue = false;
            if (Due(ref lastBreakSound)) PlayAt(Any(shieldBreakSounds), point, 1f);
        }

        // A hit turned by armour: a spark and a spaced clink.
        public void HitArmour(Vector3 point, Vector3 normal)
        {
            sparkPool.Get(point, Quaternion.LookRotation(normal)).Play(releaseSpark);

            if (!Due(ref lastArmourSound)) return;
            PlayAt(Any(armourHitSounds), point, 0.7f);
        }

        public void HitBody(Vector3 point, Vector3 bulletDirection)
        {
            bloodPool.Get(point, Quaternion.LookRotation(bulletDirection)).Play(releaseBlood);

            // A stain is only laid if ground lies within 3 units below the hit.
            if (Physics.Raycast(point, Vector3.down, out RaycastHit floor, groundProbe, groundMask))
                bloodStains.Place(floor.point, floor.normal, Random.Range(0.8f, 1.4f), Random.Range(0, 4));

            if (Time.time - lastFleshSound < fleshSoundInterval) return;
            lastFleshSound = Time.time;

            PlayAt(Any(fleshHitSounds), point, 0.7f);
        }

        public void PlayAt(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;

            AudioSource source = voices[nextVoice];
            // Cycles only the shared voices. With 8 of them, the ninth sound restarts the first.
            nextVoice = (nextVoice + 1) % voiceCount;
            Play(source, clip, position, volume);
        }

        private static void Play(AudioSource source, AudioClip clip, Vector3 position, float volume)
        {
            source.transform.position = position;
            source.clip = clip;
            source.volume = volume;
            // Each play varies the pitch by up to 6% so repeats differ.
            source.pitch = Random.Range(0.94f, 1.06f);
            source.Play();
        }

        // Whether a sound of this kind is due, and if so, spend it; spaced
        // like the flesh sounds.
        private static bool Due(ref float last)
        {
            // Every kind uses the 0.06-second interval, but each keeps its own timestamp.
            if (Time.time - last < fleshSoundInterval) return false;
            last = Time.time;
            return true;
        }

        public static AudioClip Any(AudioClip[] clips)
        {
            // Returns null for a null or empty array, and PlayAt ignores null.
            return clips != null && clips.Length > 0 ? clips[Random.Range(0, clips.Length)] : null;
        }
    }
}
