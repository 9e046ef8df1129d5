/*
 * Wraps System.Net.Http in the game's server calls: each public method goes through RequestAsync
 * or SendAsync, which send JSON, unwrap the success, message and data envelope, and turn
 * connection, status and format failures into a false result with a readable message. Login and
 * GuestLogin hand the envelope to SignIn, which stores the player record in DataManager and keeps
 * the member id and transfer code. SendAsync then adds these as headers on every later request, so
 * sign-in has to come before the calls that need an account. The other methods copy a successful
 * payload into DataManager before returning.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using NetHttpClient = System.Net.Http.HttpClient;

/// <summary>
/// The game's client of its server: JSON over HTTP. No call throws; a failure comes back as a
/// result with success false and a message the player can read (the server's own when it sent one).
/// After sign-in every call carries the account in the X-Member-Id and X-Transfer-Code headers.
/// </summary>
public sealed class HttpClient : GenericSingleton<HttpClient>
{
    /// <summary>
    /// Used when GAME_SERVER_URL is unset or empty.
    /// </summary>
    private const string DefaultServerUrl = "http://localhost:5080/";
    private const string MemberIdHeader = "X-Member-Id";
    private const string TransferCodeHeader = "X-Transfer-Code";
    /// <summary>
    /// Sent as the top query value, so the leaderboard path becomes "api/leaderboard?top=10".
    /// </summary>
    private const int LeaderBoardSize = 10;
    /// <summary>
    /// Returned when a reply cannot be parsed or lacks the payload the caller expects.
    /// </summary>
    private const string BadReplyMessage = "伺服器回應格式錯誤";

    /// <summary>
    /// One shared instance, created in OnInitialize, carries every request; no call works before
    /// initialization has run.
    /// </summary>
    private NetHttpClient client;
    private string serverUrl;
    /// <summary>
    /// Null until a sign-in succeeds; SendAsync adds the account headers only when this is set.
    /// </summary>
    private string signedInMemberId;
    private string signedInTransferCode;

    protected override void OnInitialize()
    {
        client = new NetHttpClient();
        // Read once here, so a later change to the variable does not affect this instance.
        serverUrl = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
        if (string.IsNullOrEmpty(serverUrl))
        {
            serverUrl = DefaultServerUrl;
        }

        // Request paths are relative, so the base must end with a slash to keep its own path.
        if (!serverUrl.EndsWith("/"))
        {
            serverUrl += "/";
        }
    }

    public async UniTask<(bool success, string message)> Login(string memberId, string transferCode)
    {
        // Json.NET keeps the anonymous property names, so the body is
        // {"memberId":…,"transferCode":…}.
        var (response, error) = await SendAsync(HttpMethod.Post, "api/auth/login", new { memberId, transferCode });
        return response == null ? (false, error) : SignIn(response);
    }

    public async UniTask<(bool success, string message)> GuestLogin()
    {
        // A null body means the request is sent without content.
        var (response, error) = await SendAsync(HttpMethod.Post, "api/auth/guest", null);
        return response == null ? (false, error) : SignIn(response);
    }

    public async UniTask<(bool success, string message)> SyncLeaderBoard()
    {
        var (success, message, players) = await RequestAsync<List<LeaderBoardPlayer>>(
            HttpMethod.Get, $"api/leaderboard?top={LeaderBoardSize}", null);
        if (success)
        {
            DataManager.Instance.ApplyLeaderBoardPlayers(players);
        }

        return (success, message);
    }

    public async UniTask<(bool success, string message, int score, int rank)> GetPlayerScore(string memberId)
    {
        var (success, message, data) = await RequestAsync<PlayerScoreData>(HttpMethod.Get, $"api/players/{memberId}/score", null);
        // On failure score and rank are 0, so callers must check success rather than the numbers.
        return success ? (true, message, data.score, data.rank) : (false, message, 0, 0);
    }

    public async UniTask<(bool success, string message)> GetOpenGachaPools()
    {
        var (success, message, data) = await RequestAsync<GetOpenGachaPoolsResponseData>(HttpMethod.Get, "api/gacha/pools", null);
        if (success)
        {
            DataManager.Instance.SetOpenGachaPools(data.serverTime, data.pools);
        }

        return (success, message);
    }

    public async UniTask<(bool success, string message)> ChangeDisplayName(string displayName)
    {
        var (success, message, data) = await RequestAsync<DisplayNameData>(
            HttpMethod.Put, "api/player/display-name", new { displayName });
        if (success)
        {
            // The server's trimmed name is the one kept.
            DataManager.Instance.ApplyDisplayName(data.displayName);
        }

        return (success, message);
    }

    public async UniTask<(bool success, string message, DrawGachaPoolResponseData response)> DrawGachaPool(string poolId, int count)
    {
        var (success, message, data) = await RequestAsync<DrawGachaPoolResponseData>(
            HttpMethod.Post, "api/gacha/draw", new { poolId, count });
        if (!success)
        {
            return (false, message, null);
        }

        // Currency and decoration are applied only after the draw succeeded, so a failed draw
        // leaves the local balances untouched.
        DataManager.Instance.ApplyCurrency(data.currency.paidCurrency, data.currency.freeCurrency);
        DataManager.Instance.ApplyDecorationSnapshot(data.decoration);
        return (true, message, data);
    }

    public async UniTask<TordemexResult<TordemexOrderData>> TordemexCreateOrder(int amount, string paymentType)
    {
        var (success, message, data) = await RequestAsync<TordemexOrderData>(
            HttpMethod.Post, "api/tordemex/orders", new { amount, paymentType });
        // On failure data is null and message holds the reason the panel shows.
        return new TordemexResult<TordemexOrderData> { isSuccess = success, message = message, data = data };
    }

    public async UniTask<TordemexResult<GachaCurrencyData>> GetPlayerCurrency()
    {
        var (success, message, data) = await RequestAsync<GachaCurrencyData>(HttpMethod.Get, "api/player/currency", null);
        if (success)
        {
            DataManager.Instance.ApplyCurrency(data.paidCurrency, data.freeCurrency);
        }

        return new TordemexResult<GachaCurrencyData> { isSuccess = success, message = message, data = data };
    }

    /// <summary>
    /// Stores the player record and remembers the account for the calls that follow.
    /// </summary>
    private (bool success, string message) SignIn(HttpServerResponse response)
    {
        // If the record cannot be applied, the stored account fields below are not updated, so any
        // earlier sign-in keeps being sent.
        try
        {
            DataManager.Instance.ApplyPlayerResponse(response);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning($"[HttpClient] 玩家資料無法解析：{ex.Message}");
            return (false, BadReplyMessage);
        }

        // Read back from DataManager rather than from the reply, so the headers match the record
        // just stored.
        signedInMemberId = DataManager.Instance.PlayerData.MemberId;
        signedInTransferCode = DataManager.Instance.PlayerData.TransferCode;
        return (true, response.message ?? string.Empty);
    }

    /// <summary>
    /// Sends a request and reads its payload as T; a reply without a payload counts as a failure.
    /// </summary>
    private async UniTask<(bool success, string message, T data)> RequestAsync<T>(HttpMethod method, string path, object body)
    {
        var (response, error) = await SendAsync(method, path, body);
        if (response == null)
        {
            return (false, error, default);
        }

        T data;
        try
        {
            // DeserializeData gives default for a missing or JSON-null payload, which the null
            // check below turns into a failure.
            data = response.DeserializeData<T>();
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning($"[HttpClient] {path} 回應無法解析：{ex.Message}");
            return (false, BadReplyMessage, default);
        }

        // The message defaults to empty so callers never receive null on success.
        return data == null ? (false, BadReplyMessage, default) : (true, response.message ?? string.Empty, data);
    }

    /// <summary>
    /// Returns the server's envelope when it reports success, otherwise null and the message to
    /// show.
    /// </summary>
    private async UniTask<(HttpServerResponse response, string error)> SendAsync(HttpMethod method, string path, object body)
    {
        int statusCode;
        bool isSuccessStatus;
        string text;
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(new Uri(serverUrl), path));
            if (body != null)
            {
                // Only requests with a body get content; GET calls pass null here.
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            if (!string.IsNullOrEmpty(signedInMemberId))
            {
                request.Headers.Add(MemberIdHeader, signedInMemberId);
                // A missing transfer code is sent as an empty value rather than left out.
                request.Headers.Add(TransferCodeHeader, signedInTransferCode ?? string.Empty);
            }

            // Resumes on the game's main thread (its SynchronizationContext is captured).
            using var reply = await client.SendAsync(request);
            // Status is captured before the body is read, because the body is read for error
            // statuses too, so the server's own message can be shown.
            statusCode = (int)reply.StatusCode;
            isSuccessStatus = reply.IsSuccessStatusCode;
            text = await reply.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            // Server down, connection refused, timed out or a malformed server address.
            UnityEngine.Debug.LogWarning($"[HttpClient] {method} {path} 連線失敗：{ex.Message}");
            return (null, "無法連線到伺服器，請稍後再試");
        }

        HttpServerResponse response = null;
        try
        {
            response = JsonConvert.DeserializeObject<HttpServerResponse>(text);
        }
        catch (JsonException ex)
        {
            UnityEngine.Debug.LogWarning($"[HttpClient] {method} {path} 回應不是 JSON：{ex.Message}");
        }

        // Worked case: a 502 with an HTML page fails to parse and yields "伺服器錯誤（HTTP 502）", while
        // a 200 with unreadable text yields BadReplyMessage.
        if (response == null)
        {
            return (null, isSuccessStatus ? BadReplyMessage : $"伺服器錯誤（HTTP {statusCode}）");
        }

        // Either a non-2xx status or success false fails. For example, a 401 envelope whose
        // message is "請先登入" returns that text, and an empty message falls back to the status text.
        if (!isSuccessStatus || !response.success)
        {
            return (null, string.IsNullOrEmpty(response.message) ? $"伺服器錯誤（HTTP {statusCode}）" : response.message);
        }

        return (response, null);
    }

    /// <summary>
    /// Payload shape for the score call; Json.NET skips reply fields that have no matching member
    /// here.
    /// </summary>
    private class PlayerScoreData
    {
        public int score;
        public int rank;
    }

    private class DisplayNameData
    {
        public string displayName;
    }
}
