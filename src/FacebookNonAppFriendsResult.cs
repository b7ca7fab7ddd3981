using System.Collections.Generic;

/// <summary>
/// The invitable-friends reply of Facebook.
/// </summary>
[System.Serializable]
public class FacebookNonAppFriendsResult
{
    public List<FacebookNonAppFriend> data;
}
