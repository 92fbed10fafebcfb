/*
 * Runs one stage. On Awake it reads the saved tier from PlayerPrefs, builds the player and enemy
 * factions, gives the player a combatant whose attack slots grow with tier, and hands every camp
 * the shared spawner and a tier-based scale. Every scanInterval seconds it walks the camps, waking
 * near uncleared ones within a per-scan budget and a global enemy cap, and putting far ones to
 * sleep. Kill and clear notifications from callers update its counters and raise the events that
 * listeners use.
 */
using System;
using UnityEngine;

namespace ChainmailAndLead
{
  public class StageDirector : MonoBehaviour
  {
    public const string SelectedTierKey = "tier.selected";
    /// <summary>
    /// Each tier adds a quarter to the scale passed to every camp: tier 2 gives 1 + 0.25 * 2 = 1.5.
    /// </summary>
    private const float countPerTier = 0.25f;
    private const int maxExtraAttackers = 3;

    [SerializeField] private Health player;
    [SerializeField] private Camp[] camps;
    [SerializeField] private Camp finalCamp;
    [SerializeField] private int maxActiveEnemies = 100;
    [SerializeField] private int maxSpawnsPerScan = 10;
    [SerializeField] private float scanInterval = 0.25f;
    [SerializeField] private float activateDistance = 70f;
    [SerializeField] private float deactivateDistance = 100f;
    [SerializeField] private int maxMeleeAttackers = 3;
    [SerializeField] private float healOnCampCleared = 50f;

    private EnemySpawner spawner;
    private float scanTimer;

    public int Tier { get; private set; }
    public int Kills { get; private set; }
    public int CampsCleared { get; private set; }

    public int CampCount => camps.Length;
    public System.Collections.Generic.IReadOnlyList<Camp> Camps => camps;

    public Faction PlayerSide { get; private set; }
    public Faction EnemySide { get; private set; }
    public EnemySpawner Spawner => spawner;
    public Camp FinalCamp => finalCamp;
    public Health Boss => finalCamp == null ? null : finalCamp.CaptainHealth;
    public CampData BossTroops => finalCamp == null ? null : finalCamp.Troops;

    public event Action Changed;
    public event Action<Camp> CampCleared;
    public event Action<string> Taken;
    public event Action StageCleared;

    private void Awake()
    {
      Tier = PlayerPrefs.GetInt(SelectedTierKey, 0);
      // Tier adds slots only up to maxExtraAttackers. With the defaults, tier 1 gives 3 + 1 = 4
      // and tier 5 gives 3 + 3 = 6.
      int attackSlots = maxMeleeAttackers
                      + Mathf.Min(Tier, maxExtraAttackers);

      PlayerSide = new Faction();
      EnemySide  = new Faction();
      var playerCombatant = new Combatant(
        player.transform, player, new AttackSlots(attackSlots));
      PlayerSide.Add(playerCombatant);

      spawner = new EnemySpawner(transform, EnemySide, PlayerSide,
                                 playerCombatant);
      foreach (var camp in camps)
        camp.Init(this, spawner, 1f + countPerTier * Tier);

      Kills = 0;
      CampsCleared = 0;
      scanTimer = 0f;
    }

    private void Update()
    {
      scanTimer -= Time.deltaTime;
      // The timer starts at zero, so the first frame scans at once.
      if (scanTimer > 0f)
        return;
      scanTimer = scanInterval;
      Scan();
    }

    private void Scan()
    {
      Vector3 playerPos = player.transform.position;
      // Squared radii are compared with sqrMagnitude, so no square roots are needed.
      float activeR2 = activateDistance * activateDistance;
      float freeR2   = deactivateDistance * deactivateDistance;
      int active = 0;
      // The running total is taken once and then adjusted as camps wake or sleep, so the cap check
      // below sees this scan's changes.
      foreach (var camp in camps) active += camp.ActiveCount;
      int budget = maxSpawnsPerScan;
      bool bossGone = Boss == null;

      foreach (var camp in camps)
      {
        float far2 = (camp.transform.position - playerPos).sqrMagnitude;

        // Camps between activateDistance and deactivateDistance fall into neither branch and keep
        // their state. This gap stops a camp from flickering at one edge.
        if (far2 > freeR2)
        {
          // A camp only sleeps when it has no captain health and none of its members is within
          // activateDistance of the player.
          if (camp.ActiveCount > 0
              && camp.CaptainHealth == null
              && !camp.AnyMemberWithin(playerPos, activateDistance))
          {
            active -= camp.ActiveCount;
            camp.Deactivate();
          }
        }
        else if (far2 < activeR2 && !camp.IsCleared)
        {
          // Room is bounded by what is left of this scan's budget and of the global cap. For
          // example, budget 10 with 95 of 100 active gives 5; zero or less skips the camp.
          int room = Mathf.Min(budget, maxActiveEnemies - active);
          if (room > 0)
          {
            // The count Activate returns is what gets charged to both the total and the budget.
            int got = camp.Activate(room);
            active += got;
            budget -= got;
          }
        }
      }
      // Changed fires only if the boss went from present to missing, or back, during this scan.
      if (bossGone != (Boss == null))
        Changed?.Invoke();
    }

    public void NotifyKill()
    {
      Kills++;
      Changed?.Invoke();
    }

    public void NotifyCampCleared(Camp camp)
    {
      Reward(camp.DisplayName);
      CampCleared?.Invoke(camp);
      // Clearing the final camp also clears the stage, after the reward and CampCleared have gone
      // out.
      if (camp == finalCamp)
        ClearStage();
    }

    public void NotifyPointCleared(string name)
    {
      Reward(name);
    }

    /// <summary>
    /// Camps and points share this path, so both count toward CampsCleared and both heal the
    /// player.
    /// </summary>
    private void Reward(string name)
    {
      CampsCleared++;
      player.Heal(healOnCampCleared);
      Changed?.Invoke();
      Taken?.Invoke(name);
    }

    public void ClearStage()
    {
      StageCleared?.Invoke();
    }
  }
}
