/*
 * Caches the latest open gacha pools and server time, substitutes empty values for null input and
 * fires OnUpdate after every replace or clear.
 */
using System;

public class GachaPoolData
{
    public string ServerTime { get; private set; } = string.Empty;
    public GachaPoolInfo[] Pools { get; private set; } = Array.Empty<GachaPoolInfo>();

    public Action OnUpdate;

    public void SetPools(string serverTime, GachaPoolInfo[] pools)
    {
        ServerTime = serverTime ?? string.Empty;
        Pools = pools ?? Array.Empty<GachaPoolInfo>();
        OnUpdate?.Invoke();
    }

    public void Clear()
    {
        ServerTime = string.Empty;
        Pools = Array.Empty<GachaPoolInfo>();
        OnUpdate?.Invoke();
    }
}
