using UnityEngine;

/// <summary>
/// One block skin; the asset name is its skin id. Shape sprites and tints are used by tray pieces,
/// board sprites and tints by filled and highlighted board cells.
/// </summary>
public class BlockSkinDefinition : ScriptableObject
{
    public string title;
    public string description;
    public Sprite thumbnail;

    public Sprite shapeNormalSprite;
    public Color shapeNormalTint = Color.white;
    public Sprite shapeBlockedSprite;
    public Color shapeBlockedTint = Color.white;

    public Sprite boardFilledSprite;
    public Color boardFilledTint = Color.white;
    public Sprite boardHighlightSprite;
    public Color boardHighlightTint = Color.white;
}
