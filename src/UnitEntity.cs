/*
 * Base behaviour for a battle unit: it works out level-scaled, status-modified stats, deals and
 * takes damage, and drives small visual effects. Init must run first, because it stores the unit
 * data and level that every stat reads, and creates the StatusController whose Parameters the
 * status classes write into. Damage flows from CreateDamageObj, which adds the dealer's bonuses,
 * through DealDamageToTargetInDmgObj, which rolls a critical hit, into the target's TakeDamage,
 * which applies reductions and immunity. Turn and damage steps are broadcast through public Action
 * fields, and coroutines handle bobbing, the status label and currency drops.
 */
using System;
using System.Collections;
using UnityEngine;

[SelectionBase]
public abstract class UnitEntity : GameEntity
{
	#region Serialised
	[SerializeField] protected MovementController	_mvtControl = null;
	[SerializeField] protected tk2dSprite			_shadow = null;
	[SerializeField] protected Transform	        _spriteParentTransform = null;

	[SerializeField] protected GameObject			_statusDisplayRootNode = null;
	[SerializeField] protected tk2dTextMesh			_statusDisplayTextMesh = null;
	[SerializeField] protected tk2dSprite			_statusDisplayArrow = null;

    [SerializeField] protected PooledAnimationEffect _animateIntoPlayParticlePrefab;
    [SerializeField] protected PooledAnimationEffect _animateDeathParticlePrefab;

    [SerializeField]
    private CurrencyDropEffect _currencyDropEffectPrefab;
    #endregion

    #region Event Delegates

    /// <summary>
    /// Event hooks fired by the turn and damage methods below; those invoked here are checked for
    /// null first.
    /// </summary>
    public Action		AfterUpdateNewTurn;
	public Action<UnitEntity> AfterTurnEnds;

	public Action<DamageObject>	BeforeTakingDamage;
	public Action<DamageObject>	AfterTakingDamage;

	public Action<DamageObject>	BeforeDamageTarget;
	public Action<DamageObject>	AfterDamageTarget;
    public Action OnCriticalStrike;

	public Action<Collider>				AfterTriggerEnter;

	public Action<FriendshipSkillBase>	BeforeFSActivate;
    public Action<UnitEntity>	        AfterFSActivate;

	public Action<SpecialSkillBase>		AfterSSActivate;

	public Action<UnitEntity>		CollidedWithEnemyUnit;
	public Action<Vector2>			CollidedWithWall;
	
	public Action<UnitEntity> OnDeath;
	public Action<DepositEntity> BeforeActivateDeposit;

	#endregion

	#region Members

	protected int				_teamIdx;
	protected int				_unitIdx;
	protected UnitData          _unitData;
	protected int				_unitLvl;
	protected StatusController	_statusController;

	/// <summary>
	/// The running hit shake, kept so that a new hit can finish it before starting another.
	/// </summary>
	protected AbstractTween		_hitTween;

	protected bool				_tweenfloatSpriteAnimation;

	protected bool				_displayStatuses = true;

	private UnityRandom _random;

    #endregion

	public StatusController StatusControl { get { return _statusController; } }
	public MovementController MovementControl { get { return _mvtControl; } }
	public tk2dTextMesh StatusDisplayTextMesh { get { return _statusDisplayTextMesh; } }
	public tk2dSprite StatusDisplayArrow { get { return _statusDisplayArrow; } }

	public GameObject StatusDisplayRootNode { get { return _statusDisplayRootNode; } }
	public Transform SpriteParentTransform { get { return _spriteParentTransform; } }
	public Transform ShadowTransform { get { return _shadow.transform; } }

	public virtual Collider ColliderCast { get { return null; } }
	public virtual int UnitIdx { get { return _unitIdx; } }
	public int TeamIndex { get { return _teamIdx; } }
    public int Level { get { return _unitLvl;} }
	/// <summary>
	/// The base stat without statuses is Base plus floor(Gain × (level − 1)), so level 1 gives the
	/// base. AtkBase 100 with AtkGain 2.5 at level 5 gives 110.
	/// </summary>
	public virtual int UnitAtk { 
	    get { 
	        return _unitData.AtkBase + Mathf.FloorToInt(_unitData.AtkGain * (_unitLvl - 1)); 
	    } 
	}

