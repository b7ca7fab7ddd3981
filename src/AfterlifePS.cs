/*
 * Spawns replacement creeps when a creep unit with this skill dies. On death it builds NumToSpawn
 * creep data entries. Each entry is a random template whose unit number is picked by the dead
 * creep's element and whose level is scaled from the dead creep's level. It then searches for a
 * free spot for each entry and hands the whole batch to CoreGameManager.InstantiateCreepUnits.
 * Non-creep owners get no handler.
 */
using System;
using UnityEngine;
using I2.Loc;

public class AfterlifePS : PassiveSkillBase
{
    public int NumToSpawn;
    public CreepUnitTemplateData[] SpawnableCreeps;
    public float RelativeLevel;
    private UnityRandom _random;

    public override string GetDescription(int skillLvl)
    {
        return "When killed, a weaker form of itself will find a way back from the afterlife.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        // Each unit gets its own seed: its UnitIdx added to the setup's RandomSeed.
        _random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

        CreepUnit creep = unitEntity as CreepUnit;
        if(creep != null)
        {
            creep.OnDeath += (UnitEntity a) =>
            {
                CreepUnitData[] toInstantiate = new CreepUnitData[NumToSpawn];

                for(int i = 0; i < NumToSpawn; i++)
                {
                    int index = _random.Range(0, SpawnableCreeps.Length);

                    // Writes into a copy of the template's CreepUnit data, so each spawn has its
                    // own UnitNum, Lvl and position and the template stays as it was.
                    CreepUnitData data = SpawnableCreeps[index].CreepUnit.Clone();
                    data.UnitNum = SpawnableCreeps[index].UnitNums[(int)creep.AssignedUnitData.Elem];
                    // The level is floored after scaling. RelativeLevel 0.5 on a level 7 creep
                    // gives 3.5, stored as 3.
                    data.Lvl = Mathf.FloorToInt(RelativeLevel * creep.Level);

                    //finds an open spot
                    Vector3 spawnPosition;
                    bool intersect;
                    int numTries = 0;

                    // Tries up to five random spots in the field's local range. A spot fails if
                    // any collider inside a sphere of 1.25 times the template's HalfHeight (box)
                    // or Radius (other shapes) belongs to a creep.
                    do
                    {
                        numTries++;
                        intersect = false;

                        spawnPosition = new Vector3(_random.Range(155, 900), _random.Range(250, 1200), data.IsBoss ? LayerGuide.BOSS_UNITS_Z_POS : LayerGuide.CREEP_UNITS_Z_POS);
                        // The local spawn spot is offset by the GameField's world position because
                        // the overlap test works in world space.
                        Collider[] hits = Physics.OverlapSphere(spawnPosition + SolvaraMonoSingleton<GameField>.Instance.transform.position, data.ColliderType == ColliderTypeEnum.Box ? data.HalfHeight * 1.25f : data.Radius * 1.25f);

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
                    while (intersect && numTries < 5);

                    // If all five tries collided, the spawn takes the dead creep's own local
                    // position.
                    if(intersect)
                    {
                        data.X = (int)creep.transform.localPosition.x;
                        data.Y = (int)creep.transform.localPosition.y;
                    }
                    else
                    {
                        data.X = (int)spawnPosition.x;
                        data.Y = (int)spawnPosition.y;
                    }   
                    
                    toInstantiate[i] = data;
                }

                SolvaraMonoSingleton<CoreGameManager>.Instance.InstantiateCreepUnits(toInstantiate, 
                                                                             false, 
                                                                             true, 
                                                                             "AFTERLIFE");
            };
        }
    }
}
