/*
 * Plays a burst behind a moving unit and attaches a head-wave sprite to its front. Activate places
 * the effect at the unit, faces it opposite the velocity and starts the particles. A fixed-update
 * enumerator then keeps the wave aligned, scaled and tinted from the unit's speed until the unit
 * slows, and finally hides the wave.
 */
using UnityEngine;
using System.Collections;

public class ReleaseShotEffect : SolvaraMonoBehaviour
{
    [SerializeField] private ParticleSystem _releaseShotPS;
    [SerializeField] private tk2dSprite _headWaveSprite;

    private static Vector3 _unitAnchor = new Vector3(0f, 0f, 0.01f);
    private static Vector3 _headWaveScaleFrom = new Vector3(0.6f, 1f, 0.01f);
    private static Vector3 _headWaveScaleTo = new Vector3(0.85f, 0.6f, 0.01f);
    private static Color _colorFrom = new Color(1f, 0.3f, 0.3f, 0.7f);

    private void Start()
    {
        _headWaveSprite.color = SolvaraColor.Transparent;
    }

	public void Activate(UserUnit userUnit)
	{
		transform.position = userUnit.transform.position + _unitAnchor;
		// Atan2 gives the velocity angle; adding 180 degrees points the burst backwards.
		transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(userUnit.MovementControl.velocity.y, userUnit.MovementControl.velocity.x) * Mathf.Rad2Deg + 180f);

		_releaseShotPS.Play();

		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateCoroutine(userUnit));
	}

	IEnumerator ActivateCoroutine(UserUnit curUserUnit)
    {
        // The wave is reparented to the unit so it follows it, placed at the unit's anchor by
        // cancelling the z offset added in Activate.
        _headWaveSprite.transform.parent = curUserUnit.transform;
        _headWaveSprite.transform.localPosition = -_unitAnchor;

        float t;
        // Loops while speed is over 10 units/s (squared speed 100). The wave reaches its full
        // from-scale at squared speed 6,000,000 and full tint at 1,200,000, and Lerp clamps
        // anything faster.
        while ((t = curUserUnit.MovementControl.velocity.sqrMagnitude) > 100f)
        {
            _headWaveSprite.scale = Vector3.Lerp(_headWaveScaleTo, _headWaveScaleFrom, t / (0.1f * 60000000));
            _headWaveSprite.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(curUserUnit.MovementControl.velocity.y, curUserUnit.MovementControl.velocity.x) * Mathf.Rad2Deg + 270f);
            _headWaveSprite.color = Color.Lerp(SolvaraColor.Transparent, _colorFrom, t / (0.1f * 12000000));

			yield return new WaitForEndOfFrame();
		}

        _headWaveSprite.color = SolvaraColor.Transparent;
    }
}