	public virtual int TotalAtk {
		get {
			int total = 0;

			// base Atk from starting Atk and AtkGain stat per level 
			int baseamt = _unitData.AtkBase + Mathf.FloorToInt (_unitData.AtkGain * (_unitLvl - 1));
			total += baseamt;

			total += StatusControl.Parameters.AtkBonus;
			// AtkMult is a whole factor, applied as total × (mult − 1). Base 100, AtkBonus 20 and
			// AtkMult 1.5 give 120 + 60 = 180.
			total += Mathf.FloorToInt(total * (StatusControl.Parameters.AtkMult - 1));

			return total;
		}
	}

	public virtual int UnitHp { 
	    get { 
	        return _unitData.HPBase + Mathf.FloorToInt(_unitData.HPGain * (_unitLvl - 1)); 
	    } 
	}

	public virtual int TotalHp {
		get {
			int total = 0;

			// base HP from starting HP and HPGain stat per level 
			int baseamt= _unitData.HPBase + Mathf.FloorToInt (_unitData.HPGain * (_unitLvl - 1));
			total += baseamt;

			total += StatusControl.Parameters.HpBonus;
			// The flat bonus is added before the multiplier, so the multiplier scales it too.
			total += Mathf.FloorToInt(total * (StatusControl.Parameters.HpMult - 1));

			return total;
		}
	}

	public virtual int UnitRec	{ 
	    get { 
	        return _unitData.RecBase + Mathf.FloorToInt(_unitData.RecGain * (_unitLvl - 1)); 
	    } 
	}

	public virtual int TotalRec {
		get {
			int total = 0;

			// base REC from starting REC and RecGain stat per level 
			int baseamt= _unitData.RecBase + Mathf.FloorToInt (_unitData.RecGain * (_unitLvl - 1));
			// Same order as attack, written as one product. Base 50, RecBonus 10 and RecMult 1.2
			// give 72; a RecMult of 0 gives 0.
			total = Mathf.FloorToInt((baseamt + StatusControl.Parameters.RecBonus) * StatusControl.Parameters.RecMult);

			return total;
		}
	}

	public virtual int UnitSpd { 
	    get { 
	        return _unitData.SpdBase + Mathf.FloorToInt(_unitData.SpdGain * (_unitLvl - 1)); 
	    } 
	}

	public virtual int TotalSpd {
		get {
			int total = 0;

			// base SPD from starting SPD and SpdGain stat per level 
			int baseamt = _unitData.SpdBase + Mathf.FloorToInt (_unitData.SpdGain * (_unitLvl - 1));
			// SpdMult is the whole factor, and SpeedBoostStatus adds straight into it. Base 40
			// with SpdMult 1.25 gives 50.
			total = Mathf.FloorToInt((baseamt + StatusControl.Parameters.SpdBonus) * StatusControl.Parameters.SpdMult);

			return total;
		}
	}

	public abstract int CurHp { get; set; }


	public UnitData AssignedUnitData { get { return _unitData; } }
	
	public virtual float Radius { get { return _unitData.Radius; } }
	public virtual float HalfHeight { get { return _unitData.Radius; } }
	
	public virtual bool IsActive { get { return false; } }

	/// <summary>
	/// Dark and Light are weak to each other, Fire to Water, Nature to Fire and Water to Nature;
	/// any other element is weak to nothing.
	/// </summary>
	public bool IsWeakToElement(ElementEnum elem){
		switch(this.AssignedUnitData.Elem){
		case ElementEnum.Dark:
			if (elem == ElementEnum.Light) return true;
			return false;
		case ElementEnum.Fire:
			if (elem == ElementEnum.Water) return true;
			return false;
		case ElementEnum.Nature:
			if (elem == ElementEnum.Fire) return true;
			return false;
		case ElementEnum.Light:
			if (elem == ElementEnum.Dark) return true;
			return false;
		case ElementEnum.Water:
			if (elem == ElementEnum.Nature) return true;
			return false;
		}
		return false;
	}

