/*
 * Holds the bullet-impact settings for one surface kind as a Unity asset created from the Create
 * menu. It records which terrain layers count as that surface, how many particles of each sort one
 * bullet raises, and the sounds, colours, volume and hole that go with the hit.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    [CreateAssetMenu(menuName = "Chainmail & Lead/Surface Impact Data")]
    public class SurfaceImpactData : ScriptableObject
    {
        public SurfaceKind kind;
        [Tooltip("Terrain layers that count as this surface (every layer not listed anywhere is Dirt)")]
        public TerrainLayer[] terrainLayers;
        [Header("Burst (counts per bullet)")]
        public int puffCount;   // dust from soft ground
        public int chipCount;   // chips from stone, earth and wood
        public int sparkCount;  // streaks from metal
        public int dropCount;   // blood
        public int holeCellMin;
        [Header("Sound")]
        public AudioClip[] sounds;
        public Color puffColor = new Color(0.50f, 0.43f, 0.32f, 0.6f);
        public Color chipColor = new Color(0.50f, 0.50f, 0.50f, 1f);
        [Header("Hole")]
        public bool leavesHole = true;
        public int holeCellMax = 2;
        public float holeSize = 0.3f;
        /// <summary>
        /// The Range attribute only limits the inspector slider to 0 to 1; a value set from code is
        /// not clamped.
        /// </summary>
        [Range(0f, 1f)]
        public float volume = 0.6f;
    }
}
