/*
 * Summons minions for a creep team. Init collects the current wave's non-boss creep data as
 * candidates. It also hooks the death of every team unit, including ones spawned later, to record
 * their local positions as spawn spots. Activate schedules ActivateFixedUpdate on the fixed-update
 * controller. That method picks one or two candidates, copies their stats, places them on a
 * recorded spot or a free random one, and instantiates them. IsActive stays true while it runs.
 */
using I2.Loc;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SummonMinionFS : FriendshipSkillBase
{
    private UnityRandom _random;
    /// <summary>
    /// Backs IsActive. Set at the start of ActivateFixedUpdate and cleared when it ends or gives up
    /// on finding a spot.
    /// </summary>
    private bool _isActive;
    public int MaxCreepPerWave = 10;
    /// <summary>
    /// Local positions of dead team units, used first-in first-out before any random search.
    /// </summary>
    private List<Vector3> _spawnablePositions = new List<Vector3>();
    private List<CreepUnitData> _summonableMinions = new List<CreepUnitData>();

    public override string GetDescription(int skillLvl)
    {
        return "Summons minions to its aid.";
    }

    public override bool IsActive
    {
        get
        {
            return _isActive;
        }
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        _random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

        // Candidates come from the wave data by index. Bosses are skipped, and so is the entry
        // whose index equals this unit's UnitIdx.
        for (int i = 0; i < CoreGameManager.Setup.StageData.CreepWaves[SolvaraMonoSingleton<CoreGameManager>.Instance.WaveNumber].Creeps.Length; i++)
        {
            if (!CoreGameManager.Setup.StageData.CreepWaves[SolvaraMonoSingleton<CoreGameManager>.Instance.WaveNumber].Creeps[i].IsBoss)
            {
                if (i != _unitEntity.UnitIdx)
                {
                    _summonableMinions.Add(CoreGameManager.Setup.StageData.CreepWaves[SolvaraMonoSingleton<CoreGameManager>.Instance.WaveNumber].Creeps[i]);
                }
            }
        }

        UnitEntity[] units = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(_unitEntity.TeamIndex);
        for (int i = 0; i < units.Length; i++)
        {
            units[i].OnDeath += HandleUnitDeath;
        }

        // Creeps added later also report their deaths, so their spots can be reused.
        SolvaraMonoSingleton<CoreGameManager>.Instance.InstantiateCreepWhileGameInProgress += (CreepUnit[] creepUnits) =>
        {
            for (int i = 0; i < creepUnits.Length; i++)
            {
                creepUnits[i].OnDeath += HandleUnitDeath;
            }
        };
    }

    public override void Activate()
    {
        base.Activate();
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateFixedUpdate());
    }

    private IEnumerator ActivateFixedUpdate()
    {
        _isActive = true;

        // Counts every non-null team unit, bosses included, to compare against MaxCreepPerWave.
        int activeCreepsInWave = 0;
        bool isThereExistingMinion = false;

        UnitEntity[] teamUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(_unitEntity.TeamIndex);
        for(int i = 0; i < teamUnits.Length; i++)
        {
            if(teamUnits[i] != null)
            {
                activeCreepsInWave++;

                if(!isThereExistingMinion)
                {
                    CreepUnit creep = teamUnits[i] as CreepUnit;
                    if(!creep.IsBoss)
                    {
                        isThereExistingMinion = true;
                    }
                }
            }
        }

        if(activeCreepsInWave < MaxCreepPerWave && _summonableMinions.Count > 0)
        {
            // Summons two minions when only bosses remain and one otherwise. For example, a lone
            // boss gets two, while a boss with one minion gets one.
            CreepUnitData[] creepUnits = new CreepUnitData[isThereExistingMinion ? 1 : 2];
            for(int i = 0; i < creepUnits.Length; i++)
            {
                // The candidate list is non-empty here, so a random entry can always be picked.
                CreepUnitData creepData = _summonableMinions[_random.Range(0, _summonableMinions.Count)];

                // Creates a fresh CreepUnitData with only the listed fields copied, so the
                // candidate entry itself is never written to.
                creepUnits[i] = new CreepUnitData();
                creepUnits[i].UnitNum = creepData.UnitNum;
                creepUnits[i].SpriteRadius = creepData.SpriteRadius;
                creepUnits[i].ColliderType = creepData.ColliderType;
                creepUnits[i].Radius = creepData.Radius;
                creepUnits[i].HalfHeight = creepData.HalfHeight;
                creepUnits[i].Lvl = creepData.Lvl;
                creepUnits[i].Atk = creepData.Atk;
                creepUnits[i].HP = creepData.HP;
                creepUnits[i].Rec = creepData.Rec;
                creepUnits[i].FS = creepData.FS;
                creepUnits[i].Passives = creepData.Passives;
                creepUnits[i].UsePortrait = creepData.UsePortrait;

                // Reuses the oldest recorded death spot and removes it, so no two summons share
                // it.
                if (_spawnablePositions.Count > 0)
                {
                    creepUnits[i].X = (int)_spawnablePositions[0].x;
                    creepUnits[i].Y = (int)_spawnablePositions[0].y;
                    _spawnablePositions.RemoveAt(0);
                }
                else
                {
                    //find an open spot
                    int numTries = 0;
                    bool intersect;
                    Vector3 spawnPosition;

                    do
                    {
                        numTries++;
                        intersect = false;

                        spawnPosition = new Vector3(_random.Range(155, 900), _random.Range(250, 1200), LayerGuide.CREEP_UNITS_Z_POS);
                        // Uses the same overlap test as AfterlifePS, but with up to ten tries and
                        // a larger 2.25x radius for non-box colliders.
                        Collider[] hits = Physics.OverlapSphere(spawnPosition + SolvaraMonoSingleton<GameField>.Instance.transform.position, creepUnits[i].ColliderType == ColliderTypeEnum.Box ? creepUnits[i].HalfHeight * 1.25f : creepUnits[i].Radius * 2.25f);

                        for (int j = 0; j < hits.Length; j++)
                        {
                            CreepUnit intersectCreep = SolvaraMonoSingleton<CoreGameManager>.Instance.GetColliderCreepUnit(hits[j]);

                            if (intersectCreep)
                            {
                                intersect = true;
                                break;
                            }
                        }
                    }
                    while (intersect && numTries < 10);

                    // After ten failed tries the whole summon is dropped. Minions already prepared
                    // in this call are dropped too, and none are instantiated.
                    if(intersect)
                    {
                        _isActive = false;
                        yield break;
                    }

                    creepUnits[i].X = (int)spawnPosition.x;
                    creepUnits[i].Y = (int)spawnPosition.y;
                }
            }

            SolvaraMonoSingleton<CoreGameManager>.Instance.InstantiateCreepUnits(creepUnits, 
                                                                         false, 
                                                                         true, 
                                                                         "SUMMON MINION");
        }

        // Waits one step before clearing _isActive, so IsActive reads true through the
        // enumerator's next step after the summon.
        yield return null;
        _isActive = false;
    }

    private void HandleUnitDeath(UnitEntity unit)
    {
        // Each unit's handler removes itself, so each unit adds its spot only once.
        _spawnablePositions.Add(unit.transform.localPosition);
        unit.OnDeath -= HandleUnitDeath;
    }
}