	public void Init(int teamIdx, int unitIdx, UnitData unitData, int unitLvl)
	{
		_teamIdx = teamIdx;
		_unitIdx = unitIdx;
		_unitData = unitData;
        _unitLvl = unitLvl;
		// Hidden until CycleStatusDisplayCoroutine finds a status with a short form to show.
		_statusDisplayRootNode.SetActive(false);

		// Must exist before the coroutines start, because the status loop reads StatusControl
		// before its first yield.
		_statusController = new StatusController(this);

		StartCoroutine(FloatSpriteAnimationCoroutine());
		StartCoroutine(CycleStatusDisplayCoroutine());

        _uiItem.OnDown += HandleOnDown;
        _uiItem.OnDownAndHold += HandleOnDownAndHold;

        // Critical rolls use this generator, seeded from the unit index plus the game setup seed.
        _random = new UnityRandom(UnitIdx + CoreGameManager.Setup.RandomSeed);
	}

    /// <summary>
    /// Infinity means no press is in progress; the elapsed time is then negative, so the hold
    /// threshold can't be passed.
    /// </summary>
    float _startOfHoldTime = Mathf.Infinity;

    private void HandleOnDown()
    {
        _startOfHoldTime = Time.realtimeSinceStartup;
        SolvaraMonoSingleton<UIInfoHintTextController>.Instance.ShowHintText();
    }

    private void HandleOnDownAndHold()
    {
        // The hint reveal grows from 0 to 1 over PressAndHoldDuration, so holding for half the
        // duration gives 0.5.
        SolvaraMonoSingleton<UIInfoHintTextController>.Instance.RevealPercent = ((Time.realtimeSinceStartup - _startOfHoldTime) / GameGlobals.PressAndHoldDuration);

        // The pointer has left this unit, so the hold is cancelled until the next press.
        if (tk2dUIManager.Instance.HitUIItem != _uiItem)
        {
            _startOfHoldTime = Mathf.Infinity;
        }
        else if (Time.realtimeSinceStartup - _startOfHoldTime > GameGlobals.PressAndHoldDuration)
        {
            // Held long enough: cancels any drag and opens the description panel for this unit.
            // The timer is then reset, so this fires once per press.
            SolvaraMonoSingleton<CoreGameInputController>.Instance.CancelDrag();

            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = null;
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowCoreGameUnit;
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UnitEntityToShow = this;
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn(0f); 

            _startOfHoldTime = Mathf.Infinity;

            SolvaraMonoSingleton<UIInfoHintTextController>.Instance.HideHintText();
        }
    }
	
	/// <summary>
	/// Scales the current velocity, so 0.5 halves it.
	/// </summary>
	public virtual void SetVelocityMultBasedOnCur(float mult01, bool affectMoveTime = false) { 
		_mvtControl.velocity *= mult01; 
	}
	
	public virtual void UpdateStartTurn() {
		// Status start-of-turn updates run before AfterUpdateNewTurn listeners.
		StatusControl.UpdateDurationsAtStartTurn();
		
		if (AfterUpdateNewTurn != null)
			AfterUpdateNewTurn();
	}
	
	public virtual void UpdateEndTurn() {
		StatusControl.UpdateDurationsAtEndTurn();
		
		if (AfterTurnEnds != null)
			AfterTurnEnds(this);
	}

