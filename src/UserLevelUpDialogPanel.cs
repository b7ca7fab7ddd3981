/*
 * Shows the level-up dialog for NewLevel on top of the panel stack. It claims a stack slot, sets
 * its depth from the panels below, fills the level, energy and team cost texts from the change
 * between NewLevel-1 and NewLevel, plays effects and a fanfare, and reports the level to
 * analytics. NewLevel has to be set before AnimateIn is called. AnimateOut hands off to the base
 * panel and then stops and clears both particle systems.
 */
using UnityEngine;
using System.Collections.Generic;


public class UserLevelUpDialogPanel: StackablePanel<UserLevelUpDialogPanel> {
    [SerializeField]ParticleSystem _explodePS;
    [SerializeField]ParticleSystem _backgroundPS;
    [SerializeField]AudioClip _fanfareAudio;
    [SerializeField]tk2dTextMesh _levelTextMesh;
    [SerializeField]tk2dTextMesh _energyTextMesh;
    [SerializeField]GameObject _teamCostGO;
    [SerializeField]tk2dTextMesh _teamCostTextMesh;
    bool _isInitialised;

    public int NewLevel { get; set; }

    public override void AnimateIn (float offset) {
        if (!_isInitialised) {
            _isInitialised=true;

            _backBtn.OnClick+= () => { AnimateOut(true); };
        }
        // _isShowing blocks a second show while the dialog is open. The back button handler is
        // still attached only once, through the flag above.
        if(_isShowing) {
            return;
        }
        _isShowing=true;

        // Handle panel animation
        float newLocalZ = 0f;
        // Scans from the top slot down for an empty slot whose lower neighbour is filled, or slot
        // 0, which is the first free slot above the filled ones. With slots [A, null, null] it
        // takes slot 1 and starts from A's z.
        for(int i=StackablePanelStacks.Stacks.Length-1; i>=0; --i) {
            if(StackablePanelStacks.Stacks[i]==null) {
                if(i==0 || StackablePanelStacks.Stacks[i-1]!=null) {
                    _stackId=i;
                    StackablePanelStacks.Stacks[i]=this;

                    if(i-1>=0) {
                        newLocalZ=StackablePanelStacks.Stacks[i-1].transform.localPosition.z;
                    }
                    break;
                }
            }
        }
        if(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel!=null) {
            newLocalZ = Mathf.Min(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.transform.localPosition.z, newLocalZ);
        }
        // The base depth is capped at -500, and the panel sits (slot+1)*50 below it. For example,
        // slot 1 with a base of -500 and offset 0 ends at z -600.
        if (newLocalZ>-500f) {
            newLocalZ=-500f;
        }

        if(_animateTween!=null && _animateTween.state==TweenState.Running) {
            _animateTween.destroy();
        }

        transform.parent= SolvaraMonoSingleton<CameraAnchor>.Instance.CenterAnchor.transform;
        transform.localPosition=new Vector3(0f, 0f, newLocalZ-((float)(_stackId+1)*50f)+offset);

        // Show level
        _levelTextMesh.text="Level " + NewLevel.ToString();

        // Energy text
        int oldEnergy = UserCurrencies.GetMaxStaminaAtLvl(NewLevel - 1);
        int newEnergy = UserCurrencies.GetMaxStaminaAtLvl(NewLevel);
        // When the maximum stamina rises, the text shows the old and new values joined by " To ".
        // Otherwise it shows REFILLED.
        if (newEnergy - oldEnergy > 0) {
            _energyTextMesh.text = oldEnergy  + " To " + newEnergy;
        } else {
            _energyTextMesh.text = "REFILLED" ;
        }

        // Team cost text
        int oldTeamCost = UserData.CalculateTeamCost(NewLevel - 1);
        int newTeamCost = UserData.CalculateTeamCost(NewLevel);
        // The team cost row is shown only when the cost rises, and its text gives the size of the
        // rise.
        if(newTeamCost-oldTeamCost>0) {
            _teamCostGO.SetActive(true);
            _teamCostTextMesh.text= "TEAM COST +" + (newTeamCost-oldTeamCost);
        } else {
            _teamCostGO.SetActive(false);
        }




        // Animate the foreground
        _foregroundTransform.localScale=Vector3.one;
        SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject, 0.7f, 0f, 0.75f);

        _explodePS.Play();

        _backgroundPS.Play();

        tk2dUIAudioManager.Instance.Play(_fanfareAudio);

        // Wait to show touch block
        _foregroundTransform.gameObject.SetActive(false);
        // The foreground stays hidden for 0.7 seconds while the effects start. The delayed call
        // re-enables it only if the panel has not been closed in the meantime.
        ContinuationManager.Add(0.7f, () => {
            if(_isShowing) {
                _foregroundTransform.gameObject.SetActive(true);
            }
        });

        // Analytics
        if (GameGlobals.ActivateAnalytics) {
            MATSDK.MATBinding.MeasureEvent(new MATSDK.MATEvent(){
                    name = "Player_Level",
                    attribute1=NewLevel.ToString()
                });
            Dictionary<string, string> args = new Dictionary<string, string>();
            args.Add("af_level", NewLevel.ToString());
            AppsFlyer.trackRichEvent("af_level_up", args);

        }
    }

    public override void AnimateOut(bool setInactive) {
        if(!_isShowing) {
            return;
        }

        // Passing false to the base leaves the object active. The particle systems are then
        // cleared and stopped, so no effect carries over to a later show.
        base.AnimateOut(false);

        _backgroundPS.Clear();
        _backgroundPS.Stop();
        _explodePS.Clear();
        _explodePS.Stop();
    }
}
