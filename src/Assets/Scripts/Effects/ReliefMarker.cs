/*
 * Reacts to three battle events. Show places and sizes a ring and picks the target unit's banner,
 * Hide puts them away, and Cheer starts a countdown. The component switches itself on only while a
 * ring is shown or a cheer runs. Update moves the ring after the fight and blinks the banner, and
 * LateUpdate then raises banners.
 */
using UnityEngine;


namespace ChainmailAndLead
{
    // Marks the fight the English have asked relief for: a ring on the
    // ground that follows it, the unit's banner blinking and lifted above
    // it, and every banner lifted while the cheer lasts.
    public class ReliefMarker : MonoBehaviour
    {
        private const int segments = 48;
        private const float inner = 0.92f;
        private const float blinkEvery = 0.3f;
        private const float bannerLift = 1.5f;
        private const float ringLift = 0.3f;
        private const float followSpeed = 8f;
        // The ring stands a step off the fight's edge on every side.
        private const float padding = 2f;
        private const float smallest = 5f, largest = 16f;

        [SerializeField] private PointBattle battle;
        [SerializeField] private Material ringMaterial;

        private Transform ring;
        private Mesh mesh;
        private Renderer bannerRenderer;
        private Transform bannerTransform;
        private Transform[] banners;
        private float blinkClock;
        private float cheerLeft;
        private bool marked;

        private void Awake()
        {
            mesh = BuildRing();
            GameObject g = new GameObject("ReliefRing");

            g.transform.SetParent(transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = ringMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            g.SetActive(false);
            ring = g.transform;
        }

        private void Start()
        {
            battle.ReliefMarked += Show;
            battle.ReliefEnded += Hide;
            battle.ReliefHelped += Cheer;

            // There is one slot per English unit, indexed as EnglishBanner takes them; a unit
            // without a banner keeps a null slot, which LateUpdate skips.
            int units = battle.Data.englishUnits;
            banners = new Transform[units];
            for (int i = 0; i < units; i++)
            {
                GameObject banner = battle.EnglishBanner(i);
                banners[i] = banner != null ? banner.transform : null;
            }

            // It stays off until an event arrives, so Update and LateUpdate do nothing while
            // nothing is marked.
            enabled = false;
        }

        private void OnDestroy()
        {
            if (battle != null)
            {
                battle.ReliefMarked -= Show;
                battle.ReliefEnded -= Hide;
                battle.ReliefHelped -= Cheer;
            }

            if (mesh != null) Destroy(mesh);
        }

        private void Show(Vector3 at)
        {
            ring.position = at + Vector3.up * ringLift;
            Resize();
            ring.gameObject.SetActive(true);

            GameObject g = battle.EnglishBanner(battle.ReliefTarget);
            bannerRenderer = g != null ? g.GetComponentInChildren<Renderer>() : null;
            bannerTransform = g != null ? g.transform : null;
            blinkClock = 0f;
            marked = true;
            enabled = true;
        }

        private void Cheer(Vector3 at)
        {
            cheerLeft = battle.Data.relief.cheerSeconds;
            enabled = true;
        }

        private void Hide()
        {
            // Blinking may have left the banner hidden, so it is shown again before being dropped.
            if (bannerRenderer != null) bannerRenderer.enabled = true;

            bannerRenderer = null;
            bannerTransform = null;
            ring.gameObject.SetActive(false);
            marked = false;
            // A cheer that is still running keeps Update going so its countdown can finish.
            enabled = cheerLeft > 0f;
        }

        private void Update()
        {
            if (cheerLeft > 0f)
            {
                cheerLeft -= Time.deltaTime;
                // With no marker shown only the countdown runs, and the component turns off once
                // it reaches zero or below.
                if (!marked) { enabled = cheerLeft > 0f; return; }
            }

            Vector3 to = battle.ReliefAt + Vector3.up * ringLift;
            // The ring slides at followSpeed, 8 units a second, rather than jumping, so a fight
            // that moves far is caught up over several frames.
            ring.position = Vector3.MoveTowards(ring.position, to, followSpeed * Time.deltaTime);
            Resize();

            if (bannerRenderer == null) return;

            // The marked banner blinks on and off every blinkEvery seconds.
            blinkClock += Time.deltaTime;
            // The banner is visible from 0 to 0.3 seconds, hidden from 0.3 to 0.6, and so on.
            bannerRenderer.enabled = (int)(blinkClock / blinkEvery) % 2 == 0;
        }

        // Last in the frame, so the lift rides on top: the cheer lifts every
        // banner that is up, the plea only the chosen one.
        private void LateUpdate()
        {
            // A cheer outranks the plea: while it lasts every active banner is raised, and the
            // marked one is not lifted a second time.
            if (cheerLeft > 0f)
            {
                for (int i = 0; i < banners.Length; i++)
                    if (banners[i] != null && banners[i].gameObject.activeSelf)
                        banners[i].position += Vector3.up * bannerLift;
            }
            else if (bannerTransform != null)
            {
                bannerTransform.position += Vector3.up * bannerLift;
            }
        }

        private void Resize()
        {
            // A fight of radius 10 gives 12; radius 1 gives 3, raised to 5; radius 20 gives 22,
            // cut to 16. Only x and z scale, as the mesh is flat.
            float radius = Mathf.Clamp(battle.ReliefRadius + padding, smallest, largest);
            ring.localScale = new Vector3(radius, 1f, radius);
        }

        // A flat band of unit outer radius around its own pivot, running
        // inward to the inner radius; the transform scales it to size.
        private static Mesh BuildRing()
        {
            Vector3[] verts = new Vector3[segments * 2];
            int[] tris = new int[segments * 6];

            for (int i = 0; i < segments; i++)
            {
                // Each step holds an outer vertex on the unit circle at an even index, and its
                // inner partner, 0.92 along the same direction, at the odd index after it.
                float angle = i * Mathf.PI * 2f / segments;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                verts[i * 2] = dir;
                verts[i * 2 + 1] = dir * inner;

                // b is the next step's outer vertex, wrapping to 0 on the last step so the band
                // closes; the two triangles fill the quad between the two pairs.
                int a = i * 2, b = ((i + 1) % segments) * 2;
                int t = i * 6;
                tris[t] = a; tris[t + 1] = a + 1; tris[t + 2] = b;
                tris[t + 3] = b; tris[t + 4] = a + 1; tris[t + 5] = b + 1;
            }

            Mesh m = new Mesh { name = "ReliefRing", vertices = verts, triangles = tris };

            m.RecalculateNormals();
            m.RecalculateBounds();
            m.UploadMeshData(true);
            return m;
        }
    }
}
