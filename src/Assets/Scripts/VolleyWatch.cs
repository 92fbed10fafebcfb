/*
 * Watches kills per company and reports once, when any company reaches volleyKills kills within
 * volleySeconds of its first counted kill. After that it stays spent until Reset.
 */
using System;

namespace ChainmailAndLead
{
  public class VolleyWatch
  {
    private readonly ReliefData data;
    private readonly int[] kills;
    private readonly float[] since;
    private bool spent;

    public bool Spent => spent;

    public VolleyWatch(ReliefData data, int companies)
    {
      this.data = data;
      kills = new int[companies];
      since = new float[companies];
      Reset();
    }

    public void Reset()
    {
      spent = false;
      Array.Clear(kills, 0, kills.Length);
      Array.Clear(since, 0, since.Length);
    }

    public bool Killed(int company, float now)
    {
      if (spent)
        return false;
      // A stale window restarts at this kill. With 3 kills in 2 seconds, kills at 0, 1 and 1.5
      // report at 1.5, but a kill at 2.5 after one at 0 starts a new count.
      if (kills[company] == 0 || now - since[company] > data.volleySeconds)
      {
        since[company] = now;
        kills[company] = 0;
      }
      kills[company]++;
      if (kills[company] < data.volleyKills)
        return false;
      spent = true;
      return true;
    }
  }
}
