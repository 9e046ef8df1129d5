/*
 * Turns the decoration catalogs loaded from Resources into skin lookups and UI view models. Each
 * category has its own ScriptableObject catalog, loaded on first use and cached in a static field.
 * If a load fails, an error is logged and the cache stays null, so the next call retries the load.
 * Selection lists combine each skin's presentation data with ownership and selection flags read
 * from DataManager.Instance.PlayerDecorationData, so DataManager must be initialized before they
 * are built. Unknown category strings yield an empty list or a null presentation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class PlayerDecorationCatalogService
{
    /// <summary>
    /// Paths are relative to a Resources folder and have no file extension.
    /// </summary>
    private const string BlockSkinCatalogPath = "Decorations/BlockSkinSetting";
    private const string BoardSkinCatalogPath = "Decorations/BoardSkinSetting";
    private const string DttoFriendSkinCatalogPath = "Decorations/DttoFriendSkinSetting";

    private static BlockSkinSettingSO blockSkinCatalog;
    private static BoardSkinSettingSO boardSkinCatalog;
    private static DttoFriendSkinSettingSO dttoFriendSkinCatalog;

    /// <summary>
    /// Resolves the player's selected block skin id to its catalog definition; returns null if the
    /// catalog could not be loaded.
    /// </summary>
    public static BlockSkinDefinition GetCurrentBlockSkin()
    {
        PlayerDecorationData decorationData = DataManager.Instance.PlayerDecorationData;
        return GetBlockSkin(decorationData.CurrentBlockSkinId);
    }

    public static BlockSkinDefinition GetBlockSkin(string skinId)
    {
        BlockSkinSettingSO catalog = LoadCatalog(ref blockSkinCatalog, BlockSkinCatalogPath);
        // The null-conditional returns null when the catalog is missing; the id lookup itself is
        // left to GetSkinOrDefault.
        return catalog?.GetSkinOrDefault(skinId);
    }

    public static BoardSkinDefinition GetCurrentBoardSkin()
    {
        PlayerDecorationData decorationData = DataManager.Instance.PlayerDecorationData;
        return GetBoardSkin(decorationData.CurrentBoardSkinId);
    }

    public static BoardSkinDefinition GetBoardSkin(string skinId)
    {
        BoardSkinSettingSO catalog = LoadCatalog(ref boardSkinCatalog, BoardSkinCatalogPath);
        return catalog?.GetSkinOrDefault(skinId);
    }

    public static DttoFriendSkinDefinition GetCurrentDttoFriendSkin()
    {
        PlayerDecorationData decorationData = DataManager.Instance.PlayerDecorationData;
        return GetDttoFriendSkin(decorationData.CurrentDttoFriendSkinId);
    }

    public static DttoFriendSkinDefinition GetDttoFriendSkin(string skinId)
    {
        DttoFriendSkinSettingSO catalog = LoadCatalog(ref dttoFriendSkinCatalog, DttoFriendSkinCatalogPath);
        return catalog?.GetSkinOrDefault(skinId);
    }

    /// <summary>
    /// Category strings are matched exactly against the PlayerDecorationCategory constants.
    /// </summary>
    public static DecorationSelectionItemData[] GetSelectionItems(string category)
    {
        switch (category)
        {
            case PlayerDecorationCategory.BlockSkin:
                return BuildBlockSkinItems();
            case PlayerDecorationCategory.BoardSkin:
                return BuildBoardSkinItems();
            case PlayerDecorationCategory.DttoFriendSkin:
                return BuildDttoFriendSkinItems();
            default:
                return Array.Empty<DecorationSelectionItemData>();
        }
    }

    /// <summary>
    /// Builds presentation data without ownership flags; if the skin definition is null,
    /// CreatePresentationData returns null.
    /// </summary>
    public static DecorationPresentationData GetPresentation(string category, string skinId)
    {
        switch (category)
        {
            case PlayerDecorationCategory.BlockSkin:
                return CreatePresentationData(GetBlockSkin(skinId));
            case PlayerDecorationCategory.BoardSkin:
                return CreatePresentationData(GetBoardSkin(skinId));
            case PlayerDecorationCategory.DttoFriendSkin:
                return CreatePresentationData(GetDttoFriendSkin(skinId));
            default:
                return null;
        }
    }

    /// <summary>
    /// Reward types are passed as categories, so a reward is shown only when its type equals a
    /// category key and its id is a skin name; anything else returns null.
    /// </summary>
    public static DecorationPresentationData GetRewardPresentation(string rewardType, string rewardId)
    {
        return GetPresentation(rewardType, rewardId);
    }

    /// <summary>
    /// Taking the cache field by ref lets one generic helper fill whichever static field the caller
    /// owns.
    /// </summary>
    private static TCatalog LoadCatalog<TCatalog>(ref TCatalog catalog, string path) where TCatalog : ScriptableObject
    {
        if (catalog != null)
        {
            return catalog;
        }

        // Resources.Load returns null when no asset of this type exists at the path.
        catalog = Resources.Load<TCatalog>(path);
        if (catalog == null)
        {
            Debug.LogError($"[PlayerDecorationCatalogService] Missing catalog at Resources/{path}.");
        }

        return catalog;
    }

    private static DecorationSelectionItemData[] BuildBlockSkinItems()
    {
        BlockSkinSettingSO catalog = LoadCatalog(ref blockSkinCatalog, BlockSkinCatalogPath);
        // A missing catalog yields an empty list rather than an exception.
        BlockSkinDefinition[] allSkins = catalog != null ? catalog.GetAllSkins() : Array.Empty<BlockSkinDefinition>();
        List<DecorationSelectionItemData> items = new List<DecorationSelectionItemData>(allSkins.Length);
        for (int i = 0; i < allSkins.Length; i++)
        {
            BlockSkinDefinition skin = allSkins[i];
            // Skins with no name are skipped, because the name becomes the skin id that the
            // ownership checks compare against.
            if (skin == null || string.IsNullOrWhiteSpace(skin.name))
            {
                continue;
            }

            DecorationPresentationData presentation = CreatePresentationData(skin);
            if (presentation == null)
            {
                continue;
            }

            items.Add(CreateSelectionItem(presentation));
        }

        return items.ToArray();
    }

    private static DecorationSelectionItemData[] BuildBoardSkinItems()
    {
        BoardSkinSettingSO catalog = LoadCatalog(ref boardSkinCatalog, BoardSkinCatalogPath);
        BoardSkinDefinition[] allSkins = catalog != null ? catalog.GetAllSkins() : Array.Empty<BoardSkinDefinition>();
        List<DecorationSelectionItemData> items = new List<DecorationSelectionItemData>(allSkins.Length);
        for (int i = 0; i < allSkins.Length; i++)
        {
            BoardSkinDefinition skin = allSkins[i];
            if (skin == null || string.IsNullOrWhiteSpace(skin.name))
            {
                continue;
            }

            DecorationPresentationData presentation = CreatePresentationData(skin);
            if (presentation == null)
            {
                continue;
            }

            items.Add(CreateSelectionItem(presentation));
        }

        return items.ToArray();
    }

    private static DecorationSelectionItemData[] BuildDttoFriendSkinItems()
    {
        DttoFriendSkinSettingSO catalog = LoadCatalog(ref dttoFriendSkinCatalog, DttoFriendSkinCatalogPath);
        DttoFriendSkinDefinition[] allSkins = catalog != null ? catalog.GetAllSkins() : Array.Empty<DttoFriendSkinDefinition>();
        List<DecorationSelectionItemData> items = new List<DecorationSelectionItemData>(allSkins.Length);
        for (int i = 0; i < allSkins.Length; i++)
        {
            DttoFriendSkinDefinition skin = allSkins[i];
            if (skin == null || string.IsNullOrWhiteSpace(skin.name))
            {
                continue;
            }

            DecorationPresentationData presentation = CreatePresentationData(skin);
            if (presentation == null)
            {
                continue;
            }

            items.Add(CreateSelectionItem(presentation));
        }

        return items.ToArray();
    }

    /// <summary>
    /// Ownership and current flags are read at build time, so the returned items do not follow
    /// later decoration changes.
    /// </summary>
    private static DecorationSelectionItemData CreateSelectionItem(DecorationPresentationData presentation)
    {
        PlayerDecorationData decorationData = DataManager.Instance.PlayerDecorationData;
        return new DecorationSelectionItemData(
            presentation.Category,
            presentation.SkinId,
            presentation.Title,
            presentation.Description,
            presentation.Thumbnail,
            presentation.ThumbnailTint,
            presentation.VariantPreviews,
            decorationData.IsOwned(presentation.Category, presentation.SkinId),
            decorationData.IsCurrent(presentation.Category, presentation.SkinId));
    }

    /// <summary>
    /// The block skin's normal shape tint doubles as the thumbnail tint; board and friend skins use
    /// their own tint fields.
    /// </summary>
    private static DecorationPresentationData CreatePresentationData(BlockSkinDefinition skin)
    {
        if (skin == null || string.IsNullOrWhiteSpace(skin.name))
        {
            return null;
        }

        return new DecorationPresentationData(
            PlayerDecorationCategory.BlockSkin,
            skin.name,
            skin.title,
            skin.description,
            skin.thumbnail,
            skin.shapeNormalTint);
    }

    private static DecorationPresentationData CreatePresentationData(BoardSkinDefinition skin)
    {
        if (skin == null || string.IsNullOrWhiteSpace(skin.name))
        {
            return null;
        }

        return new DecorationPresentationData(
            PlayerDecorationCategory.BoardSkin,
            skin.name,
            skin.title,
            skin.description,
            skin.thumbnail,
            skin.boardBackgroundTint);
    }

    private static DecorationPresentationData CreatePresentationData(DttoFriendSkinDefinition skin)
    {
        if (skin == null || string.IsNullOrWhiteSpace(skin.name))
        {
            return null;
        }

        // Previews are built first because the thumbnail can fall back to the first preview's
        // sprite.
        DecorationVariantPreviewData[] variantPreviews = BuildVariantPreviewData(skin);
        return new DecorationPresentationData(
            PlayerDecorationCategory.DttoFriendSkin,
            skin.name,
            skin.title,
            skin.description,
            ResolveDttoFriendThumbnail(skin, variantPreviews),
            skin.friendTint,
            variantPreviews);
    }

    /// <summary>
    /// Prefers the skin's own thumbnail, then the first valid variant sprite, and otherwise returns
    /// null.
    /// </summary>
    private static Sprite ResolveDttoFriendThumbnail(
        DttoFriendSkinDefinition skin,
        DecorationVariantPreviewData[] variantPreviews)
    {
        if (skin == null)
        {
            return null;
        }

        if (skin.thumbnail != null)
        {
            return skin.thumbnail;
        }

        if (variantPreviews.Length == 0)
        {
            return null;
        }

        return variantPreviews[0].Sprite;
    }

    /// <summary>
    /// Both passes apply the same filter: null variants, variants without a sprite and non-positive
    /// weights are left out of both the total and the output. As a result, the rates of the kept
    /// variants add up to 100 apart from rounding. Example: weights 1, 3 and 0 give a total of 4
    /// and previews of 25 and 75 percent, and the zero-weight variant is left out.
    /// </summary>
    private static DecorationVariantPreviewData[] BuildVariantPreviewData(DttoFriendSkinDefinition skin)
    {
        if (skin?.variants == null || skin.variants.Length == 0)
        {
            return Array.Empty<DecorationVariantPreviewData>();
        }

        int totalWeight = 0;
        for (int i = 0; i < skin.variants.Length; i++)
        {
            DttoFriendSkinVariantDefinition variant = skin.variants[i];
            if (variant == null || variant.sprite == null || variant.weight <= 0)
            {
                continue;
            }

            totalWeight += variant.weight;
        }

        // This branch is reached when every variant was filtered out; returning early avoids
        // dividing by zero.
        if (totalWeight <= 0)
        {
            return Array.Empty<DecorationVariantPreviewData>();
        }

        List<DecorationVariantPreviewData> previewData = new List<DecorationVariantPreviewData>(skin.variants.Length);
        for (int i = 0; i < skin.variants.Length; i++)
        {
            DttoFriendSkinVariantDefinition variant = skin.variants[i];
            if (variant == null || variant.sprite == null || variant.weight <= 0)
            {
                continue;
            }

            // 100d makes the division floating point: a weight of 1 out of 3 gives 33.33, not the
            // integer 33.
            double ratePercent = variant.weight * 100d / totalWeight;
            // Every preview uses the skin's friendTint, not a per-variant tint.
            previewData.Add(new DecorationVariantPreviewData(variant.sprite, skin.friendTint, ratePercent));
        }

        return previewData.ToArray();
    }
}
