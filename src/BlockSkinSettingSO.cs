using System;
using UnityEngine;

/// <summary>
/// The catalog of block skins, loaded from Resources/Decorations/BlockSkinSetting.
/// </summary>
public class BlockSkinSettingSO : ScriptableObject
{
    [SerializeField]
    private BlockSkinDefinition[] skins;

    public BlockSkinDefinition[] GetAllSkins()
    {
        return skins ?? Array.Empty<BlockSkinDefinition>();
    }

    /// <summary>
    /// The skin whose asset name is skinId, else the category default (null only when that is
    /// missing too).
    /// </summary>
    public BlockSkinDefinition GetSkinOrDefault(string skinId)
    {
        return FindSkin(skinId) ?? FindSkin(PlayerDecorationData.DefaultBlockSkinId);
    }

    private BlockSkinDefinition FindSkin(string skinId)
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
