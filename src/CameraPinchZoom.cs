using UnityEngine;

/// <summary>
/// The camera that looks over the adventure map; PanTo moves it so a map point is centred.
/// </summary>
public class CameraPinchZoom : SolvaraMonoSingleton<CameraPinchZoom>
{
	public float PanDuration = 0.5f;

	private Tween _panTween;

	/// <summary>
	/// Centres the camera on the map point, at once or with an eased move of PanDuration seconds;
	/// a new pan replaces one still under way. The camera keeps its depth.
	/// </summary>
	public void PanTo(Vector2 position, bool immediate)
	{
		if (_panTween != null)
		{
			_panTween.destroy();
			_panTween = null;
		}

		Vector3 target = new Vector3(position.x, position.y, transform.localPosition.z);
		if (immediate)
			transform.localPosition = target;
		else
			_panTween = Go.to(transform, PanDuration, new TweenConfig().localPosition(target).setEaseType(EaseType.QuadInOut));
	}
}
