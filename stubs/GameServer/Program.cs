// Stand-in for the game's server: accounts, leaderboard, prize-draw pools and Tordemex top-up orders,
// held in memory and seeded from seed.json beside the program. Binds loopback (default
// http://127.0.0.1:5080; --urls or ASPNETCORE_URLS override it).
// Every answer is an envelope {success, message, data}. Calls after sign-in carry the account in the
// headers X-Member-Id and X-Transfer-Code.
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}

var app = builder.Build();

var seed = JsonSerializer.Deserialize<Seed>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")),
    JsonSerializerOptions.Web);
var players = seed.Players.ToDictionary(p => p.MemberId);
var orders = new Dictionary<string, Order>();
var random = new Random();
// One lock guards players, orders and random; requests arrive on several threads.
var gate = new object();

// Guest sign-in: a new account with the seed's starting free currency and default skins.
app.MapPost("/api/auth/guest", () =>
{
    lock (gate)
    {
        var now = DateTime.UtcNow;
        var player = new Player
        {
            MemberId = players.Keys.DefaultIfEmpty(10000).Max() + 1,
            TransferCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
            MusicVolume = true,
            FreeCurrency = seed.StartingFreeCurrency,
            CreatedAt = now,
            UpdatedAt = now,
            Decoration = Decoration.Defaults(),
        };
        players.Add(player.MemberId, player);
        return Ok(PlayerView(player), "已建立訪客帳號");
    }
});

app.MapPost("/api/auth/login", (LoginRequest body) =>
{
    lock (gate)
    {
        var player = Find(body.MemberId, body.TransferCode);
        return player == null
            ? Fail(StatusCodes.Status401Unauthorized, "會員編號或引繼碼錯誤")
            : Ok(PlayerView(player), "登入成功");
    }
});

// Top players, best score first (ties: earlier member id first).
app.MapGet("/api/leaderboard", (HttpRequest request, int? top) =>
{
    lock (gate)
    {
        if (SignedIn(request) == null)
        {
            return NotSignedIn();
        }

        var list = Ranked()
            .Take(top ?? 10)
            .Select(p => new { memberId = p.MemberId.ToString(), score = p.BestScore, displayName = p.DisplayName, updatedAt = p.UpdatedAt })
            .ToList();
        return Ok(list);
    }
});

// A player's best score and rank, in the leaderboard's order.
app.MapGet("/api/players/{memberId:int}/score", (HttpRequest request, int memberId) =>
{
    lock (gate)
    {
        if (SignedIn(request) == null)
        {
            return NotSignedIn();
        }

        if (!players.TryGetValue(memberId, out var player))
        {
            return Fail(StatusCodes.Status404NotFound, "找不到玩家");
        }

        var rank = Ranked().ToList().IndexOf(player) + 1;
        return Ok(new { memberId = player.MemberId.ToString(), score = player.BestScore, rank });
    }
});

app.MapPut("/api/player/display-name", (HttpRequest request, DisplayNameRequest body) =>
{
    lock (gate)
    {
        var player = SignedIn(request);
        if (player == null)
        {
            return NotSignedIn();
        }

        var name = body.DisplayName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return Fail(StatusCodes.Status400BadRequest, "名稱不可為空白");
        }

        player.DisplayName = name;
        player.UpdatedAt = DateTime.UtcNow;
        return Ok(new { displayName = name }, "名稱已更新");
    }
});

app.MapGet("/api/player/currency", (HttpRequest request) =>
{
    lock (gate)
    {
        var player = SignedIn(request);
        return player == null ? NotSignedIn() : Ok(CurrencyView(player));
    }
});

// Open pools: those whose open/close window includes now. Pools never change after seeding.
app.MapGet("/api/gacha/pools", (HttpRequest request) =>
{
    lock (gate)
    {
        if (SignedIn(request) == null)
        {
            return NotSignedIn();
        }
    }

    var now = DateTimeOffset.UtcNow;
    return Ok(new { serverTime = now.ToString("o"), pools = seed.Pools.Where(p => p.IsOpen(now)).ToList() });
});

