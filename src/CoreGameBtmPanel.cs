/*
 * Drives the player's bottom HUD during a match: a shaking HP bar with a trailing damage bar, a
 * red damage frame at low HP, gain counters for coins, orbs, gems and captured units, and one icon
 * per friendly unit whose click opens a special-skill dialog. Initialise binds the icons to the
 * local team's unit list, which UpdateForNewTurn, UpdateSkillTurns and HandleActivateSS then index
 * by position. Callers push values through CurHp, MaxHp and the gain properties. Update rolls the
 * shown numbers and bars toward those values each frame and pulses the skill-ready glow.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using System.Linq;

public class CoreGameBtmPanel : SolvaraMonoSingleton<CoreGameBtmPanel>
{
	public tk2dCameraAnchor CameraAnchor;
	public tk2dSprite DamageFrame;
	public GameObject DamageFrameGO;
	public Transform ShakeTransform;
	public SolvaraProgressBar HPBar;
	public SolvaraProgressBar HPDamageBar;
	public tk2dTextMesh HPValueTextMesh;
	public UIUnitsPanelUnitIcon[] UnitIcons;
	public tk2dTextMesh CoinsGainedTextMesh;
	public tk2dTextMesh OrbsGainedTextMesh;
	public tk2dTextMesh GemsGainedTextMesh;
	public tk2dTextMesh CapturedUnitsCountTextMesh;
	public tk2dUIItem MenuBtn;

	[SerializeField] private AudioClip _skillRdySfx;

	private List<UserUnit> _displayedUnitsList;
	private Tween _hpBarShakeTween;
	/// <summary>
	/// Shakes the target by up to 20 pixels on x and y. One config is reused for every HP-loss
	/// shake.
	/// </summary>
	private TweenConfig _hpBarShakeTweenConfig = new TweenConfig().shake(new Vector3(20f, 20f, 0f), ShakeType.Position);
	private int _lastShakeFrame = -1;

	/// <summary>
	/// Float accumulator that the coin text rolls through toward CoinsGained. _textMeshCoinValue is
	/// its rounded, displayed form.
	/// </summary>
	private float _coinsRolledToValue;
	private int _textMeshCoinValue;

	/// <summary>
	/// _hpRolledToValue drives the main bar and the HP text. _hpDamageRollToValue drives the
	/// trailing damage bar, which waits a second before it follows.
	/// </summary>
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
			// Only a drop in HP shakes the bar, and only once per frame, so several hits landing
			// in the same frame give one shake. A running shake is destroyed and the bar put back
			// at its saved position first, so offsets from overlapping shakes cannot build up.
			if (value < _curHp && _lastShakeFrame != Time.frameCount)
			{
				_lastShakeFrame = Time.frameCount;
				if (_hpBarShakeTween != null && _hpBarShakeTween.state == TweenState.Running)
				{
					_hpBarShakeTween.destroy();
					ShakeTransform.localPosition = hpBarOrigPos;
				}
				_hpBarShakeTween = Go.to(ShakeTransform, 1f, _hpBarShakeTweenConfig);
				_hpBarShakeTween.setOnCompleteHandler((a) =>	{ ShakeTransform.localPosition = hpBarOrigPos; });
			}			

			_curHp = value;
			// Stamped on every set, even with no change. Update waits a second after the latest
			// stamp before the damage bar moves.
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
			// Forces Update's displayed-versus-current check to differ, unless CurHp is 0, so the
			// HP text is redrawn with the new maximum.
			_textMeshHPValue = 0;
		}
	}

	private float _lastHpValueChangeTime;
	private Vector3 hpBarOrigPos;

	public int CoinsGained { get; set; }
	private int _orbsGained;
	public int OrbsGained
	{
		get 
		{
			return _orbsGained;
		}
		set 
		{
			_orbsGained = value;
			OrbsGainedTextMesh.text = _orbsGained.ToString();
		}
	}
	private int _gemsGained;
	public int GemsGained
	{
		get 
		{
			return _gemsGained;
		}
		set 
		{
			_gemsGained = value;
			GemsGainedTextMesh.text = _gemsGained.ToString();
		}
	}
	public int CapturedUnitsCount { set { CapturedUnitsCountTextMesh.text = value.ToString(); } }

	void Start()
	{
		MenuBtn.OnClick += () => { SolvaraMonoSingletonPanel<CoreGameMenuPanel>.Instance.AnimateIn(0f); };

		DamageFrameGO.SetActive(false);
		_damageFrameColorBuf = DamageFrame.color;
	}
		
	public void Initialise()
	{
		// Arena and Duel also show EnemyStatusPanel. Here the anchor drops 55 pixels and the menu
		// button rises 24 to make room.
		if (CoreGameManager.Setup.GameMode == GameModeEnum.Arena || CoreGameManager.Setup.GameMode == GameModeEnum.Duel)
		{
			Vector2 offset = CameraAnchor.AnchorOffsetPixels;
			offset.y -= 55f;
			CameraAnchor.AnchorOffsetPixels = offset;

			MenuBtn.transform.Translate(0f, 24f, 0f);
		}

		// Captured after the anchor is adjusted. Every shake resets the bar to this position.
		hpBarOrigPos = ShakeTransform.localPosition;

		DamageFrame.gameObject.SetActive(true);
		if (CoreGameManager.Setup.TeamIdx == 2)
		{
			_displayedUnitsList = SolvaraMonoSingleton<CoreGameManager>.Instance.Team2PlayerUnits;
		}
		else
		{
			_displayedUnitsList = SolvaraMonoSingleton<CoreGameManager>.Instance.Team1PlayerUnits;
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
				// unit is declared inside the loop, so each click handler captures its own slot's
				// unit.
				UnitIcons[i].UIItem.OnClick += () => { HandleActivateSS(unit); };

				// A negative cooldown marks a unit without a usable skill, so its cooldown text is
				// hidden for the whole match.
				if (unit.SpecialSkillTurnsBeforeUsable < 0)
				{
					UnitIcons[i].SSCooldownTM.gameObject.SetActive(false);
				}
			}
			else
			{
				tk2dSpriteCollectionData icons = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1);
				UnitIcons[i].IconSprite.SetSprite(icons, "blank");
				UnitIcons[i].SSCooldownTM.gameObject.SetActive(false);
				UnitIcons[i].PlayerIdxTM.gameObject.SetActive(false);
				UnitIcons[i].SkillReadyGlowSprite.gameObject.SetActive(false);
			}
		}

		UpdatePlayerTag();

		// The rolled values start from whatever CurHp holds now, so CurHp should be set before
		// Initialise. Otherwise the bars roll in from zero.
		HPDamageBar.Value = 0f;
		_hpRolledToValue = CurHp;
		_hpDamageRollToValue = CurHp;

		UpdateForNewTurn();
	}

	/// <summary>
	/// In Coop each filled slot gets a "P" label, numbered and coloured from Team1UnitsPlayerIdx at
	/// that slot (index 0 shows P1). Other modes hide every label.
	/// </summary>
	public void UpdatePlayerTag()
	{
		if (CoreGameManager.Setup.GameMode == GameModeEnum.Coop)
		{
			for (int i = 0; i < UnitIcons.Length; i++)
			{
				UserUnit unit = null;
				if (i < _displayedUnitsList.Count)
				{
					unit = _displayedUnitsList[i];
				}
				if (unit != null)
				{
					UnitIcons[i].PlayerIdxTM.gameObject.SetActive(true);
					UnitIcons[i].PlayerIdxTM.text = "P" + (CoreGameManager.Setup.Team1UnitsPlayerIdx[i] + 1);
					UnitIcons[i].PlayerIdxTM.color = SolvaraColor.PlayersColor[CoreGameManager.Setup.Team1UnitsPlayerIdx[i]];
				}
			}
		}
		else
		{
			for (int i = 0; i < UnitIcons.Length; i++)
			{
				UnitIcons[i].PlayerIdxTM.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Eases back to normal size any icon that UpdateForNewTurn enlarged.
	/// </summary>
	public void UpdateEndOfTurn()
	{
		for (int i = 0; i < UnitIcons.Length; i++)
		{
			if (UnitIcons[i].ScaleTransform.localScale != Vector3.one)
			{
				Go.to(UnitIcons[i].ScaleTransform, 0.3f, new TweenConfig().scale(Vector3.one).setEaseType(EaseType.ElasticOut));
			}
		}
	}

	private static Vector3 _iconActiveScale = new Vector3(1.15f, 1.15f, 1f);
	/// <summary>
	/// Indexes UnitIcons by position in _displayedUnitsList, so that list must be no longer than
	/// UnitIcons. The active unit's icon grows to 1.15 and moves to z -3. All others are set to z
	/// -2, which returns the previous active icon to normal depth.
	/// </summary>
	public void UpdateForNewTurn()
	{
		for (int i = 0; i < _displayedUnitsList.Count; i++)
		{
			if (_displayedUnitsList[i] == null)
			{
				continue;
			}

			if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == _displayedUnitsList[i])
			{
				Go.to(UnitIcons[i].ScaleTransform, 0.3f, new TweenConfig().scale(_iconActiveScale).setEaseType(EaseType.ElasticOut));

				Vector3 newPos = UnitIcons[i].transform.localPosition;
				newPos.z = -3f;
				UnitIcons[i].transform.localPosition = newPos;
			}
			else
			{
				Vector3 newPos = UnitIcons[i].transform.localPosition;
				newPos.z = -2f;
				UnitIcons[i].transform.localPosition = newPos;
			}
		}
		UpdateSkillTurns();
	}

	/// <summary>
	/// Opens the skill dialog for a clicked icon. Clicks are ignored while a description or
	/// stage-end panel is showing, while the opposing team is acting, or while any skill on the
	/// acting team is still active. Activation is offered only if the local player owns the active
	/// unit, this unit's cooldown is 0 and the active unit has not moved yet.
	/// </summary>
	private void HandleActivateSS(UserUnit unit)
	{
		// If skill description panel is showing, return
		if (SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.IsShowing || SolvaraMonoSingletonPanel<StageEndPanel>.Instance.IsShowing)
		{
			return;
		}
		if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActiveTeamIdx != CoreGameManager.Setup.TeamIdx)
		{
			return;
		}
		
		// Check any skill is in use. if so, dont allow activation of another skill
		for (int i = 0; i < SolvaraMonoSingleton<CoreGameManager>.Instance.ActiveTeamPlayerUnits.Count; i++)
		{
			UserUnit unit_i = SolvaraMonoSingleton<CoreGameManager>.Instance.ActiveTeamPlayerUnits[i];
			if (unit_i != null && unit_i.SSSkillBase != null && unit_i.SSSkillBase.IsActive)
			{
				return;
			}
		}

		// Saved for the OK handler, which has no parameters.
		_curActivatingUnitSS = unit;

		bool canActivateSS = false;
		if ((SolvaraMonoSingleton<CoreGameManager>.Instance.IsOwnerOfCurActivePlayerUnit) && unit.SpecialSkillTurnsBeforeUsable == 0 && !SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.HasMadeMoveYet)
		{
			canActivateSS = true;
		}

		string title = unit.SSSkillBase.name + " (Lv " + unit.AssignedUserUnitData.SSLvl + ")";
		StringBuilder content = new StringBuilder(256);
		content.Append(unit.SSSkillBase.GetDescription(unit.AssignedUserUnitData.SSLvl));

		// A stranger brought by a friend in Arena, at unit index 4, can never activate. The
		// else-if means no cooldown text is added in that case.
		if (CoreGameManager.Setup.GameMode == GameModeEnum.Arena && unit.UnitIdx == 4 && CoreGameManager.Setup.IsFriendBroughtStranger)
		{
			content.Append("\n(Add as friend to use skill)");
			canActivateSS = false;
		}
		else if (unit.SpecialSkillTurnsBeforeUsable > 0)
		{
			content.Append("\n(Ready in " + unit.SpecialSkillTurnsBeforeUsable + " Turns)");
		}

		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);

		// The OK and Cancel handlers are added only when activation is offered. Each handler
		// removes both, so they do not pile up across dialogs.
		if (canActivateSS)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(title, content.ToString(), "Activate", "Close", true, true);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += CloseActivateSSDialogOkBtnClicked;
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleActivateSSDialogCancelOnClick;
		}
		else
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(title, content.ToString(), null, "Close", true, false);
		}
	}
	private UserUnit _curActivatingUnitSS;

	private void CloseActivateSSDialogOkBtnClicked()
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= CloseActivateSSDialogOkBtnClicked;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleActivateSSDialogCancelOnClick;

		_curActivatingUnitSS.ActivateSpecialSkill();

		// Networked modes also send the activation to peers and restart the turn timer.
		if (CoreGameManager.Setup.GameMode == GameModeEnum.Coop || CoreGameManager.Setup.GameMode == GameModeEnum.Duel)
		{
			SolvaraMonoSingleton<CoreGameNetworkController>.Instance.ActivateSS(_curActivatingUnitSS.UnitIdx);
			SolvaraMonoSingleton<CoreGameManager>.Instance.ResetTurnCountdownTimer();
		}

		UpdateSkillTurns();
	}

	private void HandleActivateSSDialogCancelOnClick()
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= CloseActivateSSDialogOkBtnClicked;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleActivateSSDialogCancelOnClick;
	}

	/// <summary>
	/// The sound and particle play only when a unit moves into the ready state. The glow being
	/// active marks a unit already shown as ready. The cooldown branch turns the glow off, so a
	/// later return to 0 plays the effect again.
	/// </summary>
	public void UpdateSkillTurns()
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
				UnitIcons[i].SSCooldownTM.scale = new Vector3(0.75f, 0.75f, 0.75f);
				UnitIcons[i].SkillReadyGlowSprite.gameObject.SetActive(false);
			}
			else if (_displayedUnitsList[i].SpecialSkillTurnsBeforeUsable == 0)
			{
				if (UnitIcons[i].SkillReadyGlowSprite.gameObject.activeSelf)
				{
					continue;
				}

				tk2dUIAudioManager.Instance.Play(_skillRdySfx);

				UnitIcons[i].ReadyEffectPS.Play();

				UnitIcons[i].SSCooldownTM.text = "SKILL\nREADY!";
				UnitIcons[i].SSCooldownTM.scale = new Vector3(0.5f, 0.5f, 0.5f);
				UnitIcons[i].SkillReadyGlowSprite.gameObject.SetActive(true);
			}
		}
	}

	private float _floatBuf;
	private Color _damageFrameColorBuf;
	private Color _unitSkillGlowColorBuf;
	void Update()
	{
		// A Lerp factor of deltaTime*3 closes about 5% of the gap per frame at 60 fps. For
		// example, coins rolling from 0 to 1000 show 50 after the first frame. The roll stops once
		// the rounded value equals the target, and "n0" adds group separators.
		if (_textMeshCoinValue != CoinsGained)
		{
			_coinsRolledToValue = Mathf.Lerp(_coinsRolledToValue, CoinsGained, Time.deltaTime * 3f);
			_textMeshCoinValue = Mathf.RoundToInt(_coinsRolledToValue);
			CoinsGainedTextMesh.text = _textMeshCoinValue.ToString("n0");
		}
		
		if (_textMeshHPValue != CurHp)
		{
			_hpRolledToValue = Mathf.Lerp(_hpRolledToValue, CurHp, Time.deltaTime * 3f);
			_textMeshHPValue = Mathf.RoundToInt(_hpRolledToValue);
			
			HPBar.Value = _hpRolledToValue / (float)MaxHp;
			
			HPValueTextMesh.text = _textMeshHPValue.ToString("n0") + " / " + MaxHp.ToString("n0");
		}
		
		// Once HP has stayed unchanged for a second, the trailing bar slides down to the current
		// HP. The gap left between the two bars shows the damage just taken.
		if (Time.time - _lastHpValueChangeTime > 1f)
		{
			_hpDamageRollToValue = Mathf.Lerp(_hpDamageRollToValue, CurHp, Time.deltaTime * 3f);
			HPDamageBar.Value = _hpDamageRollToValue / (float)MaxHp;
		}

		// Below half HP, the frame's alpha eases toward four times the trailing-bar gap as a
		// fraction of max HP. For example, max 1000, trailing value 500 and current 400 give 0.4.
		// At half HP or more it fades out, and it is disabled once alpha is 0.05 or less.
		_floatBuf = (float)_curHp / (float)_maxHp;
		if (_floatBuf < 0.5f)
		{
			_floatBuf = _hpDamageRollToValue - _curHp;
			_floatBuf = _floatBuf / (float)MaxHp;

			DamageFrameGO.SetActive(true);
			_damageFrameColorBuf.a = Mathf.Lerp(_damageFrameColorBuf.a, _floatBuf * 4, Time.deltaTime * 7f);
			DamageFrame.color = _damageFrameColorBuf;
		}
		else
		{
			_damageFrameColorBuf.a = Mathf.Lerp(_damageFrameColorBuf.a, 0f, Time.deltaTime * 3f);
			if (_damageFrameColorBuf.a > 0.05f)
			{
				DamageFrame.color = _damageFrameColorBuf;
			}
			else
			{
				DamageFrameGO.SetActive(false);
			}
		}

		_unitSkillGlowColorBuf = Color.white;
		// Maps the sine onto an alpha from 0 to 1, giving about one pulse every 0.9 seconds.
		// Hidden glows receive the colour too.
		_unitSkillGlowColorBuf.a = (Mathf.Sin(Time.timeSinceLevelLoad * 7f) + 1f) / 2f;
		for (int i = 0; i < UnitIcons.Length; i++)
		{
			UnitIcons[i].SkillReadyGlowSprite.color = _unitSkillGlowColorBuf;
		}
	}
}