    public virtual void TakeDamage(DamageObject damage)
    {
        if (BeforeTakingDamage != null)
            BeforeTakingDamage(damage);

        // Percentage reduction is clamped to -1 to 1 and applied first, then the flat reduction; a
        // negative reduction raises the damage. Example: 100 damage with 0.2 and 5 gives 75.
        int dmgAfterMod = damage.OriginalDmg + damage.AdditionalDmg;

        //Apply damage reduction
        damage.AdditionalDmg -= Mathf.RoundToInt(dmgAfterMod * Mathf.Clamp(StatusControl.Parameters.DmgReductionMult, -1f, 1f));

        //Apply damage reduction
        damage.AdditionalDmg -= StatusControl.Parameters.DmgReduction;

        //Check if dmg ends up negative
        dmgAfterMod = damage.OriginalDmg + damage.AdditionalDmg;

        // Without immunity, a total pushed below zero becomes 1: OriginalDmg 10 with AdditionalDmg
        // −15 sets AdditionalDmg to −9. A total of exactly 0 stays 0.
        if (StatusControl.Parameters.DmgImmuneStack <= 0)
        {
            if (dmgAfterMod < 0)
                damage.AdditionalDmg = -damage.OriginalDmg + 1;
        }
        else
        {
            //Immune to damage
            damage.OriginalDmg = 0;
            damage.AdditionalDmg = 0;
        }


        // A unit already at zero HP gets no toast and loses nothing more, but AfterTakingDamage
        // still fires.
        if (CurHp > 0)
        {
            SolvaraMonoSingleton<UIToastController>.Instance.CreateDamageToast(damage);

            CurHp -= damage.OriginalDmg + damage.AdditionalDmg;

            if (CurHp > 0)
            {
                // Finishes any unfinished shake first so that two shakes never run on the sprite
                // at once.
                if (_hitTween != null && _hitTween.state != TweenState.Complete)
                    _hitTween.complete();

                _hitTween = Go.to(_spriteParentTransform.transform, 0.3f, new TweenConfig().shake(new Vector3(25f, 25f), ShakeType.Position, 0, true));
            }
        }

        if (AfterTakingDamage != null)
            AfterTakingDamage(damage);
    }

    public virtual DamageObject CreateDamageObj(UnitEntity target, Vector2 worldPos, float percentOfUnitAtk, DamageType damageType)
    {
        // The percent is a fraction of TotalAtk, so 1.5 with 120 attack gives 180.
        int dmgAmt = Mathf.FloorToInt(percentOfUnitAtk * TotalAtk);
       
        return CreateDamageObj(target, worldPos, dmgAmt, damageType);
    }

    public virtual DamageObject CreateDamageObj(UnitEntity target, Vector2 worldPos, int damage, DamageType damageType)
    {
       DamageObject damageObj = new DamageObject();
       damageObj.WorldPos = worldPos;
       damageObj.Originator = this;
       damageObj.Target = target;
       damageObj.DamageType = damageType;
       // OriginalDmg already includes the elemental adjustment between this unit's element and the
       // target's.
       damageObj.OriginalDmg = damage + DamageObject.CalculateAdditionalDamageFromElemToElem(damage, _unitData.Elem, target.AssignedUnitData.Elem);

       // Strike hits scale by StrikeDmgMultiplier and other types by the FS multipliers; a
       // multiplier at or below 1 adds nothing. OriginalDmg 100 with StrikeDmgMultiplier 1.2 and
       // no bonus adds 20.
       if (damageType == DamageType.Strike)
           damageObj.AdditionalDmg =  Mathf.Max(Mathf.FloorToInt((damageObj.OriginalDmg + StatusControl.Parameters.StrikeDmgBonus) * (StatusControl.Parameters.StrikeDmgMultiplier-1)), 0);
       else
           damageObj.AdditionalDmg = Mathf.FloorToInt((damageObj.OriginalDmg + StatusControl.Parameters.FSDmgBonus) * (Mathf.Max(StatusControl.Parameters.FSDmgMultiplier - 1, 0) + Mathf.Max(StatusControl.Parameters.FSMultiplier - 1, 0)));

       // The general multiplier stacks on either branch and is computed from OriginalDmg.
       // DmgMultiplier 1.1 adds 10 more to the example, giving AdditionalDmg 30.
       damageObj.AdditionalDmg += Mathf.Max(Mathf.FloorToInt((damageObj.OriginalDmg + StatusControl.Parameters.DmgBonus) * (StatusControl.Parameters.DmgMultiplier - 1)), 0);

       return damageObj;
    }

