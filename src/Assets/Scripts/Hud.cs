/*
 * Drives the game's on-screen HUD from gameplay events and never writes gameplay state. OnEnable
 * finds the UIDocument elements, builds the threat marker, schedules a paused hide timer for each
 * timed marker or notice, and subscribes to the player, weapon, grenades, director, battle and
 * game; OnDisable removes the same subscriptions. Start runs BuildTexts to fill the string caches,
 * then refreshes every label once, and Update polls the things that change without an event:
 * threat fade, boss health, the battle boss, news, the relief countdown and the scope. A null
 * battle selects camp mode, where the director supplies the camp count and the boss.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace ChainmailAndLead
{
    // Renders the HUD: the currently held weapon's ammo, the player's health, whether the boss is
    // up, the current camp, and the end-of-game results. It owns no gameplay state; labels change
    // on events, and the formatted strings are cached.
    //
    // The text for a given number is fixed: cache it the first time it appears, return it forever
    // after, and let the UI assign an already-built string.
    [RequireComponent(typeof(UIDocument))]
    public class Hud : MonoBehaviour
    {
        /// <summary>
        /// Delays passed to ExecuteLater on the paused hide timers. The captured, grenade refund
        /// and reinforcement notices share one label and one timer, so a new notice restarts the
        /// countdown.
        /// </summary>
        const long noticeMilliseconds = 2500;
        /// <summary>
        /// A plain hit (rank 0) shows for 120 ms, a headshot (rank 1) for 250 ms and any kill (rank
        /// 2 or 3) for 450 ms.
        /// </summary>
        const long hitMarkerMilliseconds = 120;
        const long headshotMarkerMilliseconds = 250;
        const long killMarkerMilliseconds = 450;
        /// <summary>
        /// The pop class is removed this long after every hit, including hits too low in rank to
        /// change the marker.
        /// </summary>
        const long markerPopMilliseconds = 40;
        /// <summary>
        /// A broken shield outlasts a blocked one, and while it shows it also suppresses the
        /// blocked marker.
        /// </summary>
        const long blockedMarkerMilliseconds = 200;
        const long brokenMarkerMilliseconds = 350;
        const long lessonMilliseconds = 3000;
        const long damageFlashMilliseconds = 60;

        /// <summary>
        /// Seconds between FollowBattleBoss polls in Update.
        /// </summary>
        const float bossCheckEvery = 0.25f;

        // The damage indicator: a marker riding a ring around the centre, pointing at where the
        // last hit came from.
        const float threatWidth = 70f;
        /// <summary>
        /// Also used as every corner radius, which rounds both ends of the bar.
        /// </summary>
        const float threatHeight = 12f;
        /// <summary>
        /// Fraction of half the smaller root side. On a 1920x1080 root the ring radius is 0.8 * 0.5
        /// * 1080 = 432 px.
        /// </summary>
        const float threatRing = 0.8f;

        // Cache widths; past them the text is formatted each time.
        const int maxCachedHealth = 1000;
        /// <summary>
        /// Kill strings stop at index 10000, so killTexts never holds more than 10001 entries.
        /// </summary>
        const int maxCachedKills = 10000;

        /// <summary>
        /// Every reference except battle is dereferenced without a check in OnEnable and OnDisable.
        /// A null battle means camp mode.
        /// </summary>
        [SerializeField]
        Health player;

        [SerializeField]
        PlayerWeapon weapon;

        [SerializeField]
        PlayerGrenades grenades;

        [SerializeField]
        StageDirector director;

        [SerializeField]
        PointBattle battle;

        [SerializeField]
        GameManager game;

        /// <summary>
        /// Looked up by name in OnEnable, so the UXML must use these names.
        /// </summary>
        Label healthLabel;
        Label ammoLabel;
        VisualElement weaponIcon;
        Label grenadeLabel;
        Label koLabel;
        Label campLabel;
        Label englishLabel;
        Label tierLabel;
        VisualElement bossRow;
        Label bossName;
        VisualElement bossFill;
        Label noticeLabel;
        Label newsLabel;
        Label reliefLabel;
        Label lessonLabel;
        Label messageLabel;
        Label resultsLabel;

        /// <summary>
        /// The health shown in the boss bar, or null while the bar is hidden. Only TrackBoss
        /// changes it after OnEnable.
        /// </summary>
        Health boss;
        VisualElement hitMarker;
        VisualElement blockedMarker;
        VisualElement brokenMarker;
        VisualElement damageFlash;
        VisualElement threatMarker;
        VisualElement rootElement;
        /// <summary>
        /// Threat state. threatUntil is 0 while no marker is active, and threatSeconds is the full
        /// duration used to compute the fade.
        /// </summary>
        Vector3 threatFrom;
        float threatUntil;
        float threatSeconds;
        VisualElement scope;
        VisualElement scopeRing;
        VisualElement crosshair;
        /// <summary>
        /// The IsScoped value last applied, so the scope styles are written only when it flips.
        /// </summary>
        bool scopeShown;
        IVisualElementScheduledItem hideHitMarker;
        IVisualElementScheduledItem settleHitMarker;
        /// <summary>
        /// Rank of the hit marker now visible, or -1 when it is hidden so that a hit of any rank
        /// shows.
        /// </summary>
        int hitMarkerRank;
        IVisualElementScheduledItem hideBlockedMarker;
        IVisualElementScheduledItem hideBrokenMarker;
        IVisualElementScheduledItem hideDamageFlash;
        IVisualElementScheduledItem hideNotice;
        IVisualElementScheduledItem hideLesson;

        WarNews news;

        /// <summary>
        /// Starts at 0, so the first Update in battle mode polls the boss at once.
        /// </summary>
        float nextBossCheck;
        /// <summary>
        /// reliefSeconds is -1 right after ShowRelief, which forces the next Update to write the
        /// countdown text.
        /// </summary>
        bool reliefShown;
        int reliefSeconds;

        /// <summary>
        /// Compared in RefreshHealth to tell damage from healing.
        /// </summary>
        float lastHealth;

        /// <summary>
        /// The icon is swapped only when the weapon changes. OnEnable resets this to null so the
        /// icon is assigned again after a re-enable.
        /// </summary>
        WeaponData lastWeapon;

        /// <summary>
        /// Boss health last drawn; Update redraws only when the live value differs.
        /// </summary>
        float bossShown;

        /// <summary>
        /// Indexed by battle point index; stays empty in camp mode.
        /// </summary>
        string[] brokenTexts = System.Array.Empty<string>();
        /// <summary>
        /// Slain headlines keyed by company troops; only companies with a captain get one.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<CampData, string> slainTexts =
            new System.Collections.Generic.Dictionary<CampData, string>();
        string relievedText = "";
        /// <summary>
        /// Indexed by reinforcements left, from 0 to MaxComebacks.
        /// </summary>
        string[] comebackTexts = System.Array.Empty<string>();
        /// <summary>
        /// Indexed by whole seconds left in the relief window.
        /// </summary>
        string[] reliefTexts = System.Array.Empty<string>();
        /// <summary>
        /// One table per magazine size, each indexed by rounds from 0 to that size. Weapons with
        /// equal sizes share a table.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, string[]> ammoTexts =
            new System.Collections.Generic.Dictionary<int, string[]>();
        /// <summary>
        /// Indexed by whole HP; rebuilt whenever max HP changes.
        /// </summary>
        string[] healthTexts = System.Array.Empty<string>();
        readonly System.Collections.Generic.Dictionary<CampData, string> leaderNames =
            new System.Collections.Generic.Dictionary<CampData, string>();
        string[] killTexts = System.Array.Empty<string>();
        /// <summary>
        /// Indexed by grenade count; rebuilt when the most held outgrows it.
        /// </summary>
        string[] grenadeTexts = System.Array.Empty<string>();
        /// <summary>
        /// Captured notices keyed by camp or point display name.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, string> takenTexts =
            new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// The -1 values force the first RefreshStatus to write the camp and tier labels.
        /// </summary>
        int lastCampsCleared = -1;
        int lastTier = -1;

        /// <summary>
        /// One table per total, built by CountText, keyed by the total and indexed by count.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, string[]> leftTexts =
            new System.Collections.Generic.Dictionary<int, string[]>();
        readonly System.Collections.Generic.Dictionary<int, string[]> englishTexts =
            new System.Collections.Generic.Dictionary<int, string[]>();
        readonly WeaponLessons lessons = new WeaponLessons();

        void OnEnable()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;

            healthLabel = root.Q<Label>("healthLabel");
            ammoLabel = root.Q<Label>("ammoLabel");
            weaponIcon = root.Q<VisualElement>("weaponIcon");
            grenadeLabel = root.Q<Label>("grenadeLabel");
            koLabel = root.Q<Label>("koLabel");
            campLabel = root.Q<Label>("campLabel");
            englishLabel = root.Q<Label>("englishLabel");
            // The English count is shown only in battle mode.
            root.Q<VisualElement>("englishGroup").style.display = battle != null
                ? DisplayStyle.Flex : DisplayStyle.None;
            tierLabel = root.Q<Label>("tierLabel");
            bossRow = root.Q<VisualElement>("bossRow");
            bossName = root.Q<Label>("bossName");
            bossFill = root.Q<VisualElement>("bossFill");
            // The bar changes by a sliver every couple of frames while its boss is fighting.
            bossFill.usageHints = UsageHints.DynamicTransform;
            noticeLabel = root.Q<Label>("noticeLabel");
            newsLabel = root.Q<Label>("newsLabel");
            // Without a battle there is no news, and Update touches news only when battle is set.
            news = battle != null ? new WarNews(battle.Data.newsSeconds) : null;
            lessonLabel = root.Q<Label>("lessonLabel");
            reliefLabel = root.Q<Label>("reliefLabel");
            reliefShown = false;
            messageLabel = root.Q<Label>("messageLabel");
            resultsLabel = root.Q<Label>("resultsLabel");
            // Cleared so that TrackBoss after a re-enable sees a change and redraws the bar.
            boss = null;

            hitMarker = root.Q<VisualElement>("hitMarker");
            hitMarker.usageHints = UsageHints.DynamicTransform;
            damageFlash = root.Q<VisualElement>("damageFlash");

            // The threat meter is built here rather than authored: it is one shape with no state.
            rootElement = root;
            // No threat is active until the first ShowThreat.
            threatUntil = 0f;
            threatMarker = new VisualElement { pickingMode = PickingMode.Ignore };
            threatMarker.style.position = Position.Absolute;
            // Left and top at 50% with negative half-size margins put the marker's centre on the
            // screen centre. UpdateThreat's translate then moves it out onto the ring.
            threatMarker.style.left = Length.Percent(50f);
            threatMarker.style.top = Length.Percent(50f);
            threatMarker.style.width = threatWidth;
            threatMarker.style.height = threatHeight;
            threatMarker.style.marginLeft = -threatWidth / 2f;
            threatMarker.style.marginTop = -threatHeight / 2f;
            threatMarker.style.backgroundColor = new StyleColor(new Color(0.9f, 0.08f, 0.05f, 0.95f));
            threatMarker.style.borderTopLeftRadius = threatHeight;
            threatMarker.style.borderTopRightRadius = threatHeight;
            threatMarker.style.borderBottomLeftRadius = threatHeight;
            threatMarker.style.borderBottomRightRadius = threatHeight;
            // Hidden until ShowThreat. UpdateThreat drives the opacity from 1 down to 0.
            threatMarker.style.opacity = 0f;
            threatMarker.usageHints = UsageHints.DynamicTransform;
            // OnDisable removes this marker, and each enable builds a new one, so only one is ever
            // attached.
            root.Add(threatMarker);
            scope = root.Q<VisualElement>("scope");
            scopeRing = root.Q<VisualElement>("scopeRing");
            crosshair = root.Q<VisualElement>("crosshair");

            // The ring is square, but a VisualElement cannot ask its width to equal its height.
            // So the ring is kept square from code, whenever the scope is measured.
            scope.RegisterCallback<GeometryChangedEvent>(SquareScopeRing);
            scopeShown = false;

            // A drawn marker leaves only when its timer says so: each state is a class, and each
            // timed exit is scheduled here, paused until the marker is first shown.
            hideHitMarker = hitMarker.schedule.Execute(() =>
            {
                hitMarker.RemoveFromClassList("hit-marker--visible");
                hitMarkerRank = -1;
            });
            hideHitMarker.Pause();
            settleHitMarker = hitMarker.schedule.Execute(() =>
                hitMarker.RemoveFromClassList("hit-marker--pop"));
            settleHitMarker.Pause();
            hitMarkerRank = -1;

            blockedMarker = root.Q<VisualElement>("blockedMarker");
            brokenMarker = root.Q<VisualElement>("brokenMarker");
            // Each hide timer is restarted by ExecuteLater, so a marker hit again stays up until
            // its delay has passed since the last call.
            hideBlockedMarker = blockedMarker.schedule.Execute(() =>
                blockedMarker.RemoveFromClassList("shield-marker--visible"));
            hideBlockedMarker.Pause();
            hideBrokenMarker = brokenMarker.schedule.Execute(() =>
                brokenMarker.RemoveFromClassList("shield-marker--visible"));
            hideBrokenMarker.Pause();

            hideDamageFlash = damageFlash.schedule.Execute(() =>
                damageFlash.RemoveFromClassList("damage-flash--visible"));
            hideDamageFlash.Pause();
            hideNotice = noticeLabel.schedule.Execute(() => noticeLabel.RemoveFromClassList("notice--visible"));
            hideNotice.Pause();

            hideLesson = lessonLabel.schedule.Execute(() => lessonLabel.RemoveFromClassList("notice--visible"));
            hideLesson.Pause();

            // Resets the change trackers so the first refresh after an enable rewrites the icon,
            // camp and tier.
            lastWeapon = null;
            lastCampsCleared = -1;
            lastTier = -1;

            // Each subscription here has a matching removal in OnDisable. The battle events are
            // used only when a battle exists.
            player.Changed += RefreshHealth;
            weapon.AmmoChanged += RefreshAmmo;
            weapon.Hit += ShowHitMarker;
            weapon.ShieldHit += HandleShieldHit;
            weapon.ArmourHit += HandleArmourHit;
            grenades.Changed += RefreshGrenades;
            grenades.Refunded += ShowGrenadeRefund;
            grenades.ShieldBroken += HandleBlastBrokeShield;
            grenades.Hit += ShowHitMarker;
            director.Changed += RefreshStatus;
            director.Taken += ShowTaken;
            if (battle != null)
            {
                battle.Changed += RefreshStatus;
                battle.ReliefMarked += ShowRelief;
                battle.ReliefEnded += HideRelief;
                battle.News += PostNews;
                battle.PlayerStruck += ShowThreat;
            }
            game.Ended += ShowEndMessage;
            game.Returned += ShowReturned;
        }

        void OnDisable()
        {
            player.Changed -= RefreshHealth;
            weapon.AmmoChanged -= RefreshAmmo;
            weapon.Hit -= ShowHitMarker;
            weapon.ShieldHit -= HandleShieldHit;
            weapon.ArmourHit -= HandleArmourHit;
            grenades.Changed -= RefreshGrenades;
            grenades.Refunded -= ShowGrenadeRefund;
            grenades.ShieldBroken -= HandleBlastBrokeShield;
            grenades.Hit -= ShowHitMarker;
            director.Changed -= RefreshStatus;
            director.Taken -= ShowTaken;
            if (battle != null)
            {
                battle.Changed -= RefreshStatus;
                battle.ReliefMarked -= ShowRelief;
                battle.ReliefEnded -= HideRelief;
                battle.News -= PostNews;
                battle.PlayerStruck -= ShowThreat;
            }
            // Removes the marker built in OnEnable so that a re-enable does not stack a second
            // one.
            threatMarker?.RemoveFromHierarchy();
            game.Ended -= ShowEndMessage;
            game.Returned -= ShowReturned;
            // Clears the tracked boss and hides the boss row.
            TrackBoss(null, null);
        }

        // The marker sits on the ring around the centre, which is where the player is already
        // looking and firing.
        void ShowThreat(Vector3 from)
        {
            threatFrom = from;
            // The 0.1 s floor keeps the fade division in UpdateThreat away from zero.
            threatSeconds = Mathf.Max(0.1f, battle.Raiders.Data.indicatorSeconds);
            threatUntil = Time.time + threatSeconds;
            UpdateThreat();
        }

        // Where the hit came FROM, relative to where the player is LOOKING, on the ring around the
        // centre. Signed rather than clockwise, and measured against the horizontal part of the
        // view direction.
        void UpdateThreat()
        {
            // The fraction of the display time left, falling from 1 to 0 and used directly as
            // opacity. With 2 s of display, 0.5 s after the hit this is 0.75.
            float left = (threatUntil - Time.time) / threatSeconds;
            if (left <= 0f)
            {
                threatUntil = 0f;
                threatMarker.style.opacity = 0f;
                return;
            }

            Vector3 forward = battle.View.forward;
            // Both vectors are flattened to the ground plane, so the height of the hit is ignored.
            forward.y = 0f;
            Vector3 toThreat = threatFrom - player.transform.position;
            toThreat.y = 0f;
            // When either flat vector is near zero, for example when looking straight down or hit
            // from the player's own position, the angle falls back to 0 and the marker sits at the
            // top of the ring.
            float angle = forward.sqrMagnitude > 0.0001f && toThreat.sqrMagnitude > 0.0001f
                ? Vector3.SignedAngle(forward, toThreat, Vector3.up) : 0f;

            // Measured on every call, so the ring follows changes in the root's size.
            float ring = threatRing * 0.5f * Mathf.Min(rootElement.resolvedStyle.width, rootElement.resolvedStyle.height);
            float radians = angle * Mathf.Deg2Rad;
            // UI y grows downward, so angle 0 gives (0, -ring), the top of the ring. With
            // Vector3.up as the axis, a hit from the right gives +90, which puts the marker at
            // (ring, 0), on the right.
            threatMarker.style.translate = new Translate(
                Mathf.Sin(radians) * ring, -Mathf.Cos(radians) * ring);
            // Turns the bar so its long side lies along the ring.
            threatMarker.style.rotate = new Rotate(angle);
            threatMarker.style.opacity = left;
        }

        void Start()
        {
            // The caches are filled before any label is written.
            BuildTexts();
            // Seeding lastHealth stops the first RefreshHealth from flashing damage.
            lastHealth = player.Current;
            RefreshHealth(player);
            RefreshAmmo();
            RefreshGrenades();
            RefreshStatus();
        }

        // Every string these labels can take, built once at load and only assigned after that.
        void BuildTexts()
        {
            // Builds the full-magazine string table for each weapon up front.
            for (int i = 0; i < weapon.Weapons.Count; i++)
                AmmoText(0, weapon.Weapons[i].magazineSize);

            // One string per possible number of reinforcements left, from 0 to MaxComebacks.
            comebackTexts = new string[game.MaxComebacks + 1];
            for (int c = 0; c < comebackTexts.Length; c++)
                comebackTexts[c] = c == 0
                    ? "REINFORCEMENTS - NONE LEFT"
                    : string.Format("REINFORCEMENTS - {0} LEFT", c);

            // In camp mode, only the boss leader name and each camp's captured notice are built.
            if (battle == null)
            {
                LeaderName(director.BossTroops);
                foreach (Camp camp in director.Camps)
                    TakenText(camp.DisplayName);
                return;
            }

            BattleData data = battle.Data;
            relievedText = data.relievedNews;
            brokenTexts = new string[data.points.Length];
            for (int i = 0; i < data.points.Length; i++)
                brokenTexts[i] = string.Format(data.brokenNews, data.points[i].displayName.ToUpperInvariant());

            if (data.relief != null)
            {
                // Covers every whole second the countdown can show. A 7.5 s window gives CeilToInt
                // 8, plus one, so 9 entries for 0 to 8.
                reliefTexts = new string[Mathf.CeilToInt(data.relief.windowSeconds) + 1];
                for (int s = 0; s < reliefTexts.Length; s++)
                    reliefTexts[s] = string.Format("HELP THE ENGLISH - BREAK THE VIKINGS AT THE RING  {0}", s);
            }

            // Steps an EnglishArmy through each point in order, so the English count table for
            // every Total it reaches is built before play.
            var english = new EnglishArmy(data.englishCount, data.refill, data.squadSize, data.chargeShare);
            int shieldTotal = 0;
            for (int i = 0; i < data.points.Length; i++)
            {
                BattleData.Point point = data.points[i];
                int count = ShieldWall.Count(point);
                shieldTotal += count;
                // Passing count as the total builds the table for a point whose full shield wall
                // is still standing.
                CountText(leftTexts, "VIKINGS LEFT ", count, count);
                english.Opened(i);
                CountText(englishTexts, "ENGLISH ", english.Total, english.Total);
                TakenText(point.displayName);
                foreach (BattleData.Company company in point.companies)
                {
                    // Only companies with a captain get a leader name and a slain headline.
                    if (company.troops.captain != null)
                    {
                        LeaderName(company.troops);
                        slainTexts[company.troops] = string.Format(data.slainNews, LeaderName(company.troops));
                    }
                }
            }
            // Kill strings from 0 up to the total shield-wall count across all points.
            GrowKillTexts(shieldTotal + 1);
        }

        void Update()
        {
            if (threatUntil > 0f) UpdateThreat();

            // A boss's health changes on its own, so the bar is checked while there is a boss to
            // check - just float comparisons, no strings.
            if (boss != null && boss.Current != bossShown) RefreshBoss(boss);

            // The battle's boss bar is followed every quarter second.
            if (battle != null)
            {
                if (Time.time >= nextBossCheck)
                {
                    nextBossCheck = Time.time + bossCheckEvery;
                    FollowBattleBoss();
                }
                // ShowNews runs only when Tick reports true.
                if (news.Tick(Time.time)) ShowNews();
            }

            if (reliefShown)
            {
                // Rounds up and clamps to the last table entry, so the index stays inside the
                // table. A ReliefLeft of 3.2 shows 4.
                int left = Mathf.Min(Mathf.CeilToInt(battle.ReliefLeft), reliefTexts.Length - 1);
                if (left != reliefSeconds)
                {
                    reliefSeconds = left;
                    reliefLabel.text = reliefTexts[left];
                }
            }

            // The scope and crosshair are opposites, and both are toggled only when the scope
            // state flips.
            if (weapon.IsScoped != scopeShown)
            {
                scopeShown = weapon.IsScoped;
                scope.style.visibility = scopeShown ? Visibility.Visible : Visibility.Hidden;
                crosshair.style.visibility = scopeShown ? Visibility.Hidden : Visibility.Visible;
            }
        }

        void SquareScopeRing(GeometryChangedEvent evt)
        {
            // Runs on each geometry change of the scope, so the ring's width always equals the
            // scope's height.
            scopeRing.style.width = scope.resolvedStyle.height;
        }

        void RefreshHealth(Health health)
        {
            healthLabel.text = HealthText(health);
            // Only a drop in health flashes; healing just updates the text.
            if (health.Current < lastHealth)
            {
                damageFlash.AddToClassList("damage-flash--visible");
                // Each hit restarts the 60 ms timer, so rapid hits keep the flash up until 60 ms
                // after the last one.
                hideDamageFlash.ExecuteLater(damageFlashMilliseconds);
            }
            lastHealth = health.Current;
        }

        void RefreshAmmo()
        {
            WeaponData current = weapon.Current;
            // weapon.Ammo must lie between 0 and magazineSize, because the table has no other
            // entries.
            ammoLabel.text = weapon.IsReloading ? "RELOADING" : AmmoText(weapon.Ammo, current.magazineSize);
            if (current != lastWeapon)
            {
                weaponIcon.style.backgroundImage = new StyleBackground(current.icon);
                lastWeapon = current;
            }
        }

        string HealthText(Health health)
        {
            // Rounding up keeps 0.2 HP showing as "HP 1" rather than 0. A max of 100 gives a table
            // of 101 strings.
            int current = Mathf.CeilToInt(health.Current);
            int max = Mathf.CeilToInt(health.Max);
            // Above 1000 max HP nothing is cached and the text is formatted on each call.
            if (max > maxCachedHealth) return string.Format("HP {0}", current);
            // The table is rebuilt whenever max HP changes. Current HP must not exceed max or the
            // index runs past the table.
            if (healthTexts.Length != max + 1)
            {
                healthTexts = new string[max + 1];
                for (int i = 0; i <= max; i++)
                    healthTexts[i] = string.Format("HP {0}", i);
            }
            return healthTexts[current];
        }

        string AmmoText(int rounds, int magazineSize)
        {
            // Builds a missing table on first use. A 30-round magazine gets strings for 0 to 30.
            if (!ammoTexts.TryGetValue(magazineSize, out string[] texts))
            {
                texts = new string[magazineSize + 1];
                for (int i = 0; i <= magazineSize; i++)
                    texts[i] = string.Format("{0} / {1}", i, magazineSize);
                ammoTexts.Add(magazineSize, texts);
            }
            return texts[rounds];
        }

        void ShowHitMarker(HitConfirm confirm)
        {
            // Every hit pops the marker, even one whose rank is too low to change it.
            hitMarker.AddToClassList("hit-marker--pop");
            settleHitMarker.ExecuteLater(markerPopMilliseconds);

            int rank = MarkerRank(confirm);
            // A lower-ranked hit neither replaces nor extends a higher one. A body hit during a
            // headshot kill only pops; a hit of equal rank re-arms the timer.
            if (rank < hitMarkerRank) return;

            hitMarkerRank = rank;
            // Kill styling for ranks 2 and 3, headshot styling for ranks 1 and 3.
            hitMarker.EnableInClassList("hit-marker--kill", rank >= 2);
            hitMarker.EnableInClassList("hit-marker--headshot", rank == 1 || rank == 3);
            hitMarker.AddToClassList("hit-marker--visible");
            hideHitMarker.ExecuteLater(rank >= 2 ? killMarkerMilliseconds
                : rank == 1 ? headshotMarkerMilliseconds : hitMarkerMilliseconds);
        }

        /// <summary>
        /// Kill and headshot give 3, kill alone 2, headshot alone 1, and anything else 0.
        /// </summary>
        public static int MarkerRank(HitConfirm confirm)
        {
            bool headshot = (confirm & HitConfirm.Headshot) != 0;
            if ((confirm & HitConfirm.Kill) != 0) return headshot ? 3 : 2;
            return headshot ? 1 : 0;
        }

        void HandleShieldHit(Enemy owner, PlayerBullets.ShieldOutcome outcome)
        {
            // Outcomes other than Broken and Blocked show no marker, but they still reach the
            // lesson, and ShowLesson ignores a null text.
            if (outcome == PlayerBullets.ShieldOutcome.Broken) ShowBrokenMarker();
            else if (outcome == PlayerBullets.ShieldOutcome.Blocked) ShowBlockedMarker();
            ShowLesson(lessons.ShieldHit(outcome, weapon.Current));
        }

        void HandleArmourHit(Enemy enemy)
        {
            ShowBlockedMarker();
            ShowLesson(lessons.ArmourHit(enemy.Data));
        }

        void HandleBlastBrokeShield(Enemy owner)
        {
            ShowBrokenMarker();
        }

        void ShowBlockedMarker()
        {
            // A broken marker takes precedence, so no blocked marker shows while it is visible.
            if (brokenMarker.ClassListContains("shield-marker--visible")) return;
            blockedMarker.AddToClassList("shield-marker--visible");
            hideBlockedMarker.ExecuteLater(blockedMarkerMilliseconds);
        }

        void ShowBrokenMarker()
        {
            // Hides a visible blocked marker at once. Its pending timer only removes a class that
            // is already gone.
            blockedMarker.RemoveFromClassList("shield-marker--visible");
            brokenMarker.AddToClassList("shield-marker--visible");
            hideBrokenMarker.ExecuteLater(brokenMarkerMilliseconds);
        }

        void ShowLesson(string text)
        {
            // A null text means there is no lesson for this hit.
            if (text == null) return;
            lessonLabel.text = text;
            lessonLabel.AddToClassList("notice--visible");
            hideLesson.ExecuteLater(lessonMilliseconds);
        }

        void RefreshGrenades()
        {
            // Rebuilt only when MostHeld outgrows the table. A MostHeld of 3 gives x0 to x3.
            if (grenadeTexts.Length <= grenades.MostHeld)
            {
                grenadeTexts = new string[grenades.MostHeld + 1];
                for (int i = 0; i < grenadeTexts.Length; i++)
                    grenadeTexts[i] = string.Format("x{0}", i);
            }
            grenadeLabel.text = grenadeTexts[grenades.Count];
        }

        void RefreshStatus()
        {
            // Kill text comes from the growing cache; see KillsText.
            koLabel.text = KillsText(director.Kills);
            if (battle != null)
            {
                // In battle mode both counts go through per-total caches, so writing them on each
                // refresh only assigns strings.
                campLabel.text = CountText(leftTexts, "VIKINGS LEFT ", battle.Left, battle.Total);
                englishLabel.text = CountText(englishTexts, "ENGLISH ", battle.EnglishAlive, battle.EnglishTotal);
            }
            else if (director.CampsCleared != lastCampsCleared)
            {
                lastCampsCleared = director.CampsCleared;
                campLabel.text = string.Format("{0} / {1}", director.CampsCleared, director.CampCount);
            }

            if (director.Tier != lastTier)
            {
                lastTier = director.Tier;
                // Tier 0 hides the tier label altogether.
                tierLabel.text = director.Tier > 0 ? string.Format("TIER {0}", director.Tier) : "";
                tierLabel.style.display = director.Tier > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // A battle decides its own boss; camp mode takes the director's boss.
            if (battle != null)
            {
                FollowBattleBoss();
                return;
            }
            TrackBoss(director.Boss, director.BossTroops);
        }

        static string CountText(System.Collections.Generic.Dictionary<int, string[]> texts, string label, int count, int total)
        {
            if (!texts.TryGetValue(total, out string[] table))
            {
                // One table per total. count must lie between 0 and total.
                table = new string[total + 1];
                for (int i = 0; i <= total; i++)
                    table[i] = string.Format("{0}{1}/{2}", label, i, total);
                texts.Add(total, table);
            }
            return table[count];
        }

        string LeaderName(CampData troops)
        {
            // Null troops give an empty name.
            if (troops == null) return "";
            if (!leaderNames.TryGetValue(troops, out string name))
            {
                // Upper-cased once per troops object and reused after that.
                name = troops.CaptainName.ToUpperInvariant();
                leaderNames.Add(troops, name);
            }
            return name;
        }

        // Past the cap falls back to runtime formatting: a memory ceiling, not a gameplay one.
        string KillsText(int kills)
        {
            if (kills > maxCachedKills) return kills.ToString();
            // Grows to at least 64 or to twice the count. Reaching 100 kills with 64 cached grows
            // the table to 200.
            if (kills >= killTexts.Length) GrowKillTexts(Mathf.Max(64, kills * 2));
            return killTexts[kills];
        }

        void GrowKillTexts(int length)
        {
            int start = killTexts.Length;
            // Keeps the strings already built and fills only the new slots. The length is capped
            // at 10001.
            System.Array.Resize(ref killTexts, Mathf.Min(maxCachedKills + 1, length));
            for (int i = start; i < killTexts.Length; i++)
                killTexts[i] = i.ToString();
        }

        void FollowBattleBoss()
        {
            // While the battle's bar is hidden, the tracked boss is cleared, which hides the row.
            if (battle.BossBarVisible)
            {
                TrackBoss(battle.Boss, battle.BossTroops);
                return;
            }
            TrackBoss(null, null);
        }

        void PostNews(WarNews.Kind kind, int id)
        {
            news.Post(kind, id, Time.time);
        }

        // Phrases are fixed, so each exists once and is only ever swapped to, never rebuilt.
        void ShowNews()
        {
            string text = null;
            switch (news.Shown)
            {
            case WarNews.Kind.Broken: text = brokenTexts[news.ShownId]; break;
            case WarNews.Kind.Relieved: text = relievedText; break;
            // For a missing slain entry, TryGetValue leaves text null.
            case WarNews.Kind.Slain: slainTexts.TryGetValue(battle.TroopsOf(news.ShownId), out text); break;
            }

            // An unknown kind or a missing text hides the news line rather than leaving stale text
            // up.
            if (text == null)
            {
                newsLabel.RemoveFromClassList("news--visible");
                return;
            }
            newsLabel.text = text;
            newsLabel.AddToClassList("news--visible");
        }

        void TrackBoss(Health current, CampData troops)
        {
            // Repeated calls with the same boss do nothing, so the name and visibility class are
            // set only on a change.
            if (current == boss) return;

            boss = current;
            if (boss != null)
            {
                bossName.text = LeaderName(troops);
                RefreshBoss(boss);
            }

            // The row is visible exactly while a boss is tracked.
            bossRow.EnableInClassList("boss--visible", boss != null);
        }

        void RefreshBoss(Health health)
        {
            bossShown = health.Current;
            // Scales the fill horizontally by the health fraction: 30 of 120 gives 0.25. Clamp01
            // keeps overheal and negative health inside the bar.
            bossFill.style.scale = new StyleScale(new Scale(new Vector2(Mathf.Clamp01(health.Current / health.Max), 1f)));
        }

        void ShowRelief(Vector3 at)
        {
            reliefShown = true;
            // A value no countdown can take, so the next Update writes the text at once.
            reliefSeconds = -1;
            reliefLabel.AddToClassList("notice--visible");
        }

        void HideRelief()
        {
            // Stopping the flag also stops Update from reading ReliefLeft.
            reliefShown = false;
            reliefLabel.RemoveFromClassList("notice--visible");
        }

        void ShowTaken(string name)
        {
            // Shares the notice label and its timer with the refund and reinforcement notices.
            noticeLabel.text = TakenText(name);
            noticeLabel.AddToClassList("notice--visible");
            hideNotice.ExecuteLater(noticeMilliseconds);
        }

        string TakenText(string name)
        {
            if (!takenTexts.TryGetValue(name, out string text))
            {
                text = name + " CAPTURED";
                takenTexts.Add(name, text);
            }
            return text;
        }

        void ShowGrenadeRefund()
        {
            noticeLabel.text = "+1 GRENADE";
            noticeLabel.AddToClassList("notice--visible");
            hideNotice.ExecuteLater(noticeMilliseconds);
        }

        void ShowReturned(int left)
        {
            // More reinforcements than MaxComebacks show the last entry.
            noticeLabel.text = comebackTexts[Mathf.Min(left, comebackTexts.Length - 1)];
            noticeLabel.AddToClassList("notice--visible");
            hideNotice.ExecuteLater(noticeMilliseconds);
        }

        void ShowEndMessage()
        {
            // Floored to whole seconds. 125.7 s shows as 02:05.
            int seconds = Mathf.FloorToInt(game.ElapsedSeconds);
            string stats = string.Format(
                "TIME {0:00}:{1:00}  |  KO {2}  |  HEADSHOTS {3}%  |  DAMAGE TAKEN {4}  |  DEATHS {5}",
                seconds / 60, seconds % 60, director.Kills,
                Mathf.RoundToInt(game.HeadshotRatio * 100f), Mathf.RoundToInt(game.DamageTaken), game.Deaths);
            // The English survival line appears only in battle mode, with a rank-cap note when
            // RankCapped is set.
            string english = battle == null
                ? ""
                : game.RankCapped
                    ? string.Format("ENGLISH SURVIVED {0}/{1} (RANK CAPPED AT {2})\n", battle.EnglishAlive, battle.EnglishTotal, "B")
                    : string.Format("ENGLISH SURVIVED {0}/{1}\n", battle.EnglishAlive, battle.EnglishTotal);
            // The death-cap line is shown only on a win.
            string deathCap = game.Won && game.DeathsCapped
                ? string.Format("RANK CAPPED AT {0} BY {1} DEATHS\n", game.DeathCap, game.Deaths)
                : "";
            // The tier option is offered only when CanChangeTier is set.
            string options = game.CanChangeTier
                ? string.Format("R: restart  |  T: play tier {0}  |  Esc: main menu", game.OfferedTier)
                : "R: restart  |  Esc: main menu";

            messageLabel.text = game.Won ? "STAGE CLEARED - RANK " + game.Rank : "YOU DIED - RANK " + game.Rank;
            resultsLabel.text = stats + "\n" + english + deathCap + options;
            // The message and results are made visible together.
            messageLabel.AddToClassList("message--visible");
            resultsLabel.AddToClassList("message--visible");
        }
    }
}
