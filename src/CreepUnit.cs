/*
 * Runs one enemy unit in battle and adds per-creep data on top of the base unit. Init sizes the
 * colliders, sprites, HP bar and boss weak-point marker from CreepUnitData. InitSkillAndStatus
 * then loads attack and passive skill prefabs, gives each attack skill a turn counter and label,
 * fills HP and starts the entry animation. Each turn ReduceAtkCd counts down and
 * ExecuteCreepAtksIfAny fires the skills that reached zero, spacing same-turn attacks by delays.
 * TakeDamage adds a boss weak-point bonus, and the first hit that brings HP to zero runs reward,
 * capture and record bookkeeping, then a death animation that destroys the object.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// In the Unity editor, clicking any child sprite selects this root object instead.
/// </summary>
[SelectionBase]
public class CreepUnit : UnitEntity {
    
    /// <summary>
    /// Update eases _hpBar toward current HP every frame. _hpDamageBar only follows one second
    /// after the last HP change, so the gap between the two shows recent damage.
    /// </summary>
    [SerializeField] protected SolvaraProgressBar _hpBar;
    [SerializeField] protected SolvaraProgressBar _hpDamageBar;
    /// <summary>
    /// Receives a second, non-trigger collider the same size as the trigger on this object. It is
    /// exposed through ColliderCast and used to place the weak-point marker.
    /// </summary>
    [SerializeField] private GameObject _colliderCastGO;
	/// <summary>
	/// The template itself labels attack skill 0; InitSkillAndStatus clones it for every further
	/// skill.
	/// </summary>
	[SerializeField] private tk2dTextMesh _atkCdTextMeshTemplate;
    [SerializeField] private CaptureUnitEffect _captureUnitEffectPrefab;

    [SerializeField] private Transform _speechBubbleTransform;
    [SerializeField] private GameObject _speechBubbleGO;
    [SerializeField] private tk2dSprite _speechBubbleContentSprite;

    /// <summary>
    /// Only bosses keep this marker visible. RotateWeaknessAngleCoroutine moves the root around the
    /// body and turns the arrow toward the creep.
    /// </summary>
    [SerializeField] private GameObject _weakPointRootGO;
    [SerializeField] private Transform _weakPointRootTransform;
    [SerializeField] private Transform _weakPointArrowRotationTransform;

    [SerializeField] protected AudioClip _deathSfx;
    [SerializeField] protected AudioClip _bossDeathSfx;
    [SerializeField] protected AudioClip _itemDropSfx;

    public tk2dSprite SpeechBubbleContent {
        get { return _speechBubbleContentSprite; }
    }

    public Transform SpeechBubbleTransform {
        get { return _speechBubbleTransform; }
    }

    private int _curHp;
    /// <summary>
    /// Snapshot of TotalHp taken at the last CurHp write; Update divides by it to turn HP into bar
    /// fractions.
    /// </summary>
    private int _curTotalHp;
    private float _lastHpValueChangeTime;
    /// <summary>
    /// Animated HP values in HP units, not fractions; they lag behind _curHp for the bar effects.
    /// </summary>
    private float _hpRolledToValue;
    private float _hpDamageRollToValue;

    private Collider _colliderCast;
    public override Collider ColliderCast {
        get { return _colliderCast; }
    }

	private tk2dTextMesh[] _atkCdTextMeshes;
	
	/// <summary>
	/// One direction per attack skill slot, indexed by skill index. For example, with Radius 40
	/// slot 1 sits at (0.6, 0.8) * 40 * 0.8 = (19.2, 25.6), with z set to -11.
	/// </summary>
	private static readonly Vector3[] AtkCdTextMeshPosNormalised = {
		new Vector3(0.819232f, -0.573462f, 0f),
		new Vector3(0.6f, 0.8f, 0f),
		new Vector3(-0.980581f, -0.196116f, 0f) 
	};
	
	public static readonly float[] AtkCdTextMeshDistFromCenter = {
		0.8f,
		0.8f,
		0.8f
	};
	
    /// <summary>
    /// Counts the skills that actually loaded. This can be fewer than the FS entries when entries
    /// are null or their prefabs are missing.
    /// </summary>
    public int NumOfAttackSkills {
        get { return _friendshipSkills.Length; }
    }
	
	public int[] AttackSkillsCooldown {
		get {return _FSAtkCd;}
		set {
			// A replacement array of the wrong length is dropped silently and the old counters
			// stay in place.
			if( value != null && value.Length != NumOfAttackSkills) {
				return;
			}
			_FSAtkCd = value;
		}
	}
    
    private CreepUnitData _creepUnitData;
    public CreepUnitData AssignedCreepUnitData {
        get { return _creepUnitData; }
    }
	
	/// <summary>
	/// Every stat except Radius adds the creep data value to the base unit's value. These getters
	/// dereference _creepUnitData, so none may be read before Init.
	/// </summary>
	public override int UnitAtk {
		get { return _creepUnitData.Atk + base.UnitAtk; }
	}
	public override int TotalAtk {
		get { return _creepUnitData.Atk + base.TotalAtk; }
	}
	public override int UnitHp {
		get { return _creepUnitData.HP + base.UnitHp; }
	}
	public override int TotalHp {
		get { return _creepUnitData.HP + base.TotalHp; }
	}
	public override int UnitRec {
		get { return _creepUnitData.Rec + base.UnitRec; }
	}
	public override int TotalRec {
		get { return _creepUnitData.Rec + base.TotalRec; }
	}
	public override float Radius {
		get { return _creepUnitData.Radius; }
	}

	public override float HalfHeight {
		// A zero HalfHeight means a round body; the height then falls back to Radius.
		get { return _creepUnitData.HalfHeight != 0f ? _creepUnitData.HalfHeight : Radius; }
	}

	/// <summary>
	/// Turns left before each attack skill fires, parallel to _friendshipSkills and
	/// _atkCdTextMeshes; zero means ready.
	/// </summary>
	private int[] _FSAtkCd;
    
    /// <summary>
    /// Kept so that IsActive can report the unit as busy until these animations finish.
    /// </summary>
    private Job _animateInJob;
    private Job _animateDeathJob;
    	
	public override bool IsActive {
		get { 
            // A stunned creep reports inactive even while a skill or animation is still running.
            if( StatusControl.Parameters.StunStack > 0) {
                return false;
            }
            for( int i = 0 ; i < _friendshipSkills.Length ; ++i) {
				if( _friendshipSkills[i].IsActive) {
					return true;
				}
			}
            if( _animateInJob != null && !_animateInJob.Completed) {
                return true;
            }
            if( _animateDeathJob != null && !_animateDeathJob.Completed) {
                return true;
            }
			return base.IsActive;
		}
	}
    
    public override int CurHp {
        get {
            return _curHp;
        }
        set {
            // While a Fester stack is present, any increase is thrown away entirely rather than
            // clamped; decreases still pass.
            if( value > _curHp && StatusControl.Parameters.FesterStack > 0) {
                return;
            }
            _curHp = value;
            // Writes are clamped to TotalHp: with TotalHp 500, setting 650 stores 500. The time
            // stamp restarts the one-second delay of the damage bar.
            _curTotalHp = TotalHp;
            if( _curHp > _curTotalHp) {
                _curHp = _curTotalHp;
            }
            _lastHpValueChangeTime = Time.time;
        }
    }

    /// <summary>
    /// Empty arrays by default, so the loops in IsActive and the cooldown methods work before
    /// InitSkillAndStatus runs.
    /// </summary>
    private PassiveSkillBase[] _passiveSkills = new PassiveSkillBase[0];
	private FriendshipSkillBase[] _friendshipSkills = new FriendshipSkillBase[0];
	public bool IsBoss {
		get { return _creepUnitData.IsBoss; }
	}
	
	public FriendshipSkillBase[] FSSkills {
		get { return _friendshipSkills; }
	}

    /// <summary>
    /// Target angle in degrees of the boss weak point. It is drawn from _weaknessAngleRandom, which
    /// is seeded from the setup seed, unit number and radius, so the same setup gives the same
    /// sequence.
    /// </summary>
    private float _weaknessAngle;
    private UnityRandom _weaknessAngleRandom;
    /// <summary>
    /// A one-shot icon override: the next speech bubble shows this sprite and then clears the
    /// field.
    /// </summary>
    public string OverrideSpeechBubbleSpriteName;
	
	public void Init( int teamIdx, int unitIdx, UnitData unitData, CreepUnitData creepUnitData) {
        // Assigned before the base Init call so the stat overrides have data to read from then on.
        _creepUnitData = creepUnitData;
        
		Init( teamIdx, unitIdx, unitData, creepUnitData.Lvl);
		
        // A circle body uses Radius for every extent. A box is Radius*2 wide, HalfHeight*2 tall
        // and 100 deep. The trigger on this object and the cast collider on _colliderCastGO get
        // identical shapes.
        if( _creepUnitData.ColliderType == CreepUnitColliderType.Circle) {
            SphereCollider creepCollider = gameObject.AddComponent<SphereCollider>();
            creepCollider.radius = creepUnitData.Radius;
            creepCollider.isTrigger = true;
            
            creepCollider = _colliderCastGO.AddComponent<SphereCollider>();
            creepCollider.radius = creepUnitData.Radius;
            _colliderCast = creepCollider;
            
            Vector3 pos = _statusDisplayRootNode.transform.localPosition;
            // The status display sits 15 units above the top edge, and the sprite parent is
            // lowered by the half-extent. With Radius 40 that gives y 55 and y -40.
            pos.y = creepUnitData.Radius + 15;
            _statusDisplayRootNode.transform.localPosition = pos;
            
            pos.x = 0f;
            pos.y = -creepUnitData.Radius;
            pos.z = 0f;
		    _spriteParentTransform.localPosition = pos;
        } else {
            BoxCollider creepCollider = gameObject.AddComponent<BoxCollider>();
            creepCollider.size = new Vector3( creepUnitData.Radius * 2, creepUnitData.HalfHeight * 2, 100);
            creepCollider.isTrigger = true;
            
            creepCollider = _colliderCastGO.AddComponent<BoxCollider>();
            creepCollider.size = new Vector3( creepUnitData.Radius * 2, creepUnitData.HalfHeight * 2, 100);
            _colliderCast = creepCollider;
            
            Vector3 pos = _statusDisplayRootNode.transform.localPosition;
            pos.y = creepUnitData.HalfHeight + 15;
            _statusDisplayRootNode.transform.localPosition = pos;
            
            pos.x = 0f;
            pos.y = -creepUnitData.HalfHeight;
            pos.z = 0f;
            _spriteParentTransform.localPosition = pos;
        }
        
        _statusDisplayRootNode.SetActive(false);

        tk2dSpriteCollectionData col = null;
        // Bosses and UsePortrait creeps use the portrait collection. If the lookup returns null,
        // the sprites are set by name within their current collection.
        if( _creepUnitData.IsBoss || _creepUnitData.UsePortrait) {
            col = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit( creepUnitData.UnitNum);
        } else {
            col = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetCreepSpriteCollectionByUnit( creepUnitData.UnitNum);
        }
        if( col != null) {
            _sprite.SetSprite( col, creepUnitData.UnitNum.ToString());
            _shadow.SetSprite( col, creepUnitData.UnitNum.ToString());
        } else {
		    _sprite.SetSprite( creepUnitData.UnitNum.ToString());
		    _shadow.SetSprite( creepUnitData.UnitNum.ToString());
        }

        // The second untrimmed bounds entry is used as the sprite's size. With SpriteRadius 60 and
        // a width of 200 the scale is 0.6, and the shadow becomes 0.72 wide by 0.21 tall.
        Vector3 spriteBounds = _sprite.CurrentSprite.untrimmedBoundsData[1];
        float scaleTo = (creepUnitData.SpriteRadius) / (spriteBounds.x / 2.0f);
		_sprite.scale = new Vector2( scaleTo, scaleTo);
		_shadow.scale = new Vector2( scaleTo * 1.2f, scaleTo * 0.35f);

        // The shadow sits 7% beyond the bottom edge.
        _shadow.transform.localPosition = new Vector3(0, -creepUnitData.HalfHeight * 1.07f, _shadow.transform.localPosition.z);
        
        _speechBubbleGO.SetActive(false);
        if( _creepUnitData.ColliderType == CreepUnitColliderType.Circle) {
            _speechBubbleTransform.localPosition = new Vector3(_creepUnitData.Radius / 2, _creepUnitData.Radius / 2, _speechBubbleTransform.localPosition.z);
        } else {
            _speechBubbleTransform.localPosition = new Vector3(_creepUnitData.Radius / 2, _creepUnitData.HalfHeight / 2, _speechBubbleTransform.localPosition.z);
        }

        if( _creepUnitData.HFlip) {
            _sprite.FlipX = true;
            _shadow.FlipX = true;
        }

        // Only bosses get a weak point. The rotation coroutine runs for the object's whole
        // lifetime.
        if( _creepUnitData.IsBoss) {
            _weaknessAngleRandom = new UnityRandom( CoreGameManager.Setup.RandomSeed + _creepUnitData.UnitNum + (int)_creepUnitData.Radius);
            _weaknessAngle = _weaknessAngleRandom.Range( 0.0f, 360.0f);
            StartCoroutine( RotateWeaknessAngleCoroutine());
        } else {
            _weakPointRootGO.SetActive( false);
        }
        
        // The HP bar is the body width plus 30, shifted left by half its width to centre it, and
        // placed 15 below the bottom. With Radius 40 it is 110 wide at x -55.
        float width = _creepUnitData.Radius * 2 + 30;
        _hpBar.SetWidth( width);
		_hpDamageBar.SetWidthFill( _hpBar.slicedSpriteBar.dimensions.x);
        _hpDamageBar.Value = 0;
        
        Vector3 pos2 = _hpBar.transform.localPosition;
        pos2.x = -width / 2f;
        pos2.y = -HalfHeight - 15f;
        _hpBar.transform.localPosition = pos2;
        
        // The capture counter is static and shared by all creeps, so it is reset once at wave 0,
        // when a stage starts.
        if( SolvaraMonoSingleton<CoreGameManager>.Instance.WaveNumber == 0) {
            _totalCapturesThisStage = 0;
        }
    }

    /// <summary>
    /// Call after Init. Null FS entries are skipped and prefabs that fail to load are logged. The
    /// first wait is Cd plus InitialAddCd, so Cd 3 with an add of 1 means four turns.
    /// </summary>
    public void InitSkillAndStatus( bool animateIn = true) {
		int numOfSkills = _creepUnitData.FS == null ? 0 : _creepUnitData.FS.Length;
		List<FriendshipSkillBase> friendshipSkills = new List<FriendshipSkillBase>(numOfSkills);
		List<int> FSAtkCd = new List<int>(numOfSkills);
		for( int i = 0 ; i < numOfSkills ; ++i) {
			CreepUnitFSData fs = null;
			fs = _creepUnitData.FS[i];
			if( fs == null) {
				continue;
			}
			Object skillPrefab = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.LoadSkill( SkillType.fs, fs.Name);
			if( skillPrefab) {
				FriendshipSkillBase skill = Object.Instantiate( skillPrefab) as FriendshipSkillBase;
                skill.name = skillPrefab.name;
				skill.Init( this, fs.Lvl);
				friendshipSkills.Add( skill);
				FSAtkCd.Add( fs.Cd + _creepUnitData.InitialAddCd);
			} else {
				Debug.LogError( "fs/" + fs.Name + " not found!");
			}
		}
		_friendshipSkills = friendshipSkills.ToArray();
		_FSAtkCd = FSAtkCd.ToArray();

		// With no attack skills the template label is hidden. Otherwise each clone is parented
		// here and grows by a quarter of the template scale per index, so index 1 is 1.25x and
		// index 2 is 1.5x.
		_atkCdTextMeshes = new tk2dTextMesh[_friendshipSkills.Length];
		if( _friendshipSkills.Length == 0) {
            _atkCdTextMeshTemplate.gameObject.SetActive(false);
		} else {
			_atkCdTextMeshes[0] = _atkCdTextMeshTemplate;
		}
		for( int i = 1 ; i < _friendshipSkills.Length ; ++i) {
			_atkCdTextMeshes[i] = Object.Instantiate( _atkCdTextMeshTemplate) as tk2dTextMesh;
			_atkCdTextMeshes[i].transform.parent = transform;
			_atkCdTextMeshes[i].scale = _atkCdTextMeshes[i].scale + ( (_atkCdTextMeshes[i].scale / 4) * i);
		}

		// The larger half-extent, truncated to an int, sets how far the labels sit from the
		// centre.
		int scale = (int)Mathf.Max( _creepUnitData.Radius, _creepUnitData.HalfHeight);
        for( int i = 0 ; i < _friendshipSkills.Length ; ++i) {
			_atkCdTextMeshes[i].transform.localPosition = AtkCdTextMeshPosNormalised[i] * scale * AtkCdTextMeshDistFromCenter[i] + new Vector3( 0f, 0f, -11f);
		}

		UpdateAtkCdDisplay();
		
		int numOfPassives = _creepUnitData.Passives == null ? 0 :  _creepUnitData.Passives.Length;
		List<PassiveSkillBase> passiveSkills = new List<PassiveSkillBase>(numOfPassives);
		for( int i = 0 ; i < numOfPassives ; ++i) {
			CreepUnitPassiveData ps = _creepUnitData.Passives[i];
			if( ps == null) {
				continue;
			}
			Object skillPrefab = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.LoadSkill( SkillType.ps, ps.Name);
			if( skillPrefab) {
				PassiveSkillBase skill = Object.Instantiate( skillPrefab) as PassiveSkillBase;
                skill.name = skillPrefab.name;
				skill.Init( this, ps.Lvl);
                passiveSkills.Add( skill);
			}
		}
        
        // Passives are only taken when none exist yet, so a second call keeps the first set and
        // leaves the new instances unused.
        if( _passiveSkills == null || _passiveSkills.Length <= 0) {
            _passiveSkills = passiveSkills.ToArray();
        }
        
		// Max with 1 guarantees at least one HP even when TotalHp is zero or negative. The Fester
		// rule in the setter still applies here.
		CurHp = Mathf.Max( TotalHp, 1); // seter will force curhp to not exceed tothp
        
        // Passing false skips the entry animation, so the collider is not switched off and on.
        if( animateIn) {
            _animateInJob = AnimateIntoPlay();
        }
	}
	
	public bool ReduceAtkCd() {
        // A stun freezes every counter for this turn.
        if( _statusController.Parameters.StunStack > 0) {
            return false;
        }
		bool hasAtk = false;
		for( int i = NumOfAttackSkills - 1 ; i >= 0; --i ) {
			// Each counter drops by one and is floored at zero; for example [1, 3] becomes [0, 2]
			// and returns true.
			_FSAtkCd[i] = Mathf.Max( _FSAtkCd[i] -= 1, 0);
			if( _FSAtkCd[i] == 0) {
				hasAtk = true;
			}
		}
		UpdateAtkCdDisplay();
		
		return hasAtk;
	}
	
	public void IncreaseAtkCd( int numOfTurns, int skillNum) {
		// If the skill is already ready it fires first, which resets its counter, before the turns
		// are added. A negative numOfTurns that lands exactly on zero fires the ready skills at
		// once; for example, 2 plus -2 fires.
		if( _FSAtkCd[skillNum] == 0) {
			ExecuteCreepAtksIfAny();
		}
		_FSAtkCd[skillNum] += numOfTurns;
		UpdateAtkCdDisplay();
		if( _FSAtkCd[skillNum] == 0) {
			ExecuteCreepAtksIfAny();
		}
	}
	
	/// <summary>
	/// Only reads the counters; it does not check for stun the way the execute path does.
	/// </summary>
	public bool HasAtkRdy() {
		for( int i = 0 ; i < NumOfAttackSkills; ++i) {
			if( _FSAtkCd[i] == 0) {
				return true;
			}
		}
		return false;
	}
	
	public bool ExecuteCreepAtksIfAny( bool bruteforce = false, int skillIdx = 0) {
        // A stunned or dead creep returns before anything runs, so no speech bubble is shown
        // either.
        if( _statusController.Parameters.StunStack > 0) {
            return false;
        }
        if( _curHp <= 0 ) {
            return false;
        }
		// Bruteforce fires the given skill at once whatever its counter, then resets it to the
		// skill's Cd.
		if( bruteforce) {
			_friendshipSkills[skillIdx].Activate();
			_FSAtkCd[skillIdx] = _creepUnitData.FS[skillIdx].Cd;
			UpdateAtkCdDisplay();
		}

		bool hasAtk = false;
        int lastAttackLvl = 0;
        float nextAttackDelay = 0;
		// The first ready skill fires now and each later one is queued at the running sum of
		// delays. If skills 0 and 2 are ready and skill 0 has a 0.5 delay, skill 2 fires 0.5 s
		// later. A zero delay lets the next ready skill fire immediately as well.
		for( int i = 0 ; i < NumOfAttackSkills; ++i) {
			if( _FSAtkCd[i] == 0) {
                if( nextAttackDelay <= 0f) {
                    _friendshipSkills[i].Activate();
                    _FSAtkCd[i] = _creepUnitData.FS[i].Cd;
                    hasAtk = true;
                    // Ends as the index of the last ready skill, which chooses the bubble icon.
                    lastAttackLvl = i;
                    nextAttackDelay += _friendshipSkills[i].CreepNextAttackInSameTurnTimeDelay;
                } else {
                    lastAttackLvl = i;
                    SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator( DelayedAttackCoroutine( i, nextAttackDelay));
                    nextAttackDelay += _friendshipSkills[i].CreepNextAttackInSameTurnTimeDelay;
                }
			}
		}

        // The boss weak point moves only when at least one skill fired immediately this call.
        if( _creepUnitData.IsBoss && hasAtk) {
            _weaknessAngle = _weaknessAngleRandom.Range( 0.0f, 360.0f);
        }

		if( hasAtk) {
			UpdateAtkCdDisplay();
		}

        StartCoroutine( AnimateSpeechBubbleCoroutine( hasAtk, lastAttackLvl));

        return hasAtk;
	}

    /// <summary>
    /// Adds Time.fixedDeltaTime on each resume until the delay passes. The counter stays at zero
    /// meanwhile, so HasAtkRdy reports true until the skill fires.
    /// </summary>
    private IEnumerator DelayedAttackCoroutine( int skillIdx, float delay) {
        float t = 0;
        while( t < delay) {
            t += Time.fixedDeltaTime;
            yield return null;
        }

        // so that we don't randomly cast one additional spell when curCd is not 0 or greater than 1
        if( _FSAtkCd[skillIdx] > 0) {
            yield break;
        }  
        _friendshipSkills[skillIdx].Activate();
        _FSAtkCd[skillIdx] = _creepUnitData.FS[skillIdx].Cd;
        UpdateAtkCdDisplay();
    }

	public void UpdateAtkCdDisplay() {
		for( int i = 0 ; i < NumOfAttackSkills; ++i) {
			_atkCdTextMeshes[i].text = _FSAtkCd[i].ToString();
		}
	}

    /// <summary>
    /// Looked up by name on the first bubble shown and then reused by every creep.
    /// </summary>
    private static int _atk1SpeechBubbleSpriteId = -1;
    private static int _atk2SpeechBubbleSpriteId = -1;
    private static int _atk3SpeechBubbleSpriteId = -1;
    private static int _angrySpeechBubbleSpriteId = -1;
    /// <summary>
    /// An attack index of 0, 1, or 2 and up chooses between three attack icons; no attack shows the
    /// angry icon. The bubble fades in and scales up over 0.7 s, fades out over the next second,
    /// then hides and completes the 2 s rotation tween early.
    /// </summary>
    private IEnumerator AnimateSpeechBubbleCoroutine( bool hasAtk, int atkLvl) {
        if( _atk1SpeechBubbleSpriteId < 0) {
            _atk1SpeechBubbleSpriteId = _speechBubbleContentSprite.GetSpriteIdByName("speechBubbleIconExclaimation");
            _atk2SpeechBubbleSpriteId = _speechBubbleContentSprite.GetSpriteIdByName("speechBubbleAngryFace");
            _atk3SpeechBubbleSpriteId = _speechBubbleContentSprite.GetSpriteIdByName("speechBubbleSkull");
            _angrySpeechBubbleSpriteId = _speechBubbleContentSprite.GetSpriteIdByName("speechBubbleIconAngry");
        }
        if( hasAtk) {
            if( atkLvl == 0) {
                _speechBubbleContentSprite.SetSprite( _atk1SpeechBubbleSpriteId);
            } else if( atkLvl == 1) {
                _speechBubbleContentSprite.SetSprite( _atk2SpeechBubbleSpriteId);
            } else {
                _speechBubbleContentSprite.SetSprite( _atk3SpeechBubbleSpriteId);
            }
        } else {
            _speechBubbleContentSprite.SetSprite( _angrySpeechBubbleSpriteId);
        }
        
        if( !string.IsNullOrEmpty(OverrideSpeechBubbleSpriteName)) {
            _speechBubbleContentSprite.SetSprite( OverrideSpeechBubbleSpriteName);
            OverrideSpeechBubbleSpriteName = null;
        }
        
        _speechBubbleGO.SetActive(true);
        _speechBubbleTransform.localScale = Vector3.zero;
        _speechBubbleTransform.localRotation = Quaternion.identity;
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively( _speechBubbleGO, 0.0f, 1f, null, 0f, true, EaseType.Linear);
        Go.to( _speechBubbleTransform, 0.7f, new TweenConfig().scale( Vector3.one).setEaseType( EaseType.ElasticOut));
        Tween t = Go.to( _speechBubbleTransform, 2.0f, new TweenConfig().localRotation( new Vector3(0f, 0f, 40f)).setEaseType( EaseType.Punch));
        
        yield return new WaitForSeconds(0.7f);
        
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively( _speechBubbleGO, 1f, 0f, null, 0f, true, EaseType.Linear);
        
        yield return new WaitForSeconds(1f);
        
        _speechBubbleGO.SetActive(false);
        t.complete();
    }

    /// <summary>
    /// A circle gives the rim point toward position in the XY plane; a creep at (0, 0) with Radius
    /// 40 and position (100, 0) returns (40, 0). A box uses the trigger collider's axis-aligned
    /// bounds.
    /// </summary>
    public Vector2 GetClosestPointOnBounds( Vector3 position) {
        if( _creepUnitData.ColliderType == CreepUnitColliderType.Circle) {
            return ((Vector2)( position - transform.position)).normalized * _creepUnitData.Radius + (Vector2)transform.position;
        } else {
            return collider.ClosestPointOnBounds(position);
        }
    }
    
	public override void TakeDamage(DamageObject damage) {
        int hpBefore = CurHp;
        
        if( _creepUnitData.IsBoss) {
            // The hit angle is measured from the creep to the hit position. Within 15 degrees of
            // the weak point, half the original damage is added, so 120 adds 60. A weak point at
            // 30 degrees and a hit at 40 qualifies.
            Vector2 directDmgAngle = damage.WorldPos;
            directDmgAngle.x -= transform.position.x;
            directDmgAngle.y -= transform.position.y;

            float damageHitAngle = Mathf.Atan2(directDmgAngle.y, directDmgAngle.x) * Mathf.Rad2Deg;

            if( Mathf.Abs( Mathf.DeltaAngle(_weaknessAngle, damageHitAngle)) < 15.0f) {
                damage.AdditionalDmg += Mathf.RoundToInt(damage.OriginalDmg * 0.50f);
                // The toast only appears if the creep was alive before this hit.
                if( CurHp > 0) {
                    SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast( damage.WorldPos, "WEAKNESS", SolvaraColor.Weakness1, SolvaraColor.Weakness2, 0.75f);
                }
            }
        }

        base.TakeDamage( damage);
		// Only the hit that crosses from positive HP to zero or below, and only once, runs the
		// death logic. The object is destroyed when the death job completes.
		if( hpBefore > 0 && CurHp <= 0 && !_processedDeath) {
            _processedDeath = true;
			ProcessCreepDeath( damage);
			_animateDeathJob = AnimateDeath( true);
			_animateDeathJob.jobComplete += (obj) => {
                Object.Destroy( this.gameObject);
			};
		}
	}
    
    /// <summary>
    /// Skips ProcessCreepDeath, so no experience, drops, captures or records are given and no sound
    /// plays. OnDeath and ReportCreepDeath still fire.
    /// </summary>
    public void KillWithoutReward() {
        _animateDeathJob = AnimateDeath(false);
        _animateDeathJob.jobComplete += (obj) => {
            Object.Destroy( this.gameObject);
        };
        if( OnDeath != null) {
            OnDeath( this);
        }
        SolvaraMonoSingleton<CoreGameManager>.Instance.ReportCreepDeath( this);
    }
    
    /// <summary>
    /// Switches off the collider and labels, then flies 1200 units up while fading over one second.
    /// It reports as a death, with no rewards.
    /// </summary>
    public void Escape() {
        if( _hitTween != null && _hitTween.state == Tween.TweenState.Running) {
            _hitTween.complete();
        }

		for( int i = 0 ; i < _atkCdTextMeshes.Length ; ++i) {
			_atkCdTextMeshes[i].gameObject.SetActive( false);
		}

        this.collider.enabled = false;

        _hpBar.gameObject.SetActive(false);
		for( int i = 0 ; i < _atkCdTextMeshes.Length ; ++i) {
			_atkCdTextMeshes[i].gameObject.SetActive(false);
		}
		Go.to( transform, 1.0f, new TweenConfig().localPosition( new Vector3(0f, 1200f, 0f), true).setEaseType( EaseType.QuadIn));
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively( gameObject, 1.0f, 0f, null, 0f, true, EaseType.QuadIn);
		
        // Stored as the death job, so IsActive stays true until the retreat coroutine destroys the
        // object.
        _animateDeathJob = Job.Make( AnimateRetreatCoroutine());
        if( OnDeath != null) {
            OnDeath( this);
        }
        SolvaraMonoSingleton<CoreGameManager>.Instance.ReportCreepDeath( this);
    }

    private IEnumerator AnimateRetreatCoroutine() {
		float t = 0f;
		// Counts fixed steps until just over one second has passed.
		while( t <= 1f){
			yield return Utility.WaitForFixedUpdate;
			t += Time.fixedDeltaTime;
		}
        Object.Destroy(this.gameObject);
    }

    protected Job AnimateIntoPlay() {
        return Job.Make( AnimateIntoPlayCoroutine());
    }

    /// <summary>
    /// The collider and status icons stay off while the sprite drops in from 1600 above and the
    /// bars, shadow, labels and boss marker fade in.
    /// </summary>
    private IEnumerator AnimateIntoPlayCoroutine() {
        this.collider.enabled = false;
        _displayStatuses = false;
        Go.from( _spriteParentTransform, 1.0f, new TweenConfig().localPosition( new Vector3(0f, 1600f, 0f), true).setEaseType( EaseType.QuadIn));
        
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively( _hpBar.gameObject, 1,0, 1.0f, null, 0.5f, true, EaseType.Linear);
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively( _shadow.gameObject, 1,0, _shadow.color.a, null, 0.50f, true, EaseType.Linear);
        Go.from( _shadow, 1.0f, new TweenConfig().addTweenProperty( new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty( Vector3.zero)).setEaseType( EaseType.QuadIn));
        for( int i = 0 ; i < _atkCdTextMeshes.Length ; ++i) {
            SolvaraGoKit.TweenTk2dInstancesAlphaRecursively( _atkCdTextMeshes[i].gameObject, 1,0, 1.0f, null, 0.50f, true, EaseType.Linear);
        }
        if( _creepUnitData.IsBoss) {
            SolvaraGoKit.TweenTk2dInstancesAlphaRecursively( _weakPointRootGO, 1,0, 0.9f, null, 0.5f, true, EaseType.Linear);
        }
        yield return new WaitForSeconds(0.95f);

        if( this.transform == null) {
            yield break;
        }
        
        // A squash bounce: 1.25x wider and 0.75x taller over 0.15 s, then back over the next 0.15
        // s.
        Vector3 spriteScale = _sprite.scale;
        Vector3 bounceScale = spriteScale;
        bounceScale.x *= 1.25f;
        bounceScale.y *= 0.75f;
		Go.to( _sprite, 0.15f, new TweenConfig().addTweenProperty( new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty( bounceScale)).setEaseType( EaseType.CubicIn));
		Go.to( _sprite, 0.15f, new TweenConfig().addTweenProperty( new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty( spriteScale)).setEaseType( EaseType.CubicOut).setDelay(0.15f));
        
		if( _animateIntoPlayParticlePrefab != null) {
			GameObject go = ObjectPoolManager.InstantiateGO( _animateIntoPlayParticlePrefab.gameObject, transform.position + Vector3.forward, Quaternion.identity);
			PooledAnimationEffect efx = go.GetComponent<PooledAnimationEffect>();
			efx.Activate();
		}

        // Hits and status icons are only enabled once the landing has played.
        _displayStatuses = true;
        this.collider.enabled = true;
        if( this.rigidbody) {
            this.rigidbody.WakeUp();
        }
    }

    protected Job AnimateDeath( bool playSfx = true) {
        // Any running hit tween is forced to its end first. Bosses get the longer shake-and-fade
        // death.
        if( _hitTween != null && _hitTween.state == Tween.TweenState.Running) {
            _hitTween.complete();
        }

        Job job;
        if( !_creepUnitData.IsBoss) {
            job = Job.Make( AnimateDeathCoroutine( playSfx));
        } else {
            job = Job.Make( AnimateBossDeathCoroutine( playSfx));
        }
		return job;
    }
	
    /// <summary>
    /// The sprite stretches thin and tall over 0.25 s, then the collider switches off and it
    /// flattens wide while fading over 0.35 s.
    /// </summary>
    private IEnumerator AnimateDeathCoroutine( bool playSfx) {
        if( playSfx) {
            tk2dUIAudioManager.Instance.Play( _deathSfx);
        }
        _hpBar.gameObject.SetActive(false);
        for( int i = 0 ; i < _atkCdTextMeshes.Length ; ++i) {
            _atkCdTextMeshes[i].gameObject.SetActive(false);
        }

		if( _animateDeathParticlePrefab != null) {
			GameObject go = ObjectPoolManager.InstantiateGO( _animateDeathParticlePrefab.gameObject, transform.position + Vector3.forward, Quaternion.identity);
			PooledAnimationEffect efx = go.GetComponent<PooledAnimationEffect>();
			efx.Activate();
		}
		
		Go.to( _spriteParentTransform, 0.25f, new TweenConfig().scale( new Vector3(0.1f, 2.0f, 1.0f)).setEaseType( EaseType.QuadIn));
		float t = 0f;
		while( t <= 0.25f){
			yield return Utility.WaitForFixedUpdate;
			t += Time.fixedDeltaTime;
		}

        // Guards against the object already being destroyed during the wait.
        if( this) {
            this.collider.enabled = false;
        }
		Go.to( _spriteParentTransform, 0.35f, new TweenConfig().scale( new Vector3(1.5f, 0.1f, 1.0f)).setEaseType( EaseType.QuadOut));
        SolvaraGoKit.TweenTk2dInstancesRecursively( _sprite.gameObject, 0.35f, SolvaraColor.Transparent, null, 0.0f, true, EaseType.Linear);
		yield return new WaitForSeconds(0.35f);
    }
    
    /// <summary>
    /// Starts the slow-motion effect, hides the bars and marker, and shakes and fades the sprite
    /// and shadow over 2.5 s.
    /// </summary>
    private IEnumerator AnimateBossDeathCoroutine( bool playSfx) {
        if( playSfx) {
            tk2dUIAudioManager.Instance.Play( _bossDeathSfx);
        }
        
        SolvaraMonoSingleton<UIToastController>.Instance.BossDeathSlowMotion();

        _hpBar.gameObject.SetActive( false);
        for( int i = 0 ; i < _atkCdTextMeshes.Length ; ++i) {
            _atkCdTextMeshes[i].gameObject.SetActive( false);
        }

        if( _creepUnitData.IsBoss) {
            _weakPointRootGO.SetActive( false);
        }

        Go.to( _spriteParentTransform, 2.5f, new TweenConfig().shake( new Vector3( 20f, 20f), ShakeType.Position));
        SolvaraGoKit.TweenTk2dInstancesRecursively( _sprite.gameObject, 2.5f, SolvaraColor.Transparent, null, 0.0f, true, EaseType.Linear);
        SolvaraGoKit.TweenTk2dInstancesRecursively( _shadow.gameObject, 2.5f, SolvaraColor.Transparent, null, 0.0f, true, EaseType.Linear);

        yield return new WaitForSeconds(2.5f);
    }

    /// <summary>
    /// Runs until the object is destroyed. Each frame the target is wrapped into (-180, 180] and
    /// curAngle eases toward it by a fraction of 3 times deltaTime.
    /// </summary>
    private IEnumerator RotateWeaknessAngleCoroutine() {
        float curAngle = _weaknessAngle;
        Vector3 buf = Vector3.zero;
        Vector3 targetIndicatorPos = _colliderCast.ClosestPointOnBounds( transform.position + new Vector3( Mathf.Cos( curAngle), Mathf.Sin( curAngle), 0) * Mathf.Max( _creepUnitData.Radius, _creepUnitData.HalfHeight));
        float floatingOffset = 0f;
        while( this) {
            if( _weaknessAngle > 180f) {
                _weaknessAngle -= 360;
            } else if( _weaknessAngle <= -180f) {
                _weaknessAngle += 360;
            }

            curAngle = Mathf.Lerp( curAngle, _weaknessAngle, Time.deltaTime * 3);
            buf.x = Mathf.Cos( curAngle * Mathf.Deg2Rad);
            buf.y = Mathf.Sin( curAngle * Mathf.Deg2Rad);
            buf.z = 0f;
            floatingOffset = Mathf.Sin( Time.timeSinceLevelLoad * 6) * 5.0f;
            // The marker goes to the closest point on the cast collider's bounds toward the angle,
            // then 50 plus or minus 5 units further out. A round body of Radius 40 at the origin
            // with an angle of 90 puts it near y 90.
            targetIndicatorPos = _colliderCast.ClosestPointOnBounds( transform.position + buf * Mathf.Max( _creepUnitData.Radius, _creepUnitData.HalfHeight));
            targetIndicatorPos.x += buf.x * (50 + floatingOffset);
            targetIndicatorPos.y += buf.y * (50 + floatingOffset);
            targetIndicatorPos.z = _weakPointRootTransform.position.z;
            _weakPointRootTransform.position = targetIndicatorPos;
            // Subtracting 180 points the arrow back at the creep.
            _weakPointArrowRotationTransform.localRotation = Quaternion.Euler( 0f, 0f, curAngle - 180.0f);
            yield return null;
        }
    }

    /// <summary>
    /// Set before ProcessCreepDeath so a later hit cannot grant rewards again.
    /// </summary>
    private bool _processedDeath = false;
	private void ProcessCreepDeath( DamageObject killHit) {
        if( IsBoss) {
            bool isOtherBossAlive = false;
            // Killing a boss while any other living boss remains does nothing extra. The last boss
            // removes every other remaining creep with KillWithoutReward.
            List<CreepUnit> creeps = SolvaraMonoSingleton<CoreGameManager>.Instance.CreepUnits;
            // Destroyed or missing entries test false and are skipped.
            for( int i = 0 ; i < creeps.Count ; ++i) {
                if( !creeps[i]) {
                    continue;
                }
                if( creeps[i].IsBoss && creeps[i] != this) {
                    isOtherBossAlive = true;
                }
            }
            if( !isOtherBossAlive) {
                for( int i = 0 ; i < creeps.Count ; ++i) {
                    if( creeps[i] && creeps[i] != this) {
                        creeps[i].KillWithoutReward();
                    }
                }
            }
        }

        // Experience is KillExp times a random factor from 0.8 to 1.2, floored, so 100 gives 80 to
        // 120.
        CoreGameManager.Earnings.PlayerExpEarned += Mathf.FloorToInt( AssignedCreepUnitData.KillExp * UnityEngine.Random.Range( 0.8f, 1.2f));

        if( _creepUnitData.KillGem > 0) {
            float gemChance = UnityEngine.Random.Range( 0f, 1f);
            if( gemChance < _creepUnitData.GemChance) {
                // Gems per stage are capped at three. KillGem 2 rolls 1 or 2; with 2 already
                // earned at most 1 is added, and with 3 earned nothing happens.
                int numToAdd = Mathf.Min( UnityEngine.Random.Range( 0, _creepUnitData.KillGem) + 1, 3 - CoreGameManager.Earnings.GemsEarned);
                if( numToAdd > 0) {
                    SolvaraMonoSingleton<CoreGameManager>.Instance.AddGems( numToAdd);
                    StartCoroutine( DropCurrencyCoroutine( numToAdd, CurrencyDropEffect.CurrencyType.Gem));
                }
            }
        }
        
        // Coins are a fixed amount granted on a single chance roll.
        if( _creepUnitData.KillBonusCoin > 0) {
            float coinChance = UnityEngine.Random.Range( 0f, 1f);
            if( coinChance < _creepUnitData.BonusCoinChance) {
                SolvaraMonoSingleton<CoreGameManager>.Instance.AddCoins( _creepUnitData.KillBonusCoin);
                StartCoroutine( DropCurrencyCoroutine( _creepUnitData.KillBonusCoin, CurrencyDropEffect.CurrencyType.Coin));
            }
        }
        
        int captureUnitNum = 0;
        if( AssignedCreepUnitData.CaptureData != null) {
            float totalChance = 0f;
            for( int i = 0 ; i < AssignedCreepUnitData.CaptureData.Length ; ++i) {
                totalChance += AssignedCreepUnitData.CaptureData[i].Chance;
            }
            // The roll spans at least 0 to 1. If the chances add up to less than one, the
            // remainder means no capture: chances 0.1 and 0.2 with a roll of 0.5 capture nothing,
            // while 0.25 captures the second unit.
            float outcome = UnityEngine.Random.Range( 0f, Mathf.Max(1f,totalChance));
            
            if( CoreGameManager.Setup.GameMode == GameModeEnum.Coop && !IsBoss) {
                // nerfed capture probability for coop
                outcome /= 1.5f;
            }
            // This walks a cumulative table by subtracting each missed chance. The loop stops on
            // the first match.
            for( int i = 0 ; i < AssignedCreepUnitData.CaptureData.Length ; ++i) {
                if( outcome < AssignedCreepUnitData.CaptureData[i].Chance) {
                    captureUnitNum = AssignedCreepUnitData.CaptureData[i].UnitNum;
                    break;
                } else {
                    outcome -= AssignedCreepUnitData.CaptureData[i].Chance;
                }
            }
            
            if( captureUnitNum > 0) {
                UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData( captureUnitNum);
                UserUnitData userUnitData = new UserUnitData();
                userUnitData.UnitNum = captureUnitNum;
                // The integer range excludes its maximum, so the level is 1 up to the smallest of
                // Lvl, 10 and MaxLvl - 1. Lvl 5 with MaxLvl 50 gives 1 to 5, and the attribute is
                // one of the first five values.
                userUnitData.SetExpToLvl( UnityEngine.Random.Range( 1, Mathf.Min( AssignedCreepUnitData.Lvl + 1, 11, unitData.MaxLvl)), unitData.ExpCurve, unitData.MaxLvl);
                userUnitData.AttrType = (AttributeTypeEnum)UnityEngine.Random.Range( 0, 5);
                SolvaraMonoSingleton<CoreGameManager>.Instance.AddCapturedUnit(userUnitData);
                
                Vector3 capturePos = transform.position;
                capturePos.z = -10;
                CaptureUnitEffect captureEfx = ObjectPoolManager.InstantiateGO( _captureUnitEffectPrefab.gameObject, capturePos, Quaternion.identity).GetComponent<CaptureUnitEffect>();
                captureEfx.Activate( unitData.Rarity, _creepUnitData.ColliderType == CreepUnitColliderType.Circle ? _creepUnitData.Radius : _creepUnitData.HalfHeight);
                
                // The static counters are shared across creeps; the user's best-turn and
                // best-stage records rise when they are beaten.
                ++_totalCapturesThisTurn;
                if(_totalCapturesThisTurn > SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneTurnMostUnitsCaptured) {
                    SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneTurnMostUnitsCaptured = _totalCapturesThisTurn;
                }
                ++_totalCapturesThisStage;
                if(_totalCapturesThisStage > SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneStageMostUnitsCaptured) {
                    SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneStageMostUnitsCaptured = _totalCapturesThisStage;
                }

                SolvaraMonoSingleton<CoreGameMissionsController>.Instance.ReportUnitCapture( this);
            }
        }
        
        // Keyed on configured drops, not on a successful roll, so the sound plays even when the
        // gem and coin rolls missed.
        if( captureUnitNum > 0 || _creepUnitData.KillGem > 0 || _creepUnitData.KillBonusCoin > 0) {
            tk2dUIAudioManager.Instance.Play( _itemDropSfx);
        }
        
        // Observers, the game manager, missions and persistent records are notified in that order.
        // Nature units count toward the grass tally.
        if( OnDeath != null) {
		    OnDeath( this);
        }
        SolvaraMonoSingleton<CoreGameManager>.Instance.ReportCreepDeath( this);
        SolvaraMonoSingleton<CoreGameMissionsController>.Instance.ReportUnitDeath( this);
        SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.TotalUnitsDefeated++;
        if( _unitData.Elem == ElementEnum.Dark) {
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.DarkUnitsDefeated++;
        } else if( _unitData.Elem == ElementEnum.Light) {
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.LightUnitsDefeated++;
        } else if( _unitData.Elem == ElementEnum.Fire) {
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.FireUnitsDefeated++;
        } else if( _unitData.Elem == ElementEnum.Water) {
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.WaterUnitsDefeated++;
        } else if( _unitData.Elem == ElementEnum.Nature) {
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.GrassUnitsDefeated++;
        }
    }

    /// <summary>
    /// Static, so every creep adds to the same totals.
    /// </summary>
    private static int _totalCapturesThisTurn = 0;
    private static int _totalCapturesThisStage = 0;

    void Update() {
        // Each frame closes a share of 3 times deltaTime of the gap. From 100 toward 50 with
        // deltaTime 0.1 the value becomes 85, shown as 85 over the cached total.
        _hpRolledToValue = Mathf.Lerp( _hpRolledToValue, (float)_curHp, Time.deltaTime * 3f);
        _hpBar.Value = _hpRolledToValue / _curTotalHp;

        if( Time.time - _lastHpValueChangeTime > 1.0f) {
            _hpDamageRollToValue = Mathf.Lerp( _hpDamageRollToValue, (float)_curHp, Time.deltaTime * 3f);
            _hpDamageBar.Value = _hpDamageRollToValue / _curTotalHp;
        }

		for( int i = 0 ; i < _FSAtkCd.Length ;++i) {
            // Labels still fading are left alone. Above 2 the label is white; at 2 it pulses
            // between orange and white; at 1 or 0 it pulses faster between red and white. _unitIdx
            // offsets the phase so creeps pulse out of step.
            if( _atkCdTextMeshes[i].color.a < 1f) {
                continue;
            }
			if( _FSAtkCd[i] > 2) {
				if( _atkCdTextMeshes[i].color != Color.white) {
					_atkCdTextMeshes[i].color = Color.white;
				}
			} else if( _FSAtkCd[i] > 1) {
				float grad = (Mathf.Sin( Time.realtimeSinceStartup * 6.0f + _unitIdx) + 1.0f) / 2.0f;
				_atkCdTextMeshes[i].color = new Color( 1, grad / 2 + 0.5f, grad, 1);
			} else {
				float grad = (Mathf.Sin( Time.realtimeSinceStartup * 8.0f + _unitIdx) + 1.0f) / 2.0f;
				_atkCdTextMeshes[i].color = new Color( 1, grad, grad, 1);
			}
		}
    }
}
