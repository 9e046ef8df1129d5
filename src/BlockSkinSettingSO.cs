/// <summary>
/// The catalog of block skins, loaded from Resources/Decorations/BlockSkinSetting.
/// </summary>
public class BlockSkinSettingSO : SkinSettingSO<BlockSkinDefinition>
{
    protected override string DefaultSkinId => PlayerDecorationData.DefaultBlockSkinId;
}
