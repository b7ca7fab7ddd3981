/*
 * Holds the scene references of one recycled row in the invite list, together with the friend it
 * currently shows.
 */
using UnityEngine;

public class InviteFriendsPanelScrollItem  : SolvaraMonoBehaviour 
{
    #region Nested classes
    
    #endregion

    #region Inpsector members
    public tk2dTextMesh NameTextMesh;
    public tk2dTextMesh InfoTextMesh;
    public Renderer Renderer;
    public tk2dUIToggleButton ToggleBtn;
    #endregion

    #region Private members
    #endregion

    #region Public members
    /// <summary>
    /// Set by InviteFriendsPanel when it fills the row and reset to null when that panel hides;
    /// picture callbacks compare against it.
    /// </summary>
    public FacebookNonAppFriend AssociatedFriend { get; set; }
    #endregion

    #region Public methods
    #region Unity methods

    #endregion
    #region Controlling Panel Behaviour
    #endregion
    #endregion

    #region Private methods

    #endregion
}
