using VALVIREX;
using UnityEngine;

/// <summary>
/// Refreshes the decoration visuals of already-spawned blocks and shapes in the active scene.
/// </summary>
public static class PlayerDecorationVisualRefreshService
{
    /// <summary>
    /// Refreshes the board and shape visuals found in the currently active scene.
    /// </summary>
    public static void RefreshActiveScene()
    {
        // Either object may be absent from the active scene, and each is refreshed only when
        // found.
        var board = Object.FindObjectOfType<BoardManager>();
        if (board != null)
        {
            board.RefreshCurrentDecorationVisuals();
        }

        var shapeManager = Object.FindObjectOfType<ShapeManager>();
        if (shapeManager != null)
        {
            shapeManager.RefreshCurrentDecorationVisuals();
        }
    }
}
