/*
 * Shows the opposing team in Arena and Duel: its HP bar, with the same shake, roll and trailing
 * damage behaviour as the player's bottom panel, plus read-only unit icons with skill cooldowns.
 * Initialise chooses the team opposite Setup.TeamIdx. In other modes it disables the whole panel.
 * Callers set MaxHp and CurHp, and Update rolls the bar and text toward them.
 */
using System.Collections.Generic;

using UnityEngine;

public class EnemyStatusPanel : SolvaraMonoSingleton<EnemyStatusPanel>
{
	[SerializeField] private tk2dTextMesh _enemyText;
	[SerializeField] private Transform HPBarRootTransform;
	[SerializeField] private SolvaraProgressBar HPBar;
	[SerializeField] private SolvaraProgressBar HPDamageBar;
	[SerializeField] private tk2dTextMesh HPValueTextMesh;
	[SerializeField] private UIUnitsPanelUnitIcon[] UnitIcons;

	private float _hpRolledToValue;
	private float _hpDamageRollToValue;
	private int _textMeshHPValue;
	private int _maxHp;
	private int _curHp;

	public int CurHp
	{
		get 
		{
			return _curHp;
		}
		set 
		{	
			// Same rule as the player panel: only an HP drop shakes the bar, at most once per
			// frame, and a running shake is cleared back to the saved position first.
			if (value < _curHp && _lastShakeFrame != Time.frameCount)
			{
				_lastShakeFrame = Time.frameCount;
				if (_hpBarShakeTween != null && _hpBarShakeTween.state == TweenState.Running)
				{
					_hpBarShakeTween.destroy();
					HPBarRootTransform.localPosition = _initHPBarPos;
				}
				_hpBarShakeTween = Go.to(HPBarRootTransform, 1f, _hpBarShakeTweenConfig);
				_hpBarShakeTween.setOnCompleteHandler((a) =>	{ HPBarRootTransform.localPosition = _initHPBarPos; });
			}
						
			_curHp = value;
			_lastHpValueChangeTime = Time.time;
		}
	}
	public int MaxHp
	{
		get 
		{
			return _maxHp;
		}
		set 
		{
			_maxHp = value;
			_textMeshHPValue = 0;
		}
	}

	private float _lastHpValueChangeTime;
	private Tween _hpBarShakeTween;

	private List<UserUnit> _displayedUnitsList;

	private TweenConfig _hpBarShakeTweenConfig = new TweenConfig().shake(new Vector3(20f, 20f, 0f), ShakeType.Position);
	private int _lastShakeFrame = -1;

	private Vector3 _initHPBarPos;

	public void Initialise()
	{
		if (CoreGameManager.Setup.GameMode == GameModeEnum.Arena || CoreGameManager.Setup.GameMode == GameModeEnum.Duel)
		{
			// Seeds the rolled values from CurHp, so CurHp should be set before Initialise.
			_hpRolledToValue = CurHp;
			_hpDamageRollToValue = CurHp;
			_initHPBarPos = HPBarRootTransform.localPosition;
			// Team index 2 means the local player is team 2, so the enemy panel shows team 1, and
			// the reverse.
			if (CoreGameManager.Setup.TeamIdx == 2)
			{
				_displayedUnitsList = SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits;
			}
			else
			{
				_displayedUnitsList = SolvaraMonoSingleton<CoreGameManager>.Instance.Team2PlayerUnits;
			}

			for (int i = 0; i < UnitIcons.Length; i++)
			{
				UserUnit unit = null;
				if (i < _displayedUnitsList.Count)
				{
					unit = _displayedUnitsList[i];
				}

				if (unit != null)
				{
					UnitIcons[i].AssociatedUserUnit = unit;
					tk2dSpriteCollectionData icons = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(unit.AssignedUnitData.Id);
					UnitIcons[i].IconSprite.SetSprite(icons, unit.AssignedUnitData.Id.ToString());

					if (unit.SpecialSkillTurnsBeforeUsable < 0)
					{
						UnitIcons[i].SSCooldownTM.gameObject.SetActive(false);
					}
				}
				else if (i < _displayedUnitsList.Count)
				{
					tk2dSpriteCollectionData icons = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1);
					UnitIcons[i].IconSprite.SetSprite(icons, "blank");
					UnitIcons[i].SSCooldownTM.gameObject.SetActive(false);
					UnitIcons[i].PlayerIdxTM.gameObject.SetActive(false);
					UnitIcons[i].SkillReadyGlowSprite.gameObject.SetActive(false);
				}
				else
				{
					UnitIcons[i].gameObject.SetActive(false);
				}
			}

			UpdateForNewTurn();	
		}
		else
		{
			gameObject.SetActive(false);
		}
	}

	public void UpdateForNewTurn()
	{
		if (CoreGameManager.Setup.GameMode == GameModeEnum.Arena || CoreGameManager.Setup.GameMode == GameModeEnum.Duel)
		{
			for (int i = 0; i < _displayedUnitsList.Count; i++)
			{
				if (_displayedUnitsList[i] == null)
				{
					continue;
				}
				
				if (_displayedUnitsList[i].SpecialSkillTurnsBeforeUsable > 0)
				{
					UnitIcons[i].SSCooldownTM.text = _displayedUnitsList[i].SpecialSkillTurnsBeforeUsable.ToString();
					UnitIcons[i].SSCooldownTM.scale = new Vector3(0.6f, 0.6f, 0.6f);
				}
				else if (_displayedUnitsList[i].SpecialSkillTurnsBeforeUsable == 0)
				{
					// The ready state sets scale x to 0.428, so this check skips icons already
					// showing ready instead of setting them again.
					if (UnitIcons[i].SSCooldownTM.scale.x <= 0.51f)
					{
						continue;
					}
					UnitIcons[i].SSCooldownTM.text = "SKILL\nREADY!";
					UnitIcons[i].SSCooldownTM.scale = new Vector3(0.428f, 0.425f, 0.428f);
				}
			}
		}
	}

	void Update()
	{				
		if (_textMeshHPValue != CurHp)
		{
			_hpRolledToValue = Mathf.Lerp(_hpRolledToValue, CurHp, Time.deltaTime * 3f);
			_textMeshHPValue = Mathf.RoundToInt(_hpRolledToValue);
			
			HPBar.Value = _hpRolledToValue / (float)MaxHp;
			
			HPValueTextMesh.text = _textMeshHPValue.ToString("n0") + " / " + MaxHp.ToString("n0");
		}
		
		// The trailing damage bar starts following only after HP has been unchanged for a second.
		if (Time.time - _lastHpValueChangeTime > 1f)
		{
			_hpDamageRollToValue = Mathf.Lerp(_hpDamageRollToValue, CurHp, Time.deltaTime * 3f);
			HPDamageBar.Value = _hpDamageRollToValue / (float)MaxHp;
		}
	}
}
