using UnityEngine;

#if UNITY_EDITOR
using System.Xml.Serialization;
using UnityEditor;
#endif

[System.Serializable]
public class CalendarData
{
	public int Year;
	public int Month;
	public string Id;
	public CalendarRewardData[] CalendarReward;
}

[System.Serializable]
public class CalendarRewardData
{
	public int Day;
	public RewardData Reward;
}

public class CalendarDataEditor : ScriptableObject {
	public string DeployPHPAddress;
	public string DeployPathAndFile;
	public CalendarData[] Calendar;
}
