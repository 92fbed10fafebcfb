/*
 * State machine for a squad of throwers that a caller drives every frame. Begin starts a march,
 * Tick advances timers and returns steps for the caller to act on, Aim answers a Pick with whether
 * a target was found, and Fell records each death. The march ends on enough arrivals or a timeout,
 * Ready counts down to Pick, and WindUp yields Throw at throwLead and Release at zero before going
 * back to Ready. Morale recovers each tick, drops per death, and can break the squad for good.
 */
using System;

namespace ChainmailAndLead
{
  public class ThrowerSquad
  {
    public enum Phase { Idle, March, Ready, WindUp, Broken }
    public enum Step  { None, Pick, Warn, Throw, Release }

    private readonly ThrowerData data;
    private float clock;
    private bool thrown;

    public Phase Current { get; private set; }
    public int Men       { get; private set; }
    public int Total     { get; private set; }
    public float Morale  { get; private set; }
    public int Volleys   { get; private set; }

    public ThrowerSquad(ThrowerData data)
    {
      this.data = data;
    }

    public void Reset(int men)
    {
      Current = Phase.Idle;
      Men = Total = men;
      Morale = 1f;
      clock = 0f;
      thrown = false;
      Volleys = 0;
    }

    public void Begin()
    {
      if (Current != Phase.Idle || Men <= 0)
        return;
      Current = Phase.March;
      clock = 0f;
    }

    public Step Tick(float dt, float arrivedShare)
    {
      if (Current == Phase.Idle || Current == Phase.Broken)
        return Step.None;

      // Morale recovers while the squad is active and is capped at 1.
      Morale = Math.Min(1f, Morale + data.recoverPerSecond * dt);

      switch (Current)
      {
        case Phase.March:
          clock += dt;
          if (arrivedShare >= data.arriveShare
              || clock >= data.marchTimeout)
          {
            Current = Phase.Ready;
            // clock switches from counting up to counting down toward the first Pick.
            clock = data.firstVolleyDelay;
          }
          return Step.None;

        case Phase.Ready:
          clock -= dt;
          // The clock stays at or below zero, so Pick repeats every tick until Aim is called.
          if (clock <= 0f)
            return Step.Pick;
          return Step.None;

        case Phase.WindUp:
          clock -= dt;
          // The thrown flag allows one Throw per wind-up. If throwLead is at least windUp, the
          // Throw comes on the first tick, and Release follows on a later tick.
          if (!thrown && clock <= data.throwLead)
          {
            thrown = true;
            return Step.Throw;
          }
          if (clock <= 0f)
          {
            Current = Phase.Ready;
            clock = data.volleyGap;
            Volleys++;
            return Step.Release;
          }
          return Step.None;
      }
      return Step.None;
    }

    public Step Aim(bool found)
    {
      if (Current != Phase.Ready)
        return Step.None;

      if (!found)
      {
        // With no target, Ready waits retryEvery before the next Pick.
        clock = data.retryEvery;
        return Step.None;
      }

      Current = Phase.WindUp;
      clock = data.windUp;
      thrown = false;
      return Step.Warn;
    }

    public bool Fell()
    {
      if (Men > 0)
        Men--;
      Morale -= data.deathShock;

      // The squad breaks when no men are left, or when morale is at or below breakBelow. A
      // breakBelow of zero or less turns off morale breaks. Example: breakBelow 0.3, morale 0.35
      // and deathShock 0.1 give 0.25, which breaks. Only the death that breaks the squad returns
      // true.
      if (Current == Phase.Broken
          || (Men > 0
              && (data.breakBelow <= 0f || Morale > data.breakBelow)))
        return false;

      Current = Phase.Broken;
      return true;
    }

    public float ReleaseIn => Current == Phase.WindUp ? clock : 0f;
  }
}
