using System;
using UnityEngine;

/// <summary>
/// The catalog of board skins, loaded from Resources/Decorations/BoardSkinSetting.
/// </summary>
public class BoardSkinSettingSO : ScriptableObject
{
    [SerializeField]
    private BoardSkinDefinition[] skins;

    public BoardSkinDefinition[] GetAllSkins()
    {
        return skins ?? Array.Empty<BoardSkinDefinition>();
    }

    /// <summary>
    /// The skin whose asset name is skinId, else the category default (null only when that is
    /// missing too).
    /// </summary>
    public BoardSkinDefinition GetSkinOrDefault(string skinId)
    {
        return FindSkin(skinId) ?? FindSkin(PlayerDecorationData.DefaultBoardSkinId);
    }

    private BoardSkinDefinition FindSkin(string skinId)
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
