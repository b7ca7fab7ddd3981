/*
 * Drives one player unit on the playing field: it derives the unit's stats, launches it on an
 * attack move, sets its drag until it stops, and handles its trigger contacts with teammates,
 * enemies, walls and deposits. Init sets up sprites, colliders, the hit effect pool and the trail.
 * InitSkillAndStatus then loads the friendship, special and passive skills from the data that Init
 * stored. Each turn, UpdateStartTurn marks whether this unit is the active one and counts down the
 * special skill cooldown. AttackMove sets the launch velocity and registers a drag coroutine with
 * the fixed update controller, which brakes the unit and finally zeroes its motion. Hit points are
 * held per team in the game manager, so every unit on a team reads and writes one shared pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SelectionBase]
public class UserUnit : UnitEntity
{
	/// <summary>
	/// Drag while an attack move is in its powered phase. AttackMove lowers it for speed above the
	/// cap, with a floor of 0.1.
	/// </summary>
	public static readonly float DRAG_MOVING = 0.5f;

	private static readonly float DRAG_BRAKING = 5f;

	private static readonly float DRAG_STATIONARY = 3f;

	/// <summary>
	/// Flat amount added to speed before capping, so a unit with speed 0 still launches at 100
	/// before power and the velocity multiplier are applied.
	/// </summary>
	public static readonly int BASE_SPD_TO_VEL = 100;

	public static readonly float ATTACK_MOVE_SPD_TO_VEL_MULTIPLER = 11.5f;

	/// <summary>
	/// Speed thresholds are kept squared so they can be compared with sqrMagnitude. Below a speed
	/// of 700 the drag coroutine switches to braking drag, and below 15 the unit is treated as
	/// stopped.
	/// </summary>
	private static readonly float BRAKING_SQR_MAGNITUDE = 700f * 700f;

	private static readonly float STOP_SQR_MAGNITUDE = 15f * 15f;

	private static readonly float HIT_EFFECT_Z_LAYER = -5f;

	/// <summary>
	/// Move time in seconds is TotalSpd / 275 - 0.75, scaled by power. Example: TotalSpd 400 gives
	/// 1.4545 - 0.75 = 0.70 s at full power, and 0.35 s at half power. A TotalSpd under about 206
	/// gives a negative move time, so braking drag applies from the first step.
	/// </summary>
	private static readonly float SPD_TO_MOVE_TIME_SEC = 275f;

	private static readonly float BASE_MOVE_TIME = -0.75f;

	/// <summary>
	/// Cap applied to speed plus BASE_SPD_TO_VEL. 550 * 11.5 = 6325 is the highest velocity
	/// magnitude that the velocity helpers set.
	/// </summary>
	public static readonly int MAX_SPD = 550;

	private static readonly float DRAG_REDUCTION_OVER_MAX_SPD = 0.001f;

	[SerializeField]
	protected UnityEngine.Collider _colliderCast;

	[SerializeField]
	private UnitEntitySSAuraAnimationEffect _activateSSAnimationEffectPrefab;

	[SerializeField]
	private tk2dSprite _glowSprite;

	[SerializeField]
	private tk2dTextMesh _playerIdxTextMesh;

	[SerializeField]
	private ParticleSystem _rarity5ParticleSys;

	[SerializeField]
	private TrailRenderer[] _trailPrefabs;

	[SerializeField]
	protected AudioClip _wallBounceSfx;

	[SerializeField]
	protected AudioClip _strikeInitSfx;

	[SerializeField]
	protected AudioClip _strikeHitSfx;

	private UserUnitData _userUnitData;

	private FriendshipSkillBase _friendshipSkill;

	private SpecialSkillBase _specialSkill;

	private PassiveSkillBase[] _passiveSkills = new PassiveSkillBase[0];

	private bool _isFriendshipSkillActivated;

	/// <summary>
	/// Turns left before the special skill can fire. The setter clamps it to the skill's Cooldown,
	/// and it is usable at 0 or below.
	/// </summary>
	private int _ssCooldown;

	/// <summary>
	/// True means this unit cannot start an attack move this turn. It starts true, and only
	/// UpdateStartTurn or RefreshFromLoadState clear it for the active unit.
	/// </summary>
	private bool _attackMoveYetOnCurTurn = true;

	private float _moveTime;

	private float _moveTimeElapsed;

	private SphereCollider _sphereCollider;

	private GameObject _hitPrefab;

	private TrailRenderer _trailRender;

	/// <summary>
	/// Turn number of the last push received. It limits pushes to one per turn and backs Pushable.
	/// </summary>
	private int _lastPushedTurn = -1;

	private int _oneTurnRiccochetCount;

	/// <summary>
	/// Frame of the last overlap with a creep while this unit is not the active one. It lets the
	/// snap-out in OnTriggerEnter run only after a gap of more than 5 frames.
	/// </summary>
	private int _lastOverlapCheckFrame = -1;

	/// <summary>
	/// Static, so it is shared by every UserUnit. It counts friendship skill activations across all
	/// units and is reset to 0 whenever any unit runs Init.
	/// </summary>
	private static int _oneStageMostFriendsActivated;

	public Action<float> OnUnitAttackMove;

	public Action<DamageObject> BeforeStrikeHit;

	public Action<DamageObject> AfterStrikeHit;

	private Rigidbody _cachedRigidbody;

	private bool _isTextmeshDisplayingPlayerIdx;

	/// <summary>
	/// Last seconds value written to the text mesh. The countdown text is only rewritten when this
	/// changes.
	/// </summary>
	private int _secsLeftDisplay;

	/// <summary>
	/// The drag coroutine currently registered with the fixed update controller. It is kept so a
	/// new attack move can remove the old one first.
	/// </summary>
	private IEnumerator _fixedUpdateEnumerator;

	public float TimeElapsed
	{
		get
		{
			return _moveTimeElapsed;
		}
	}

	public bool IsFriendshipSkillActivated
	{
		get
		{
			return _isFriendshipSkillActivated;
		}
		set
		{
			_isFriendshipSkillActivated = value;
		}
	}

	public override Collider ColliderCast
	{
		get
		{
			return _colliderCast;
		}
	}

	/// <summary>
	/// Caches the base rigidbody lookup on first access and returns the cached reference
	/// afterwards.
	/// </summary>
	public new Rigidbody rigidbody
	{
		get
		{
			if (_cachedRigidbody == null)
			{
				_cachedRigidbody = base.rigidbody;
			}
			return _cachedRigidbody;
		}
	}

	/// <summary>
	/// Base stat plus bless points times the bless multiplier, then scaled by the attribute
	/// multiplier and floored. The other Unit* stat properties follow the same pattern.
	/// </summary>
	public override int UnitHp
	{
		get
		{
			return Mathf.FloorToInt(((float)base.UnitHp + (float)_userUnitData.HpBless * AssignedUnitData.HPBlessMult) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.HP, _userUnitData.AttrType));
		}
	}

	public override int TotalHp
	{
		get
		{
			// Order matters here: the attribute multiplier applies before the flat status bonus,
			// and HpMult applies after it. Example: HPBase 1000, HPGain 50, level 11 gives baseHp
			// 1500. With 100 from bless, 1600 * 1.1 attribute = 1760, plus bonus 40 = 1800, and
			// HpMult 1.2 adds 360 for 2160. Setup and arena bonuses are fractions of baseHp only.
			int hp = 0;
			int baseHp = _unitData.HPBase + Mathf.FloorToInt(_unitData.HPGain * (_unitLvl - 1));
			hp += baseHp;
			hp += Mathf.FloorToInt(_userUnitData.HpBless * AssignedUnitData.HPBlessMult);
			hp = Mathf.FloorToInt(hp * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.HP, _userUnitData.AttrType));
			hp += (int)StatusControl.Parameters.HpBonus;
			hp += Mathf.FloorToInt(hp * (StatusControl.Parameters.HpMult - 1f));
			// Only units on the local setup team get the setup HP bonus.
			if (CoreGameManager.Setup.TeamIdx == _teamIdx)
			{
				hp += Mathf.FloorToInt(baseHp * CoreGameManager.Setup.HpBonusMultiplier);
			}
			// In Arena and Duel both sides get a level-based bonus. The local team uses the
			// player's current level, and the other team uses the opponent level from the setup.
			if (CoreGameManager.Setup.GameMode == GameModeEnum.Arena || CoreGameManager.Setup.GameMode == GameModeEnum.Duel)
			{
				if (CoreGameManager.Setup.TeamIdx == _teamIdx)
				{
					hp += Mathf.FloorToInt(baseHp * SolvaraMonoSingleton<ArenaService>.Instance.CalBonusHpMultiplier(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvl()));
				}
				else
				{
					hp += Mathf.FloorToInt(baseHp * SolvaraMonoSingleton<ArenaService>.Instance.CalBonusHpMultiplier(CoreGameManager.Setup.OpponentLevel));
				}
			}
			return hp;
		}
	}

	public override int UnitAtk
	{
		get
		{
			return Mathf.FloorToInt(((float)base.UnitAtk + (float)_userUnitData.AtkBless * AssignedUnitData.AtkBlessMult) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.ATK, _userUnitData.AttrType));
		}
	}

	public override int TotalAtk
	{
		get
		{
			// Same order as TotalHp: attribute multiplier, then the flat status bonus, then
			// AtkMult on the running total, then the setup bonus for the local team, which is
			// based on baseAtk alone. There is no arena bonus for attack.
			int atk = 0;
			int baseAtk = _unitData.AtkBase + Mathf.FloorToInt(_unitData.AtkGain * (_unitLvl - 1));
			atk += baseAtk;
			atk += Mathf.FloorToInt(_userUnitData.AtkBless * AssignedUnitData.AtkBlessMult);
			atk = Mathf.FloorToInt(atk * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.ATK, _userUnitData.AttrType));
			atk += (int)StatusControl.Parameters.AtkBonus;
			atk += Mathf.FloorToInt(atk * (StatusControl.Parameters.AtkMult - 1f));
			if (CoreGameManager.Setup.TeamIdx == _teamIdx)
			{
				atk += Mathf.FloorToInt(baseAtk * CoreGameManager.Setup.AtkBonusMultiplier);
			}
			return atk;
		}
	}

	public override int UnitSpd
	{
		get
		{
			return Mathf.FloorToInt(((float)base.UnitSpd + (float)_userUnitData.SpdBless * AssignedUnitData.SpdBlessMult) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.SPD, _userUnitData.AttrType));
		}
	}

	public override int TotalSpd
	{
		get
		{
			// Unlike HP and ATK, the flat SpdBonus is added before the attribute multiplier, and
			// SpdMult scales the whole sum in a single floor.
			return Mathf.FloorToInt(((float)_unitData.SpdBase + (float)Mathf.FloorToInt((float)_unitData.SpdGain * (float)(_unitLvl - 1)) + StatusControl.Parameters.SpdBonus + (float)_userUnitData.SpdBless * AssignedUnitData.SpdBlessMult) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.SPD, _userUnitData.AttrType) * StatusControl.Parameters.SpdMult);
		}
	}

	public override int UnitRec
	{
		get
		{
			return Mathf.FloorToInt(((float)base.UnitRec + (float)_userUnitData.RecBless * AssignedUnitData.RecBlessMult) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.REC, _userUnitData.AttrType));
		}
	}

	public override int TotalRec
	{
		get
		{
			// Same shape as TotalSpd: the flat RecBonus sits inside the attribute multiplier, and
			// RecMult scales the whole result.
			return Mathf.FloorToInt(((float)_unitData.RecBase + (float)Mathf.FloorToInt((float)_unitData.RecGain * (float)(_unitLvl - 1)) + StatusControl.Parameters.RecBonus + (float)_userUnitData.RecBless * AssignedUnitData.RecBlessMult) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.REC, _userUnitData.AttrType) * StatusControl.Parameters.RecMult);
		}
	}

	public UserUnitData AssignedUserUnitData
	{
		get
		{
			return _userUnitData;
		}
	}

	public int SpecialSkillTurnsBeforeUsable
	{
		get
		{
			return _ssCooldown;
		}
		set
		{
			// Without a special skill the assignment is ignored, so the cooldown stays at its
			// current value.
			if (!(_specialSkill == null))
			{
				// Min caps the value at the skill's Cooldown but lets negative values through.
				_ssCooldown = Mathf.Min(_specialSkill.Cooldown, value);
			}
		}
	}

	public bool HasMadeMoveYet
	{
		get
		{
			return _attackMoveYetOnCurTurn;
		}
		set
		{
			_attackMoveYetOnCurTurn = value;
		}
	}

	public SphereCollider ColliderSphere
	{
		get
		{
			// Looks up the collider once and caches it as a SphereCollider. It is null if the
			// collider is another shape.
			if (_sphereCollider == null)
			{
				_sphereCollider = base.collider as SphereCollider;
			}
			return _sphereCollider;
		}
	}

	public override bool IsActive
	{
		get
		{
			// Checks run in order and the first match decides. A unit moving at speed 15 or more
			// is active. A stunned unit that is almost still is inactive. Next come the current
			// unit that has not launched yet, then any active friendship or passive skill.
			float sqrMagnitude = _mvtControl.velocity.sqrMagnitude;
			if (sqrMagnitude >= STOP_SQR_MAGNITUDE)
			{
				return true;
			}
			if (StatusControl.Parameters.StunStack > 0 && sqrMagnitude <= 1f)
			{
				return false;
			}
			if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this && !_attackMoveYetOnCurTurn)
			{
				return true;
			}
			if (_isFriendshipSkillActivated && _friendshipSkill != null && _friendshipSkill.IsActive)
			{
				return true;
			}
			if (_friendshipSkill != null && _friendshipSkill.IsActive)
			{
				return true;
			}
			if (_passiveSkills != null)
			{
				for (int i = 0; i < _passiveSkills.Length; i++)
				{
					if (_passiveSkills[i].IsActive)
					{
						return true;
					}
				}
			}
			return false;
		}
	}

	public override int CurHp
	{
		get
		{
			// TeamIndex 1 maps to team 1's pool, and any other value maps to team 2's.
			if (TeamIndex == 1)
			{
				return SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP;
			}
			return SolvaraMonoSingleton<CoreGameManager>.Instance.Team2CurHP;
		}
		set
		{
			// While Fester is stacked, only values at or below the current HP are written, so
			// healing is blocked but damage still applies.
			if (StatusControl.Parameters.FesterStack <= 0 || value <= CurHp)
			{
				if (TeamIndex == 1)
				{
					SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP = value;
				}
				else
				{
					SolvaraMonoSingleton<CoreGameManager>.Instance.Team2CurHP = value;
				}
			}
		}
	}

	public int TotalTeamHp
	{
		get
		{
			if (TeamIndex == 1)
			{
				return SolvaraMonoSingleton<CoreGameManager>.Instance.Team1MaxHP;
			}
			return SolvaraMonoSingleton<CoreGameManager>.Instance.Team2MaxHP;
		}
	}

	public SpecialSkillBase SSSkillBase
	{
		get
		{
			return _specialSkill;
		}
	}

	public FriendshipSkillBase FSSkill
	{
		get
		{
			return _friendshipSkill;
		}
	}

	public void Init(int teamIdx, int unitIdx, UnitData unitData, UserUnitData playerUnitData)
	{
		// _userUnitData must be set before the base Init below, because the level is computed from
		// it.
		_userUnitData = playerUnitData;
		Vector3 localPosition = _sprite.transform.localPosition;
		// Spreads the units across z by index. Index 0 gives a sprite z of -0.4 and a glow z of
		// 0.41, and index 3 gives -0.1 and 0.11. The glow stays on the opposite side of z from the
		// sprite.
		localPosition.z = (float)(4 - unitIdx) * -0.1f;
		_sprite.transform.localPosition = localPosition;
		localPosition = _glowSprite.transform.localPosition;
		localPosition.z = (float)(4 - unitIdx) * 0.1f + 0.01f;
		_glowSprite.transform.localPosition = localPosition;
		if (unitData.Rarity >= 5)
		{
			_rarity5ParticleSys.Play();
		}
		// The base overload receives a level computed from the user unit's experience with the
		// unit's curve and max level. The stat getters use that level as _unitLvl.
		Init(teamIdx, unitIdx, unitData, _userUnitData.CalculateCurLvl(unitData.ExpCurve, unitData.MaxLvl));
		if (_sphereCollider == null)
		{
			_sphereCollider = base.collider as SphereCollider;
		}
		tk2dSpriteCollectionData discsSpriteCollectionByUnit = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetDiscsSpriteCollectionByUnit(playerUnitData.UnitNum);
		int spriteIdByName = discsSpriteCollectionByUnit.GetSpriteIdByName(playerUnitData.UnitNum.ToString());
		_sprite.SetSprite(discsSpriteCollectionByUnit, spriteIdByName);
		_shadow.SetSprite(discsSpriteCollectionByUnit, spriteIdByName);
		Vector2 spriteSize = _sprite.CurrentSprite.GetBounds().size;
		// (w + h) / 4 is half the average sprite side, so this scales the sprite's radius to the
		// unit radius. Example: a 100x100 sprite with radius 40 gives 40 / 50 = 0.8.
		float scale = unitData.Radius / ((spriteSize.x + spriteSize.y) / 4f);
		_sprite.scale = new Vector2(scale, scale);
		// The shadow is flattened to 35% height and placed 0.85 of the radius below the centre.
		_shadow.scale = new Vector2(scale, scale * 0.35f);
		_shadow.transform.localPosition = new Vector3(0f, (0f - unitData.Radius) * 0.85f, _shadow.transform.localPosition.z);
		// Opposing units in Arena and Duel get a red remote highlight at 3x radius, spinning a
		// full turn every 10 s with endless iterations. Other units get the default glow at 2.75x.
		if ((CoreGameManager.Setup.GameMode == GameModeEnum.Arena || CoreGameManager.Setup.GameMode == GameModeEnum.Duel) && teamIdx != CoreGameManager.Setup.TeamIdx)
		{
			_glowSprite.SetSprite("unitHighlightRemote");
			Color color = SolvaraColor.Red;
			color.a = _glowSprite.color.a;
			_glowSprite.color = color;
			spriteSize = _glowSprite.CurrentSprite.boundsData[1];
			scale = unitData.Radius / spriteSize.x * 3f;
			_glowSprite.scale = new Vector2(scale, scale);
			Go.to(_glowSprite.transform, 10f, new TweenConfig().localRotation(new Vector3(0f, 0f, -360f)).setIterations(-1));
		}
		else
		{
			spriteSize = _glowSprite.CurrentSprite.boundsData[1];
			scale = unitData.Radius / spriteSize.x * 2.75f;
			_glowSprite.scale = new Vector2(scale, scale);
		}
		localPosition = _statusDisplayRootNode.transform.localPosition;
		localPosition.y = unitData.Radius;
		_statusDisplayRootNode.transform.localPosition = localPosition;
		_statusDisplayRootNode.SetActive(false);
		localPosition = _playerIdxTextMesh.transform.localPosition;
		localPosition.y = 0f - unitData.Radius;
		_playerIdxTextMesh.transform.localPosition = localPosition;
		// Both the trigger sphere and the cast sphere are set to 90% of the unit radius.
		_sphereCollider.radius = unitData.Radius * 0.9f;
		SphereCollider sphereCollider = _colliderCast as SphereCollider;
		sphereCollider.radius = unitData.Radius * 0.9f;
		_mvtControl.drag = DRAG_STATIONARY;
		// The hit effect is loaded by name from the hitFx resources folder. When it loads, a pool
		// of 5 is created for the strike handlers to draw from.
		_hitPrefab = Resources.Load("hitFx/" + _unitData.HitEffect) as GameObject;
		if (_hitPrefab != null)
		{
			ObjectPoolManager.CreatePool(_hitPrefab, 5, false);
		}
		UpdateTimeLeftAndPlayerTurnText(false);
		_oneStageMostFriendsActivated = 0;
		// The trail prefab is picked by the unit's element index. It is spawned slightly behind
		// the unit on z and parented so it follows the unit.
		_trailRender = UnityEngine.Object.Instantiate(_trailPrefabs[(int)unitData.Elem], base.transform.position + new Vector3(0f, 0f, 0.01f), Quaternion.identity) as TrailRenderer;
		_trailRender.transform.parent = base.transform;
	}

	/// <summary>
	/// Must run after Init, because it reads the _unitData and _userUnitData that Init stored.
	/// Skills that fail to load are skipped and leave their field unset.
	/// </summary>
	public void InitSkillAndStatus()
	{
		if (_unitData.FS.Length > 0)
		{
			UnityEngine.Object @object = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.LoadSkill(SkillType.fs, _unitData.FS);
			if (@object != null)
			{
				_friendshipSkill = UnityEngine.Object.Instantiate(@object) as FriendshipSkillBase;
				_friendshipSkill.name = @object.name;
				_friendshipSkill.Init(this, _userUnitData.FSLvl);
			}
		}
		if (_unitData.SS.Length > 0)
		{
			UnityEngine.Object object2 = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.LoadSkill(SkillType.ss, _unitData.SS);
			if (object2 != null)
			{
				_specialSkill = UnityEngine.Object.Instantiate(object2) as SpecialSkillBase;
				_specialSkill.Init(this, _userUnitData.SSLvl);
				_specialSkill.name = object2.name;
				if (CoreGameManager.Setup.GameMode == GameModeEnum.Arena || CoreGameManager.Setup.GameMode == GameModeEnum.Duel)
				{
					// Arena and Duel start with half the cooldown, rounded up. Example: Cooldown 9
					// gives (9 + 1) / 2 = 5, and Cooldown 8 gives 4.
					SpecialSkillTurnsBeforeUsable = (_specialSkill.Cooldown + 1) / 2;
				}
				else
				{
					SpecialSkillTurnsBeforeUsable = _specialSkill.Cooldown;
				}
			}
		}
		if (_unitData.Passives != null)
		{
			List<PassiveSkillBase> list = new List<PassiveSkillBase>(_unitData.Passives.Length);
			for (int i = 0; i < _unitData.Passives.Length; i++)
			{
				UnityEngine.Object object3 = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.LoadSkill(SkillType.ps, _unitData.Passives[i]);
				if (object3 != null)
				{
					PassiveSkillBase passiveSkillBase = UnityEngine.Object.Instantiate(object3) as PassiveSkillBase;
					passiveSkillBase.name = object3.name;
					list.Add(passiveSkillBase);
					// The level is looked up by the original index i, so levels stay matched to
					// their Passives entries even when an earlier skill failed to load.
					int pSLvl = _userUnitData.GetPSLvl(i);
					passiveSkillBase.Init(this, pSLvl);
				}
			}
			_passiveSkills = list.ToArray();
		}
	}

	public override void UpdateStartTurn()
	{
		base.UpdateStartTurn();
		_isFriendshipSkillActivated = false;
		_moveTime = 0f;
		// The cooldown ticks only when this unit's team is the active team. Team 1 skips turn 0,
		// while team 2 counts from turn 0. Outside Arena and Duel it also requires the player's
		// last turn to have dealt damage.
		if (_ssCooldown > 0 && SolvaraMonoSingleton<CoreGameManager>.Instance.CurActiveTeamIdx == _teamIdx && ((_teamIdx == 1 && SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber > 0) || (_teamIdx == 2 && SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber >= 0)) && (CoreGameManager.Setup.GameMode == GameModeEnum.Arena || CoreGameManager.Setup.GameMode == GameModeEnum.Duel || SolvaraMonoSingleton<UIToastController>.Instance.PlayerLastTurnDmg > 0))
		{
			_ssCooldown--;
		}
		_oneTurnRiccochetCount = 0;
		_mvtControl.velocity = Vector3.zero;
		// Only the current active unit may launch and gets moving drag. Every other unit is marked
		// as already moved and held with stationary drag.
		if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this)
		{
			_attackMoveYetOnCurTurn = false;
			_mvtControl.drag = DRAG_MOVING;
		}
		else
		{
			_attackMoveYetOnCurTurn = true;
			_mvtControl.drag = DRAG_STATIONARY;
		}
	}

	public override void UpdateEndTurn()
	{
		base.UpdateEndTurn();
		_mvtControl.velocity = Vector3.zero;
		if (_specialSkill != null && _specialSkill.IsActive)
		{
			_specialSkill.Deactivate();
		}
	}

	public bool ActivateFriendSkill()
	{
		// A stunned unit, or one whose flag is already set this turn, cannot activate. The flag is
		// set even when there is no friendship skill, and AfterFSActivate still fires in that
		// case.
		if (_statusController.Parameters.StunStack > 0)
		{
			return false;
		}
		if (_isFriendshipSkillActivated)
		{
			return false;
		}
		_isFriendshipSkillActivated = true;
		if (_friendshipSkill != null)
		{
			if (this.BeforeFSActivate != null)
			{
				this.BeforeFSActivate(_friendshipSkill);
			}
			_friendshipSkill.Activate();
			_oneStageMostFriendsActivated++;
			// The stage-wide static count is saved to the user's records only when it beats the
			// stored best.
			if (_oneStageMostFriendsActivated > SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneStageMostFriendsActivated)
			{
				SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneStageMostFriendsActivated = _oneStageMostFriendsActivated;
			}
		}
		if (this.AfterFSActivate != null)
		{
			this.AfterFSActivate(this);
		}
		return true;
	}

	public void ActivateSpecialSkill()
	{
		// The cooldown is reset at once, before the activation animation finishes. The skill
		// itself only activates when the coroutine below resumes.
		if (SpecialSkillTurnsBeforeUsable <= 0 && !(_specialSkill == null))
		{
			Coroutine activateSSCoroutine = SolvaraMonoSingleton<UITurnTitleController>.Instance.ShowActivateSS(this);
			if (CoreGameManager.Setup.GameMode == GameModeEnum.Arena || CoreGameManager.Setup.GameMode == GameModeEnum.Duel)
			{
				SpecialSkillTurnsBeforeUsable = (_specialSkill.Cooldown + 1) / 2;
			}
			else
			{
				SpecialSkillTurnsBeforeUsable = _specialSkill.Cooldown;
			}
			StartCoroutine(WaitForActivateSSAnimationCoroutine(activateSSCoroutine));
			SolvaraMonoSingleton<CoreGameMissionsController>.Instance.ReportActivateSS(this);
			if (_teamIdx == CoreGameManager.Setup.TeamIdx)
			{
				SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.ActiveSkillActivations++;
			}
		}
	}

	/// <summary>
	/// The aura starts immediately. The skill activates only after the title animation coroutine
	/// completes, and AfterSSActivate is raised after that.
	/// </summary>
	private IEnumerator WaitForActivateSSAnimationCoroutine(Coroutine activateSSCoroutine)
	{
		_specialSkill.ActivateAura();
		yield return activateSSCoroutine;
		_specialSkill.Activate();
		if (this.AfterSSActivate != null)
		{
			this.AfterSSActivate(_specialSkill);
		}
	}

	public bool Pushable
	{
		get
		{
			return _lastPushedTurn != SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;
		}
	}

	public void Push(Vector2 incomingVelocity, bool mainUnitPush = false)
	{
		// One push per turn number. Later contacts in the same turn leave the velocity alone.
		if (_lastPushedTurn != SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber)
		{
			_lastPushedTurn = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;
			// The push is scaled by the FriendPushStrength status and by TotalSpd / UnitSpd
			// clamped to 0..1. Speed buffs never strengthen it, while debuffs weaken it. Example:
			// TotalSpd 150 and UnitSpd 300 halve the push.
			_mvtControl.velocity = incomingVelocity * StatusControl.Parameters.FriendPushStrength * Mathf.Clamp01((float)TotalSpd / (float)UnitSpd);
		}
	}

	/// <summary>
	/// Scales the current velocity. When asked, it scales the remaining move time as well, which
	/// shortens the powered phase in the same proportion.
	/// </summary>
	public override void SetVelocityMultBasedOnCur(float mult01, bool affectMoveTime = false)
	{
		_mvtControl.velocity *= mult01;
		if (affectMoveTime)
		{
			_moveTime *= mult01;
		}
	}

	/// <summary>
	/// Keeps the current direction and sets the magnitude to min(floor((TotalSpd + 100) * mult01),
	/// 550) * 11.5. Example: TotalSpd 300 at mult 0.5 gives floor(200) = 200, so 2300. The move
	/// time is recomputed and elapsed time restarts from 0.
	/// </summary>
	public void SetVelocityMultBasedOnMax(float mult01)
	{
		int speed = Mathf.Max(0, TotalSpd + BASE_SPD_TO_VEL);
		int cappedSpeed = Mathf.Min(Mathf.FloorToInt(speed * mult01), MAX_SPD);
		_mvtControl.velocity = _mvtControl.velocity.normalized * cappedSpeed * ATTACK_MOVE_SPD_TO_VEL_MULTIPLER;
		_moveTime = ((float)TotalSpd / SPD_TO_MOVE_TIME_SEC + BASE_MOVE_TIME) * mult01;
		_moveTimeElapsed = 0f;
	}

	/// <summary>
	/// Adds a share of the capped launch speed to the current magnitude. A negative mult01 removes
	/// speed, and a result below 0 stops the unit with no move time. Example: TotalSpd 400 at 0.2
	/// gives min(500, 550) * 0.2 * 11.5 = 1150 added.
	/// </summary>
	public void AddVelocityMultBasedOnMax(float mult01)
	{
		int speed = Mathf.Max(0, TotalSpd + BASE_SPD_TO_VEL);
		int cappedSpeed = Mathf.Min(speed, MAX_SPD);
		float addedSpeed = cappedSpeed * mult01 * ATTACK_MOVE_SPD_TO_VEL_MULTIPLER;
		float magnitude = _mvtControl.velocity.magnitude;
		if (magnitude + addedSpeed < 0f)
		{
			_mvtControl.velocity = Vector3.zero;
			_moveTime = 0f;
		}
		else
		{
			// Sets the velocity to the clamped new magnitude along the current direction. With
			// zero current magnitude the division gives NaN components.
			_mvtControl.velocity = _mvtControl.velocity / magnitude * Mathf.Min(magnitude + addedSpeed, MAX_SPD * ATTACK_MOVE_SPD_TO_VEL_MULTIPLER);
			// A positive mult01 only adds non-negative time and a negative one only removes it.
			// The same change is taken off elapsed time, floored at 0, so a boost also pushes back
			// the switch to braking drag.
			float moveTimeChange = (TotalSpd / SPD_TO_MOVE_TIME_SEC + BASE_MOVE_TIME) * mult01;
			if (mult01 > 0f)
			{
				_moveTime += Mathf.Max(moveTimeChange, 0f);
			}
			else
			{
				_moveTime += Mathf.Min(moveTimeChange, 0f);
			}
			_moveTimeElapsed = Mathf.Max(_moveTimeElapsed - moveTimeChange, 0f);
		}
	}

	public void AttackMove(Vector2 directionNormalised, float power01, bool ignoreCheck = false)
	{
		// With ignoreCheck the once-per-turn flag is neither checked nor set. Otherwise the flag
		// is used up even when power01 is 0 or less and nothing launches.
		if (!ignoreCheck)
		{
			if (_attackMoveYetOnCurTurn)
			{
				return;
			}
			_attackMoveYetOnCurTurn = true;
		}
		if (!(power01 <= 0f))
		{
			if (this.OnUnitAttackMove != null)
			{
				this.OnUnitAttackMove(power01);
			}
			tk2dUIAudioManager.Instance.Play(_strikeInitSfx);
			// The velocity comes from UnitSpd, which has no status effects, while the move time
			// below uses TotalSpd.
			int speed = Mathf.Max(0, UnitSpd + BASE_SPD_TO_VEL);
			int cappedSpeed = Mathf.Min(speed, MAX_SPD);
			// Speed above MAX_SPD is not lost: each point over the cap lowers moving drag by
			// 0.001, floored at 0.1. Example: UnitSpd 600 gives speed 700, cappedSpeed 550, excessSpeed 150, drag
			// 0.5 - 0.15 = 0.35.
			int excessSpeed = speed - cappedSpeed;
			float movingDrag = Math.Max(DRAG_MOVING - DRAG_REDUCTION_OVER_MAX_SPD * excessSpeed, 0.1f);
			// Launch speed scales the capped value by power and 11.5. Example: cappedSpeed 550 at full
			// power gives 6325 units per second.
			_mvtControl.velocity = directionNormalised * cappedSpeed * power01 * ATTACK_MOVE_SPD_TO_VEL_MULTIPLER;
			_moveTime = ((float)TotalSpd / SPD_TO_MOVE_TIME_SEC + BASE_MOVE_TIME) * power01;
			// Only one drag coroutine runs per unit. A relaunch removes the earlier one before
			// registering the new one.
			if (_fixedUpdateEnumerator != null)
			{
				SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.RemoveFixedEnumerator(_fixedUpdateEnumerator);
			}
			_fixedUpdateEnumerator = AttackMoveDragCoroutine(movingDrag);
			SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(_fixedUpdateEnumerator);
		}
	}

	/// <summary>
	/// Re-applies the active and idle role, as UpdateStartTurn does, after a saved state loads. It
	/// leaves the cooldown and velocity alone.
	/// </summary>
	public void RefreshFromLoadState()
	{
		StatusControl.ReInitialiseStatuses();
		if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this)
		{
			_attackMoveYetOnCurTurn = false;
			_mvtControl.drag = DRAG_MOVING;
		}
		else
		{
			_attackMoveYetOnCurTurn = true;
			_mvtControl.drag = DRAG_STATIONARY;
		}
	}

	public void AnimateDead()
	{
		// Stops the idle float, hops the sprite 100 up and back over 0.4 s, tips it 90 degrees and
		// tints it grey.
		_tweenfloatSpriteAnimation = false;
		_mvtControl.velocity = Vector3.zero;
		Go.to(_spriteParentTransform, 0.2f, new TweenConfig().localPosition(new Vector3(0f, 100f, 0f)).setEaseType(EaseType.CubicOut));
		Go.to(_spriteParentTransform, 0.2f, new TweenConfig().localPosition(Vector3.zero).setEaseType(EaseType.CubicIn).setDelay(0.2f));
		Go.to(_spriteParentTransform, 0.4f, new TweenConfig().localRotation(new Vector3(0f, 0f, -90f)).setEaseType(EaseType.QuadIn));
		Go.to(_sprite, 0.4f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.grey)));
	}

	public void AnimateRevive()
	{
		Go.to(_spriteParentTransform, 0.25f, new TweenConfig().localPosition(new Vector3(0f, 150f, 0f)).setEaseType(EaseType.CubicOut));
		Go.to(_spriteParentTransform, 0.25f, new TweenConfig().localPosition(Vector3.zero).setEaseType(EaseType.CubicIn).setDelay(0.25f));
		Go.to(_sprite, 0.25f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.white)));
		Tween tween = Go.to(_spriteParentTransform, 0.5f, new TweenConfig().localRotation(Vector3.zero).setEaseType(EaseType.CubicIn));
		// The idle float coroutine restarts only when the rotation tween completes, so it does not
		// fight the revive tweens.
		tween.setOnCompleteHandler(delegate
		{
			StartCoroutine(FloatSpriteAnimationCoroutine());
		});
	}

	public void UpdateTimeLeftAndPlayerTurnText(bool forceRefresh = false)
	{
		// Local multiplayer and Arena hide the label. Coop and Duel colour it by the controlling
		// player. Other game modes leave it untouched.
		if (CoreGameManager.Setup.GameMode == GameModeEnum.LocalMultiplayer || CoreGameManager.Setup.GameMode == GameModeEnum.Arena)
		{
			if (_playerIdxTextMesh.gameObject.activeSelf)
			{
				_playerIdxTextMesh.gameObject.SetActive(false);
			}
		}
		else if (CoreGameManager.Setup.GameMode == GameModeEnum.Coop || CoreGameManager.Setup.GameMode == GameModeEnum.Duel)
		{
			if (_teamIdx == 1)
			{
				_playerIdxTextMesh.color = SolvaraColor.PlayersColor[CoreGameManager.Setup.Team1UnitsPlayerIdx[_unitIdx]];
			}
			else
			{
				_playerIdxTextMesh.color = SolvaraColor.PlayersColor[CoreGameManager.Setup.Team2UnitsPlayerIdx[_unitIdx]];
			}
			if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this)
			{
				// The active unit shows seconds left, and the text is rewritten only when the
				// value changes. Other units show a one-based player label such as P1, written
				// once unless forceRefresh is set.
				int secsLeftForTurn = SolvaraMonoSingleton<CoreGameManager>.Instance.SecsLeftForTurn;
				if (_secsLeftDisplay != secsLeftForTurn)
				{
					_playerIdxTextMesh.text = secsLeftForTurn.ToString();
					_secsLeftDisplay = secsLeftForTurn;
				}
				_isTextmeshDisplayingPlayerIdx = false;
			}
			else if (!_isTextmeshDisplayingPlayerIdx || forceRefresh)
			{
				if (_teamIdx == 1)
				{
					_playerIdxTextMesh.text = "P" + (CoreGameManager.Setup.Team1UnitsPlayerIdx[_unitIdx] + 1);
				}
				else
				{
					_playerIdxTextMesh.text = "P" + (CoreGameManager.Setup.Team2UnitsPlayerIdx[_unitIdx] + 1);
				}
				_isTextmeshDisplayingPlayerIdx = true;
			}
		}
	}

	public override void TakeDamage(DamageObject damage)
	{
		base.TakeDamage(damage);
	}

	private void FixedUpdate()
	{
		// Advances the movement controller once per physics step. Velocity and drag set here are
		// applied there.
		_mvtControl.MyFixedUpdate();
	}

	private void OnTriggerEnter(Collider other)
	{
		// Contacts are ignored up to and including the frame the game manager marks for ignoring
		// physics.
		if (SolvaraMonoSingleton<CoreGameManager>.Instance.PhysicsIgnoreFrame >= SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.FrameCount)
		{
			return;
		}
		UserUnit colliderPlayerUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderPlayerUnit(other);
		// A teammate that is not the active unit is handled as a friend and the method returns.
		// The teammate's friendship skill fires if its team is the active one, then it is pushed
		// once per turn.
		if (colliderPlayerUnit != null && colliderPlayerUnit.TeamIndex == _teamIdx && colliderPlayerUnit != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit)
		{
			if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActiveTeamIdx == colliderPlayerUnit.TeamIndex)
			{
				colliderPlayerUnit.ActivateFriendSkill();
			}
			if (colliderPlayerUnit.Pushable)
			{
				// Steps back one fixed step along the velocity to estimate the pre-contact
				// position. The push goes from there toward the teammate, with this unit's current
				// speed.
				Vector3 pushOrigin = base.transform.position - _mvtControl.velocity * Time.fixedDeltaTime;
				Vector2 pushDirection = (colliderPlayerUnit.transform.position - pushOrigin);
				colliderPlayerUnit.Push(pushDirection * _mvtControl.velocity.magnitude / pushDirection.magnitude, SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this);
			}
			return;
		}
		CreepUnit colliderCreepUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderCreepUnit(other);
		UnitEntity unitEntity = null;
		if (colliderCreepUnit != null)
		{
			unitEntity = colliderCreepUnit;
		}
		else if (colliderPlayerUnit != null && colliderPlayerUnit.TeamIndex != _teamIdx)
		{
			unitEntity = colliderPlayerUnit;
		}
		if (unitEntity != null)
		{
			Vector3 velocity = _mvtControl.velocity;
			Vector3 prevPosition = base.transform.position - _mvtControl.velocity * Time.fixedDeltaTime;
			Vector2 targetExtents = unitEntity.collider.bounds.extents;
			Vector3 offsetFromTarget = prevPosition - unitEntity.transform.position;
			if (Debug.isDebugBuild)
			{
				Debug.DrawLine(base.transform.position, unitEntity.transform.position, Color.white, 1f);
			}
			// A flying active unit keeps its velocity through enemies, while every other case
			// bounces.
			if ((SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this && StatusControl.Parameters.FlyingStack <= 0) || SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit != this)
			{
				// Bounces on the axis where the previous position sits further outside the
				// target's extents. Example: offset (50, 10) with extents (20, 20) gives 30 > -10,
				// so x is reflected, and only when moving toward the target.
				if (Mathf.Abs(offsetFromTarget.x) - targetExtents.x > Math.Abs(offsetFromTarget.y) - targetExtents.y)
				{
					if ((offsetFromTarget.x > 0f && velocity.x < 0f) || (offsetFromTarget.x < 0f && velocity.x > 0f))
					{
						velocity.x *= -1f;
					}
				}
				else if ((offsetFromTarget.y > 0f && velocity.y < 0f) || (offsetFromTarget.y < 0f && velocity.y > 0f))
				{
					velocity.y *= -1f;
				}
			}
			_mvtControl.velocity = velocity;
			if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this)
			{
				// An enemy hit scales speed by SpeedMultPerEnemyHit before the damage is built.
				// BeforeStrikeHit can adjust the damage object before it is dealt.
				SetVelocityMultBasedOnCur(StatusControl.Parameters.SpeedMultPerEnemyHit);
				Vector2 hitPoint = other.ClosestPointOnBounds(prevPosition);
				tk2dUIAudioManager.Instance.Play(_strikeHitSfx);
				DamageObject damageObject = CreateDamageObj(unitEntity, hitPoint, 1f, DamageType.Strike);
				if (this.BeforeStrikeHit != null)
				{
					this.BeforeStrikeHit(damageObject);
				}
				DealDamageToTargetInDmgObj(damageObject);
				if (this.AfterStrikeHit != null)
				{
					this.AfterStrikeHit(damageObject);
				}
				// A squared speed over 2,000,000, about 1414 units per second, adds slow motion
				// and a field shake.
				if (velocity.sqrMagnitude > 2E+06f)
				{
					SolvaraMonoSingleton<UIToastController>.Instance.StrikeSlowMotion();
					SolvaraMonoSingleton<GameField>.Instance.ShakeField(15f);
				}
				if (_hitPrefab != null)
				{
					GameObject gameObject = ObjectPoolManager.InstantiateGO(_hitPrefab, new Vector3(hitPoint.x, hitPoint.y, HIT_EFFECT_Z_LAYER), Quaternion.identity);
					PooledAnimationEffect component = gameObject.GetComponent<PooledAnimationEffect>();
					component.transform.position = new Vector3(hitPoint.x, hitPoint.y, HIT_EFFECT_Z_LAYER);
					component.Activate();
				}
				UpdateRiccochetCount();
			}
			if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit != this && colliderCreepUnit != null)
			{
				// A non-active unit overlapping a creep is snapped to exact touching distance
				// along the offset. The frame is recorded on every overlap, so contact that
				// continues within 5 frames is not snapped again.
				if (Time.frameCount - _lastOverlapCheckFrame > 5)
				{
					offsetFromTarget.z = 0f;
					float touchDistance = colliderCreepUnit.AssignedCreepUnitData.Radius + _unitData.Radius;
					Vector3 touchPosition = colliderCreepUnit.transform.localPosition + offsetFromTarget.normalized * touchDistance;
					touchPosition.z = base.transform.localPosition.z;
					base.transform.localPosition = touchPosition;
				}
				_lastOverlapCheckFrame = Time.frameCount;
			}
			if (this.CollidedWithEnemyUnit != null && SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this)
			{
				this.CollidedWithEnemyUnit(unitEntity);
			}
			return;
		}
		WallEntity colliderWallEntity = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderWallEntity(other);
		if (colliderWallEntity != null)
		{
			tk2dUIAudioManager.Instance.Play(_wallBounceSfx);
			Vector3 lastVelocity = _mvtControl.velocity;
			// Flips each velocity component that points against the wall's push axis, then applies
			// the wall speed loss. Axes where the push axis is 0 are left alone.
			if (colliderWallEntity.PushAxis.x != 0f && Mathf.Sign(lastVelocity.x) != Mathf.Sign(colliderWallEntity.PushAxis.x))
			{
				lastVelocity.x *= -1f;
			}
			if (colliderWallEntity.PushAxis.y != 0f && Math.Sign(lastVelocity.y) != Mathf.Sign(colliderWallEntity.PushAxis.y))
			{
				lastVelocity.y *= -1f;
			}
			_mvtControl.velocity = lastVelocity;
			SetVelocityMultBasedOnCur(StatusControl.Parameters.SpeedLossPerWallHit);
			if (this.CollidedWithWall != null && SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this)
			{
				this.CollidedWithWall(base.transform.position);
			}
			UpdateRiccochetCount();
		}
		// Deposits activate only for the active unit moving faster than 5, since 25 is the squared
		// speed.
		if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this && _mvtControl.velocity.sqrMagnitude > 25f)
		{
			DepositEntity colliderDepositEntity = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderDepositEntity(other);
			if (colliderDepositEntity != null)
			{
				if (this.BeforeActivateDeposit != null)
				{
					this.BeforeActivateDeposit(colliderDepositEntity);
				}
				colliderDepositEntity.Activate(this);
			}
		}
		if (this.AfterTriggerEnter != null)
		{
			this.AfterTriggerEnter(other);
		}
	}

	private void OnTriggerExit(Collider other)
	{
		// Exit uses the same deposit rule as entry, so the active unit can trigger a deposit both
		// when it enters and when it leaves.
		if (SolvaraMonoSingleton<CoreGameManager>.Instance.PhysicsIgnoreFrame != Time.frameCount)
		{
			if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this && _mvtControl.velocity.sqrMagnitude > 25f)
			{
				DepositEntity colliderDepositEntity = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderDepositEntity(other);
				if (colliderDepositEntity != null)
				{
					if (this.BeforeActivateDeposit != null)
					{
						this.BeforeActivateDeposit(colliderDepositEntity);
					}
					colliderDepositEntity.Activate(this);
				}
			}
			if (this.AfterTriggerEnter != null)
			{
				this.AfterTriggerEnter(other);
			}
		}
	}

	private void OnTriggerStay(Collider other)
	{
		WallEntity colliderWallEntity = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderWallEntity(other);
		// While this unit stays inside a wall trigger, only the direction is corrected, with no
		// speed loss, sound or ricochet count.
		if (colliderWallEntity != null && other.isTrigger)
		{
			Vector3 velocity = _mvtControl.velocity;
			if (colliderWallEntity.PushAxis.x != 0f && Mathf.Sign(velocity.x) != Mathf.Sign(colliderWallEntity.PushAxis.x))
			{
				velocity.x *= -1f;
			}
			if (colliderWallEntity.PushAxis.y != 0f && Math.Sign(velocity.y) != Mathf.Sign(colliderWallEntity.PushAxis.y))
			{
				velocity.y *= -1f;
			}
			_mvtControl.velocity = velocity;
			return;
		}
		UserUnit colliderPlayerUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderPlayerUnit(other);
		// Teammates still overlapping are pushed only while this unit moves faster than 5.
		// Pushable limits this to one push per teammate each turn.
		if (colliderPlayerUnit != null && colliderPlayerUnit.TeamIndex == _teamIdx && colliderPlayerUnit != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit && colliderPlayerUnit.Pushable && _mvtControl.velocity.sqrMagnitude > 25f)
		{
			if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActiveTeamIdx == colliderPlayerUnit.TeamIndex)
			{
				colliderPlayerUnit.ActivateFriendSkill();
			}
			Vector3 pushOrigin = base.transform.position - _mvtControl.velocity * Time.fixedDeltaTime;
			Vector2 pushDirection = (colliderPlayerUnit.transform.position - pushOrigin);
			colliderPlayerUnit.Push(pushDirection * _mvtControl.velocity.magnitude / pushDirection.magnitude, SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this);
			return;
		}
		CreepUnit colliderCreepUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderCreepUnit(other);
		UnitEntity unitEntity = null;
		if (colliderCreepUnit != null)
		{
			unitEntity = colliderCreepUnit;
		}
		else if (colliderPlayerUnit != null && colliderPlayerUnit.TeamIndex != _teamIdx)
		{
			unitEntity = colliderPlayerUnit;
		}
		if (!(unitEntity != null))
		{
			return;
		}
		Vector3 contactVelocity = _mvtControl.velocity;
		float sqrSpeed = contactVelocity.sqrMagnitude;
		// Enemy contact during stay is handled only while _moveTimeElapsed is exactly 0, such as
		// right after a launch, and while the unit is moving. Unlike entry, there is no
		// BeforeStrikeHit and no speed scaling.
		if (!(_moveTimeElapsed == 0f) || !(sqrSpeed > 1f))
		{
			return;
		}
		Vector3 prevPosition = base.transform.position - _mvtControl.velocity * Time.fixedDeltaTime;
		if (SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this)
		{
			Vector2 hitPoint = other.ClosestPointOnBounds(prevPosition);
			tk2dUIAudioManager.Instance.Play(_strikeHitSfx);
			DamageObject damageObject = CreateDamageObj(unitEntity, hitPoint, 1f, DamageType.Strike);
			DealDamageToTargetInDmgObj(damageObject);
			if (this.AfterStrikeHit != null)
			{
				this.AfterStrikeHit(damageObject);
			}
			if (contactVelocity.sqrMagnitude > 2E+06f)
			{
				SolvaraMonoSingleton<UIToastController>.Instance.StrikeSlowMotion();
				SolvaraMonoSingleton<GameField>.Instance.ShakeField(15f);
			}
			if (_hitPrefab != null)
			{
				GameObject gameObject = ObjectPoolManager.InstantiateGO(_hitPrefab, new Vector3(hitPoint.x, hitPoint.y, HIT_EFFECT_Z_LAYER), Quaternion.identity);
				PooledAnimationEffect component = gameObject.GetComponent<PooledAnimationEffect>();
				component.transform.position = new Vector3(hitPoint.x, hitPoint.y, HIT_EFFECT_Z_LAYER);
				component.Activate();
			}
			UpdateRiccochetCount();
		}
		Vector2 targetExtents = unitEntity.collider.bounds.extents;
		Vector3 offsetFromTarget = prevPosition - unitEntity.transform.position;
		// The reflected velocity is written back only inside the bounce branch, so a flying active
		// unit keeps its velocity.
		if ((SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit == this && StatusControl.Parameters.FlyingStack <= 0) || SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit != this)
		{
			if (Mathf.Abs(offsetFromTarget.x) - targetExtents.x > Math.Abs(offsetFromTarget.y) - targetExtents.y)
			{
				if ((offsetFromTarget.x > 0f && contactVelocity.x < 0f) || (offsetFromTarget.x < 0f && contactVelocity.x > 0f))
				{
					contactVelocity.x *= -1f;
				}
			}
			else if ((offsetFromTarget.y > 0f && contactVelocity.y < 0f) || (offsetFromTarget.y < 0f && contactVelocity.y > 0f))
			{
				contactVelocity.y *= -1f;
			}
			_mvtControl.velocity = contactVelocity;
		}
	}

	/// <summary>
	/// Runs once per fixed step under the fixed update controller. Braking drag takes over once
	/// move time has passed or speed drops below 700. Below 15 the loop exits, restores stationary
	/// drag and zeroes the velocity.
	/// </summary>
	private IEnumerator AttackMoveDragCoroutine(float movingDrag)
	{
		_moveTimeElapsed = 0f;
		float sqrMagnitude;
		while ((sqrMagnitude = _mvtControl.velocity.sqrMagnitude) >= STOP_SQR_MAGNITUDE)
		{
			if (_moveTimeElapsed > _moveTime || sqrMagnitude < BRAKING_SQR_MAGNITUDE)
			{
				_mvtControl.drag = DRAG_BRAKING;
			}
			else
			{
				_mvtControl.drag = movingDrag;
			}
			yield return null;
			// Elapsed time advances after the yield, so the first check sees 0 and starts with
			// moving drag unless the speed is already below 700.
			_moveTimeElapsed += Time.fixedDeltaTime;
		}
		_mvtControl.drag = DRAG_STATIONARY;
		_mvtControl.velocity = Vector3.zero;
	}

	private void UpdateRiccochetCount()
	{
		// Only counted when the local player owns the active unit. The per-turn count is saved as
		// a record when it beats the stored best.
		if (SolvaraMonoSingleton<CoreGameManager>.Instance.IsOwnerOfCurActivePlayerUnit)
		{
			_oneTurnRiccochetCount++;
			if (_oneTurnRiccochetCount > SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneTurnMostRicochets)
			{
				SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneTurnMostRicochets = _oneTurnRiccochetCount;
			}
		}
	}
}
