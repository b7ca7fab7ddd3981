/*
 * Map node base holding overridable world and chapter data properties.
 */
using UnityEngine;

#region phase 2
public class AdventureMapNode : SolvaraMonoBehaviour
{
	public virtual WorldData WorldData
	{
		get; set;
	}
	
	public virtual ChapterData ChapterData
	{
		get; set;
	}
}
#endregion
