/*
 * Asset of telemetry settings: an on switch, sample period, caps for samples, events and points,
 * and a melee reach.
 */
using UnityEngine;

namespace ChainmailAndLead
{
  [CreateAssetMenu(menuName = "Chainmail & Lead/Telemetry Data")]
  public class TelemetryData : ScriptableObject
  {
    public bool enabled = true;
    public float sampleSeconds = 1f;
    public int maxSamples = 4096;
    public int maxEvents = 4096;
    public int maxPoints = 16;
    public float meleeReach = 4f;
  }
}
