/*
 * Animates a water sprite. After a random delay of up to 0.5 s, it bobs endlessly 30 units along
 * y, in the direction given by MyRandom.Sign, and back. Every 0.05 to 0.15 s it flips the sprite
 * horizontally and sets the vertical flip from MyRandom.Sign, until the component is destroyed.
 */
using UnityEngine;
using System.Collections;


public class WaterShimmer : MonoBehaviour
{
    [SerializeField]
    private tk2dSprite _sprite;

    void Start()
    {
        StartCoroutine(WaterShimmerCoroutine());
    }

    IEnumerator WaterShimmerCoroutine()
    {
        // The random start delay keeps many shimmers in a scene from moving in step.
        yield return new WaitForSeconds(Random.Range(0f, 0.5f));

        Go.to(transform, 1f, new TweenConfig().localPosition(new Vector3(0f, (float)MyRandom.Sign * 30f, 0f), true).setIterations(-1, LoopType.PingPong));

        // The loop test is Unity's destroyed check, so the loop ends once the component is
        // destroyed.
        while (this) // forever loop till we remove this
        {
            _sprite.FlipX = !_sprite.FlipX;
            _sprite.FlipY = (MyRandom.Sign > 0);

            yield return new WaitForSeconds(Random.Range(0.05f, 0.15f));
        }
    }

}
