/*
 * Holds the icon, quantity, title, description, receive button and expiry text for one mail row,
 * plus its MailData.
 */
using UnityEngine;

public class MailListScrollItem : SolvaraMonoBehaviour {

	public tk2dSprite Icon;
	public tk2dTextMesh QtyTextMesh;
	public tk2dTextMesh MailTitle;
	public tk2dTextMesh MailDescription;
	public tk2dUIItem ReceiveMailBtn;
	public tk2dTextMesh ExpiryTextMesh;

	public MailData AttachedMail {
		get;
		set;
	}

}
