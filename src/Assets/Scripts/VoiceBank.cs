using UnityEngine;
using UnityEngine.Audio;

using Random = UnityEngine.Random;

namespace ChainmailAndLead
{
    /// <summary>
    /// A small pool of sources shared by every man the director has let up:
    /// the men do not carry their own.
    /// </summary>
    public class VoiceBank : MonoBehaviour
    {
        /// <summary>
        /// All three are handed to VoiceLimiter as they stand.
        /// </summary>
        private const int startsPerWindow = 3;
        private const float window = 0.5f;
        private const int reservedForMajor = 1;
        /// <summary>
        /// The horn and the crowd are only partly spatial, so they carry across the site. Single
        /// voices are fully spatial.
        /// </summary>
        private const float hornBlend = 0.6f;
        private const float crowdBlend = 0.5f;

        [SerializeField] private VoiceData data;
        [SerializeField] private AudioMixerGroup output;
        [SerializeField] private StageDirector director;
        [SerializeField] private PointBattle battle;
        /// <summary>
        /// Voices are used in turn, so once every voice is busy, a new start cuts off the oldest.
        /// </summary>
        [SerializeField] private int voiceCount = 12;

        private AudioSource[] voices;
        private AudioSource horn;
        private AudioSource crowd;
        private VoiceLimiter limiter;
        private Transform listener;
        private int nextVoice;

        // Entropy, not gameplay state: this reads nothing the simulation does
        // and changes nothing it does.
        private uint random = 2463534242u;

        /// <summary>Every shout accepted this run.</summary>
        public int Started { get; private set; }

        /// <summary>
        /// Counts only refusals in Play. A crowd start the limiter turns down is not counted.
        /// </summary>
        public int Refused { get; private set; }

        /// <summary>The most in any single window at once.</summary>
        public int PeakInWindow { get; private set; }

        private void Awake()
        {
            // The sources are built here, before OnEnable subscribes handlers that use them.
            limiter = new VoiceLimiter(startsPerWindow, window, reservedForMajor);
            voices = new AudioSource[voiceCount];
            for (int i = 0; i < voiceCount; i++)
            {
                // Full volume to 3 m, fading linearly to silence at 40 m.
                voices[i] = MakeSource("Voice", 1f, 3f, 40f);
            }

            crowd = MakeSource("Crowd", crowdBlend, 20f, 150f);
            horn = MakeSource("Horn", hornBlend, 40f, 320f);
        }

        private void OnEnable()
        {
            if (battle == null)
            {
                return;
            }

            // These must match OnDisable one for one, or a handler stays on the battle after this
            // is disabled.
            battle.ChargeStarted += HandleCharge;
            battle.FlankWarned += HandleHorn;
            battle.HeavyCame += HandleRallyHorn;
            battle.UnitRallied += HandleRallyHorn;
            battle.FlankShouted += HandleShout;
            battle.VolleyWarned += HandleVolleyCry;
            battle.ThrowPassed += HandleWhoosh;
            battle.ReliefMarked += HandleRallyHorn;
            battle.ReliefHelped += HandleShout;
            battle.FrontFaltered += HandleShout;
            battle.PointBroken += HandleBroken;
            battle.News += HandleNews;
        }

        private void OnDisable()
        {
            if (battle == null)
            {
                return;
            }

            battle.ChargeStarted -= HandleCharge;
            battle.FlankWarned -= HandleHorn;
            battle.HeavyCame -= HandleRallyHorn;
            battle.UnitRallied -= HandleRallyHorn;
            battle.FlankShouted -= HandleShout;
            battle.VolleyWarned -= HandleVolleyCry;
            battle.ThrowPassed -= HandleWhoosh;
            battle.ReliefMarked -= HandleRallyHorn;
            battle.ReliefHelped -= HandleShout;
            battle.FrontFaltered -= HandleShout;
            battle.PointBroken -= HandleBroken;
            battle.News -= HandleNews;
        }

        private void Start()
        {
            // Done in Start, after every Awake has run.
            if (director != null && director.Spawner != null)
            {
                director.Spawner.Voices = this;
            }
        }

