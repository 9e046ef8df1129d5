/// <summary>
/// Category keys shared by the catalog and ownership code and compared by exact string match, with
/// a fixed display label for each key and a generic label for any other value.
/// </summary>
public static class PlayerDecorationCategory
{
    public const string BlockSkin = "blockSkin";
    public const string BoardSkin = "boardSkin";
    public const string DttoFriendSkin = "dttoFriendSkin";

    public static string GetDisplayName(string category)
    {
        switch (category)
        {
            case BlockSkin:
                return "方塊";
            case BoardSkin:
                return "棋盤";
            case DttoFriendSkin:
                return "dtto friend";
            default:
                return "外觀";
        }
    }
}
