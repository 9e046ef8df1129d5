using UnityEngine;

/// <summary>
/// One board skin; the asset name is its skin id. Empty cells use the light and dark sprites, the
/// drag preview uses the shadow sprite.
/// </summary>
public class BoardSkinDefinition : ScriptableObject
{
    public string title;
    public string description;
    public Sprite thumbnail;

    public Sprite defaultLightSprite;
    public Color defaultLightTint = Color.white;
    public Sprite defaultDarkSprite;
    public Color defaultDarkTint = Color.white;
    public Sprite shadowSprite;
    public Color shadowTint = Color.white;
    public Sprite boardBackgroundSprite;
    public Color boardBackgroundTint = Color.white;
}
