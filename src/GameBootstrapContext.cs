/*
 * Carries a required root transform and loading UI plus an optional next scene name.
 */
using System;
using UnityEngine;

public sealed class GameBootstrapContext
{
    public GameBootstrapContext(Transform persistentRoot, LoadingUI loadingUI, string nextScene)
    {
        PersistentRoot = persistentRoot ?? throw new ArgumentNullException(nameof(persistentRoot));
        LoadingUI = loadingUI ?? throw new ArgumentNullException(nameof(loadingUI));
        // Null becomes an empty string, so NextScene is never null.
        NextScene = nextScene ?? string.Empty;
    }

    public Transform PersistentRoot { get; }
    public LoadingUI LoadingUI { get; }
    public string NextScene { get; }
}
