/// <summary>
/// The catalog of board skins, loaded from Resources/Decorations/BoardSkinSetting.
/// </summary>
public class BoardSkinSettingSO : SkinSettingSO<BoardSkinDefinition>
{
    protected override string DefaultSkinId => PlayerDecorationData.DefaultBoardSkinId;
}
