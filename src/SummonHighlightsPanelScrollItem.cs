/*
 * Holds the scene references for one highlights row; SummonHighlightsPanel fills them and reads
 * AssociatedUnitData back when the info button is pressed.
 */
using UnityEngine;

public class SummonHighlightsPanelScrollItem : SolvaraMonoBehaviour
{
    public tk2dSprite UnitSprite;
    public tk2dSprite UnitSpriteShadow;
    public GameObject[] RarityStarsGO;
    public UnitStatsPane StatsPane;
    public tk2dTextMesh NameTextmesh;
    public ParticleSystem ShinyParticles;
    public GameObject IncreasedRatesBanner;
    public tk2dUIItem MoreInfoBtn;
    public UnitData AssociatedUnitData { get; set; }
}