        private AudioSource MakeSource(string name, float blend, float near, float far)
        {
            GameObject go = new GameObject(name);
            // false keeps the new source at this object's own position.
            go.transform.SetParent(transform, false);
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = blend;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = near;
            source.maxDistance = far;
            source.outputAudioMixerGroup = output;
            return source;
        }

        /// <summary>
        /// Said between blows rather than on them. <paramref name="last"/> is the
        /// caller's own clock for this man.
        /// </summary>
        public void Hurt(Vector3 at, float pitch, ref float last)
        {
            // last moves only when the cry actually plays, so a refused hurt does not start the
            // gap.
            if (data == null || Time.time - last < data.hurtGap || !Audible(at))
            {
                return;
            }

            if (Play(Any(data.hurt), at, data.hurtVolume,
                pitch * Between(data.hurtPitch), major: false))
            {
                last = Time.time;
            }
        }

        /// <summary>
        /// Once a man goes down. Major, so it gets through the limiter's
        /// reserve.
        /// </summary>
        public void Death(Vector3 at, float pitch)
        {
            if (data == null || !Audible(at))
            {
                return;
            }

            Play(Any(data.death), at, data.deathVolume,
                pitch * Between(data.deathPitch), major: true);
        }

        /// <summary>
        /// The crowd's charge from the middle of the advancing men, and the
        /// nearest man's own cry on top of it.
        /// </summary>
        private void HandleCharge()
        {
            if (data == null)
            {
                return;
            }

            ResolveListener();
            Vector3 sum = Vector3.zero;
            Vector3 nearest = Vector3.zero;
            float nearestSqrDistance = float.PositiveInfinity;
            int counted = 0;

            var men = battle.InScene;
            for (int i = 0; i < men.Count; i++)
            {
                Enemy man = men[i];
                // Dead men and men who cannot move neither join the crowd's centre nor lead the
                // cry.
                if (man.Health.IsDead || man.Data.moveSpeed <= 0f)
                {
                    continue;
                }

                Vector3 at = man.transform.position;
                sum += at;
                counted++;

                // With no listener, every distance is 0, so the first man counted stands as the
                // nearest.
                float sqrDistance = listener != null
                    ? (at - listener.position).sqrMagnitude : 0f;
                if (sqrDistance < nearestSqrDistance)
                {
                    nearestSqrDistance = sqrDistance;
                    nearest = at;
                }
            }

            // Nobody counted means no crowd and no cry, and it avoids dividing by zero.
            if (counted == 0)
            {
                return;
            }

            AudioClip crowdClip = Any(data.crowdCharge);
            // The crowd does not go through Play, so PeakInWindow does not see it and a refusal is
            // not counted. Here it restarts even if the crowd is already sounding.
            if (crowdClip != null && limiter.TryStart(Time.time, major: true))
            {
                Started++;
                crowd.transform.position = sum / counted;
                crowd.clip = crowdClip;
                crowd.volume = data.crowdVolume;
                crowd.pitch = Between(data.cryPitch);
                crowd.Play();
            }

            // And one man's own cry on top of it.
            Play(Any(data.battleCry), nearest, data.cryVolume,
                Between(data.cryPitch), major: true);
        }

        /// <summary>
        /// A horn only when one is not already blowing.
        /// </summary>
        private void HandleRallyHorn(Vector3 at)
        {
            // A rally does not cut off a horn already blowing. Flank warnings and a broken point
            // go to HandleHorn directly and do restart it.
            if (!horn.isPlaying)
            {
                HandleHorn(at);
            }
        }

        private void HandleBroken(Vector3 at)
        {
            HandleHorn(at);
            HandleShout(at);
        }

        /// <summary>
        /// A relief arriving and a man going down, from <see cref="WarNews"/>.
        /// </summary>
        private void HandleNews(WarNews.Kind kind, int id)
        {
            if (kind != WarNews.Kind.Relieved && kind != WarNews.Kind.Slain)
            {
                return;
            }

            ResolveListener();

            // The player's own spot rather than wherever the news happened.
            if (listener != null)
            {
                // With no listener found, the news makes no sound.
                HandleRallyHorn(listener.position);
            }
        }

        private void HandleHorn(Vector3 at)
        {
            if (data == null || data.horn == null)
            {
                return;
            }

            // Not Play(): the horn is exempt from the limiter and has its
            // own source.
            horn.transform.position = at;
            horn.clip = data.horn;
            horn.volume = data.hornVolume;
            horn.pitch = Between(data.hornPitch);
            horn.Play();
        }

