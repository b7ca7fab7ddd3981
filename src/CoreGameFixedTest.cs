/*
 * Registers a loop with CoreGameFixedUpdateController that logs Unity's frame count beside the
 * controller's fixed-step count after about every three seconds of fixed steps.
 */
using UnityEngine;
using System.Collections;

public class CoreGameFixedTest : MonoBehaviour {

    private void Start()
    {
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(PhysicsTest());
    }
    
    private IEnumerator PhysicsTest()
    {
        // Unity's destroyed-object check ends the loop once this component is destroyed.
        while (this)
        {
            Debug.Log(Time.frameCount + " " + SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.FrameCount);
            
            float t = 0f;
            
            while (t <= 3f)
            {
                yield return null;

                t += Time.fixedDeltaTime;
            }
        }
    }

}
