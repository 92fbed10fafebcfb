/*
 * Tracks one unit's headcount, morale, order and forward offset. Join and Fell set strength, while
 * Fell with data, Shock and Disorder push morale and disorder down. Each frame, Mend recovers
 * morale and flags wavering, breaking and routing, TryRally times the rout, Decide picks an order
 * from those flags, and Tick runs the timers and steps the offset. A unit built with stands never
 * routs or falls back.
 */
using UnityEngine;

namespace ChainmailAndLead
{
  public class BattleUnit
  {
    readonly float startMorale;
    readonly float shockScale;
    readonly bool canWithdraw;
    readonly bool stands;

    /// <summary>
    /// stepClock builds toward the next Tick step, and routClock counts the seconds spent routed
    /// for TryRally.
    /// </summary>
    float stepClock, routClock;
    /// <summary>
    /// Set by Break(true), this blocks rallying until ClearRout clears it.
    /// </summary>
    bool stayBroken;

    float commandLeft;
    UnitOrder commandOrder;

    public int Total { get; private set; }
    public int Strength { get; private set; }
    public bool HasLeader { get; private set; }
    public float Morale { get; set; }
    public UnitOrder Order { get; set; }
    public bool Wavering { get; private set; }
    public bool Broken { get; private set; }
    public float Offset { get; private set; }
    public float DisorderLeft { get; private set; }
    public bool Commanded { get { return commandLeft > 0f; } }
    public int Breaks { get; private set; }
    public bool Routed { get; private set; }
    public bool Withdrawing { get; private set; }
    public bool InDisorder { get { return DisorderLeft > 0f || Wavering; } }

    public BattleUnit (float startMorale, float shockScale = 1f, bool canWithdraw = false, bool stands = false)
    {
      this.startMorale = startMorale;
      this.shockScale = shockScale;
      this.canWithdraw = canWithdraw;
      this.stands = stands;
      Reset();
    }

    public void Reset ()
    {
      Total = 0;
      Strength = 0;
      HasLeader = false;
      Morale = startMorale;
      Order = UnitOrder.Hold;
      Offset = 0f;
      DisorderLeft = 0f;
      Wavering = false;
      Broken = false;
      Routed = false;
      Withdrawing = false;
      stayBroken = false;
      Breaks = 0;
      stepClock = 0f;
      routClock = 0f;
      commandLeft = 0f;
    }

    public void Join (bool leader)
    {
      Total++;
      Strength++;
      if (leader) HasLeader = true;
    }

    public void Fell (bool leader)
    {
      if (Strength > 0) Strength--;
      if (leader) HasLeader = false;
    }

    public void Fell (bool leader, MoraleData data)
    {
      Fell(leader);
      // Casualty shock is shared across the starting headcount; for example, casualties 0.5 over
      // Total 10 gives 0.05 per man lost, before shockScale. A Total of zero skips the division.
      if (Total > 0) Shock(data.casualties / Total);
      if (!leader) return;
      Shock(data.leaderFell);
      Disorder(data.disorderSeconds);
    }

    /// <summary>
    /// shockScale multiplies every shock, and the result stays within 0 to 1.
    /// </summary>
    public void Shock (float amount) { Morale = Mathf.Clamp01(Morale - amount * shockScale); }

    public void Disorder (float seconds)
    {
      // Keeps the longer of the running and new disorder, so repeated calls do not stack.
      if (seconds > DisorderLeft) DisorderLeft = seconds;
    }

    public void Command (UnitOrder order, float seconds)
    {
      commandOrder = order;
      commandLeft = seconds;
    }

    public void ClearCommand () { commandLeft = 0f; }

    /// <summary>
    /// Returns true only on the call where the unit newly routs; a unit with no strength left never
    /// changes.
    /// </summary>
    public bool Mend (float deltaTime, MoraleData data, bool winning)
    {
      if (Strength <= 0) return false;
      float rate =
        (HasLeader ? data.recoverPerSecond : 0f) +
        (winning ? data.winPerSecond : 0f) +
        (Order == UnitOrder.Rally ? data.rallyPerSecond : 0f);
      Morale = Mathf.Clamp01(Morale + rate * deltaTime);
      // Hysteresis widens the threshold once wavering; with waveringBelow 0.3 and hysteresis 0.05,
      // the unit stays wavering until morale reaches 0.35.
      Wavering = Morale < data.waveringBelow + (Wavering ? data.hysteresis : 0f);

      bool shouldBreak = Morale < data.routBelow + (Broken ? data.hysteresis : 0f);
      // This reads Broken before it is overwritten, so only a fresh break counts toward a rout.
      bool fall = shouldBreak && !Broken;
      Broken = shouldBreak && !stands;
      if (stands) return false;
      // An already routed unit does not add to Breaks again.
      if (!fall || Routed) return false;
      Routed = true;
      Breaks++;
      routClock = 0f;
      return true;
    }

