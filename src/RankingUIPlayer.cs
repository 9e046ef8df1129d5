/*
 * Writes one leaderboard row's rank, name and score strings into its three text fields.
 */
using UnityEngine;
using UnityEngine.UI;

public class RankingUIPlayer : MonoBehaviour
{
    public Text txtRank;
    public Text txtName;
    public Text txtScore;

    public void Setup(RankingUIPlayerData data)
    {
        txtRank.text = data.rank;
        txtName.text = data.name;
        txtScore.text = data.score;
    }
}