// A draw takes cost × count (free currency first, then paid), picks each reward by rate, grants
// new skins and puts each new one on at once; an owned one is marked duplicate.
app.MapPost("/api/gacha/draw", (HttpRequest request, DrawRequest body) =>
{
    lock (gate)
    {
        var player = SignedIn(request);
        if (player == null)
        {
            return NotSignedIn();
        }

        var now = DateTimeOffset.UtcNow;
        var pool = seed.Pools.FirstOrDefault(p => p.PoolId == body.PoolId);
        if (pool == null || !pool.IsOpen(now))
        {
            return Fail(StatusCodes.Status404NotFound, "此轉蛋池目前未開放");
        }

        if (body.Count < 1)
        {
            return Fail(StatusCodes.Status400BadRequest, "抽取次數必須大於 0");
        }

        long totalCost = (long)pool.Cost.Amount * body.Count;
        if (player.FreeCurrency + player.PaidCurrency < totalCost)
        {
            return Fail(StatusCodes.Status400BadRequest, $"商城幣不足：需要 {totalCost}，目前只有 {player.FreeCurrency + player.PaidCurrency}");
        }

        var fromFree = (int)Math.Min(player.FreeCurrency, totalCost);
        player.FreeCurrency -= fromFree;
        player.PaidCurrency -= (int)totalCost - fromFree;

        var rewards = new List<object>();
        for (var i = 0; i < body.Count; i++)
        {
            var item = Pick(pool.Items);
            var owned = player.Decoration.Owned(item.RewardType);
            var isDuplicate = owned.Contains(item.RewardId);
            if (!isDuplicate)
            {
                owned.Add(item.RewardId);
                player.Decoration.Wear(item.RewardType, item.RewardId);
            }

            rewards.Add(new
            {
                item.EntryId,
                item.RewardType,
                item.RewardId,
                item.Amount,
                item.Display,
                isDuplicate,
                grantStatus = isDuplicate ? "duplicate" : "granted",
            });
        }

        player.UpdatedAt = now.UtcDateTime;
        return Ok(new
        {
            serverTime = now.ToString("o"),
            poolId = pool.PoolId,
            drawCount = body.Count,
            totalCost,
            currency = CurrencyView(player),
            rewards,
            decoration = player.Decoration.Copy(),
        });
    }
});

// A Tordemex top-up order: numbered, with a pay URL on this server. Billing stand-in: it stays
// unpaid, and nothing here pays it or raises the balance from it.
app.MapPost("/api/tordemex/orders", (HttpRequest request, OrderRequest body) =>
{
    lock (gate)
    {
        var player = SignedIn(request);
        if (player == null)
        {
            return NotSignedIn();
        }

        if (body.Amount <= 0)
        {
            return Fail(StatusCodes.Status400BadRequest, "儲值金額必須為正整數");
        }

        var now = DateTime.UtcNow;
        var order = new Order(
            $"TDX{now:yyyyMMddHHmmss}{orders.Count + 1:D4}",
            player.MemberId,
            body.Amount,
            body.PaymentType,
            now);
        orders.Add(order.OrderNumber, order);
        var payUrl = $"{request.Scheme}://{request.Host}/tordemex/pay/{order.OrderNumber}";
        return Ok(new { order_number = order.OrderNumber, pay_url = payUrl, amount = order.Amount, payment_type = order.PaymentType, status = "unpaid" }, "訂單已建立");
    }
});

app.MapGet("/tordemex/pay/{orderNumber}", (string orderNumber) =>
{
    Order order;
    lock (gate)
    {
        if (!orders.TryGetValue(orderNumber, out order))
        {
            return Results.Content("<p>找不到訂單</p>", "text/html; charset=utf-8", statusCode: StatusCodes.Status404NotFound);
        }
    }

    var page = $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Tordemex 付款</title></head><body>"
        + $"<h1>Tordemex 付款（替身）</h1><p>訂單編號：{order.OrderNumber}</p><p>金額：{order.Amount}</p>"
        + $"<p>付款方式：{System.Net.WebUtility.HtmlEncode(order.PaymentType)}</p><p>狀態：未付款</p>"
        + "<p>這是金流服務的替身頁面，不會進行付款，也不會增加商城幣。</p></body></html>";
    return Results.Content(page, "text/html; charset=utf-8");
});

app.Run();

// The signed-in account named by the request's headers, or null. Call under the lock.
Player SignedIn(HttpRequest request)
{
    return Find(request.Headers["X-Member-Id"].ToString(), request.Headers["X-Transfer-Code"].ToString());
}

Player Find(string memberId, string transferCode)
{
    return int.TryParse(memberId, out var id) && players.TryGetValue(id, out var player) && player.TransferCode == transferCode
        ? player
        : null;
}

IEnumerable<Player> Ranked()
{
    return players.Values.OrderByDescending(p => p.BestScore).ThenBy(p => p.MemberId);
}

PoolItem Pick(List<PoolItem> items)
{
    var roll = random.NextDouble() * items.Sum(i => i.RatePercent);
    foreach (var item in items)
    {
        roll -= item.RatePercent;
        if (roll < 0)
        {
            return item;
        }
    }

    return items[^1];
}

