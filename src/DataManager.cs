/*
 * Holds one shared instance of each runtime data model and routes server results into them.
 * InitializeRuntimeData creates the models, and every Apply method dereferences them, so it must
 * run before any Apply call. ApplyPlayerResponse parses a response and overwrites the in-memory
 * player snapshot and decoration state. It then copies selected values into LocalData, which saves
 * them on the device.
 */
using System;
using System.Collections.Generic;

public sealed class DataManager : GenericSingleton<DataManager>
{
    public PlayerData PlayerData { get; private set; }
    public LocalData LocalData { get; private set; }
    public LeaderBoardData LeaderBoardData { get; private set; }
    public GachaPoolData GachaPoolData { get; private set; }
    public PlayerDecorationData PlayerDecorationData { get; private set; }

    /// <summary>
    /// True only once a player snapshot with a non-empty member id has been applied; a fresh
    /// PlayerData has a null id.
    /// </summary>
    public bool IsAuthenticated => PlayerData != null && string.IsNullOrEmpty(PlayerData.MemberId) == false;

    protected override void OnInitialize()
    {
        InitializeRuntimeData();
    }

    public void InitializeRuntimeData()
    {
        // Null-coalescing assignment keeps instances that already exist, so calling this again
        // does not drop OnUpdate subscribers already attached to them.
        PlayerData ??= new PlayerData();
        LocalData ??= new LocalData();
        LeaderBoardData ??= new LeaderBoardData();
        GachaPoolData ??= new GachaPoolData();
        PlayerDecorationData ??= new PlayerDecorationData();
    }

    public void InitializeLocalData()
    {
        LocalData.Initialize();
    }

    public void ApplyPlayerResponse(HttpServerResponse response)
    {
        var data = response.DeserializeData<PlayerResponseData>();
        // A null parse result aborts before any model is touched, so a bad response leaves the
        // earlier state intact.
        if (data == null)
            throw new InvalidOperationException("Failed to parse player response.");

        PlayerData.SetSnapshot(
            data.memberId.ToString(),
            data.transferCode,
            data.displayName,
            data.musicVolume,
            data.paidCurrency,
            data.freeCurrency,
            data.createdAt,
            data.updatedAt);
        ApplyDecorationSnapshot(data.decoration);

        // Local storage is overwritten only by a positive id and a non-empty transfer code, so a
        // response missing them keeps the account saved on the device.
        if (data.memberId > 0)
            LocalData.MemberId = data.memberId.ToString();

        if (!string.IsNullOrEmpty(data.transferCode))
            LocalData.TransferCode = data.transferCode;

        LocalData.ApplyMusicVolume(data.musicVolume);
    }

    public void ApplyDecorationSnapshot(PlayerDecorationSnapshotData decoration)
    {
        PlayerDecorationData.SetSnapshot(decoration);
    }

    public void ApplyDisplayName(string displayName)
    {
        PlayerData.SetDisplayName(displayName);
    }

    public void ApplyTransferCode(string transferCode)
    {
        PlayerData.SetTransferCode(transferCode);
        LocalData.TransferCode = transferCode;
    }

    public void ApplyMusicVolume(bool musicVolume)
    {
        PlayerData.SetMusicVolume(musicVolume);
        LocalData.ApplyMusicVolume(musicVolume);
    }

    public void ApplyCurrency(int paidCurrency, int freeCurrency)
    {
        PlayerData.SetCurrency(paidCurrency, freeCurrency);
    }

    public void ApplyLeaderBoardPlayers(List<LeaderBoardPlayer> players)
    {
        LeaderBoardData.SyncLeaderBoardPlayers(players);
    }

    public void ApplyMyBestScore(int score, int rank)
    {
        LeaderBoardData.SetMyBestScore(score, rank);
    }

    public void SetOpenGachaPools(string serverTime, GachaPoolInfo[] pools)
    {
        GachaPoolData.SetPools(serverTime, pools);
    }
}
