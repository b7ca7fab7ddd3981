/*
 * Runs a multi-hit attack as a fixed-step coroutine. Init pre-fills a pool with one slash per hit
 * and seeds a per-unit random source, and Activate queues ActivateCoroutine on the fixed-update
 * controller. The coroutine blocks user input and spawns one pooled slash per pass on a randomly
 * chosen non-null enemy, with a short gap between passes. It then waits until every spawned slash
 * object is inactive before calling Deactivate, and re-enables input about 0.55 s later.
 */
using System.Collections;
using System.Collections.Generic;

public class BladesOfFurySS : SpecialSkillBase
{
	public float BasePercentage;
	public SlashEntity SlashPrefab;
	public int NumberOfTimesToHit = 7;
	public float Radius;
	public float PercentGainPerLvl = 0.1f;
	private UnityRandom _random;

	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		// The pool size equals the hit count, so one full activation can draw every slash from the
		// pool.
		ObjectPoolManager.CreatePool(SlashPrefab.gameObject, NumberOfTimesToHit);
		// Seeding with the unit index plus the match seed gives each unit its own repeatable
		// sequence for target picks and slash angles.
		_random = new UnityRandom(_unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
	}

	public override string GetDescription(int skillLvl)
	{
		return "Dishes out " + NumberOfTimesToHit + " savage attacks, each dealing " + (BasePercentage + PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " of this unit's ATK in damage, on random enemies.";
	}

	public override void Activate()
	{
		base.Activate();
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateCoroutine());
	}

	private IEnumerator ActivateCoroutine()
	{
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
		List<SlashEntity> curSlashes = new List<SlashEntity>();
		int opposingTeamIdx = SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex);
		UnitEntity[] targets = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(opposingTeamIdx);
		UnitEntity target = null;
		List<UnitEntity> nonNullTargets = new List<UnitEntity>();
		for (int i = 0; i < NumberOfTimesToHit; i++)
		{
			// The list is rebuilt on every pass because team entries can become null between
			// passes.
			nonNullTargets.Clear();
			for (int j = 0; j < targets.Length; j++)
			{
				if (targets[j] != null)
				{
					nonNullTargets.Add(targets[j]);
				}
			}
			if (nonNullTargets.Count > 0)
			{
				target = nonNullTargets[_random.Range(0, nonNullTargets.Count)];
			}
			// If nobody is alive, no further slashes are dropped and the skill ends as usual.
			// Later passes reuse the last target even if it died.
			if (target == null)
			{
				break;
			}
			UnityEngine.GameObject slashGO = ObjectPoolManager.InstantiateGO(SlashPrefab.gameObject, target.transform.position, UnityEngine.Quaternion.identity);
			// Odd passes rotate the slash by 90 to 180 degrees and even passes by 0 to 90, so
			// consecutive slashes cross instead of lining up.
			slashGO.transform.localEulerAngles = new UnityEngine.Vector3(0f, 0f, ((i % 2 != 0) ? _random.Range(90f, 180f) : _random.Range(0f, 90f)));
			SlashEntity slash = slashGO.GetComponent<SlashEntity>();
			slash.PercentOfUnitAtk = BasePercentage + PercentGainPerLvl * (float)(_skillLvl - 1);
			// With Radius 1 the slash is 300 long each way and 35 wide; with Radius 3 it is 900
			// long and 70 wide (35 + 35 * 2 / 2).
			slash.HalfLength = 300f * Radius;
			slash.Width = 35f + 35f * (Radius - 1f) / 2f;
			slash.Init(_unitEntity);
			curSlashes.Add(slash);
			// The loop yields one fixed step at a time until the summed step time passes 0.07 s;
			// with a 0.02 s step that is four yields, at 0, 0.02, 0.04 and 0.06.
			for (float t3 = 0f; t3 <= 0.07f; t3 += UnityEngine.Time.fixedDeltaTime)
			{
				yield return null;
			}
		}
		bool hasActiveEntities = curSlashes.Count > 0;
		// Polls once per fixed step, and the flag only drops to false when the scan reaches the
		// last slash without finding an active one.
		while (hasActiveEntities)
		{
			for (int k = 0; k < curSlashes.Count; k++)
			{
				if (curSlashes[k].gameObject.activeSelf)
				{
					hasActiveEntities = true;
					break;
				}
				if (k == curSlashes.Count - 1)
				{
					hasActiveEntities = false;
				}
			}
			yield return null;
		}
		Deactivate();
		for (float t2 = 0f; t2 <= 0.55f; t2 += UnityEngine.Time.fixedDeltaTime)
		{
			yield return null;
		}
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
	}
}
