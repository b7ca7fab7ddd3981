/*
 * Plays the PvP match intro: each side's name and starting unit icons, with levels, slide in from
 * off-screen over a black overlay while a central league or duel badge fades in and grows, then
 * the node fades as the badge zooms and particles play. Activate does all setup at once, placing
 * the local user on their team's side, then starts the coroutine, which lasts 2 + 1.3 = 3.3 s.
 * UpdateDisplay fills one side's name and icons.
 */
using System;
using UnityEngine;

public class UIPvpStartTitleAnimation : BaseTitleAnimation
{
	[SerializeField]
	private AudioClip _fanfareSfx;

	[SerializeField]
	private tk2dSprite _fader;

	[SerializeField]
	private Transform _player1RootTransform;

	[SerializeField]
	private tk2dTextMesh _player1TextMesh;

	[SerializeField]
	private TeamPanelUnitIcon[] _player1UnitIcons;

	[SerializeField]
	private Transform _player2RootTransform;

	[SerializeField]
	private tk2dTextMesh _player2TextMesh;

	[SerializeField]
	private TeamPanelUnitIcon[] _player2UnitIcons;

	[SerializeField]
	private GameObject _centerImageNodeGO;

	[SerializeField]
	private Transform _centerImageNodeTransform;

	[SerializeField]
	private tk2dSprite _leagueIcon;

	[SerializeField]
	private tk2dTextMesh _leagueTextmesh;

	[SerializeField]
	private ParticleSystem _particleSystem;

	/// <summary>
	/// Activate pushes the elements off-screen by this distance and the coroutine brings them back
	/// by the same amount, so both must use one value for the elements to end where they were
	/// placed.
	/// </summary>
	private float _moveAmount = 1400f;

	public override Coroutine Activate(Action onComplete = null)
	{
		_activationNodeGO.SetActive(true);
		_fader.color = Color.black;
		// TeamIdx 1 puts the local user on the player 1 side with Team1 units; any other value
		// puts them on player 2 with Team2 units.
		if (CoreGameManager.Setup.TeamIdx == 1)
		{
			UpdateDisplay(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name, CoreGameManager.Setup.Team1StartingUnits, _player1TextMesh, _player1UnitIcons);
			UpdateDisplay(CoreGameManager.Setup.OpponentName, CoreGameManager.Setup.Team2StartingUnits, _player2TextMesh, _player2UnitIcons);
		}
		else
		{
			UpdateDisplay(CoreGameManager.Setup.OpponentName, CoreGameManager.Setup.Team1StartingUnits, _player1TextMesh, _player1UnitIcons);
			UpdateDisplay(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name, CoreGameManager.Setup.Team2StartingUnits, _player2TextMesh, _player2UnitIcons);
		}
		if (CoreGameManager.Setup.GameMode == GameModeEnum.Duel)
		{
			// Duel mode sets a fixed icon and label; otherwise only the label is set, to the
			// player's league, and the icon keeps its sprite.
			_leagueIcon.SetSprite("iconMapLiveDuel");
			_leagueTextmesh.text = "Live Duel";
		}
		else
		{
			_leagueTextmesh.text = SolvaraMonoSingleton<ArenaService>.Instance.LeagueToString(SolvaraMonoSingleton<ArenaService>.Instance.MyLeague);
		}
		// Player 1 elements move 1400 right and player 2 elements 1400 left, so each side enters
		// from its own edge.
		Vector3 localPosition = _player1TextMesh.transform.localPosition;
		localPosition.x += _moveAmount;
		_player1TextMesh.transform.localPosition = localPosition;
		for (int i = 0; i < _player1UnitIcons.Length; i++)
		{
			localPosition = _player1UnitIcons[i].transform.localPosition;
			localPosition.x += _moveAmount;
			_player1UnitIcons[i].transform.localPosition = localPosition;
		}
		localPosition = _player2TextMesh.transform.localPosition;
		localPosition.x -= _moveAmount;
		_player2TextMesh.transform.localPosition = localPosition;
		for (int j = 0; j < _player2UnitIcons.Length; j++)
		{
			localPosition = _player2UnitIcons[j].transform.localPosition;
			localPosition.x -= _moveAmount;
			_player2UnitIcons[j].transform.localPosition = localPosition;
		}
		tk2dUIAudioManager.Instance.Play(_fanfareSfx);
		return StartCoroutine(ActivateCoroutine(onComplete));
	}

