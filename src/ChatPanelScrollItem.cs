/*
 * Draws one chat message into a row; ChatPanel uses this class both for list rows and for its
 * header. UpdateUI attaches the click handlers on its first call, skips all work when given the
 * message it already shows, and picks the layout by message type. Unit broadcasts are JSON-decoded
 * into a sentence plus a clickable unit badge, system messages show only their text, and other
 * messages are prefixed with the sender in brackets. The left button opens the sender's profile
 * through ChatPanel, and the badge opens the unit in UnitDescriptionPanel.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using Newtonsoft.Json;
public class ChatPanelScrollItem : SolvaraMonoBehaviour
{
	public Text BodyText;
	public tk2dUIItem LeftBtn;

    public tk2dUIItem UnitUIItem;
    public BoxCollider UnityUIItemCollider;
    public tk2dSlicedSprite UnitFrame;
    public tk2dTextMesh UnitNameText;
    public tk2dTextMesh UnitRarityText;
    public Transform UnitStarSpriteTransform;
    public Text AfterText;
    public Transform AfterTextTransform;

    bool _isInitialised;

    public ChatService.ChatMessage AssociatedMsg
    {
        get;
        set;
    }

	/// <summary>
	/// Colour tags indexed by the message type's integer value, so every type value drawn must be
	/// below 7.
	/// </summary>
	private static string[] ColorMarkups =
    {
        "<color=#eeeeeeff>",
        "<color=#eeeeeeff>",
        "<color=#00ffffff>",
        "<color=#ff00ffff>",
        "<color=#ff3333ff>",
        "<color=#00ffffff>",
        "<color=#ffff00ff>",
    };

	private static string EndColorMarkup = "</color>";

	public void UpdateUI(ChatService.ChatMessage chatMsg)
	{
		if(!_isInitialised)
		{
			_isInitialised = true;
			LeftBtn.OnClick += OnLeftBtnClick;
            UnitUIItem.OnClick += OnUnitBtnClick;
		}

		// Passing the message already shown leaves the row untouched, so a row handed the same
		// message again does not rebuild its layout.
		if(AssociatedMsg == chatMsg)
		{
			return;
		}

		AssociatedMsg = chatMsg;

		if(AssociatedMsg == null)
		{
			BodyText.text =	string.Empty;
            UnitUIItem.gameObject.SetActive(false);
            return;
		}

        if (chatMsg.Type == ChatService.ChatMessageTypeEnum.UnitBroadcast)
        {
            Debug.Log(chatMsg.Msg);
            UserUnitChatBroadcast summonBroadcast = JsonConvert.DeserializeObject<UserUnitChatBroadcast>(chatMsg.Msg);
            UnitData broadcastUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(summonBroadcast.UserUnit.UnitNum);

            if(summonBroadcast.Type == UserUnitChatBroadcastType.Summon)
            {
                BodyText.text = ColorMarkups[(int)chatMsg.Type] + summonBroadcast.UserName + " has summoned " + EndColorMarkup;
                AfterText.text = ColorMarkups[(int)chatMsg.Type] + "!" + EndColorMarkup;
            }
            else if (summonBroadcast.Type == UserUnitChatBroadcastType.Evolve)
            {
                BodyText.text = ColorMarkups[(int)chatMsg.Type] + summonBroadcast.UserName + " has evolved " + EndColorMarkup;
                AfterText.text = ColorMarkups[(int)chatMsg.Type] + "!" + EndColorMarkup;
            }

            

            BodyText.CalculateLayoutInputHorizontal();
            UnitUIItem.gameObject.SetActive(true);

            // The badge is placed 5 past the preferred width of the body text, so it follows the
            // sentence on screen.
            Vector3 pos = UnitUIItem.transform.localPosition;
            pos.x = BodyText.cachedTextGenerator.GetPreferredWidth(BodyText.text, BodyText.GetGenerationSettings(Vector2.zero)) + 5f;
            UnitUIItem.transform.localPosition = pos;
            
            UnitNameText.text = broadcastUnitData.Name;
            UnitNameText.color = SolvaraColor.ElementColor1[(int)broadcastUnitData.Elem];
            UnitNameText.color2 = SolvaraColor.ElementColor2[(int)broadcastUnitData.Elem];
            Bounds nameBounds = UnitNameText.GetEstimatedMeshBoundsForString(UnitNameText.text);

            // Each part is placed from the estimated widths before it, and the rarity width is
            // measured with UnitNameText's mesh. For example, with a name 100 wide and a rarity 10
            // wide, the rarity sits at 135, the star at 166, and the frame is 2×10 + 25 + 2×100 +
            // 160 = 405 wide.
            UnitRarityText.text = broadcastUnitData.Rarity.ToString();
            pos = UnitRarityText.transform.localPosition;
            pos.x = nameBounds.size.x + 35f;
            UnitRarityText.transform.localPosition = pos;
            Bounds rarityBounds = UnitNameText.GetEstimatedMeshBoundsForString(UnitRarityText.text);

            pos = UnitStarSpriteTransform.localPosition;
            pos.x = rarityBounds.size.x + nameBounds.size.x + 56f;
            UnitStarSpriteTransform.localPosition = pos;





            Vector2 frameDimen = UnitFrame.dimensions;
            frameDimen.x = rarityBounds.size.x * 2f + 25f + nameBounds.size.x * 2f + 160f;
            UnitFrame.dimensions = frameDimen;

            // The collider uses half the frame size and a centre at a quarter of it, with y
            // negated so the centre sits below the anchor. A 405-wide frame gives a collider 202.5
            // wide centred at x 101.25, and the closing text also sits at 202.5.
            frameDimen.y *= -1;
            UnityUIItemCollider.center = frameDimen / 4f;
            UnityUIItemCollider.size = frameDimen / 2f;



            pos = AfterTextTransform.localPosition;
            pos.x = frameDimen.x / 2f;
            AfterTextTransform.localPosition = pos;
        }
        else if (chatMsg.Type == ChatService.ChatMessageTypeEnum.System)
        {
            BodyText.text = ColorMarkups[(int)chatMsg.Type] + chatMsg.Msg + EndColorMarkup;

            UnitUIItem.gameObject.SetActive(false);
        }
        else
        {
            BodyText.text = ColorMarkups[(int)chatMsg.Type] + "[" + chatMsg.Sender + "] " + chatMsg.Msg + EndColorMarkup;

            UnitUIItem.gameObject.SetActive(false);
        }
	}

    void OnUnitBtnClick()
    {
        if(AssociatedMsg == null)
        {
            return;
        }

        // The broadcast is decoded again from the stored JSON. UnitDescriptionPanel is then set to
        // show that user unit with no back panel before it animates in.
        if (AssociatedMsg.Type == ChatService.ChatMessageTypeEnum.UnitBroadcast)
        {
            UserUnitChatBroadcast summonBroadcast = JsonConvert.DeserializeObject<UserUnitChatBroadcast>(AssociatedMsg.Msg);
            
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowUserUnit;
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = null;
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UserUnitToShow = summonBroadcast.UserUnit;
            SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn(-500f);
        }
    }

	void OnLeftBtnClick()
	{
        if(AssociatedMsg == null)
        {
            return;
        }

		// Clicks on system messages or on the player's own messages are ignored; any other sender
		// opens the profile popup through ChatPanel.
		if(AssociatedMsg.Sender.Equals("System"))
		{
			return;
		}

		if(AssociatedMsg.Sender.Equals(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name))
		{
			return;
		}

		SolvaraMonoSingleton<ChatPanel>.Instance.DisplayUserInfo(AssociatedMsg.Sender);
	}
}
