/*
 * Scroll row item that exposes the stats pane for one evolved form.
 */
using UnityEngine;

public class EvolvePanelScrollItem : SolvaraMonoBehaviour {

    [SerializeField]
    private UnitStatsPane _evolvedUnitStats;

    public UnitStatsPane EvolvedUnitStats
    {
        get
        {
            return _evolvedUnitStats;
        }
    }
}
