using System;
using UnityEngine;

/// <summary>
/// A skin catalog loaded from Resources. Each skin's asset name is its id; an unknown id falls back
/// to the category's default skin.
/// </summary>
public abstract class SkinSettingSO<TSkin> : ScriptableObject where TSkin : ScriptableObject
{
    [SerializeField]
    private TSkin[] skins;

    protected abstract string DefaultSkinId { get; }

    public TSkin[] GetAllSkins()
    {
        return skins ?? Array.Empty<TSkin>();
    }

    /// <summary>
    /// The skin whose asset name is skinId, else the category default (null only when that is
    /// missing too).
    /// </summary>
    public TSkin GetSkinOrDefault(string skinId)
    {
        return FindSkin(skinId) ?? FindSkin(DefaultSkinId);
    }

    private TSkin FindSkin(string skinId)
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
