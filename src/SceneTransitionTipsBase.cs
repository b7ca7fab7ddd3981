/*
 * Base for tip prefabs; the overlay calls Initialise once after instantiating one.
 */
using UnityEngine;

public abstract class SceneTransitionTipsBase : SolvaraMonoBehaviour {
	
	public abstract void Initialise();

}
