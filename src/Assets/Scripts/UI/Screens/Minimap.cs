/*
 * Draws a top-down map of the run in a UI Toolkit element called "minimap". Camps and battle
 * points are placed once in Start by percentage offsets, and the player, leaders, last-stand men,
 * relief and the English Line are moved every Update by pixel translates worked out from the map's
 * laid-out width. ToMap turns world x/z into 0..1 fractions of a square that is worldSize metres
 * wide and centred on worldCenter. Point and boss classes are rewritten only when the current
 * point or its cleared flag changes. Camp markers are updated by the director's CampCleared event,
 * which is subscribed in OnEnable and removed in OnDisable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChainmailAndLead
{
    /// <summary>
    /// A bird's-eye map of the run, so the battle's slow pull up the ridge can be watched rather than
    /// guessed at. The world is its own map: x to the right, z up. North is up, and the player's
    /// marker turns with them.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class Minimap : MonoBehaviour
    {
        /// <summary>
        /// Smallest pixel height for the English marker, so a shallow Line stays visible; for
        /// example, a 2 m depth at 1 px per metre gives 2 px, which is raised to 3.
        /// </summary>
        private const float thinnest = 3f;

        /// <summary>
        /// The three states MarkOf assigns to each battle point, shown through the point classes.
        /// </summary>
        public enum PointMark { Ahead, Current, Cleared }

        [SerializeField] private StageDirector director;
        [SerializeField] private PointBattle battle;
        [SerializeField] private Transform player;

        /// <summary>
        /// The map covers a worldSize by worldSize square of world x/z around this centre, and the
        /// map's full width spans worldSize metres.
        /// </summary>
        [SerializeField] private Vector2 worldCenter = Vector2.zero;
        [SerializeField] private float worldSize = 300f;

        [SerializeField] private Texture2D ground;

        private VisualElement map;
        private VisualElement playerMarker;
        private readonly Dictionary<Camp, VisualElement> campMarkers = new Dictionary<Camp, VisualElement>();
        private VisualElement[] pointMarkers;
        private VisualElement[] leaderMarkers;
        private VisualElement[] vikingMarkers;
        private VisualElement englishMarker;
        private VisualElement reliefMarker;
        /// <summary>
        /// Last point and cleared flag written into the classes. The initial value of -2 differs
        /// from any index and from -1, so the first ShowBattle calls MarkPoints.
        /// </summary>
        private int markedPoint = -2;
        private bool markedCleared;

        //The line only moves when the wall does, so its angle and length are worked out then.
        private Vector3 englishFront;
        /// <summary>
        /// Map width at the last layout of the English marker, so a resize also forces it to be
        /// laid out again.
        /// </summary>
        private float englishSize;

        private void OnEnable()
        {
            // The map must be found here, before Start adds markers to it.
            map = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("minimap");
            director.CampCleared += HandleCampCleared;
        }

        private void OnDisable() => director.CampCleared -= HandleCampCleared;

        private void Start()
        {
            if (ground != null)
            {
                map.style.backgroundImage = new StyleBackground(ground);
            }

            foreach (Camp camp in director.Camps)
            {
                // Markers ignore picking so they never take pointer events from the UI beneath.
                VisualElement marker = new VisualElement { pickingMode = PickingMode.Ignore };
                marker.AddToClassList("minimap-camp");
                if (camp == director.FinalCamp)
                {
                    marker.AddToClassList("minimap-camp--boss");
                }
                if (camp.IsCleared)
                {
                    marker.AddToClassList("minimap-camp--cleared");
                }
                // Camps never move, so they use percentage left/top offsets, which stay correct
                // when the map is resized without any per-frame work.
                Place(marker, camp.transform.position);
                map.Add(marker);
                campMarkers.Add(camp, marker);
            }

            // With no battle, the battle arrays stay null and Update never calls ShowBattle.
            if (battle != null)
            {
                AddBattle();
            }

            // The player marker is added last, so it draws above every camp and battle marker.
            playerMarker = Marker("minimap-player");
            VisualElement nose = new VisualElement { pickingMode = PickingMode.Ignore };
            nose.AddToClassList("minimap-player-nose");
            playerMarker.Add(nose);
            playerMarker.visible = true;
        }

        private void AddBattle()
        {
            pointMarkers = new VisualElement[battle.PointCount];
            for (int i = 0; i < pointMarkers.Length; i++)
            {
                pointMarkers[i] = new VisualElement { pickingMode = PickingMode.Ignore };
                pointMarkers[i].AddToClassList("minimap-point");
                Place(pointMarkers[i], battle.PointAt(i));
                map.Add(pointMarkers[i]);
            }

            englishMarker = Marker("minimap-english");
            reliefMarker = Marker("minimap-relief");

            // The pool of plain markers is sized to the last-stand count, so men beyond that count
            // get no marker.
            vikingMarkers = new VisualElement[battle.Data.lastStand];
            for (int i = 0; i < vikingMarkers.Length; i++)
            {
                vikingMarkers[i] = Marker("minimap-viking");
            }

            // There is one leader marker per company, indexed the same as battle.Leader(i).
            leaderMarkers = new VisualElement[battle.Companies];
            for (int i = 0; i < leaderMarkers.Length; i++)
            {
                leaderMarkers[i] = Marker("minimap-leader");
            }
        }

        private VisualElement Marker(string style)
        {
            // The DynamicTransform hint suits markers whose translate and rotate change every
            // frame.
            VisualElement marker = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform };
            marker.AddToClassList(style);
            marker.visible = false;
            map.Add(marker);
            return marker;
        }

        private void Update()
        {
            // Only the width is read, and both axes are scaled by it, so the map card is treated
            // as square.
            float size = map.contentRect.width;
            if (size <= 0f)
            {
                //Not laid out yet; the first frames of a scene can be zero.
                return;
            }

            Move(playerMarker, player.position, size);
            // Yaw turns the marker clockwise on screen, which matches a clockwise turn seen from
            // above with north up.
            playerMarker.style.rotate = new StyleRotate(new Rotate(player.eulerAngles.y));

            if (battle != null)
            {
                ShowBattle(size);
            }
        }

        private void ShowBattle(float size)
        {
            int point = battle.CurrentPoint;
            bool cleared = battle.CurrentCleared;
            // The point and boss classes are rewritten only when the point or its cleared flag
            // changes.
            if (point != markedPoint || cleared != markedCleared)
            {
                MarkPoints(point, cleared);
            }

            for (int i = 0; i < leaderMarkers.Length; i++)
            {
                Enemy leader = battle.Leader(i);
                // A company with no leader left has its marker hidden.
                Show(leaderMarkers[i], leader != null);
                if (leader != null)
                {
                    Move(leaderMarkers[i], leader.transform.position, size);
                }
            }

            //In the last stand the men who are not leaders get markers of their own.
            int used = 0;
            if (battle.LastStand)
            {
                IReadOnlyList<Enemy> vikings = battle.InScene;
                // Non-leaders fill the pool in scene order until it runs out, and used counts the
                // markers taken.
                for (int i = 0; i < vikings.Count && used < vikingMarkers.Length; i++)
                {
                    if (!IsLeader(vikings[i]))
                    {
                        Show(vikingMarkers[used], true);
                        Move(vikingMarkers[used], vikings[i].transform.position, size);
                        used++;
                    }
                }
            }
            // Hides every unused marker, which is all of them outside the last stand.
            for (int i = used; i < vikingMarkers.Length; i++)
            {
                Show(vikingMarkers[i], false);
            }

            bool relief = battle.ReliefActive;
            Show(reliefMarker, relief);
            if (relief)
            {
                Move(reliefMarker, battle.ReliefAt, size);
            }

            ShowEnglish(size);
        }

        /// <summary>
        /// Marks each point as passed, current or ahead, and the leader fought at the current point
        /// as its boss.
        /// </summary>
        private void MarkPoints(int point, bool cleared)
        {
            markedPoint = point;
            markedCleared = cleared;
            for (int i = 0; i < pointMarkers.Length; i++)
            {
                PointMark mark = MarkOf(i, point, cleared);
                pointMarkers[i].EnableInClassList("minimap-point--current", mark == PointMark.Current);
                pointMarkers[i].EnableInClassList("minimap-point--cleared", mark == PointMark.Cleared);
            }

            // The current point's data names the company whose leader is its boss. With no current
            // point the boss is -1, so no leader gets the boss class.
            int boss = point >= 0 ? battle.Data.points[point].boss : -1;
            for (int i = 0; i < leaderMarkers.Length; i++)
            {
                leaderMarkers[i].EnableInClassList("minimap-leader--boss", i == boss);
            }
        }

        /// <summary>
        /// The Line, drawn to its real width and against its real face.
        /// </summary>
        private void ShowEnglish(float size)
        {
            // The Line shows only while English men are alive and a point is being fought.
            bool shown = battle.EnglishAlive > 0 && battle.CurrentPoint >= 0;
            Show(englishMarker, shown);
            Vector3 front = battle.EnglishFront;
            // Visibility is already updated above, so an unchanged front and map width need no new
            // geometry.
            if (!shown || (front == englishFront && size == englishSize))
            {
                return;
            }

            englishFront = front;
            englishSize = size;
            // For example, a 300 px map over 300 m gives 1 px per metre, so a half-width of 10 m
            // draws a 20 px wide bar.
            float pixelsPerMetre = size / worldSize;
            float depth = battle.Data.englishDepth;
            float width = 2f * battle.EnglishHalfWidth * pixelsPerMetre;
            float height = Mathf.Max(thinnest, depth * pixelsPerMetre);
            // The bar's centre is the front moved half the depth along EnglishBack. The translate
            // offsets by half the size because it places the box's top-left corner.
            Vector2 centre = ToMap(front + battle.EnglishBack * (0.5f * depth), worldCenter, worldSize) * size;
            englishMarker.style.width = width;
            englishMarker.style.height = height;
            englishMarker.style.translate = new StyleTranslate(new Translate(centre.x - 0.5f * width, centre.y - 0.5f * height));
            // The rotation turns the bar about its own centre, so it ends up facing along
            // EnglishBack.
            englishMarker.style.rotate = new StyleRotate(new Rotate(LineAngle(battle.EnglishBack)));
        }

        private bool IsLeader(Enemy enemy)
        {
            // Compares against every company's leader, so the last stand costs companies times men
            // comparisons per frame.
            for (int i = 0; i < leaderMarkers.Length; i++)
            {
                if (battle.Leader(i) == enemy)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Show(VisualElement marker, bool shown)
        {
            // Writes only on a change, which avoids a style update for markers that did not
            // toggle.
            if (marker.visible != shown)
            {
                marker.visible = shown;
            }
        }

        private void Place(VisualElement marker, Vector3 position)
        {
            Vector2 fraction = ToMap(position, worldCenter, worldSize);
            marker.style.left = Length.Percent(fraction.x * 100f);
            marker.style.top = Length.Percent(fraction.y * 100f);
        }

        private void Move(VisualElement marker, Vector3 position, float size)
        {
            // Fractions times the map's pixel width give the translate from the map's top-left.
            Vector2 point = ToMap(position, worldCenter, worldSize) * size;
            marker.style.translate = new StyleTranslate(new Translate(point.x, point.y));
        }

        /// <summary>
        /// Where a world point sits on the map, each axis 0 at the west or north edge and 1 at the
        /// east or south, clamped so a marker never leaves the card.
        /// </summary>
        public static Vector2 ToMap(Vector3 position, Vector2 center, float size)
        {
            // For example, with centre (0,0) and size 300, a point at x=75, z=75 gives (0.75,
            // 0.25): east of centre, and nearer the top because north is up. A point at x=300
            // gives 1.5, which is clamped to 1.
            return new Vector2(
                Mathf.Clamp01((position.x - center.x) / size + 0.5f),
                Mathf.Clamp01(0.5f - (position.z - center.y) / size));
        }

        public static PointMark MarkOf(int index, int current, bool currentCleared)
        {
            // For example, with current 2 and not cleared, points 0 and 1 are Cleared, 2 is
            // Current and 3 is Ahead. Once 2 is cleared it becomes Cleared too. A current of -1
            // leaves every point Ahead.
            if (index < current || (index == current && currentCleared))
            {
                return PointMark.Cleared;
            }
            return index == current ? PointMark.Current : PointMark.Ahead;
        }

        /// <summary>Degrees clockwise from north, which is what Rotate turns through on this card.</summary>
        public static float LineAngle(Vector3 facing) => Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;

        private void HandleCampCleared(Camp camp)
        {
            // The camp must have been in director.Camps at Start, or the dictionary lookup throws.
            campMarkers[camp].AddToClassList("minimap-camp--cleared");
        }
    }
}