        /// <summary>
        /// One shout, and the crowd behind it when the crowd source is free.
        /// </summary>
        private void HandleShout(Vector3 at)
        {
            if (data == null)
            {
                return;
            }

            Play(Any(data.battleCry), at, data.cryVolume,
                Between(data.cryPitch), major: true);

            AudioClip clip = Any(data.crowdCharge);
            // The shout goes first. The crowd follows only when its source is free and the limiter
            // lets it through.
            if (clip == null || crowd.isPlaying || !limiter.TryStart(Time.time, major: true))
            {
                return;
            }

            Started++;
            crowd.transform.position = at;
            crowd.clip = clip;
            crowd.volume = data.crowdVolume;
            crowd.pitch = Between(data.cryPitch);
            crowd.Play();
        }

        /// <summary>
        /// The cry warning of a volley, said at the given place.
        /// </summary>
        private void HandleVolleyCry(Vector3 at)
        {
            if (data == null)
            {
                return;
            }

            AudioClip cry = Any(data.battleCry);
            if (cry == null)
            {
                return;
            }

            // On the crowd source when it is free, otherwise as a single voice.
            if (crowd.isPlaying || !limiter.TryStart(Time.time, major: true))
            {
                Play(cry, at, data.cryVolume, Between(data.cryPitch), major: true);
                return;
            }

            Started++;
            crowd.transform.position = at;
            crowd.clip = cry;
            crowd.volume = data.cryVolume;
            crowd.pitch = Between(data.cryPitch);
            crowd.Play();
        }

        /// <summary>
        /// A throw passing, at the shaft rather than the player's place.
        /// </summary>
        private void HandleWhoosh(Vector3 at)
        {
            if (data == null)
            {
                return;
            }

            // No `Audible` check, deliberately.
            Play(Any(data.whoosh), at, data.whooshVolume,
                Between(data.whooshPitch), major: true);
        }

        /// <summary>Within hearing distance of the listener.</summary>
        private bool Audible(Vector3 at)
        {
            ResolveListener();
            // Squared on both sides: a hearDistance of 30 is compared with 900.
            return listener != null &&
                (at - listener.position).sqrMagnitude <= data.hearDistance * data.hearDistance;
        }

        private void ResolveListener()
        {
            if (listener != null)
            {
                return;
            }

            // Kept once found. A destroyed camera compares equal to null in Unity, so it is looked
            // up again.
            Camera camera = Camera.main;
            if (camera != null)
            {
                listener = camera.transform;
            }
        }

        /// <summary>
        /// Starts a clip on the next pooled voice if the limiter lets it
        /// through.
        /// </summary>
        private bool Play(AudioClip clip, Vector3 at, float volume, float pitch, bool major)
        {
            if (clip == null)
            {
                return false;
            }

            float now = Time.time;
            if (!limiter.TryStart(now, major))
            {
                Refused++;
                return false;
            }

            Started++;
            int inWindow = limiter.Within(now);
            if (inWindow > PeakInWindow)
            {
                PeakInWindow = inWindow;
            }

            AudioSource source = voices[nextVoice];
            // Round robin: starting a source still playing cuts its clip off.
            nextVoice = (nextVoice + 1) % voices.Length;
            source.transform.position = at;
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.Play();
            return true;
        }

        private float Value()
        {
            random ^= random << 13;
            random ^= random >> 17;
            random ^= random << 5;
            // The low 24 bits over 2^24 give 0..1, never reaching 1: 0xFFFFFF gives 0.99999994.
            return (random & 0xFFFFFFu) / (float)0x1000000;
        }

        private float Between(Vector2 range)
        {
            // x need not be below y; a reversed range simply runs the other way.
            return range.x + (range.y - range.x) * Value();
        }

        private AudioClip Any(AudioClip[] clips)
        {
            // Null or empty gives null, which every caller treats as nothing to play. The Min
            // keeps the index in bounds.
            return clips == null || clips.Length == 0
                ? null : clips[Mathf.Min((int)(Value() * clips.Length), clips.Length - 1)];
        }
    }
}
