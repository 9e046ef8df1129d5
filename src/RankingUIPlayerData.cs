/// <summary>
/// One ranking row for display, with rank, name and score all held as strings.
/// </summary>
public struct RankingUIPlayerData {
	public string rank;
	public string name;
	public string score;
}
