using System;
using UnityEngine;

/// <summary>
/// The catalog of bonus-marker skins, loaded from Resources/Decorations/DttoFriendSkinSetting.
/// </summary>
public class DttoFriendSkinSettingSO : ScriptableObject
{
    [SerializeField]
    private DttoFriendSkinDefinition[] skins;

    public DttoFriendSkinDefinition[] GetAllSkins()
    {
        return skins ?? Array.Empty<DttoFriendSkinDefinition>();
    }

    /// <summary>
    /// The skin whose asset name is skinId, else the category default (null only when that is
    /// missing too).
    /// </summary>
    public DttoFriendSkinDefinition GetSkinOrDefault(string skinId)
    {
        return FindSkin(skinId) ?? FindSkin(PlayerDecorationData.DefaultDttoFriendSkinId);
    }

    private DttoFriendSkinDefinition FindSkin(string skinId)
    {
        foreach (var skin in GetAllSkins())
        {
            if (skin != null && skin.name == skinId)
            {
                return skin;
            }
        }

        return null;
    }
}
