/// <summary>
/// A Facebook friend who doesn't play yet, as the invitable-friends reply lists them.
/// </summary>
[System.Serializable]
public class FacebookNonAppFriend
{
    [System.Serializable]
    public class Picture
    {
        public PictureData data;
    }

    [System.Serializable]
    public class PictureData
    {
        public string url;
    }

    public string id;
    public string name;
    public Picture picture;
}
