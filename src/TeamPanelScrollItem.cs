using UnityEngine;

/// <summary>
/// One team of up to UnitIcons.Length units with its title, as listed in the team, co-op, duel and
/// arena screens.
/// </summary>
public class TeamPanelScrollItem : SolvaraMonoBehaviour
{
	public tk2dTextMesh TeamTitleTextMesh;
	public TeamPanelUnitIcon[] UnitIcons;

	private int _displayUnitCount = 4;

	/// <summary>
	/// Shows the first count icons and hides the rest.
	/// </summary>
	public void SetDisplayUnitCount(int count)
	{
		_displayUnitCount = count;
		for (int i = 0; i < UnitIcons.Length; i++)
		{
			UnitIcons[i].gameObject.SetActive(i < count);
		}
	}

	/// <summary>
	/// Shows the user's team teamIdx, titled "TEAM n" (one-based).
	/// </summary>
	public void SetDisplayTeam(int teamIdx)
	{
		TeamTitleTextMesh.text = "TEAM " + (teamIdx + 1);
		SetDisplayTeam(SolvaraMonoSingleton<PersistentDataController>.Instance.User.GetTeam(teamIdx));
	}

	/// <summary>
	/// Slots past the end of team show as empty; the title is left to the caller.
	/// </summary>
	public void SetDisplayTeam(UserUnitData[] team)
	{
		for (int i = 0; i < UnitIcons.Length && i < _displayUnitCount; i++)
		{
			UnitIcons[i].Display(team != null && i < team.Length ? team[i] : null);
		}
	}
}
