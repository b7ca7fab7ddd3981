using UnityEngine;

#if UNITY_EDITOR
using System.Xml.Serialization;
using UnityEditor;
#endif

public class ChapterDataEditor : ScriptableObject
{
	public WorldDataEditor	WorldDataEditor;
	public UnitDataEditor	UnitDataSO;
	
	public CreepUnitsTemplateEditor2	CreepUnitTemplateEditor;
	public int	WorldId;
	public int	ChapterId;
	
	[Space(10)]
	public ChapterData	Chapter;
}
