/*
 * Runs a squad of axe throwers that spawn at a camp, march to spots on a hill and throw volleys at
 * the player or at the ally standing deepest behind the English line. OpenPoint must come first to
 * spawn the men and lay out their camp and hill spots. Begin sends them marching, and Tick then
 * acts on each step that ThrowerSquad reports: picking a target, warning, swinging or releasing
 * axes. The target chosen at the pick step is kept in fields until the release step re-aims and
 * lobs. Deaths come back through the callback given to each spawned man, shrink the list and may
 * break the squad into a rout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace ChainmailAndLead
{
    public class HillThrowers
    {
        private const float groundSearch = 4f;
        private const float aimHeight    = 1f;

        private readonly ThrowerData data;
        private readonly ThrowerSquad squad;
        private readonly EnemySpawner spawner;
        private readonly Transform player;
        private readonly Health playerHealth;
        private readonly List<Ally> english;
        private readonly EnglishLine line;
        private readonly float rankGap;
        private readonly Action playerKilledOne;
        private readonly Action<Enemy> onDied;
        private readonly Action<Health> onHit;

        private readonly List<Enemy> men;
        private readonly Vector3[] places;

        private Vector3 hill;
        private Vector3 camp;
        private Vector3 forward;
        private Vector3 retreat;
        private bool open;
        private bool targetsPlayer;
        private Ally rear;
        private Vector3 aim;
        /// <summary>
        /// Xorshift state; it must start nonzero, because a zero state stays zero forever.
        /// </summary>
        private uint random = 2463534242u;

        public HillThrowers(ThrowerData data, EnemySpawner spawner, Transform player, Health playerHealth,
                            List<Ally> english, EnglishLine line, float rankGap, Action playerKilledOne)
        {
            this.data            = data;
            this.spawner         = spawner;
            this.player          = player;
            this.playerHealth    = playerHealth;
            this.english         = english;
            this.line            = line;
            this.rankGap         = rankGap;
            this.playerKilledOne = playerKilledOne;

            squad  = new ThrowerSquad(data);
            men    = new List<Enemy>(data.count);
            places = new Vector3[data.count];
            // Cached once so every spawn and lob passes the same delegate instead of converting
            // the method group again.
            onDied = HandleDied;
            onHit  = HandleHit;
        }

        public bool Standing => open;

        /// <summary>The men still throwing, for whoever must stop them.</summary>
        public IReadOnlyList<Enemy> Men => men;

        public int      Alive     => men.Count;
        public int      Volleys   => squad.Volleys;
        public ThrowerSquad.Phase Phase => squad.Current;
        public float    Morale    => squad.Morale;
        public Vector3  Hill      => hill;

        /// <summary>The frame the last axe struck the player, or -1.</summary>
        public int  HitFrame { get; private set; } = -1;
        public bool AtPlayer => targetsPlayer;

        public int AxesThrown    { get; private set; }
        public int AxeHitsOnPlayer { get; private set; }

        public event Action<Vector3> Warned;

        /// <summary>Spawns the squad at its camp and marks the places on the hill it will throw from.</summary>
        public void OpenPoint(Transform hillAt, Transform campAt, Vector3 toward)
        {
            // Men from an earlier opening go back to the spawner first. With a null hill or camp
            // the thrower then stays closed and empty.
            for (int i = men.Count - 1; i >= 0; i--) spawner.Release(men[i]);
            men.Clear();
            open = false;
            squad.Reset(0);

            if (hillAt == null || campAt == null) return;

            open    = true;
            hill    = hillAt.position;
            camp    = campAt.position;
            forward = toward;

            var away = camp - hill;
            away.y = 0f;
            // The retreat lies routBack beyond the camp, on the side away from the hill. Example:
            // hill (0,0,0), camp (0,0,10), routBack 5 gives (0,0,15). If camp and hill are within
            // 0.1 units horizontally, it uses -forward instead.
            retreat = camp + (away.sqrMagnitude > 0.01f ? away.normalized : -forward) * data.routBack;
            // Snapped to the navmesh within routBack; if no point is found, the camp itself is the
            // retreat.
            retreat = NavMesh.SamplePosition(retreat, out var n, data.routBack, NavMesh.AllAreas)
                ? n.position : camp;

            var turn = Quaternion.LookRotation(forward);

            for (int i = 0; i < data.count; i++)
            {
                var from = Place(camp, i);
                var man = spawner.Spawn(data.thrower, from, turn, onDied);
                man.HoldPost(from, rankGap);
                men.Add(man);

                places[i] = Place(hill, i);
            }

            squad.Reset(men.Count);
        }

        /// <summary>
        /// Lays men in a grid of data.columns columns, centred across the facing and stepping back
        /// a row at a time. Example: 3 columns, spacing 2, i=3 gives row 1, col 0, so 2 units left
        /// of middle and 2 behind. Falls back to the raw spot when no navmesh lies within
        /// groundSearch.
        /// </summary>
        private Vector3 Place(Vector3 middle, int i)
        {
            int row = i / data.columns;
            int col = i % data.columns;
            var across = new Vector3(forward.z, 0f, -forward.x);
            var spot = middle + across * ((col - 0.5f * (data.columns - 1)) * data.spacing)
                              - forward * (row * data.spacing);

            return NavMesh.SamplePosition(spot, out var n, groundSearch, NavMesh.AllAreas) ? n.position : spot;
        }

        public void Begin()
        {
            if (!open) return;
            // Each man goes to the hill spot matching his current list index; Min guards the
            // index.
            for (int i = 0; i < men.Count; i++) men[i].MovePost(places[Mathf.Min(i, places.Length - 1)]);
            squad.Begin();
        }

        public void Tick(float dt)
        {
            if (!open) return;

            // Arrival share is only measured while marching; other phases pass 0.
            switch (squad.Tick(dt, squad.Current == ThrowerSquad.Phase.March ? ArrivedShare() : 0f))
            {
                case ThrowerSquad.Step.Pick:
                    // A warning is given only when Aim answers Warn for the pick result.
                    if (squad.Aim(PickTarget()) == ThrowerSquad.Step.Warn) Warn();
                    break;

                case ThrowerSquad.Step.Throw:
                    for (int i = 0; i < men.Count; i++) if (men[i].CanThrow) men[i].Swing();
                    break;

                case ThrowerSquad.Step.Release:
                    Release();
                    break;
            }
        }

        /// <summary>The share of the men already standing where they must throw from.</summary>
        private float ArrivedShare()
        {
            if (men.Count == 0) return 0f;

            // Compares squared horizontal distances to the hill centre, not to each man's own
            // spot. Example: 4 of 5 men within arriveWithin gives 0.8.
            float limit = data.arriveWithin * data.arriveWithin;
            int arrived = 0;
            for (int i = 0; i < men.Count; i++)
            {
                var d = men[i].transform.position - hill;
                d.y = 0f;
                if (d.sqrMagnitude <= limit) arrived++;
            }

            return (float)arrived / men.Count;
        }

        /// <summary>
        /// The player first, if he is alive, in reach and in sight of the hill;
        /// otherwise the ally in reach who stands deepest behind the line.
        /// </summary>
        private bool PickTarget()
        {
            // Cleared on every pick so a stale target from an earlier volley is not reused.
            targetsPlayer = false;
            rear = null;

            if (playerHealth != null && !playerHealth.IsDead)
            {
                var chest = player.position + Vector3.up * aimHeight;
                var eye = hill + Vector3.up * data.eyeHeight;
                // The player is taken only if in the range ring and if nothing on the sight
                // layers, triggers ignored, blocks the line from the hill's eye point to his
                // chest.
                if (InReach(player.position) && !Physics.Linecast(eye, chest, data.sight, QueryTriggerInteraction.Ignore))
                {
                    targetsPlayer = true;
                    aim = chest;
                    return true;
                }
            }

            // Keeps the ally in reach with the largest line depth; on a tie the first one found
            // stays, because equal depths are skipped.
            float deepest = float.NegativeInfinity;
            for (int i = 0; i < english.Count; i++)
            {
                var pos = english[i].transform.position;
                if (!InReach(pos)) continue;

                float depth = line.DepthAt(pos);
                if (depth <= deepest) continue;
                deepest = depth;
                rear = english[i];
            }

            if (rear == null) return false;
            aim = rear.transform.position + Vector3.up * aimHeight;
            return true;
        }

        private bool InReach(Vector3 at)
        {
            var d = at - hill;
            d.y = 0f;
            float sq = d.sqrMagnitude;
            // A horizontal ring: closer than minRange or farther than maxRange is out, both bounds
            // inclusive.
            return sq <= data.maxRange * data.maxRange && sq >= data.minRange * data.minRange;
        }

        private void Warn()
        {
            for (int i = 0; i < men.Count; i++)
            {
                men[i].LookAt(aim);
                if (men[i].CanThrow) men[i].Swing();
            }

            // Listeners get the hill position, not the target.
            Warned?.Invoke(hill);
        }

        private void Release()
        {
            // Re-aims at release. The player's chest is used if he is still alive and visible, and
            // the ally's position if he is still in the list; otherwise the aim from the pick
            // stands. Range to the player is not checked again here.
            var target = aim;

            if (targetsPlayer)
            {
                if (playerHealth != null && !playerHealth.IsDead)
                {
                    var chest = player.position + Vector3.up * aimHeight;
                    if (!Physics.Linecast(hill + Vector3.up * data.eyeHeight, chest, data.sight, QueryTriggerInteraction.Ignore))
                        target = chest;
                }
            }
            else if (rear != null && english.Contains(rear))
            {
                target = rear.transform.position + Vector3.up * aimHeight;
            }

            var offset = target - hill;
            offset.y = 0f;
            // 1.21 is 1.1 squared, so the volley flies up to 110% of maxRange horizontally.
            // Example: maxRange 20 allows 22.
            bool fires = offset.sqrMagnitude <= data.maxRange * data.maxRange * 1.21f;

            for (int i = 0; i < men.Count; i++)
            {
                men[i].StopLooking();
                if (!fires || !men[i].CanThrow) continue;

                // Taking the square root of the radius spreads landing points evenly over the
                // scatter disc instead of bunching them at its centre.
                float angle = Next() * Mathf.PI * 2f;
                float radius = data.scatter * Mathf.Sqrt(Next());
                var pos = target + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                men[i].Lob(pos, data.flightTime, data.gravity, onHit);
                AxesThrown++;
            }

            // Only the ally is cleared; targetsPlayer stays, so AtPlayer still reports the last
            // volley.
            rear = null;
        }

        private void HandleHit(Health health)
        {
            // Hits on anyone but the player are ignored.
            if (health != playerHealth) return;
            HitFrame = Time.frameCount;
            AxeHitsOnPlayer++;
        }

        private void HandleDied(Enemy man)
        {
            // The player is credited before the man leaves the list; squad.Fell decides whether
            // the losses break the squad.
            if (man.KilledByPlayer) playerKilledOne?.Invoke();
            men.Remove(man);
            if (squad.Fell()) Break();
        }

        private void Break()
        {
            for (int i = 0; i < men.Count; i++)
            {
                men[i].StopLooking();
                men[i].Rout(retreat, data.routSpeed);
            }
        }

        /// <summary>Xorshift, so scatter does not pull in the global Random.</summary>
        private float Next()
        {
            random ^= random << 13;
            random ^= random >> 17;
            random ^= random << 5;
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1).
            return (random & 0xFFFFFF) / 16777216f;
        }
    }
}
