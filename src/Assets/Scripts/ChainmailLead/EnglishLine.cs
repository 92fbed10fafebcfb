using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace ChainmailAndLead
{
    /// <summary>The line itself: its anchor, the way it faces, and the spot an
    /// Englishman at a given slot holds.</summary>
    public class EnglishLine
    {
        public Vector3 Forward => forward;
        public float HalfWidth => halfWidth;
        /// <summary>The ground the line stands on; Open samples it before the first spawn.</summary>
        public Vector3 Ground => ground;

        // A man is sent to his slot again only once it has moved this far from the
        // last one he was sent to.
        const float slotRepathDistance = 2f;

        // Most slot repaths per frame, so a line that moves at once settles across
        // several frames.
        const int repathsPerFrame = 8;

        // Slack around the line, in metres, for in-line counts and ground sampling.
        const float lineSlack = 10f;

        // Bands across the line's width, for spreading new men where it is thinnest.
        const float bandWidth = 10f;
        const int maxBands = 16;

        readonly List<Ally> english;
        readonly int[] bandCount = new int[maxBands];
        Vector3 anchor;
        Vector3 forward;   // the way the line faces
        Vector3 right;
        float halfWidth;
        Vector3 front;     // the slot line
        Vector3 ground;    // the sampled ground under the front
        int repathsLeft;

        public EnglishLine(List<Ally> english)
        {
            this.english = english;
        }

        public void Open(Vector3 anchor, Vector3 forward, float halfWidth, float along)
        {
            this.anchor = anchor;
            this.forward = forward;
            // forward turned a quarter clockwise seen from above: (0,0,1) gives (1,0,0). Offsets
            // come out in metres only if forward is flat and of unit length.
            right = new Vector3(forward.z, 0f, -forward.x);
            this.halfWidth = halfWidth;
            SetFront(along);
        }

        public void SetFront(float along)
        {
            front = anchor + forward * along;
            // With no mesh within the slack, the unsampled front stands in as the ground.
            ground = NavMesh.SamplePosition(front, out NavMeshHit pinned, lineSlack, NavMesh.AllAreas)
                ? pinned.position : front;
        }

        /// <summary>Opens the per-frame repath budget; call once at the top of a frame.</summary>
        public void NewFrame()
        {
            repathsLeft = repathsPerFrame;
        }

        /// <summary>A ground point on the line: across and back are in metres from the
        /// slot line's front.</summary>
        public Vector3 Spot(float across, float back)
        {
            // back is measured along Forward, the same axis DepthAt and CountInLine use.
            return front + right * across + forward * back;
        }

        /// <summary>How many English stand within the line, give or take the slack.</summary>
        public int CountInLine(float depth)
        {
            int count = 0;
            for (int i = 0; i < english.Count; i++)
                if (InLine(english[i].transform.position, front, forward, halfWidth, depth)) count++;
            return count;
        }

        // In plain terms so it can be unit-tested: back is the way the English stand
        // behind the front.
        public static bool InLine(Vector3 position, Vector3 front, Vector3 back, float halfWidth, float depth)
        {
            Vector3 fromFront = position - front;
            // Dot and cross on the ground plane only, so height never affects the test.
            float behind = fromFront.x * back.x + fromFront.z * back.z;
            float across = fromFront.x * back.z - fromFront.z * back.x;
            // The window runs from lineSlack ahead of the front to depth + lineSlack behind it,
            // and halfWidth + lineSlack to each side.
            return behind >= -lineSlack && behind <= depth + lineSlack && Mathf.Abs(across) <= halfWidth + lineSlack;
        }

        /// <summary>A lateral spot in metres for a new man: somewhere in the band of the
        /// line's width that holds the fewest men.</summary>
        public float ThinnestLateral()
        {
            // Bands of about 10 m. A halfWidth of 25 gives 5 bands of 10 m; a halfWidth of 100
            // would give 20, clamped to 16 bands of 12.5 m.
            int bands = Mathf.Clamp(Mathf.RoundToInt(2f * halfWidth / bandWidth), 1, maxBands);
            float width = 2f * halfWidth / bands;
            // Only the first `bands` entries are cleared and read.
            System.Array.Clear(bandCount, 0, bands);
            for (int i = 0; i < english.Count; i++)
                bandCount[Mathf.Clamp((int)((english[i].SlotLateral + 1f) * halfWidth / width), 0, bands - 1)]++;

            int thinnest = ThinnestBand(bandCount, bands, Random.Range(0, bands));
            // A random spot within the chosen band, in metres from the line's centre.
            return -halfWidth + (thinnest + Random.value) * width;
        }

        /// <summary>The band with the fewest men, searched from the starting band so a
        /// tie does not always favour one end.</summary>
        public static int ThinnestBand(int[] counts, int bands, int start)
        {
            int thinnest = start;
            for (int step = 1; step < bands; step++)
            {
                int band = (start + step) % bands;
                // A strict < keeps the first band met from start, so the random start settles
                // ties.
                if (counts[band] < counts[thinnest]) thinnest = band;
            }
            return thinnest;
        }

        // Sends a man to his slot when it has moved far enough and the frame's budget
        // allows; a slot off the mesh falls back to the line's ground.
        public void MoveToSlot(NavMeshAgent agent, float lateral, float depth, ref Vector3 lastSlot)
        {
            // lateral runs -1..1 and is scaled to metres here.
            Vector3 slot = Spot(lateral * halfWidth, depth);
            if (!SendsToSlot(slot, ref lastSlot, ref repathsLeft)) return;
            agent.SetDestination(NavMesh.SamplePosition(slot, out NavMeshHit target, lineSlack, NavMesh.AllAreas)
                ? target.position : ground);
        }

        // The repath decision, in plain terms so it can be unit-tested: send only
        // if the slot is past two metres from the last one called and the frame's
        // budget is not spent.
        public static bool SendsToSlot(Vector3 slot, ref Vector3 lastSlot, ref int budget)
        {
            // One budget is shared by every man this frame. A man turned away keeps his old
            // lastSlot, so he is tried again on a later frame.
            if (budget <= 0 || (slot - lastSlot).sqrMagnitude < slotRepathDistance * slotRepathDistance) return false;
            budget--;
            lastSlot = slot;
            return true;
        }

        public float DepthAt(Vector3 position)
        {
            return DepthBehind(position, front, forward);
        }

        // How far behind the slot line's front a position lies, in plain terms so it
        // can be unit-tested.
        public static float DepthBehind(Vector3 position, Vector3 front, Vector3 back)
        {
            // Positions ahead of the front count as depth 0.
            return Mathf.Max(0f, Vector3.Dot(position - front, back));
        }
    }
}
