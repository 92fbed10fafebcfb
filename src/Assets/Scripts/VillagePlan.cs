/*
 * Keeps the spawn bookkeeping for a village box. It splits a men cap and a refill threshold
 * between vikings and English, holds the current counts set by Recount, and counts looters and
 * English arrivals against fixed budgets. WantedVikings and WantedEnglish say how many more to
 * send, while Inside and Distance test positions against the box on the XZ plane.
 */
using System;

namespace ChainmailAndLead
{
  public class VillagePlan
  {
    public int Vikings   { get; private set; }
    public int EnglishCap => englishCap;
    public bool LootersLeft => looters < looterBudget;
    public void Looted()      => looters++;
    public void EnglishCame() => englishCame++;

    public void Reset()
    {
      looters = 0;
      englishCame = 0;
      Vikings = english = 0;
    }

    public VillagePlan(VillageData data)
    {
      minX = data.boxMin.x;
      maxX = data.boxMax.x;
      // The box's second axis, y, is used as Z.
      minZ = data.boxMin.y;
      maxZ = data.boxMax.y;
      // Adding 0.5 before truncation rounds to nearest. maxMen 20 with vikingPart 0.3 gives 6
      // vikings, which leaves 14 English.
      vikingCap = (int)(data.maxMen * data.vikingPart + 0.5f);
      englishCap = data.maxMen - vikingCap;
      vikingBelow = (int)(data.refillBelow * data.vikingPart + 0.5f);
      englishBelow = data.refillBelow - vikingBelow;
      share = data.share;
      looterBudget = data.looterBudget;
      englishBudget = data.englishBudget;
      garrisonMin = data.garrisonMin;
    }

    public bool Inside(float x, float z, float margin = 0f)
    {
      return x >= minX - margin && x <= maxX + margin
          && z >= minZ - margin && z <= maxZ + margin;
    }

    public float Distance(float x, float z)
    {
      // Each axis term is zero inside the box. A point 2 past maxX with z inside gives 2.
      float dx = Math.Max(Math.Max(minX - x, 0f), x - maxX);
      float dz = Math.Max(Math.Max(minZ - z, 0f), z - maxZ);
      return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    public void Recount(int vikingMen, int englishMen)
    {
      Vikings = vikingMen;
      english = englishMen;
    }

    public bool Shares(float roll) => roll < share;

    public int WantedVikings(int most, int englishIn)
    {
      // Vikings are only sent while they are below their refill line and the English inside meet
      // garrisonMin.
      if (Vikings >= vikingBelow || englishIn < garrisonMin)
        return 0;
      // The count is the smallest of the request, the free cap and the remaining looter budget,
      // floored at zero.
      return Math.Max(0, Math.Min(most,
        Math.Min(vikingCap - Vikings, looterBudget - looters)));
    }

    public int WantedEnglish(int most)
    {
      if (english >= englishBelow)
        return 0;
      return Math.Max(0, Math.Min(most,
        Math.Min(englishCap - english, englishBudget - englishCame)));
    }

    /// <summary>
    /// True when vikings exist and the given remaining count is no more than them.
    /// </summary>
    public bool AllThatIsLeft(int left) => Vikings > 0 && left <= Vikings;

    private readonly float minX, maxX, minZ, maxZ;
    private readonly int vikingCap, englishCap;
    private readonly int vikingBelow, englishBelow;
    private readonly float share;
    private readonly int looterBudget, englishBudget, garrisonMin;
    private int looters, englishCame;
    private int english;
  }
}
