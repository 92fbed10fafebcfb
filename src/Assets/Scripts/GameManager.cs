/*
 * Runs a stage from its first frame to its end screen. It listens to the player's Health for
 * damage and deaths, and to StageDirector for the clear. Each death is counted by ComebackRule,
 * and either ends the run or schedules Return after a delay, with the player controls off in
 * between. Return moves the player onto the NavMesh behind a friendly man with no vikings near,
 * revives him and raises Returned. End freezes time, grades the run, applies the caps for lost
 * English and for deaths, and raises Ended. After that, Update only listens for a restart or a
 * change of tier.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace ChainmailAndLead
{
    /// <summary>
    /// Owns game over and restart. The player's Health reports deaths; this decides what a
    /// death means: a comeback beside the nearest of his own men with no vikings near him,
    /// while comebacks are left, or the end of the run.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// The best rank Grade allows for a won stage in which all the English were lost.
        /// </summary>
        public const string BestRankWithEnglishLost = "B";

        [SerializeField]
        private Health player;

        [SerializeField]
        private StageDirector director;

        [SerializeField]
        private PlayerWeapon weapon;

        [SerializeField]
        private Behaviour[] playerControls;

        [SerializeField]
        private PointBattle battle;

        [SerializeField]
        private ComebackData comeback;

        /// <summary>
        /// Finishing within 75% of this earns two time points in Grade; within the full par, one.
        /// </summary>
        [SerializeField]
        private float parTimeSeconds = 720f;

        /// <summary>
        /// Reaching this many kills earns a lost run two kill points in GradeFall; half of it earns
        /// one.
        /// </summary>
        [SerializeField]
        private int parKills = 200;

        private InputAction restartAction;
        private InputActionMap playerInput;
        /// <summary>
        /// The health seen at the last Changed event, so that only drops are added to DamageTaken
        /// and heals never lower it.
        /// </summary>
        private float lastHealth;

        private ComebackRule rule;
        /// <summary>
        /// The Time.time at which Return is due, or -1 when none is pending. Both Update and
        /// HandlePlayerDied test it against zero.
        /// </summary>
        private float comebackAt = -1f;
        private Vector3 fellAt;
        private Vector3 startAt;
        /// <summary>
        /// These buffers are sized once to maxCandidates and refilled by ChooseSpot on each
        /// comeback, so a comeback allocates no arrays.
        /// </summary>
        private Vector3[] menNear;
        private int[] vikingsNear;
        private CharacterController body;
        private PlayerAnimation playerAnimation;
        private PlayerCamera playerCamera;

        public bool IsOver { get; private set; }
        public bool IsPaused { get; private set; }
        public bool Won { get; private set; }
        public float ElapsedSeconds { get; private set; }
        public float DamageTaken { get; private set; }
        public string Rank { get; private set; }
        public bool RankCapped { get; private set; }
        public int Deaths => rule.Deaths;
        public int ComebacksLeft => rule.LeftToUse;
        public int MaxComebacks => comeback.comebacks;
        public string DeathCap { get; private set; }
        public bool DeathsCapped { get; private set; }

        /// <summary>
        /// 30 headshot kills out of 100 kills gives 0.3; with no kills it is 0 rather than a
        /// division by zero.
        /// </summary>
        public float HeadshotRatio =>
            director.Kills > 0 ? (float)weapon.HeadshotKills / director.Kills : 0f;

        // After the run: a win offers the next tier, a loss the one below while there is one.
        public bool CanChangeTier => IsOver && (Won || director.Tier > 0);

        // What the end buttons offer.
        public int OfferedTier => Won ? director.Tier + 1 : director.Tier - 1;

        public event System.Action Ended;
        public event System.Action<int> Returned;

        private void Awake()
        {
            // timeScale is global and outlives a scene load, so a restart after End or a pause
            // would otherwise begin frozen.
            Time.timeScale = 1f;

            IsOver = false;
            IsPaused = false;
            Won = false;
            ElapsedSeconds = 0f;
            DamageTaken = 0f;
            Rank = null;
            RankCapped = false;
            DeathCap = null;
            DeathsCapped = false;
            comebackAt = -1f;

            if (comeback == null)
            {
                comeback = Resources.Load<ComebackData>("ComebackData");
            }

            rule = new ComebackRule(comeback);
            // Index i of both arrays describes the same man.
            menNear = new Vector3[comeback.maxCandidates];
            vikingsNear = new int[comeback.maxCandidates];

            body = player.GetComponent<CharacterController>();
            playerAnimation = player.GetComponent<PlayerAnimation>();
            foreach (var control in playerControls)
            {
                // The camera is picked out of the controls so that Return can reset its yaw to the
                // new facing.
                if (control is PlayerCamera camera)
                {
                    playerCamera = camera;
                }
            }

            // The end screen's restart rides on the Reload action. With false, a missing action or
            // map yields null instead of throwing.
            restartAction = InputSystem.actions.FindAction("Player/Reload", false);
            playerInput = InputSystem.actions.FindActionMap("Player", false);

            // The map lives on one asset, shared by everything that uses it: a map left
            // disabled by an earlier scene would leave this one with no working controls.
            playerInput.Enable();

            player.Changed += HandlePlayerHealthChanged;
            player.Died += HandlePlayerDied;
            director.StageCleared += HandleStageCleared;
        }

        private void Start()
        {
            lastHealth = player.Current;
            // Where the player stood at the start; it is the last place a comeback falls back to.
            startAt = player.transform.position;
        }

        private void OnDestroy()
        {
            player.Changed -= HandlePlayerHealthChanged;
            player.Died -= HandlePlayerDied;
            director.StageCleared -= HandleStageCleared;
        }

        private void Update()
        {
            if (IsOver)
            {
                if (restartAction.WasPressedThisFrame())
                {
                    Restart();
                    return;
                }

                // T in the end menu: the tier the buttons offer, same as clicking them.
                if (CanChangeTier && Keyboard.current != null &&
                    Keyboard.current.tKey.wasPressedThisFrame)
                {
                    // The choice is kept in PlayerPrefs so that it outlives the scene reload that
                    // follows.
                    PlayerPrefs.SetInt("tier.selected", OfferedTier);
                    Restart();
                }

                return;
            }

            // Time.time is scaled, so pausing during the comeback delay also holds the comeback
            // back.
            if (comebackAt >= 0f && Time.time >= comebackAt)
            {
                Return();
            }
        }

        public void SetPaused(bool paused)
        {
            // After End, time stays frozen; unpausing here would set it running again.
            if (IsOver || paused == IsPaused) return;
            IsPaused = paused;
            Time.timeScale = paused ? 0f : 1f;

            // Disabling the shared Player map stops every player action while paused.
            if (paused) playerInput.Disable();
            else playerInput.Enable();

            Cursor.lockState = paused ? CursorLockMode.None : CursorLockMode.Locked;
        }

        private void Restart()
        {
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        private void HandlePlayerHealthChanged(Health health)
        {
            if (health.Current < lastHealth)
            {
                DamageTaken += lastHealth - health.Current;
            }

            lastHealth = health.Current;
        }

        private void HandlePlayerDied(Health _)
        {
            // A death while a comeback is pending or after the end counts for nothing, so one fall
            // is counted only once.
            if (IsOver || comebackAt >= 0f) return;

            // Even the fall that ends the run is counted, so Deaths reaches comebacks + 1 then.
            var returning = rule.Died();

            if (!returning)
            {
                End(false);
                return;
            }

            fellAt = player.transform.position;
            comebackAt = Time.time + comeback.comebackDelay;

            foreach (var control in playerControls)
            {
                control.enabled = false;
            }
        }

        private void Return()
        {
            // Cleared first, so that Update calls Return only once per comeback.
            comebackAt = -1f;

            var spot = ChooseSpot(out var facing);

            // An enabled CharacterController can overwrite a transform that is set directly, so it
            // is off for the move.
            body.enabled = false;
            player.transform.SetPositionAndRotation(spot, Quaternion.LookRotation(facing, Vector3.up));
            body.enabled = true;

            player.Revive(comeback.graceSeconds);
            weapon.RefillMagazine();

            if (playerAnimation != null)
            {
                playerAnimation.Revive();
            }

            if (playerCamera != null)
            {
                playerCamera.Revive(player.transform.eulerAngles.y);
            }

            foreach (var control in playerControls)
            {
                control.enabled = true;
            }

            // The argument is the number of comebacks left after this one.
            Returned?.Invoke(rule.LeftToUse);
        }

        private Vector3 ChooseSpot(out Vector3 facing)
        {
            var found = director.PlayerSide.NearestPositions(fellAt, comeback.searchRadius, menNear, player.transform);

            for (var index = 0; index < found; index++)
            {
                vikingsNear[index] = director.EnemySide.CountWithin(menNear[index], comeback.vikingClearRadius, null);
            }

            var chosen = rule.ChooseMan(fellAt, menNear, vikingsNear, found);

            if (chosen >= 0)
            {
                var hasFoe = director.EnemySide.NearestLiving(menNear[chosen], comeback.vikingReach, out var foe);

                // Up to three spots behind the man: the middle of behindMin and behindMax first,
                // then the nearest, then the farthest. The first one that reaches the NavMesh
                // wins.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    var candidate = rule.SpotBehind(menNear[chosen], hasFoe, foe, fellAt, attempt);

                    if (OnGround(candidate, out var ground))
                    {
                        facing = rule.FacingFrom(ground, menNear[chosen]);
                        return ground;
                    }
                }
            }

            // No usable man: the place of the fall, then the stage start, then the raw start
            // position if neither reaches the NavMesh.
            if (!OnGround(fellAt, out var spot))
            {
                if (!OnGround(startAt, out spot))
                {
                    spot = startAt;
                }
            }

            var hasLookAt = director.EnemySide.NearestLiving(spot, comeback.vikingReach, out var look);
            // Faces the nearest living viking within reach. With none, the look target is a point
            // straight ahead, which keeps the current heading.
            facing = rule.FacingFrom(spot, hasLookAt ? look : spot + player.transform.forward);

            return spot;
        }

        private bool OnGround(Vector3 point, out Vector3 ground)
        {
            var reached = NavMesh.SamplePosition(point, out var hit, comeback.groundSearch, NavMesh.AllAreas);
            // hit.position matters only when reached is true, and ChooseSpot uses ground only in
            // that case.
            ground = hit.position;
            return reached;
        }

        private void HandleStageCleared()
        {
            End(true);
        }

        private void End(bool won)
        {
            if (IsOver) return;

            IsOver = true;
            Won = won;
            // Counted from the last scene load, so each restart begins again from zero.
            ElapsedSeconds = Time.timeSinceLevelLoad;

            if (won)
            {
                // -1 means the share is unknown, when there is no battle or no English; Grade then
                // leaves the English out entirely.
                var englishSurvived = battle != null && battle.EnglishTotal > 0
                    ? (float)battle.EnglishAlive / battle.EnglishTotal
                    : -1f;

                // Graded once more without the English cap; comparing the two tells whether that
                // cap lowered the rank.
                var free = Grade(ElapsedSeconds, parTimeSeconds, HeadshotRatio, DamageTaken, englishSurvived, false);
                Rank = Grade(ElapsedSeconds, parTimeSeconds, HeadshotRatio, DamageTaken, englishSurvived,
                    battle != null && battle.EnglishAllLost);
                RankCapped = Rank != free;

                DeathCap = rule.RankCap(rule.Deaths);
                // A rank of A with a DeathCap of B becomes B, and DeathsCapped is set.
                var capped = ComebackRule.Worse(Rank, DeathCap);
                DeathsCapped = capped != Rank;
                Rank = capped;
            }
            else
            {
                // A lost run is graded on kills and headshots only, with neither cap applied.
                Rank = GradeFall(director.Kills, parKills, HeadshotRatio);
            }

            // Freezes play under the end screen; Update still runs and reads input.
            Time.timeScale = 0f;

            foreach (var control in playerControls)
            {
                control.enabled = false;
            }

            Ended?.Invoke();
        }

        /// <summary>
        /// The rank of a won stage, from time, headshots, damage taken and, where it is
        /// known, the share of the English left alive.
        ///
        /// The result never climbs above B when all the English were lost.
        /// </summary>
        public static string Grade(
            float elapsed, float par, float headshotRatio, float damageTaken, float englishSurvived, bool englishLost)
        {
            var points = 0;
            // The most points a win can earn: 2 for time, 2 for headshots and 2 for damage, plus 2
            // more when the English share is known. An example: elapsed 500 against a par of 720
            // gives 2; a ratio of 0.3 gives 1; 100 damage gives 1; 0.6 of the English alive gives
            // 2. That is 6 of 8, which is an A.
            var most = 6;

            if (elapsed <= par * 0.75f)
            {
                points += 2;
            }
            else if (elapsed <= par)
            {
                points += 1;
            }

            points += HeadshotPoints(headshotRatio);

            if (damageTaken <= 50f)
            {
                points += 2;
            }
            else if (damageTaken <= 150f)
            {
                points += 1;
            }

            if (englishSurvived >= 0f)
            {
                most += 2;

                if (englishSurvived >= 0.5f)
                {
                    points += 2;
                }
                else if (englishSurvived >= 0.25f)
                {
                    points += 1;
                }
            }

            var rank = RankFor(points, most);

            // A lower index is a better rank, so only S or A is pulled down to B.
            return englishLost && System.Array.IndexOf(ranks, rank) < System.Array.IndexOf(ranks, BestRankWithEnglishLost)
                ? BestRankWithEnglishLost
                : rank;
        }

        /// <summary>
        /// Ordered from best to worst.
        /// </summary>
        private static readonly string[] ranks = { "S", "A", "B", "C" };

        /// <summary>
        /// The rank of a lost run, from the kills taken and how they were taken.
        /// </summary>
        public static string GradeFall(int kills, int parKills, float headshotRatio)
        {
            // An example: 120 kills against a par of 200 gives 1, since 240 ≥ 200, and a ratio of
            // 0.45 adds 2. That is 3 of 4, which is an A.
            var points = HeadshotPoints(headshotRatio) + (kills >= parKills ? 2 : kills * 2 >= parKills ? 1 : 0);
            return RankFor(points, most: 4);
        }

        private static int HeadshotPoints(float headshotRatio)
        {
            if (headshotRatio >= 0.4f) return 2;
            return headshotRatio >= 0.2f ? 1 : 0;
        }

        private static string RankFor(int points, int most)
        {
            // Thresholds are 5/6, 4/6 and 2/6 of most, multiplied through by 6 to stay in
            // integers. Out of 6, S needs 5, A needs 4 and B needs 2; anything less is C.
            if (points * 6 >= most * 5) return "S";
            if (points * 6 >= most * 4) return "A";
            return points * 6 >= most * 2 ? "B" : "C";
        }
    }
}
