/*
 * Fills a scene-transition tip panel with one unit from the player's active team and one of that
 * unit's skills, both picked at random. Initialise finds a non-null team member, sets its portrait
 * and name, then passes a random display type to SetDisplay. SetDisplay writes the skill type
 * label, level, name and description into the four skill text meshes. If the team holds no unit,
 * the panel's GameObject is deactivated and nothing is filled in.
 */
using UnityEngine;

public class SceneTransitionUnitDetails : SceneTransitionTipsBase
{
    public tk2dTextMesh Title;
   
    public tk2dBaseSprite MainUnitSprite;

    
    public tk2dTextMesh SkillTypeTextmesh;

    public tk2dTextMesh SkillLvlTextmesh;

    public tk2dTextMesh SkillTitleTextmesh;

    public tk2dTextMesh SkillDescriptionTextmesh;




	public override void Initialise() {
		UserUnitData[] team = SolvaraMonoSingleton<PersistentDataController>.Instance.User.GetTeam(SolvaraMonoSingleton<PersistentDataController>.Instance.User.ActiveTeamIndex);

        // this is the unit we are going to display...
        int teamIndex = UnityEngine.Random.Range(0, team.Length);
        UserUnitData teamUnit = null;
        // Scans forward from the random start and wraps round, so empty slots are skipped and
        // every slot is checked once. With 5 slots and a start of 3, the order is 3, 4, 0, 1, 2.
        for (int i = 0; i < team.Length; i++)
        {
            if (team[(i + teamIndex) % team.Length] == null) { continue; }
            teamUnit = team[(i + teamIndex) % team.Length];
            break;
        }
        
        // This is reached when the team array is empty or every slot is null.
        if (teamUnit == null) {
            this.gameObject.SetActive(false);
            return;
        }


        // setup portrait sprite...
        int unitNum = teamUnit.UnitNum;
        tk2dSpriteCollectionData portraitData = null;
        portraitData = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(unitNum);
        // The sprite is named by the unit number as a string. When no collection is found, the
        // portrait is left as it was.
        if (portraitData != null)
        {
            this.MainUnitSprite.SetSprite(portraitData, unitNum.ToString());
        }

        // setup Title...
        UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unitNum);
        Title.text = unitData.Name;
       

        // 0 == Active skills, 1 == Support skills, 2 == Passives
        int displayType = UnityEngine.Random.Range(0, 3);
        // Random.Range with ints excludes the upper bound, so displayType is 0, 1 or 2.
        this.SetDisplay(displayType, teamUnit, unitData);
       
       
    }

    /// <summary>
    /// Each branch reads the skill name from unitData and the level from unitToDisplay. The name
    /// serves both to load the skill and as the title.
    /// </summary>
    void SetDisplay(int displayType, UserUnitData unitToDisplay, UnitData unitData)
    {
        // Active skills...
        if (displayType == 0)
        {
            SkillTypeTextmesh.text = "ACTIVE\nSKILL";

            //get skill level and skill
            SkillLvlTextmesh.text = unitToDisplay.SSLvl.ToString();
            SkillBase activeSkill = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.LoadSkill(SkillType.ss, unitData.SS) as SkillBase;
            SkillTitleTextmesh.text = unitData.SS;
            SkillDescriptionTextmesh.text = activeSkill.GetDescription(unitToDisplay.SSLvl);
        }
        // Support skills...
        else if (displayType == 1)
        {
            SkillTypeTextmesh.text = "SUPPORT\nSKILL";

            //get skill level and skill
            SkillLvlTextmesh.text = unitToDisplay.FSLvl.ToString();
            SkillBase supportSkill = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.LoadSkill(SkillType.fs, unitData.FS) as SkillBase;
            SkillTitleTextmesh.text = unitData.FS;
            SkillDescriptionTextmesh.text = supportSkill.GetDescription(unitToDisplay.FSLvl);
        }
        else
        {

            // if this unit has no passives, try again...
            if (unitData.Passives == null || unitData.Passives.Length <= 0 || string.IsNullOrEmpty(unitData.Passives[0]))
            {
                // This range yields only 0 or 1, so the retry always takes the active or support
                // branch and recurses just once.
                displayType = UnityEngine.Random.Range(0, 2);
                this.SetDisplay(displayType, unitToDisplay, unitData);
                return;
            }


            // Passive skills...
            int passiveIndex = UnityEngine.Random.Range(0, unitData.Passives.Length);
            // The check above guarantees slot 0 holds a name, so an empty random slot falls back
            // to it.
            if (string.IsNullOrEmpty(unitData.Passives[passiveIndex])) { passiveIndex = 0; }
            SkillTypeTextmesh.text = "PASSIVE\nSKILL";

            //get skill level and skill
            int passiveLvl = 1;
            // Only slots 0 to 2 have a stored level. A higher index keeps level 1.
            if (passiveIndex == 0) { passiveLvl = unitToDisplay.PS1Lvl; }
            else if (passiveIndex == 1) { passiveLvl = unitToDisplay.PS2Lvl; }
            else if (passiveIndex == 2) { passiveLvl = unitToDisplay.PS3Lvl; }
            SkillLvlTextmesh.text = passiveLvl.ToString();
            SkillBase passiveSkill = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.LoadSkill(SkillType.ps, unitData.Passives[passiveIndex]) as SkillBase;
            SkillTitleTextmesh.text = unitData.Passives[passiveIndex];
            SkillDescriptionTextmesh.text = passiveSkill.GetDescription(passiveLvl);
        }
    }
}
