/*
 * Counts creep and boss kills, captures and special skill activations reported during a battle,
 * and credits them to the user's missions when the stage is cleared. Start subscribes
 * HandleOnStageClear to CoreGameManager.OnStageClear. That handler walks the daily, lifetime and
 * event mission lists and passes each mission to IncrementSelfRecordingMissions. A mission is only
 * advanced if it is self-recording, not yet complete, and relevant to the current stage or
 * chapter. Counts reported by the Report methods reach missions only through the stage-clear
 * event, so a battle that is never cleared credits nothing.
 */
using UnityEngine;

public class CoreGameMissionsController : SolvaraMonoSingleton<CoreGameMissionsController>
{
    /// <summary>
    /// Running totals for the battle, read only when the stage is cleared; bosses and regular
    /// creeps are kept apart so missions can ask for either or both.
    /// </summary>
    private int _missionCreepKill = 0;
    private int _missionBossKill = 0;
    private int _missionCreepCapture = 0;
    private int _missionBossCapture = 0;
    private int _skillUses = 0;	
	
	
	/// <summary>
	/// Each capture adds one to exactly one counter, chosen by IsBoss.
	/// </summary>
	public void ReportUnitCapture(CreepUnit creep)
	{
		if (creep.IsBoss)
			_missionBossCapture++;
		else
			_missionCreepCapture++;
	}
		
	
	/// <summary>
	/// Each death adds one to exactly one counter, chosen by IsBoss, so kill totals never count the
	/// same unit twice.
	/// </summary>
	public void ReportUnitDeath(CreepUnit creep)
	{
		if (creep.IsBoss)
			_missionBossKill++;
		else
			_missionCreepKill++;
	}
	

	
	/// <summary>
	/// Each call counts one activation, whichever unit used its skill.
	/// </summary>
	public void ReportActivateSS(UserUnit userUnit)
	{
		_skillUses++;
	}	
	
	
	
	
	


	/// <summary>
	/// Subscribing in Start relies on the CoreGameManager singleton already existing.
	/// </summary>
	void Start()
	{
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnStageClear += HandleOnStageClear;
	}

	
	
	/// <summary>
	/// Each of the three mission lists may be null, which skips that list; all three go through the
	/// same increment logic.
	/// </summary>
	private void HandleOnStageClear()
	{
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.DailyMissions != null)
		{
			for (int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.DailyMissions.Count; i++)
			{
				var mission = SolvaraMonoSingleton<PersistentDataController>.Instance.User.DailyMissions[i];
				IncrementSelfRecordingMissions(mission);
			}
		}
		
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.LifetimeMissions != null)
		{
			for (int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.LifetimeMissions.Count; i++)
			{
				var mission = SolvaraMonoSingleton<PersistentDataController>.Instance.User.LifetimeMissions[i];
				IncrementSelfRecordingMissions(mission);
			}
		}
		
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.EventMissions != null)
		{
			for (int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.EventMissions.Count; i++)
			{
				var mission = SolvaraMonoSingleton<PersistentDataController>.Instance.User.EventMissions[i];
				IncrementSelfRecordingMissions(mission);
			}
		}
	}

	
	
	
	/// <summary>
	/// The three guard clauses run in order, so stage relevance is checked only for self-recording
	/// missions that are still incomplete.
	/// </summary>
	private void IncrementSelfRecordingMissions(MissionData mission)
	{
		if (!mission.IsSelfRecordingMission) return;
		if (mission.IsComplete) return;
		//the mission must be relevant to the current stage/chapter;
		if (!IsMissionRelevantToStage(mission)) return;
		
		
		
		
		// Chapter and stage variants share a case; the stage-or-chapter filter has already been
		// applied by IsMissionRelevantToStage.
		switch (mission.Type)
		{
			default: 
				Debug.LogError("Mission type" + mission.Type + " have not yet been coded!");
				break;
			
			
			case MissionType.KillCreepsChapter:
			case MissionType.KillCreepsStage:
				mission.CurValueClientSet += _missionCreepKill;
				break;
			
			
			// A win mission gains exactly one per cleared stage, whatever the counters hold.
			case MissionType.WinChapter:
			case MissionType.WinStage:
				mission.CurValueClientSet++;
				break;
			
			
			case MissionType.KillBossChapter:
			case MissionType.KillBossStage:
				mission.CurValueClientSet += _missionBossKill;
				break;
			
			
			// Counts creeps and bosses together, so 5 creep kills and 1 boss kill add 6.
			case MissionType.KillEnemiesChapter:
			case MissionType.KillEnemiesStage:
				mission.CurValueClientSet += (_missionCreepKill + _missionBossKill);
				break;
			
			
			case MissionType.CaptureCreepsChapter:
			case MissionType.CaptureCreepsStage:
				mission.CurValueClientSet += _missionCreepCapture;
				break;
			
			case MissionType.CaptureBossChapter:
			case MissionType.CaptureBossStage:
				mission.CurValueClientSet += _missionBossCapture;
				break;
			
			case MissionType.CaptureUnitsChapter:
			case MissionType.CaptureUnitsStage:
				mission.CurValueClientSet += (_missionCreepCapture + _missionBossCapture);
				break;
		}
	}
	
	
	
	
	
	/// <summary>
	/// Missions whose type value lies in 4000 to 4999 are stage missions, and 3000 to 3999 are
	/// chapter missions. Every other type is always relevant. Both ranges also need stage data, and
	/// the stage's requirements must pass StageDataUtility.IsRequirementCleared at the current
	/// difficulty.
	/// </summary>
	private bool IsMissionRelevantToStage(MissionData mission)
	{
		if ((int)mission.Type >= 4000
			&& (int)mission.Type < 5000)
		{
			if (CoreGameManager.Setup.StageData == null) return false;
			if (!StageDataUtility.IsRequirementCleared(CoreGameManager.Setup.StageData.Requirements, CoreGameManager.Setup.Difficulty)) return false;
			if (mission.MissionParams != null && mission.MissionParams.Length >= 1)
			{
				try
				{
					// If the first parameter is not a string, the as cast yields null and the
					// comparison is false, so no error is logged.
					return CoreGameManager.Setup.StageId.Equals(mission.MissionParams[0] as string);
				}
				catch
				{
					Debug.LogError("Stage mission has wrong MissionParams");
					return false;
				}
			}
			else
			{
				Debug.LogError("Stage mission is missing MissionParams");
				return false;
			}
		}
		else if ((int)mission.Type >= 3000
			&& (int)mission.Type < 4000)
		{
			if (CoreGameManager.Setup.StageData == null) return false;
			if (!StageDataUtility.IsRequirementCleared(CoreGameManager.Setup.StageData.Requirements, CoreGameManager.Setup.Difficulty)) return false;
			if (mission.MissionParams != null && mission.MissionParams.Length >= 2)
			{
				try
				{
					// The parameters are world then chapter. A value Convert.ToInt32 cannot parse
					// throws, which lands in the catch and returns false.
					return CoreGameManager.Setup.WorldId == System.Convert.ToInt32(mission.MissionParams[0])
						&& CoreGameManager.Setup.ChapterId == System.Convert.ToInt32(mission.MissionParams[1]);
				}
				catch
				{
					Debug.LogError("Chapter mission has wrong MissionParams");
					return false;
				}
			}
			else
			{
				Debug.LogError("Chapter mission is missing MissionParams");
				return false;
			}
		}
		else
		{
			return true;
		}
	}
}
