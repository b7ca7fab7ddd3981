/*
 * Plays a double slash. Both slash transforms start 1500 units right at zero width, then slide
 * 1500 units left to the centre in 0.4 s while widening to full scale in 0.15 s. The burst lines
 * play, the object's sprites fade out, and the pool takes the object back after 0.4 s.
 */
using UnityEngine;

public class PrecisionAssaultEffect : MonoBehaviour
{
    public tk2dSprite SlashBtnSpriteLeft;
    public tk2dSprite SlashBtmSpriteRight;

    [SerializeField] private ParticleSystem _boastLines;
    [SerializeField] private Transform _slashTransformLeft;
    [SerializeField] private Transform _slashTransformRight;

    public Coroutine Play()
    {
        // Position and scale are reset on every play because the pooled object keeps the end state
        // of its last tween.
        _slashTransformLeft.localPosition = new Vector3(1500f, 0f, 0f);
        _slashTransformLeft.localScale = new Vector3(0f,1f,1f);
        
        _slashTransformRight.localPosition = new Vector3(1500f, 0f, 0f);
        _slashTransformRight.localScale = new Vector3(0f,1f,1f);

        Go.to(_slashTransformLeft, 0.4f, new TweenConfig().localPosition(new Vector3(-1500f, 0f, 0f), true).setEaseType(EaseType.QuadOut));
        Go.to(_slashTransformRight, 0.4f, new TweenConfig().localPosition(new Vector3(-1500f, 0f, 0f), true).setEaseType(EaseType.QuadOut));

        Go.to(_slashTransformLeft, 0.15f, new TweenConfig().scale(Vector3.one).setEaseType(EaseType.QuadOut));
        Go.to(_slashTransformRight, 0.15f, new TweenConfig().scale(Vector3.one).setEaseType(EaseType.QuadOut));

        _boastLines.Play();

        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(gameObject, 0.25f, 1f, 0f, null, 0.15f, true, EaseType.QuadIn);

        ObjectPoolManager.RecycleToPool(gameObject, 0.4f);

        // Returns null, so a caller yielding on it resumes at once rather than waiting for the
        // slash.
        return null;
    }

}
