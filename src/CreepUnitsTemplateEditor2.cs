using UnityEngine;

#if UNITY_EDITOR
using System.Xml.Serialization;
using UnityEditor;
#endif

public class CreepUnitsTemplateEditor2 : ScriptableObject
{
	public UnitDataEditor	UnitDataEditor;
	public CreepUnitsTemplateEditor OldTemplate;
	public CreepUnitTemplateData2[]	CreepUnitsTemplates;
}

[System.Serializable]
public class CreepUnitTemplateData2
{
	public string	DisplayTitle;
	public int	UnitNum;
	public float	SpriteRadius;
	public ColliderTypeEnum	ColliderType;
	public float	Radius;
	public float	HalfHeight;
	
	public 	CreepUnitTemplateSkills[]	SkillVariants;
}

[System.Serializable]
public class CreepUnitTemplateSkills
{
	public CreepUnitFSData[] FS;
	public CreepUnitPassiveData[] Passives;
}
