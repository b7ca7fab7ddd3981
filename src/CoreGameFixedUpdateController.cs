/*
 * Advances registered enumerators in step with physics. Each FixedUpdate bumps FrameCount and then
 * calls MoveNext once on each job. Yielded values are ignored, so any yield, including a
 * WaitForSeconds, lasts exactly one fixed step. Jobs leave the list when null, finished or
 * throwing.
 */
using System.Collections.Generic;

public class CoreGameFixedUpdateController : SolvaraMonoSingleton<CoreGameFixedUpdateController> {

    ///////////////////////////////////////
    // Variables
    ///////////////////////////////////////
    #region Variables
    
    private int _frameCount;

    private List<System.Collections.IEnumerator> _jobList = new List<System.Collections.IEnumerator>();
    
    #endregion

    
    ///////////////////////////////////////
    // Getters
    ///////////////////////////////////////
    #region Getters
    
    public int FrameCount {
        get {
            return _frameCount;
        }
    }

    #endregion
    
    
    ///////////////////////////////////////
    // Custom Functions
    ///////////////////////////////////////
    #region Custom Functions

    public void AddFixedEnumerator(System.Collections.IEnumerator coroutine)
    {
        _jobList.Add(coroutine);
    }
    
    /// <summary>
    /// Removes the first matching registered enumerator and returns false if none matches.
    /// </summary>
    public bool RemoveFixedEnumerator(System.Collections.IEnumerator coroutine)
    {
        return _jobList.Remove(coroutine);
    }
    
    #endregion
    
    
    ///////////////////////////////////////
    // FixedUpdate
    ///////////////////////////////////////
    #region FixedUpdate
    
    private void FixedUpdate()
    {
        _frameCount++;
        
        // Count is re-read on every pass, so a job added during this loop also runs in the same
        // step.
        for (int i = 0; i < _jobList.Count; i++)
        {
            try
            {
                if (_jobList[i] == null || !_jobList[i].MoveNext())
                {
                    // Stepping i back keeps the job that shifted into this slot from being
                    // skipped.
                    _jobList.RemoveAt(i);
                    i--;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged only in debug builds, but the failing job is dropped
                // either way.
                if (UnityEngine.Debug.isDebugBuild) {
                    UnityEngine.Debug.LogError(ex);
                }

                _jobList.RemoveAt(i);
                i--;
                continue;
            }
        }
    }
    
    #endregion
}
