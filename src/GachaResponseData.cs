/*
 * Plain data shapes for the gacha pool list and draw responses, with lowercase field names
 * matching the payload keys. The display and grantPayload fields stay raw JSON tokens, so this
 * code fixes no structure for them.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;

public class GetOpenGachaPoolsResponseData
{
    public string serverTime;
    public GachaPoolInfo[] pools;
}

public class GachaPoolInfo
{
    public string poolId;
    public string name;
    public GachaPoolCost cost;
    public string openAt;
    public string closeAt;
    public JToken display;
    public GachaPoolItem[] items;
}

public class GachaPoolCost
{
    public int amount;
}

public class GachaPoolItem
{
    public string entryId;
    public string rewardType;
    public string rewardId;
    public int amount;
    public double ratePercent;
    public JToken display;
    public JToken grantPayload;
}

public class DrawGachaPoolResponseData
{
    public string serverTime;
    public string poolId;
    public int drawCount;
    public int totalCost;
    public GachaCurrencyData currency;
    public GachaDrawReward[] rewards;
    /// <summary>
    /// Decoration state after the draw, in the same shape the player response uses, so it can be
    /// passed to DataManager.ApplyDecorationSnapshot.
    /// </summary>
    public PlayerDecorationSnapshotData decoration;
}

public class GachaCurrencyData
{
    public int paidCurrency;
    public int freeCurrency;
    public int totalCurrency;
}

public class GachaDrawReward
{
    public string entryId;
    public string rewardType;
    public string rewardId;
    public int amount;
    public JToken display;
    public JToken grantPayload;
    public bool isDuplicate;
    public string grantStatus;
}