    //DamageObject will be updated with additional damage modifiers from unit's params
    public virtual void DealDamageToTargetInDmgObj(DamageObject damageObj)
    {
        //Check for critical
        if (_random.Range(0f, 1f) < _statusController.Parameters.CriticalPctChance)
        {
            // A critical adds CriticalDmgPct of the damage so far, so 0.5 on 100 adds 50. It is
            // applied before BeforeDamageTarget, so listeners see the boosted amount.
            int dmgAmt = damageObj.OriginalDmg + damageObj.AdditionalDmg;
            damageObj.AdditionalDmg += Mathf.FloorToInt(_statusController.Parameters.CriticalDmgPct * dmgAmt);

            SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(damageObj.WorldPos, "CRITICAL", SolvaraColor.Critical1, SolvaraColor.Critical2, 0.8f);
            if (OnCriticalStrike != null)
                OnCriticalStrike();
        }
        
        if (BeforeDamageTarget != null)
            BeforeDamageTarget(damageObj);

        // The target's reductions and immunity apply after all of the dealer's modifiers.
        damageObj.Target.TakeDamage(damageObj);

        if (AfterDamageTarget != null)
            AfterDamageTarget(damageObj);
        
    }
	
	#region Shake Animation
	
	public void AnimateShake()
	{
        // A shorter, stronger shake than the hit shake, and not stored in _hitTween.
        Go.to(SpriteParentTransform, 0.25f, new TweenConfig().shake(new Vector3(30f, 30f), ShakeType.Position, 0, true));
	}

	protected IEnumerator FloatSpriteAnimationCoroutine()
	{
		_tweenfloatSpriteAnimation = true;
		Transform t = _sprite.transform;
		// A random phase keeps units from bobbing in step; y swings ±5 at 3 radians per second.
		float timeOffset = UnityEngine.Random.Range(0f, 10f);
 		Vector3 buf = t.localPosition;
		// Stops when the flag is cleared or the sprite transform is destroyed; the cast uses
		// Unity's destroyed-object check.
		while (_tweenfloatSpriteAnimation && (UnityEngine.Object)t != (UnityEngine.Object)null)
		{
            buf.y = Mathf.Sin(timeOffset + Time.timeSinceLevelLoad * 3f) * 5;
            t.localPosition = buf;
			yield return null;
		}
	}
	
	#endregion

