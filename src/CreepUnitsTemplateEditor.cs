using UnityEngine;


#if UNITY_EDITOR
using System.Xml.Serialization;
using UnityEditor;
#endif

public class CreepUnitsTemplateEditor : ScriptableObject
{
	public CreepUnitTemplateData[]	CreepUnitsTemplates;
}
