/// <summary>
/// A reward of Qty items. Unit and summon rewards carry the unit number in Params[0] (summons also
/// the AttributeTypeEnum in Params[1]); others show ItemIcon from the GUI sprites.
/// </summary>
[System.Serializable]
public class RewardData
{
    // Coins comes first: a reward made with only a Qty is coins.
    public enum RewardTypeEnum
    {
        Coins,
        Gems,
        Orbs,
        Unit,
        PremiumSummon,
        RarePremiumSummon
    }

    public RewardTypeEnum Type;
    public int Qty;
    public int[] Params;
    public string ItemIcon;
}
