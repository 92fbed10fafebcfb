using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// What a stand-in army is made of: the body's mesh, its material, and the standing blocks it
    /// stands in.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/Crowd Data")]
    public class CrowdData : ScriptableObject
    {
        public enum Motion
        {
            /// <summary>Stands in its ranks and faces forward.</summary>
            Hold,

            /// <summary>Stands in its ranks and makes the fight's sway.</summary>
            Clash,

            /// <summary>Starts in its ranks and walks towards the fight.</summary>
            March,
        }

        [System.Serializable]
        public struct Block
        {
            public bool viking;

            /// <summary>Where the block is kept: the front rank, and the middle of its width.</summary>
            public Vector3 center;

            /// <summary>The direction the block faces, in degrees about the up axis.</summary>
            public float facing;

            /// <summary>
            /// A block holds columns × rows men.
            /// </summary>
            public int columns;
            public int rows;
            /// <summary>
            /// Kept at 0.1 or more in the inspector, so ranks never collapse onto one point.
            /// </summary>
            [Min(0.1f)] public float spacing;
            public Motion motion;

            /// <summary>March only: how fast the front rank closes, in metres a second.</summary>
            [Min(0.01f)] public float marchSpeed;

            /// <summary>March only: how long it walks before standing still where it is.</summary>
            public float marchLength;
        }

        public Mesh mesh;
        public Material material;
        public Color englishColor = new Color(0.18f, 0.32f, 0.7f);
        public Color vikingColor = new Color(0.7f, 0.2f, 0.1f);
        /// <summary>
        /// Inspector range 0 to 0.5.
        /// </summary>
        [Range(0f, 0.5f)] public float colorVariation = 0.2f;
        public Block[] blocks;
    }
}
