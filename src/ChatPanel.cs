/*
 * Drives the chat overlay: a one-line header showing the latest ChatService message, a full frame
 * with a recycled message list, fields for the message, whisper target and channel, and a user
 * detail popup with block, friend request and whisper buttons. Start wires every button and field
 * event and subscribes HandleChatUpdate to ChatService.OnChannelUpdate, which OnDestroy removes.
 * List rows are numbered from the service's HeadMsgIdx, so row r shows Messages[r - HeadMsgIdx].
 * On touch platforms the text read at end of edit comes from the keyboard captured by the
 * value-change handlers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Newtonsoft.Json;

using P31RestKit;
using ExitGames.Client.Photon;

public class ChatPanel : SolvaraMonoSingleton<ChatPanel>
{
    [SerializeField]
    private tk2dUIItem _openChatBtn;
    [SerializeField]
    private tk2dUIItem _backBtn;
    [SerializeField]
    private ChatPanelScrollItem _headerText;
    [SerializeField]
    private GameObject _fullDisplayGO;
    [SerializeField]
    private Transform _lowerAnchorTransform;
    [SerializeField]
    private tk2dUIQuickScrollableArea _quickScroll;
    [SerializeField]
    private SolvaraInputField _channelField;
    [SerializeField]
    private Text _channelFieldPlaceholderText;
    [SerializeField]
    private InputField _targetField;
    [SerializeField]
    private Text _targetFieldPlaceholderText;
    [SerializeField]
    private SolvaraInputField _messageField;
    [SerializeField]
    private GameObject _userDetailGO;
    [SerializeField]
    private UnitStatsPane _unitsStatsPane;
    [SerializeField]
    private tk2dTextMesh _userDetailNameText;
    [SerializeField]
    private tk2dTextMesh _userDetailLvlText;
    [SerializeField]
    private GameObject _blockToggleBtnGO;
    [SerializeField]
    private tk2dUIToggleButton _blockToggleBtn;
    [SerializeField]
    private tk2dUIItem _friendRequestBtn;
    [SerializeField]
    private tk2dUIItem _whisperBtn;
    [SerializeField]
    private tk2dUIItem _userDetailBackBtn;

    /// <summary>
    /// Server timestamps of recent channel send attempts, oldest first, used by the spam limit in
    /// OnInputTextEditComplete.
    /// </summary>
    private List<int> _lastMsgSentTime = new List<int>(10);

    /// <summary>
    /// Touch keyboard of the field last typed into; it is set by the value-change handlers and
    /// cleared once its text has been read at end of edit.
    /// </summary>
    private TouchScreenKeyboard _keyboard;

    /// <summary>
    /// Profile loaded by DisplayUserInfo. The block, friend request and whisper handlers act on it,
    /// and it is null when the last lookup returned nothing.
    /// </summary>
    private FriendData _displayedFriendData;

    /// <summary>
    /// Makes SetAspectRatioHeight run once; otherwise each opening of the chat would raise the
    /// anchor by another 285.
    /// </summary>
    private bool _isSet;

    public bool IsFullFrameShowing
    {
        get
        {
            return _fullDisplayGO.activeSelf;
        }
    }

    public void Close()
    {
        _fullDisplayGO.SetActive(false);
    }

    public void SetWhisperTarget(string target)
    {
        _targetField.text = target;
    }
    
    /// <summary>
    /// Fills the detail popup from the callback of the UserDataService lookup. The result is stored
    /// even when it is null, so the popup buttons do nothing after a failed lookup. The popup opens
    /// only when the user has a leader unit. The block toggle is hidden on the player's own
    /// profile, found by matching MongoId, and is set from whether the name is already in
    /// ChatBlockDict.
    /// </summary>
    public void DisplayUserInfo(string userName)
    {
        SolvaraMonoSingleton<UserDataService>.Instance.GetUserDetails(userName, (friendData) =>
        {
            _displayedFriendData = friendData;

            if (friendData == null)
            {
                return;
            }

            UserUnitData leaderUnit = _displayedFriendData.LeaderUnit;

            if(leaderUnit != null)
            {
                _userDetailGO.SetActive(true);

                UnitData ud = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(leaderUnit.UnitNum);

                _unitsStatsPane.UpdateUIWithAddition(ud, friendData.LeaderUnit, 0, 0f, 0f, 0f, 0f);

                _userDetailNameText.text = friendData.Name;
                _userDetailLvlText.text = "Lv " + friendData.CalculateCurLvl();
                _blockToggleBtnGO.SetActive(!_displayedFriendData.MongoId.Equals(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId));
                _blockToggleBtn.IsOnNoEvt = SolvaraMonoSingleton<PersistentDataController>.Instance.User.ChatBlockDict.ContainsKey(_displayedFriendData.Name);
            }
        });
    }

    private void Start()
    {
        // The panel is hidden for this region, but the rest of Start still runs and wires its
        // handlers.
        if (GameGlobals.Region == ReleaseRegion.MiddleEast)
        {
            gameObject.SetActive(false);
        }

        // The first opening initialises the quick scroll. Each opening sizes it to HeadMsgIdx plus
        // the message count and scrolls to percent 1, the end, so the newest message is in view.
        _openChatBtn.OnClick += () =>
        {
            _fullDisplayGO.SetActive(true);

            SetAspectRatioHeight();

            if (!_quickScroll.IsInitialised)
            {
                _quickScroll.Initialise();
            }

            _quickScroll.SetContentLength(SolvaraMonoSingleton<ChatService>.Instance.HeadMsgIdx + SolvaraMonoSingleton<ChatService>.Instance.Messages.Count);
            _quickScroll.ScrollableArea.SetScrollPercentWithoutEvent(1f);
            _quickScroll.RefreshContent(true);
        };

        _backBtn.OnClick += () =>
        {
            _fullDisplayGO.SetActive(false);
        };


        _blockToggleBtn.OnToggle += (tk2dUIToggleButton a) =>
        {
            // A block is recorded locally first, keyed by the player's name with the current
            // server timestamp, and then sent to UserDataService; unblocking removes the name.
            if (_blockToggleBtn.IsOn)
            {
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.ChatBlockDict[_displayedFriendData.Name] = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
            }
            else
            {
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.ChatBlockDict.Remove(_displayedFriendData.Name);
            }

            SolvaraMonoSingleton<UserDataService>.Instance.ChatBlockUser(_displayedFriendData.Name, _blockToggleBtn.IsOn);
        };


        _friendRequestBtn.OnClick += () =>
        {
            
            if(_displayedFriendData == null)
            {
                return;
            }

            // The three friend lists are checked in turn: already a friend, request already sent,
            // and request waiting on this player. The first match shows its dialog and stops, so a
            // request is sent by name only when the MongoId is in none of them.
            for (int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Friends.Active.Count; ++i)
            {
                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Friends.Active[i].MongoId.Equals(_displayedFriendData.MongoId))
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Friend Request", "This player is already a friend of yours.", "Ok", null, true, false);

                    return;
                }
            }

            for (int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Friends.PendingOtherApproval.Count; ++i)
            {
                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Friends.PendingOtherApproval[i].MongoId.Equals(_displayedFriendData.MongoId))
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Friend Request", "You have already sent a request to this player previously.", "Ok", null, true, false);

                    return;
                }
            }

            for (int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Friends.PendingSelfApproval.Count; ++i)
            {
                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Friends.PendingSelfApproval[i].MongoId.Equals(_displayedFriendData.MongoId))
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Friend Request", "This player is already awaiting your friend request.", "Ok", null, true, false);

                    return;
                }
            }

            SolvaraMonoSingleton<UserDataService>.Instance.FriendSearchAndAdd(_displayedFriendData.Name, () =>
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Friend Request", "Request sent!", "Ok", null, true, false);
            });
        };


        _whisperBtn.OnClick += () =>
        {
            if(_displayedFriendData == null)
            {
                return;
            }

            SetWhisperTarget(_displayedFriendData.Name);

            ContinuationManager.Add(0.2f, () =>
            {
                _userDetailGO.SetActive(false);
            });
        
        };



        _userDetailBackBtn.OnClick += () =>
        {
            _userDetailGO.SetActive(false);
        };

        SolvaraMonoSingleton<ChatService>.Instance.OnChannelUpdate += HandleChatUpdate;
        _quickScroll.OnUpdateScrollItem += HandleOnUpdateBodyScrollItem;

        _messageField.onEndEdit.AddListener(OnInputTextEditComplete);
        _targetField.onEndEdit.AddListener(OnTargetTextEditComplete);
        _channelField.onEndEdit.AddListener(OnChannelTextEditComplete);

        _messageField.onValueChange.AddListener(OnMessageTextValueChange);
        _channelField.onValueChange.AddListener(OnChannelTextValueChange);
    }


    /// <summary>
    /// Fills one recycled row, hiding rows below HeadMsgIdx or past the end of Messages. For
    /// example, with HeadMsgIdx 40 and 60 messages the list has 100 rows: rows 0 to 39 are hidden
    /// and row 45 shows Messages[5].
    /// </summary>
    void HandleOnUpdateBodyScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItemBase)
    {
        int msgOffsetIdx = rowIdx - SolvaraMonoSingleton<ChatService>.Instance.HeadMsgIdx;

        if (rowIdx < SolvaraMonoSingleton<ChatService>.Instance.HeadMsgIdx || msgOffsetIdx >= SolvaraMonoSingleton<ChatService>.Instance.Messages.Count)
        {
            scrollItemBase.gameObject.SetActive(false);
            return;
        }

        scrollItemBase.gameObject.SetActive(true);

        ChatPanelScrollItem chatItem = scrollItemBase as ChatPanelScrollItem;

        chatItem.UpdateUI(SolvaraMonoSingleton<ChatService>.Instance.Messages[msgOffsetIdx]);
    }

    protected override void OnDestroy()
    {
        // Reference is checked before Instance, so the unsubscribe is only made while a
        // ChatService exists.
        if (SolvaraMonoSingleton<ChatService>.Reference != null)
        {
            SolvaraMonoSingleton<ChatService>.Instance.OnChannelUpdate -= HandleChatUpdate;
        }
        
        base.OnDestroy();
    }

    /// <summary>
    /// On screens whose height-to-width ratio is below 1.75, the lower anchor is raised by 285. A
    /// screen 1080 wide by 1920 high gives 1.78 and is left alone, while 1536 by 2048 gives 1.33
    /// and is raised.
    /// </summary>
    void SetAspectRatioHeight()
    {
        if (_isSet)
        {
            return;
        }
        _isSet = true;

        if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width < 1.75f)
        {
            Vector3 pos = _lowerAnchorTransform.localPosition;
            pos.y += 285f;
            _lowerAnchorTransform.localPosition = pos;
        }
    }

    void HandleChatUpdate()
    {
        // Updates are ignored while the scene transition tips overlay is showing and when there is
        // no header item.
        if (SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance != null &&SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.IsShowing)
        {
            return;
        }

        if (_headerText == null)
        {
            return;
        }

        // The header shows the newest message, or is cleared with null when there are none. The
        // full list is resized and scrolled to the end only while the frame is open and the scroll
        // is initialised; opening the frame does the same work anyway.
        if (SolvaraMonoSingleton<ChatService>.Instance.Messages.Count > 0)
        {
            ChatService.ChatMessage lastMsg = SolvaraMonoSingleton<ChatService>.Instance.Messages[SolvaraMonoSingleton<ChatService>.Instance.Messages.Count - 1];

            _headerText.UpdateUI(lastMsg);
        }
        else
        {
            _headerText.UpdateUI(null);
        }

        if (_fullDisplayGO.activeSelf && _quickScroll.IsInitialised)
        {
            _quickScroll.SetContentLength(SolvaraMonoSingleton<ChatService>.Instance.HeadMsgIdx + SolvaraMonoSingleton<ChatService>.Instance.Messages.Count);
            _quickScroll.ScrollableArea.SetScrollPercentWithoutEvent(1f);
            _quickScroll.RefreshContent(true);
        }

        _channelFieldPlaceholderText.text = "Channel " + SolvaraMonoSingleton<ChatService>.Instance.Channel;
    }

    public void OnInputTextEditComplete(string text)
    {
        // If end of edit fires while the event system is changing selection, the text is dropped
        // and both the field and the keyboard are cleared without sending.
        if (EventSystem.current.alreadySelecting)
        {
            _messageField.text = string.Empty;

            if (_keyboard != null)
            {
                _keyboard.text = string.Empty;
            }
            return;
        }

        // On touch platforms the captured keyboard's text replaces the argument. The reference is
        // then dropped so the next edit captures a keyboard again.
        if (_keyboard != null && TouchScreenKeyboard.isSupported)
        {
            text = _keyboard.text;
            _keyboard = null;
        }

        if (!string.IsNullOrEmpty(text))
        {
            // An empty target sends to the current channel under the spam limit, while a filled
            // target sends a whisper to that name with no limit. Newlines are removed in both
            // cases.
            if (string.IsNullOrEmpty(_targetField.text))
            {
                // Timestamps more than five below now are dropped, this attempt is added, and if
                // more than five remain the send is refused. For example, attempts at 100, 101,
                // 102, 103 and 104 followed by one at 105 keep all six, since none is below 100,
                // so the sixth is refused. A refused attempt stays in the list and keeps counting.
                while (_lastMsgSentTime.Count > 0 && _lastMsgSentTime[0] < SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp - 5)
                {
                    _lastMsgSentTime.RemoveAt(0);
                }

                _lastMsgSentTime.Add(SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp);

                if (_lastMsgSentTime.Count > 5)
                {
                    SolvaraMonoSingleton<ChatService>.Instance.InsertMsg("System", "Please do not spam the chat.", ChatService.ChatMessageTypeEnum.System);
                    return;
                }


                SolvaraMonoSingleton<ChatService>.Instance.SendAndGet(text.Replace("\n", string.Empty), SolvaraMonoSingleton<ChatService>.Instance.Channel, ChatService.ChatMessageTypeEnum.Channel);
            }
            else
            {
                SolvaraMonoSingleton<ChatService>.Instance.SendAndGet(text.Replace("\n", string.Empty), SolvaraMonoSingleton<ChatService>.Instance.Channel, ChatService.ChatMessageTypeEnum.Whisper, new string[] { _targetField.text });
            }
            // The field is cleared only after a send, so a message refused by the spam limit stays
            // in the field.
            _messageField.text = string.Empty;
        }
    }

    public void OnTargetTextEditComplete(string text)
    {
        if (EventSystem.current.alreadySelecting)
        {
            _targetField.text = string.Empty;
        }
    }

    private void OnChannelTextEditComplete(string text)
    {
        if (EventSystem.current.alreadySelecting)
        {
            _channelField.text = string.Empty;

            if (_keyboard != null)
            {
                _keyboard.text = string.Empty;
            }
            return;
        }

        if (_keyboard != null && TouchScreenKeyboard.isSupported)
        {
            text = _keyboard.text;
            _keyboard = null;
        }

        // Text that is not an integer, or the current channel, just clears the field. A value
        // outside 1 to MaxChatChannel posts a system message instead. For example, with
        // MaxChatChannel 20, entering 25 is refused, while 7 fetches channel 7 through
        // ChatService.Get and saves it as LastChatChannel.
        int resultVal = 0;
        if (!int.TryParse(text, out resultVal))
        {
            _channelField.text = string.Empty;
            return;
        }

        if (resultVal == SolvaraMonoSingleton<ChatService>.Instance.Channel)
        {
            _channelField.text = string.Empty;
            return;
        }

        if (resultVal > SolvaraMonoSingleton<PersistentDataController>.Instance.User.MaxChatChannel || resultVal < 1)
        {
            SolvaraMonoSingleton<ChatService>.Instance.InsertMsg("System", "Only channels 1 to " + SolvaraMonoSingleton<PersistentDataController>.Instance.User.MaxChatChannel + " is allowed.", ChatService.ChatMessageTypeEnum.System);
            _channelField.text = string.Empty;
            return;
        }

        _channelField.text = string.Empty;        
        SolvaraMonoSingleton<ChatService>.Instance.Get(resultVal);
        SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastChatChannel = resultVal;
    }

    /// <summary>
    /// Both value-change handlers write the same _keyboard, so the keyboard read at end of edit
    /// belongs to whichever field was typed into last.
    /// </summary>
    void OnChannelTextValueChange(string text)
    {
        if (TouchScreenKeyboard.isSupported)
        {
            _keyboard = _channelField.Keyboard;
        }
    }

    void OnMessageTextValueChange(string text)
    {
        if (TouchScreenKeyboard.isSupported)
        {
            _keyboard = _messageField.Keyboard;
        }
    }
}
