using System;
using System.Collections.Generic;

/// <summary>
/// The player's friends: accepted ones, requests waiting for this player's answer and requests
/// this player sent that wait for the other's.
/// </summary>
[Serializable]
public class UserFriends
{
    public List<FriendData> Active = new List<FriendData>();
    public List<FriendData> PendingSelfApproval = new List<FriendData>();
    public List<FriendData> PendingOtherApproval = new List<FriendData>();
}
