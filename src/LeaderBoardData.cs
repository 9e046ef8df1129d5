/*
 * Stores the leaderboard list and the player's own best score and rank, and fires OnUpdated after
 * either changes. Ranks are not taken from the input; they are assigned by list position.
 */
using System;
using System.Collections.Generic;
using Cysharp.Text;
using Newtonsoft.Json;

public class LeaderBoardData
{
    public List<LeaderBoardPlayer> LeaderBoardPlayers { get; private set; } = new();
    public int MyBestScore { get; private set; } = 0;
    public int MyRank { get; private set; } = 0;

    public Action OnUpdated;

    public void SetMyBestScore(int score, int rank)
    {
        MyBestScore = score;
        MyRank = rank;
        OnUpdated?.Invoke();
    }

    public void SyncLeaderBoardPlayers(List<LeaderBoardPlayer> players)
    {
        // The caller's list is kept by reference and its player objects are changed in place; a
        // null list becomes an empty one.
        LeaderBoardPlayers = players ?? new();
        for (int i = 0; i < LeaderBoardPlayers.Count; i++)
        {
            // Ranks are one-based positions: a list of three players gets ranks 1, 2 and 3, which
            // overwrite any deserialized rank.
            LeaderBoardPlayers[i].rank = i + 1;
        }

        OnUpdated?.Invoke();
    }

    public override string ToString()
    {
        using var sb = ZString.CreateUtf8StringBuilder();
        // The output is the rank line, then the best score line, then one line per player.
        sb.AppendLine(MyRank);
        sb.AppendLine(MyBestScore);

        foreach (var player in LeaderBoardPlayers)
        {
            sb.AppendLine(player.ToString());
        }

        return sb.ToString();
    }
}

public class LeaderBoardPlayer
{
    [JsonProperty("memberId")]
    public string MemberId  { get; set; }

    [JsonProperty("score")]
    public int Score  { get; set; }

    [JsonProperty("displayName")]
    public string DisplayName  { get; set; }

    [JsonProperty("updatedAt")]
    public DateTime UpdatedAt { get; set;  }

    public int rank = 0;

    public override string ToString()
    {
        return $"LeaderBoardPlayer: [memberId: {MemberId}, displayName: {DisplayName}, rank: {rank}, score: {Score}, updatedAt: {UpdatedAt}]";
    }
}