	private System.Collections.IEnumerator ActivateCoroutine(Action onComplete)
	{
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_centerImageNodeGO, 2f, 0f, 1f);
		Go.to(_centerImageNodeTransform, 2f, new TweenConfig().scale(new Vector3(1.1f, 1.1f, 1f)));
		Go.from(_player1RootTransform, 4f, new TweenConfig().localPosition(new Vector3(50f, 0f, 0f), isRelative: true));
		Go.from(_player2RootTransform, 4f, new TweenConfig().localPosition(new Vector3(-50f, 0f, 0f), isRelative: true));
		Go.to(_player1TextMesh.transform, 1.5f, new TweenConfig().localPosition(new Vector3(0f - _moveAmount, 0f, 0f), isRelative: true).setEaseType(EaseType.ExpoOut));
		for (int i = 0; i < _player1UnitIcons.Length; i++)
		{
			// Delay 0.1·i + 0.1: with three icons they start at 0.1, 0.2 and 0.3 s, the first icon
			// leading.
			Go.to(_player1UnitIcons[i].transform, 1.5f, new TweenConfig().localPosition(new Vector3(0f - _moveAmount, 0f, 0f), isRelative: true).setEaseType(EaseType.ExpoOut).setDelay(0.1f * (float)i + 0.1f));
		}
		Go.to(_player2TextMesh.transform, 1.5f, new TweenConfig().localPosition(new Vector3(_moveAmount, 0f, 0f), isRelative: true).setEaseType(EaseType.ExpoOut));
		for (int j = 0; j < _player2UnitIcons.Length; j++)
		{
			// Delay (Length − j)·0.1 + 0.1 reverses the order: with three icons, j 0, 1 and 2
			// start at 0.4, 0.3 and 0.2 s.
			Go.to(_player2UnitIcons[j].transform, 1.5f, new TweenConfig().localPosition(new Vector3(_moveAmount, 0f, 0f), isRelative: true).setEaseType(EaseType.ExpoOut).setDelay((float)(_player2UnitIcons.Length - j) * 0.1f + 0.1f));
		}
		yield return new WaitForSeconds(2f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_activationNodeGO, 0.7f, 0f);
		Go.to(_centerImageNodeTransform, 1f, new TweenConfig().scale(new Vector3(10f, 10f, 1f)).setEaseType(EaseType.ExpoOut));
		_particleSystem.Play();
		yield return new WaitForSeconds(1.3f);
		_activationNodeGO.SetActive(false);
		if (onComplete != null)
		{
			onComplete();
		}
	}

	/// <summary>
	/// Slots past the end of the unit array, or holding null, get the "blank" sprite from unit 1's
	/// icon collection and an empty level. The others show the icon named by the unit number and
	/// "Lv " plus the level computed from that unit's exp curve and max level, e.g. "Lv 12".
	/// </summary>
	private void UpdateDisplay(string name, UserUnitData[] unitDatas, tk2dTextMesh textmesh, TeamPanelUnitIcon[] icons)
	{
		textmesh.text = name;
		for (int i = 0; i < icons.Length; i++)
		{
			if (i >= unitDatas.Length || unitDatas[i] == null)
			{
				tk2dSpriteCollectionData iconSpriteCollectionByUnit = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1);
				icons[i].IconSprite.SetSprite(iconSpriteCollectionByUnit, "blank");
				icons[i].LevelTextMesh.text = string.Empty;
				continue;
			}
			tk2dSpriteCollectionData iconSpriteCollectionByUnit2 = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(unitDatas[i].UnitNum);
			icons[i].IconSprite.SetSprite(iconSpriteCollectionByUnit2, unitDatas[i].UnitNum.ToString());
			UnitData localGameUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unitDatas[i].UnitNum);
			int lvl = unitDatas[i].CalculateCurLvl(localGameUnitData.ExpCurve, localGameUnitData.MaxLvl);
			icons[i].LevelTextMesh.text = "Lv " + lvl;
		}
	}
}
