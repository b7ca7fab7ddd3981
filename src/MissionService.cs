/*
 * Claims mission rewards: each public method passes its list name ("daily", "lifetime" or "event")
 * and the missions to Claim, which sends their ids to the server. On a reply it marks those
 * missions claimed, counts lifetime claims into the achievements record, saves the local data and
 * raises OnMissionListUpdateComplete with the rewards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Claims the rewards of completed daily, lifetime (achievements) and event missions.
/// </summary>
public class MissionService : SolvaraMonoSingleton<MissionService>
{
	class MissionReturnData : ServerCall.Reply
	{
		public List<RewardData> Rewards;
	}

	/// <summary>
	/// Raised after every claim, whether it succeeded or not; the reward list is null when it
	/// failed.
	/// </summary>
	public event Action<bool, List<RewardData>> OnMissionListUpdateComplete;

	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
	}

	public void ClaimDailyMissionRewards(MissionData[] missions)
	{
		Claim("daily", missions);
	}

	public void ClaimLifetimeMissionRewards(MissionData[] missions)
	{
		Claim("lifetime", missions);
	}

	public void ClaimEventMissionRewards(EventMissionData[] missions)
	{
		Claim("event", missions);
	}

	void Claim(string list, MissionData[] missions)
	{
		int[] ids = new int[missions.Length];
		for (int i = 0; i < missions.Length; i++)
		{
			ids[i] = missions[i].Id;
		}

		Hashtable data = new Hashtable();
		data["list"] = list;
		data["missionIds"] = ids;
		ServerCall.Send<MissionReturnData>("/missionClaim.php", data, (reply, error) =>
		{
			if (reply != null)
			{
				for (int i = 0; i < missions.Length; i++)
				{
					// These are the caller's own objects, so anything holding them sees Claimed at
					// once.
					missions[i].Claimed = true;
				}
				if (list == "lifetime")
				{
					// Example: claiming 3 lifetime missions adds 3; daily and event claims leave
					// it as it was.
					SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.AchievementsClaimed += missions.Length;
				}
				SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
			}
			if (OnMissionListUpdateComplete != null) { OnMissionListUpdateComplete(reply != null, reply == null ? null : reply.Rewards); }
		}, true);
	}
}
