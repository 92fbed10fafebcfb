/*
 * Tracks the player's forward progress through an ordered list of zone markers and shows only the
 * crowd objects whose zone range covers the current zone. Every checkInterval seconds it finds the
 * nearest marker on the ground plane. Progress never moves back, so returning to an earlier zone
 * leaves crowds as they are.
 */
using System;
using UnityEngine;

namespace ChainmailAndLead
{
  public class StageZones : MonoBehaviour
  {
    [Serializable]
    public struct Zone
    {
      public Transform marker;
    }

    [Serializable]
    public struct CrowdPhase
    {
      public GameObject crowd;
      public int fromZone;
      public int toZone;
    }

    [SerializeField] private Transform player;
    [SerializeField] private Zone[] zones;
    [SerializeField] private CrowdPhase[] crowds;
    [SerializeField] private float checkInterval = 0.25f;

    private float checkTimer;
    private int current;


    private void Start()
    {
      current = 0;
      checkTimer = 0f;
      ApplyCrowds();
    }

    private void Update()
    {
      checkTimer -= Time.deltaTime;
      if (checkTimer > 0f)
        return;
      checkTimer = checkInterval;

      int nearest = NearestZone(zones, player.position);
      // Only a higher index advances, so current never decreases.
      if (nearest > current)
        Advance(nearest);
    }

    /// <summary>
    /// Ties keep the lower index, and an empty array returns 0.
    /// </summary>
    public static int NearestZone(Zone[] zones, Vector3 position)
    {
      int best = 0;
      float bestDist = float.MaxValue;
      for (int i = 0; i < zones.Length; i++)
      {
        Vector3 offset = zones[i].marker.position - position;
        // Height is dropped, so only horizontal distance counts.
        offset.y = 0f;
        float dist = offset.sqrMagnitude;
        if (dist < bestDist)
        {
          bestDist = dist;
          best = i;
        }
      }
      return best;
    }

    private void Advance(int zone)
    {
      current = zone;
      ApplyCrowds();
    }

    private void ApplyCrowds()
    {
      foreach (var phase in crowds)
      {
        // Both ends are inclusive. fromZone 1 and toZone 3 show the crowd in zones 1, 2 and 3.
        bool shown = current >= phase.fromZone && current <= phase.toZone;
        if (phase.crowd.activeSelf != shown)
          phase.crowd.SetActive(shown);
      }
    }
  }
}
