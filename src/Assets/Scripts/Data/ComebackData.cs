/*
 * A ScriptableObject asset of tuning values grouped into lives, where he returns, and the deaths
 * that dock his rank. Every field has a default, and some carry inspector minimums.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    [CreateAssetMenu(menuName = "Chainmail & Lead/Comeback Data")]
    public class ComebackData : ScriptableObject
    {
        [Header("Lives")]
        [Min(0)] public int comebacks = 5;
        public float comebackDelay = 4f;
        public float graceSeconds = 2f;

        [Header("Where he returns")]
        public float searchRadius = 60f;
        [Min(1)] public int maxCandidates = 16;
        public float vikingClearRadius = 15f;
        public float vikingReach = 60f;
        public float behindMin = 3f;
        public float behindMax = 5f;
        public float groundSearch = 3f;

        [Header("Rank docked by deaths (best rank that stays)")]
        [Min(1)] public int deathsForA = 1;
        [Min(1)] public int deathsForB = 3;
        [Min(1)] public int deathsForC = 5;
    }
}