    public void Relieve (MoraleData data)
    {
      if (Strength <= 0) return;
      Morale = Mathf.Max(Morale, data.rallyMorale);
      Wavering = false;
      DisorderLeft = 0f;
    }

    /// <summary>
    /// Only zeroes morale; the rout itself happens on the next Mend.
    /// </summary>
    public void Break (bool forGood = false)
    {
      if (Strength <= 0 || stands) return;
      Morale = 0f;
      stayBroken = forGood;
    }

    public float Surge (float metres, MoraleData data)
    {
      // Units that stand can be pushed forward but never back.
      if (Strength <= 0 || (stands && metres < 0f)) return 0f;
      // With Offset 2, metres 5 and maxAdvance 4, the target is 4 and the call returns 2.
      float target = Mathf.Clamp(Offset + metres, -data.maxFallback, data.maxAdvance);
      float applied = target - Offset;
      Offset = target;
      return applied;
    }

    public bool ClearRout ()
    {
      bool wasRouted = Routed;
      stayBroken = false;
      Withdrawing = false;
      Routed = false;
      Broken = false;
      routClock = 0f;
      return wasRouted;
    }

    public bool TryRally (float deltaTime, MoraleData data)
    {
      if (!Routed || Strength <= 0) return false;
      // A unit able to withdraw starts withdrawing when it is broken for good, leaderless (if that
      // setting is on), or has broken at least withdrawAfterBreaks times.
      if (canWithdraw && !Withdrawing &&
          (stayBroken ||
           (data.leaderlessWithdraw && !HasLeader) ||
           (data.withdrawAfterBreaks > 0 && Breaks >= data.withdrawAfterBreaks)))
        Withdrawing = true;
      if (Withdrawing || stayBroken) return false;

      routClock += deltaTime;
      // A leaderless unit waits longer; rallyAfter 4 with leaderlessRally 1.5 means 6 seconds.
      if (routClock < data.rallyAfter * (HasLeader ? 1f : data.leaderlessRally)) return false;
      Routed = false;
      Broken = false;
      Wavering = false;
      Morale = Mathf.Max(Morale, data.rallyMorale);
      return true;
    }

    public void Decide (MoraleData data, bool winning, bool losing)
    {
      if (Strength <= 0) return;
      float band = data.hysteresis;
      if (Routed) { Order = UnitOrder.Retreat; return; }
      if (Wavering && !stands) { Order = HasLeader ? UnitOrder.Rally : UnitOrder.Hold; return; }
      // A standing unit cannot rally, so a Rally command becomes Hold.
      if (commandLeft > 0f) { Order = stands && commandOrder == UnitOrder.Rally ? UnitOrder.Hold : commandOrder; return; }

      if (!stands && Morale < data.retreatBelow + (Order == UnitOrder.Retreat ? band : 0f))
      {
        Order = UnitOrder.Retreat;
        return;
      }
      // Advancing needs winning, unless the unit is already advancing and not losing.
      if (Morale >= data.advanceAbove - (Order == UnitOrder.Advance ? band : 0f) && (winning || (Order == UnitOrder.Advance && !losing)))
      {
        Order = UnitOrder.Advance;
        return;
      }
      Order = UnitOrder.Hold;
    }

    public float Tick (float deltaTime, MoraleData data)
    {
      if (Strength <= 0) return 0f;
      if (DisorderLeft > 0f) DisorderLeft = Mathf.Max(0f, DisorderLeft - deltaTime);
      if (commandLeft > 0f) commandLeft = Mathf.Max(0f, commandLeft - deltaTime);

      float direction = Routed ? 0f :
        Order == UnitOrder.Advance ? 1f :
        Order == UnitOrder.Retreat ? -1f : 0f;
      // Stopping resets the clock, so the next move waits a full stepEvery.
      if (direction == 0f) { stepClock = 0f; return 0f; }

      stepClock += deltaTime;
      if (stepClock < data.stepEvery) return 0f;
      stepClock = 0f;
      // Returns the metres actually moved, which falls short of stepMetres at the clamp edges.
      float target = Mathf.Clamp(Offset + direction * data.stepMetres, -data.maxFallback, data.maxAdvance);
      float applied = target - Offset;
      Offset = target;
      return applied;
    }
  }
}
