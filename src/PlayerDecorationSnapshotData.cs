/// <summary>
/// Unvalidated decoration ids from responses; PlayerDecorationData.SetSnapshot normalizes them
/// before use.
/// </summary>
public class PlayerDecorationSnapshotData
{
    public string[] ownedBlockSkinIds;
    public string[] ownedBoardSkinIds;
    public string[] ownedDttoFriendSkinIds;
    public string currentBlockSkinId;
    public string currentBoardSkinId;
    public string currentDttoFriendSkinId;
}
