/*
 * Shows a countdown to an IAP package's end time on a left-bar item, checked once per second
 * against server time. When the time runs out, it asks MainMenuTopBar to rebuild the left bar.
 * Without a package, StartCountdown just clears the text.
 */
using System.Collections;
using UnityEngine;

public class LeftBarScrollItem : SolvaraMonoBehaviour
{
    #region Unity Serializable Fields

    public tk2dUIItem Btn;
    public tk2dSprite IconSprite;
    public tk2dTextMesh DescriptionTextMesh;

    #endregion

    #region Private Variables

    public IAPService.IAPPackage AssociatedIAPPackageData;

    /// <summary>
    /// Last seen remainder of the remaining seconds modulo 60. The text is rewritten only when it
    /// changes, such as 125 s (5) to 124 s (4), so ticks where the server time has not moved are
    /// skipped.
    /// </summary>
    private int _multipleOf60 = -1;

    private IEnumerator _countdownCoroutine;

    #endregion

    #region Public Methods

    public void StartCountdown()
    {
        if (AssociatedIAPPackageData != null)
        {
            _countdownCoroutine = CountdownCoroutine();
            StartCoroutine(_countdownCoroutine);    
        }
        else
        {
            DescriptionTextMesh.text = string.Empty;
        }
    }

    public void StopCountdown()
    {
        if (_countdownCoroutine != null)
        {
            // Stopping by the stored enumerator halts that exact coroutine instance.
            StopCoroutine(_countdownCoroutine);
            _countdownCoroutine = null;
        }
    }

    #endregion

    #region Private Methods

    private IEnumerator CountdownCoroutine()
    {
        int timeLeft = AssociatedIAPPackageData.EndTimestamp - GeneralService.Instance.TryGetServerTime;

        while (timeLeft > 0)
        {
            timeLeft = AssociatedIAPPackageData.EndTimestamp - GeneralService.Instance.TryGetServerTime;
            int newMultiple = timeLeft%60;

            if (newMultiple != _multipleOf60)
            {
                DescriptionTextMesh.text = Utility.SecondsToString(timeLeft, false);
                _multipleOf60 = newMultiple;
            }

            yield return new WaitForSeconds(1);
        }

        // If the time was already up at the start, the loop is skipped and only this wait comes
        // before the refresh.
        yield return new WaitForSeconds(1);

        MainMenuTopBar.Instance.UpdateLeftBarUI();
    }

    #endregion
}