    private IEnumerator CycleStatusDisplayCoroutine()
    {
        float t = 0;
        int displayedIdx = 0;
        int iteration = 0;

        // Runs until the unit's object is destroyed.
        while (this)
        {
            // With nothing to show, it waits hidden, then sets t to 0.7 so that the next status
            // appears at once.
            if (StatusControl.Statuses.Count <= 0 || !_displayStatuses)
            {
                StatusDisplayRootNode.SetActive(false);
                while (StatusControl.Statuses.Count <= 0 || !_displayStatuses)
                    yield return null;

                t = 0.7f;
            }
            
            if (t >= 0.7f)
            {
                t = 0;
                iteration = 0;

                // Moves to the next status that has a short form, wrapping round; the iteration
                // cap ends the search after one pass. The index moves before it is read, so a
                // single status stays at index 0.
                do
                {
                    displayedIdx++;
                    if (displayedIdx >= StatusControl.Statuses.Count)
                        displayedIdx = 0;

                    iteration++;
                    if (iteration >= StatusControl.Statuses.Count)
                        break;
                }
                while (StatusControl.Statuses[displayedIdx].ShortForm == null);

                // If the search ended on a status without a short form, the label hides and t
                // gains 0.7, so the search repeats next frame.
                if (StatusControl.Statuses[displayedIdx].ShortForm != null)
                {
                    _statusDisplayRootNode.SetActive(true);
                    StatusDisplayTextMesh.text = StatusControl.Statuses[displayedIdx].ShortForm;

                    if (StatusControl.Statuses[displayedIdx].BuffType == StatusData.BuffTypeEnum.Positive)
                    {
                        _statusDisplayArrow.gameObject.SetActive(true);
                        Bounds b = _statusDisplayTextMesh.GetEstimatedMeshBoundsForString(StatusControl.Statuses[displayedIdx].ShortForm);
                        // The arrow sits left of the text by its half-width plus 18. It points up
                        // in green for a buff and is flipped in red for a debuff.
                        _statusDisplayArrow.transform.localPosition = new Vector3(-b.extents.x - 18f, 0, 0);
                        _statusDisplayArrow.FlipY = false;
                        _statusDisplayArrow.color = SolvaraColor.Green;
                        _statusDisplayTextMesh.color = SolvaraColor.Green;
                    }
                    else if (StatusControl.Statuses[displayedIdx].BuffType == StatusData.BuffTypeEnum.Negative)
                    {
                        _statusDisplayArrow.gameObject.SetActive(true);
                        Bounds b = _statusDisplayTextMesh.GetEstimatedMeshBoundsForString(StatusControl.Statuses[displayedIdx].ShortForm);
                        _statusDisplayArrow.transform.localPosition = new Vector3(-b.extents.x - 18f, 0, 0);
                        _statusDisplayArrow.FlipY = true;
                        _statusDisplayArrow.color = SolvaraColor.Red;
                        _statusDisplayTextMesh.color = SolvaraColor.Red;
                    }
                    else
                    {
                        // Any other buff type shows yellow text with no arrow.
                        _statusDisplayArrow.gameObject.SetActive(false);
                        _statusDisplayArrow.color = SolvaraColor.Yellow;
                        _statusDisplayTextMesh.color = SolvaraColor.Yellow;
                    }
                }
                else
                {
                    t += 0.7f;
                    _statusDisplayRootNode.SetActive(false);
                }
            }

            t += Time.deltaTime;

            yield return null;

        }

    }

    public void DropCurrencyEffect(int amt, CurrencyDropEffect.CurrencyType type = CurrencyDropEffect.CurrencyType.Coin)
    {
        StartCoroutine(DropCurrencyCoroutine(amt, type));
    }

    protected IEnumerator DropCurrencyCoroutine(int amt, CurrencyDropEffect.CurrencyType type)
    {
        Vector3 pos = transform.position;
        pos.z -= 11;

        //Spawn coins
        int count = UnityEngine.Random.Range(Mathf.Clamp(amt / 1000, 1, 3), Mathf.Clamp(amt / 1000, 4, 6));

        for (int i = 0; i < count; i++)
        {
            // Nothing spawns when amt starts at zero or below.
            if (amt <= 0)
                yield break;

            // Each piece takes 50–150% of an even share of what is left, and the last piece takes
            // the remainder. 900 over 3 pieces gives the first between 150 and 450.
            int curAmt = i == count - 1 ? amt : Mathf.FloorToInt((amt / count) * UnityEngine.Random.Range(0.5f, 1.5f));
            amt -= curAmt;
            // Pieces that round to zero are skipped: amt 2 over 3 pieces spawns nothing until the
            // last, which takes both.
            if (curAmt <= 0)
                continue;

            CurrencyDropEffect efx = ObjectPoolManager.InstantiateGO(_currencyDropEffectPrefab.gameObject, pos, Quaternion.identity).GetComponent<CurrencyDropEffect>();
            CreepUnit creep = this as CreepUnit;
            // Creeps drop from HalfHeight, or from Radius when HalfHeight is 0; other units drop
            // from twice the radius.
            if (creep)
                efx.Activate(type, curAmt, creep.AssignedCreepUnitData.HalfHeight == 0 ? creep.AssignedCreepUnitData.Radius : creep.AssignedCreepUnitData.HalfHeight);
            else
                efx.Activate(type, curAmt, _unitData.Radius * 2);

            // Pieces are spaced 0.03 to 0.07 seconds apart.
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.03f, 0.07f));
        }
    }
}
