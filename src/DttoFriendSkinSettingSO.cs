/// <summary>
/// The catalog of bonus-marker skins, loaded from Resources/Decorations/DttoFriendSkinSetting.
/// </summary>
public class DttoFriendSkinSettingSO : SkinSettingSO<DttoFriendSkinDefinition>
{
    protected override string DefaultSkinId => PlayerDecorationData.DefaultDttoFriendSkinId;
}
