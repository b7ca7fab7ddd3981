using System;

[Serializable]
public class IAPRecords
{
    /// <summary>
    /// Server time the bought subscription runs out; in the past (or 0) when there is none.
    /// </summary>
    public int EndSubscriptionTimestamp;
}
