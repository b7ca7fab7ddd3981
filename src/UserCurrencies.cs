using System;

/// <summary>
/// The player's currencies and regeneration times (unix seconds). Setting coins, gems or orbs,
/// the amounts the top bar shows, raises OnCurrenciesUpdated.
/// </summary>
[Serializable]
public class UserCurrencies
{
    public event Action OnCurrenciesUpdated;

    private int _coins;
    private int _gems;
    private int _orbs;

    public int Coins
    {
        get { return _coins; }
        set { Set(ref _coins, value); }
    }

    public int Gems
    {
        get { return _gems; }
        set { Set(ref _gems, value); }
    }

    public int Orbs
    {
        get { return _orbs; }
        set { Set(ref _orbs, value); }
    }

    public int ValorPoints;
    public int Stamina;
    public int LastStamRegen;
    public int ArenaTickets;
    public int LastArenaTicketsRefresh;
    /// <summary>
    /// How many units the box holds.
    /// </summary>
    public int BoxSpace;

    /// <summary>
    /// 20 stamina at level 0, one more every second level: 20 at level 1, 21 at 2 and 3, 70 at
    /// level 100.
    /// </summary>
    public static int GetMaxStaminaAtLvl(int lvl)
    {
        return 20 + lvl / 2;
    }

    private void Set(ref int field, int value)
    {
        if (field == value)
            return;
        field = value;
        if (OnCurrenciesUpdated != null)
            OnCurrenciesUpdated();
    }
}
