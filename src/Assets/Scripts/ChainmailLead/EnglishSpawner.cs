using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace ChainmailAndLead
{
    /// <summary>The English side of the point: brings waiting men up in squads at spots
    /// on the line, out of the player's sight unless they are the opening, and hands
    /// each to its unit and the melee. The line, leaders and unit table are shared with
    /// the scene.</summary>
    public class EnglishSpawner
    {
        // Men brought up per frame once the opening is out.
        const int englishPerFrame = 2;
        // Men brought up per frame during the opening.
        const int openingPerFrame = 8;

        // Tries per waiting man when the whole opening is filled at once.
        const int openingTries = 4;

        // Where a stuck spawn looks instead: this far from the player, plus up to the
        // spread, sampled within the search radius.
        const float elsewhereDistance = 16f;
        const float elsewhereSpread = 6f;
        const float elsewhereSearch = 8f;
        // Failed spawns in a row before a warning is logged.
        const int failWarning = 50;

        readonly PointBattle battle;
        readonly BattleData data;
        readonly EnglishLine line;
        readonly LeaderWatch leaders;
        readonly EnglishUnits units;
        readonly ObjectPool<Ally> allyPool;
        readonly List<Ally> english;
        readonly Transform view;
        readonly Transform player;
        readonly float hiddenDepth;
        readonly float viewAngle;

        readonly NavMeshPath reach = new NavMeshPath();
        int englishToCome;
        bool englishOpening;
        int squadLeft;
        float englishLateral;
        float englishOffset;
        int englishFailed;

        // The first ground the current squad came up on; later men of the squad are
        // checked against it.
        Vector3 squadGround;
        bool squadJoined;
        bool unseenWarned;

        public EnglishSpawner(PointBattle battle, BattleData data, EnglishLine line, LeaderWatch leaders,
            EnglishUnits units, ObjectPool<Ally> allyPool, List<Ally> english,
            Transform view, Transform player, float hiddenDepth, float viewAngle)
        {
            this.battle = battle;
            this.data = data;
            this.line = line;
            this.leaders = leaders;
            this.units = units;
            this.allyPool = allyPool;
            this.english = english;
            this.view = view;
            this.player = player;
            this.hiddenDepth = hiddenDepth;
            this.viewAngle = viewAngle;
        }

        public int ToCome => englishToCome;

        /// <summary>A point came: these men are to come up (the opening handful told
        /// apart by the flag).</summary>
        public void Open(int count, bool opening)
        {
            // Zero forces the next fill to pick a fresh squad spot.
            squadLeft = 0;
            // Men still waiting from an earlier point carry over and add to the new ones.
            englishToCome += count;
            englishOpening = opening;
            unseenWarned = false;
        }

        /// <summary>Tries to bring every waiting man up this very frame.</summary>
        public void FillOpening()
        {
            // The loop counts tries, not men: 20 waiting gives 80 tries. Failures use tries, so
            // some men may still be waiting afterwards.
            FillEnglish(openingTries * englishToCome, false);
        }

        /// <summary>One drip-fed look. Men who have waited long may come up anywhere out
        /// of view; when stuck, a spot further from the player is tried as well.</summary>
        public void Fill(bool waitedLong, bool stuck = false)
        {
            // Logged at most once per Open.
            if (waitedLong && !englishOpening && englishToCome > 0 && !unseenWarned)
            {
                unseenWarned = true;
                if (Debug.isDebugBuild)
                    Debug.LogWarning($"PointBattle: {englishToCome} English still waiting to come up unseen at "
                        + $"{battle.PointName}; they now come up out of view, 10 m or "
                        + "more from the player.", battle);
            }
            FillEnglish(englishOpening ? openingPerFrame : englishPerFrame, waitedLong, stuck);
        }

        void FillEnglish(int most, bool waitedLong, bool stuck = false)
        {
            if (englishToCome == 0) return;

            Vector3 eye = view.position, eyeForward = view.forward, at = player.position;
            // Each pass is one try; a failed spot uses up a pass as well.
            for (int i = 0; i < most && englishToCome > 0; i++)
            {
                if (squadLeft == 0)
                {
                    // A new squad: a new lateral spot on the thinnest part of the line
                    // and a new first ground.
                    squadLeft = Mathf.Min(data.squadSize, englishToCome);
                    englishLateral = line.ThinnestLateral();
                    // The opening comes up on the front; later squads come up spawnBehind further
                    // back.
                    englishOffset = englishOpening ? 0f : data.spawnBehind;
                    squadJoined = false;
                }

                // Scatters each man by up to half of englishDepth either side of the squad's spot.
                float across = englishLateral + (Random.value - 0.5f) * data.englishDepth;
                // inside means mesh within 10 m, at or above the water level, and out of the
                // leaders' reach.
                bool inside = NavMesh.SamplePosition(
                    line.Spot(across, englishOffset + Random.value * data.englishDepth), out NavMeshHit hit,
                    10f, NavMesh.AllAreas) && hit.position.y >= data.waterLevel
                    && !leaders.WithinReach(hit.position);
                // The opening skips the sight check.
                bool clear = inside && (englishOpening || SpawnSight.Unseen(
                    hit.position, eye, eyeForward, at, hiddenDepth, data.unseenSpawnDistance, viewAngle, waitedLong));
                // Ground that is fine but in view leaves the spot kept and just moves on. When
                // stuck, FindElsewhere overwrites hit with a spot further off. Unusable ground
                // falls through to the reset below.
                if (!inside || clear || stuck && FindElsewhere(i, eye, eyeForward, at, out hit))
                {
                    if (!inside || !JoinedToLine(hit.position))
                    {
                        // No usable ground here: drop the squad's spot and try a random
                        // one further back next time.
                        englishLateral = (Random.value * 2f - 1f) * line.HalfWidth;
                        // The new offset lies between spawnBehind and twice that.
                        englishOffset = data.spawnBehind * (1f + Random.value);
                        squadJoined = false;

                        // == logs once per run of failures; a success resets the count.
                        if (++englishFailed == failWarning)
                            Debug.LogWarning($"PointBattle: {failWarning} English spawns in a row found no dry "
                                + $"ground out of sight joined to the line at {battle.PointName}.", battle);
                        continue;
                    }

                    englishFailed = 0;
                    squadLeft--;
                    englishToCome--;
                    if (!squadJoined)
                    {
                        // Later men of the squad can then be joined by a straight mesh raycast
                        // instead of a full path.
                        squadGround = hit.position;
                        squadJoined = true;
                    }

                    battle.MakeRoomForEnglishman();   // before Spawn searches for a melee partner

                    var ally = allyPool.Get(hit.position, Quaternion.LookRotation(-line.Forward));
                    // Lateral is normalised to -1..1 for the slot and the unit split.
                    ally.Spawn(data.ally, battle, Mathf.Clamp(across / line.HalfWidth, -1f, 1f),
                        Random.value * data.englishDepth);
                    english.Add(ally);
                    units.Came(ally);
                    battle.JoinMelee(ally);
                }
            }

            // Ending the opening makes later fills use the per-frame drip and the sight check.
            if (englishToCome == 0) englishOpening = false;
        }

        // A spot away from the player to one of three sides, dry, clear of leaders and
        // out of sight.
        bool FindElsewhere(int which, Vector3 eye, Vector3 eyeForward, Vector3 at, out NavMeshHit hit)
        {
            // which % 3 cycles through the three sides over successive tries.
            Vector3 near = SpawnSight.Elsewhere(at, eyeForward, which % 3,
                elsewhereDistance + Random.value * elsewhereSpread);
            return NavMesh.SamplePosition(near, out hit, elsewhereSearch, NavMesh.AllAreas)
                && hit.position.y >= data.waterLevel
                && !leaders.WithinReach(hit.position)
                && SpawnSight.Unseen(hit.position, eye, eyeForward, at, hiddenDepth,
                    data.unseenSpawnDistance, viewAngle, true);
        }

        // Reachable along the ground: straight along the mesh from the squad's first
        // ground, or by a complete path to the line's ground.
        bool JoinedToLine(Vector3 position)
        {
            // && binds first, so the raycast shortcut applies only once the squad has a ground.
            // NavMesh.Raycast returns true when the way is blocked.
            return squadJoined && !NavMesh.Raycast(squadGround, position, out _, NavMesh.AllAreas)
                || Joined(position, line.Ground);
        }

        /// <summary>Whether a man standing here would actually join the melee rather
        /// than coming up somewhere its own side could not reach: the line's ground
        /// must connect with his.</summary>
        bool Joined(Vector3 from, Vector3 to)
        {
            // A partial path counts as not joined.
            return NavMesh.CalculatePath(from, to, NavMesh.AllAreas, reach) && reach.status == NavMeshPathStatus.PathComplete;
        }
    }
}
