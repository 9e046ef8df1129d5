/*
 * Shows the leaderboard panel, with the player's own row and a fixed set of top-rank rows. While
 * the panel is shown it listens to leaderboard and player data updates and redraws through
 * UpdateUI. It stops listening before hiding and on destroy. The isSubscribed flag keeps the
 * handlers from being added twice or removed when not attached.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class RankingUI : ManagedUI
{
    public Button btnBack;
    public Button btnShare;
    public RankingUIPlayer selfRanking;
    public List<RankingUIPlayer> topRankings;

    private bool isSubscribed;

    public override UILayer Layer => UILayer.ScenePanel;

    protected override void Awake()
    {
        base.Awake();
        btnBack.onClick.RemoveAllListeners();
        btnBack.onClick.AddListener(() =>
        {
            SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
            HideAsync().Forget();
        });
        btnShare.onClick.RemoveAllListeners();
        btnShare.onClick.AddListener(() =>
        {
            // The share button only plays the click sound.
            SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
        });
        
    }

    protected override UniTask AfterShowAsync()
    {
        SubscribeDataEvents();
        UpdateUI();

        return UniTask.CompletedTask;
    }

    protected override UniTask BeforeHideAsync()
    {
        UnsubscribeDataEvents();
        return UniTask.CompletedTask;
    }

    protected override void OnDestroy()
    {
        UnsubscribeDataEvents();
        base.OnDestroy();
    }

    /// <summary>
    /// The rows are filled by index: slot i shows leaderboard entry i, and slots past the end of
    /// the list are blanked. For example, with 3 entries and 10 slots, lastIndex is 2 and slots 3
    /// to 9 show empty text. An empty list gives a lastIndex of -1, so every slot is blank.
    /// </summary>
    public void UpdateUI()
    {
        var leaderBoardData = DataManager.Instance.LeaderBoardData;
        var playerData = DataManager.Instance.PlayerData;

        selfRanking.Setup(new RankingUIPlayerData
        {
            rank = leaderBoardData.MyRank.ToString(),
            name = playerData.DisplayName,
            score = leaderBoardData.MyBestScore.ToString()
        });

        var lastIndex = leaderBoardData.LeaderBoardPlayers.Count - 1;
        for (int i = 0; i < topRankings.Count; i++)
        {
            var rankingUI = topRankings[i];
            var rankingData = new RankingUIPlayerData();

            if (i > lastIndex)
            {
                rankingData.rank = string.Empty;
                rankingData.name = string.Empty;
                rankingData.score = string.Empty;
            }
            else
            {
                var leaderBoardPlayer = leaderBoardData.LeaderBoardPlayers[i];
                rankingData.rank = leaderBoardPlayer.rank.ToString();
                rankingData.name = leaderBoardPlayer.DisplayName;
                rankingData.score = leaderBoardPlayer.Score.ToString();
            }

            rankingUI.Setup(rankingData);
        }
    }

    private void SubscribeDataEvents()
    {
        // Guarding on the flag stops repeated shows from stacking duplicate UpdateUI handlers.
        if (isSubscribed)
        {
            return;
        }

        DataManager.Instance.LeaderBoardData.OnUpdated += UpdateUI;
        DataManager.Instance.PlayerData.OnUpdate += UpdateUI;
        isSubscribed = true;
    }

    private void UnsubscribeDataEvents()
    {
        // Both BeforeHideAsync and OnDestroy call this, so the guard makes the second call a
        // no-op.
        if (!isSubscribed)
        {
            return;
        }

        DataManager.Instance.LeaderBoardData.OnUpdated -= UpdateUI;
        DataManager.Instance.PlayerData.OnUpdate -= UpdateUI;
        isSubscribed = false;
    }
}
