using UnityEngine;

/// <summary>
/// One bonus-marker skin; the asset name is its skin id. A shown marker uses one of the variants,
/// picked by weight, drawn with friendTint.
/// </summary>
public class DttoFriendSkinDefinition : ScriptableObject
{
    public string title;
    public string description;
    public Sprite thumbnail;
    public Color friendTint = Color.white;
    public DttoFriendSkinVariantDefinition[] variants;
}