// Copies, so the reply is not serialized while another request changes the account.
static object PlayerView(Player p)
{
    return new
    {
        memberId = p.MemberId,
        transferCode = p.TransferCode,
        displayName = p.DisplayName,
        musicVolume = p.MusicVolume,
        paidCurrency = p.PaidCurrency,
        freeCurrency = p.FreeCurrency,
        createdAt = p.CreatedAt,
        updatedAt = p.UpdatedAt,
        decoration = p.Decoration.Copy(),
    };
}

static object CurrencyView(Player p)
{
    return new { paidCurrency = p.PaidCurrency, freeCurrency = p.FreeCurrency, totalCurrency = p.PaidCurrency + p.FreeCurrency };
}

static IResult Ok(object data, string message = "")
{
    return Results.Json(new { success = true, message, data });
}

static IResult Fail(int statusCode, string message)
{
    return Results.Json(new { success = false, message, data = (object)null }, statusCode: statusCode);
}

static IResult NotSignedIn()
{
    return Fail(StatusCodes.Status401Unauthorized, "請先登入");
}

record LoginRequest(string MemberId, string TransferCode);
record DisplayNameRequest(string DisplayName);
record DrawRequest(string PoolId, int Count);
record OrderRequest(int Amount, string PaymentType);
record Order(string OrderNumber, int MemberId, int Amount, string PaymentType, DateTime CreatedAt);

class Seed
{
    public int StartingFreeCurrency { get; set; }
    public List<Player> Players { get; set; }
    public List<Pool> Pools { get; set; }
}

class Player
{
    public int MemberId { get; set; }
    public string TransferCode { get; set; }
    public string DisplayName { get; set; }
    public int BestScore { get; set; }
    public bool MusicVolume { get; set; }
    public int PaidCurrency { get; set; }
    public int FreeCurrency { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public Decoration Decoration { get; set; }
}

// Same shape as the client's decoration snapshot.
class Decoration
{
    public List<string> OwnedBlockSkinIds { get; set; }
    public List<string> OwnedBoardSkinIds { get; set; }
    public List<string> OwnedDttoFriendSkinIds { get; set; }
    public string CurrentBlockSkinId { get; set; }
    public string CurrentBoardSkinId { get; set; }
    public string CurrentDttoFriendSkinId { get; set; }

    public static Decoration Defaults()
    {
        return new Decoration
        {
            OwnedBlockSkinIds = new List<string> { "default_block" },
            OwnedBoardSkinIds = new List<string> { "default_board" },
            OwnedDttoFriendSkinIds = new List<string> { "default_dtto_friend" },
            CurrentBlockSkinId = "default_block",
            CurrentBoardSkinId = "default_board",
            CurrentDttoFriendSkinId = "default_dtto_friend",
        };
    }

    public List<string> Owned(string rewardType)
    {
        return rewardType switch
        {
            "blockSkin" => OwnedBlockSkinIds,
            "boardSkin" => OwnedBoardSkinIds,
            _ => OwnedDttoFriendSkinIds,
        };
    }

    public void Wear(string rewardType, string skinId)
    {
        switch (rewardType)
        {
            case "blockSkin": CurrentBlockSkinId = skinId; break;
            case "boardSkin": CurrentBoardSkinId = skinId; break;
            default: CurrentDttoFriendSkinId = skinId; break;
        }
    }

    public Decoration Copy()
    {
        return new Decoration
        {
            OwnedBlockSkinIds = new List<string>(OwnedBlockSkinIds),
            OwnedBoardSkinIds = new List<string>(OwnedBoardSkinIds),
            OwnedDttoFriendSkinIds = new List<string>(OwnedDttoFriendSkinIds),
            CurrentBlockSkinId = CurrentBlockSkinId,
            CurrentBoardSkinId = CurrentBoardSkinId,
            CurrentDttoFriendSkinId = CurrentDttoFriendSkinId,
        };
    }
}

class Pool
{
    public string PoolId { get; set; }
    public string Name { get; set; }
    public PoolCost Cost { get; set; }
    public DateTimeOffset OpenAt { get; set; }
    public DateTimeOffset CloseAt { get; set; }
    public JsonElement Display { get; set; }
    public List<PoolItem> Items { get; set; }

    public bool IsOpen(DateTimeOffset now)
    {
        return OpenAt <= now && now < CloseAt;
    }
}

class PoolCost
{
    public int Amount { get; set; }
}

class PoolItem
{
    public string EntryId { get; set; }
    public string RewardType { get; set; }
    public string RewardId { get; set; }
    public int Amount { get; set; }
    public double RatePercent { get; set; }
    public JsonElement Display { get; set; }
}
