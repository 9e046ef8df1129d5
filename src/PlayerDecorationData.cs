/*
 * Tracks which skins the player owns and has selected in each decoration category. Each category
 * starts with its default skin owned and selected. SetSnapshot rebuilds all three categories from
 * server data: owned lists are normalized first, then each selected id is accepted only if it
 * appears in its normalized list. Lookups take a category key and treat an unknown key as owning
 * nothing.
 */
using System;
using System.Linq;

public class PlayerDecorationData
{
    public const string DefaultBlockSkinId = "default_block";
    public const string DefaultBoardSkinId = "default_board";
    public const string DefaultDttoFriendSkinId = "default_dtto_friend";

    public string[] OwnedBlockSkinIds { get; private set; } = { DefaultBlockSkinId };
    public string[] OwnedBoardSkinIds { get; private set; } = { DefaultBoardSkinId };
    public string[] OwnedDttoFriendSkinIds { get; private set; } = { DefaultDttoFriendSkinId };
    public string CurrentBlockSkinId { get; private set; } = DefaultBlockSkinId;
    public string CurrentBoardSkinId { get; private set; } = DefaultBoardSkinId;
    public string CurrentDttoFriendSkinId { get; private set; } = DefaultDttoFriendSkinId;

    public Action OnUpdate;

    /// <summary>
    /// A null snapshot resets everything to defaults instead of leaving the previous state.
    /// </summary>
    public void SetSnapshot(PlayerDecorationSnapshotData snapshot)
    {
        if (snapshot == null)
        {
            Clear();
            return;
        }

        // Owned lists must be normalized before the current ids are resolved, because resolution
        // checks membership in them.
        OwnedBlockSkinIds = NormalizeIds(snapshot.ownedBlockSkinIds, DefaultBlockSkinId);
        OwnedBoardSkinIds = NormalizeIds(snapshot.ownedBoardSkinIds, DefaultBoardSkinId);
        OwnedDttoFriendSkinIds = NormalizeIds(snapshot.ownedDttoFriendSkinIds, DefaultDttoFriendSkinId);
        CurrentBlockSkinId = ResolveCurrentId(snapshot.currentBlockSkinId, OwnedBlockSkinIds, DefaultBlockSkinId);
        CurrentBoardSkinId = ResolveCurrentId(snapshot.currentBoardSkinId, OwnedBoardSkinIds, DefaultBoardSkinId);
        CurrentDttoFriendSkinId = ResolveCurrentId(snapshot.currentDttoFriendSkinId, OwnedDttoFriendSkinIds, DefaultDttoFriendSkinId);
        OnUpdate?.Invoke();
    }

    public void Clear()
    {
        OwnedBlockSkinIds = new[] { DefaultBlockSkinId };
        OwnedBoardSkinIds = new[] { DefaultBoardSkinId };
        OwnedDttoFriendSkinIds = new[] { DefaultDttoFriendSkinId };
        CurrentBlockSkinId = DefaultBlockSkinId;
        CurrentBoardSkinId = DefaultBoardSkinId;
        CurrentDttoFriendSkinId = DefaultDttoFriendSkinId;
        OnUpdate?.Invoke();
    }

    public bool IsOwned(string category, string skinId)
    {
        // Blank ids never count as owned, and an unknown category gives an empty list, so it
        // returns false too.
        if (string.IsNullOrWhiteSpace(skinId))
        {
            return false;
        }

        string[] ownedIds = GetOwnedIds(category);
        return Array.IndexOf(ownedIds, skinId) >= 0;
    }

    public bool IsCurrent(string category, string skinId)
    {
        // For an unknown category the current id is empty, so only an empty skinId matches.
        return string.Equals(GetCurrentId(category), skinId, StringComparison.Ordinal);
    }

    public string GetCurrentId(string category)
    {
        switch (category)
        {
            case PlayerDecorationCategory.BlockSkin:
                return CurrentBlockSkinId;
            case PlayerDecorationCategory.BoardSkin:
                return CurrentBoardSkinId;
            case PlayerDecorationCategory.DttoFriendSkin:
                return CurrentDttoFriendSkinId;
            default:
                return string.Empty;
        }
    }

    public string[] GetOwnedIds(string category)
    {
        switch (category)
        {
            case PlayerDecorationCategory.BlockSkin:
                return OwnedBlockSkinIds;
            case PlayerDecorationCategory.BoardSkin:
                return OwnedBoardSkinIds;
            case PlayerDecorationCategory.DttoFriendSkin:
                return OwnedDttoFriendSkinIds;
            default:
                return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Drops blank ids, trims the rest, adds the default, removes duplicates and sorts ordinally.
    /// Example: [" neon ", "", "neon"] with default "default_block" becomes ["default_block",
    /// "neon"]. The default is always present, so the default skin stays owned whatever the server
    /// sends.
    /// </summary>
    private static string[] NormalizeIds(string[] sourceIds, string defaultId)
    {
        string[] normalizedIds = (sourceIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Concat(new[] { defaultId })
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();

        return normalizedIds.Length == 0 ? new[] { defaultId } : normalizedIds;
    }

    private static string ResolveCurrentId(string currentId, string[] ownedIds, string defaultId)
    {
        // The id is compared untrimmed and exactly, so " neon" falls back to the default even when
        // "neon" is owned.
        if (string.IsNullOrWhiteSpace(currentId) || Array.IndexOf(ownedIds, currentId) < 0)
        {
            return defaultId;
        }

        return currentId;
    }
}
