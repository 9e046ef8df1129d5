/*
 * Immutable view models that carry decoration skins to UI code. DecorationPresentationData
 * describes one skin for display. DecorationSelectionItemData copies those values and adds the
 * player's unlocked and current flags, as PlayerDecorationCatalogService builds it. Both replace a
 * null preview array with an empty one, so HasVariantPreviews and loops over VariantPreviews need
 * no null check.
 */
using System;
using UnityEngine;

/// <summary>
/// One weighted variant sprite of a skin with the tint to draw it in; RatePercent is that variant's
/// share of the skin's total weight, on a 0 to 100 scale.
/// </summary>
public sealed class DecorationVariantPreviewData
{
    public DecorationVariantPreviewData(Sprite sprite, Color tint, double ratePercent)
    {
        Sprite = sprite;
        Tint = tint;
        RatePercent = ratePercent;
    }

    public Sprite Sprite { get; }

    public Color Tint { get; }

    public double RatePercent { get; }
}

public sealed class DecorationPresentationData
{
    public DecorationPresentationData(
        string category,
        string skinId,
        string title,
        string description,
        Sprite thumbnail,
        Color thumbnailTint,
        DecorationVariantPreviewData[] variantPreviews = null)
    {
        Category = category;
        SkinId = skinId;
        Title = title;
        Description = description;
        Thumbnail = thumbnail;
        ThumbnailTint = thumbnailTint;
        VariantPreviews = variantPreviews ?? Array.Empty<DecorationVariantPreviewData>();
    }

    public string Category { get; }

    public string SkinId { get; }

    public string Title { get; }

    public string Description { get; }

    public Sprite Thumbnail { get; }

    public Color ThumbnailTint { get; }

    public DecorationVariantPreviewData[] VariantPreviews { get; }

    public bool HasVariantPreviews => VariantPreviews.Length > 0;
}

public sealed class DecorationSelectionItemData
{
    public DecorationSelectionItemData(
        string category,
        string skinId,
        string title,
        string description,
        Sprite thumbnail,
        Color thumbnailTint,
        DecorationVariantPreviewData[] variantPreviews,
        bool isUnlocked,
        bool isCurrent)
    {
        Category = category;
        SkinId = skinId;
        Title = title;
        Description = description;
        Thumbnail = thumbnail;
        ThumbnailTint = thumbnailTint;
        VariantPreviews = variantPreviews ?? Array.Empty<DecorationVariantPreviewData>();
        IsUnlocked = isUnlocked;
        IsCurrent = isCurrent;
    }

    public string Category { get; }

    /// <summary>
    /// Computed from Category on every read, so an unknown category shows the generic fallback
    /// label.
    /// </summary>
    public string CategoryDisplayName => PlayerDecorationCategory.GetDisplayName(Category);

    public string SkinId { get; }

    public string Title { get; }

    public string Description { get; }

    public Sprite Thumbnail { get; }

    public Color ThumbnailTint { get; }

    public DecorationVariantPreviewData[] VariantPreviews { get; }

    public bool HasVariantPreviews => VariantPreviews.Length > 0;

    /// <summary>
    /// Set from PlayerDecorationData.IsOwned when the catalog service builds the item.
    /// </summary>
    public bool IsUnlocked { get; }

    public bool IsCurrent { get; }
}
