using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

/// <summary>
/// Loads prefabs and scenes by Addressables address.
/// </summary>
public sealed class AssetLoader : GenericSingleton<AssetLoader>
{
    public async UniTask Initialize()
    {
        await Addressables.InitializeAsync().Task;
    }

    /// <summary>
    /// Instantiates the prefab at the address and returns its component T (null when it has none).
    /// </summary>
    public async UniTask<T> InstantiateAsync<T>(string address) where T : Component
    {
        var instance = await Addressables.InstantiateAsync(address).Task;
        return instance != null ? instance.GetComponent<T>() : null;
    }

    /// <summary>
    /// Replaces the active scene. With activateOnLoad false the switch waits for
    /// SceneInstance.ActivateAsync.
    /// </summary>
    public async UniTask<SceneInstance> LoadSceneAsync(string address, bool activateOnLoad = true)
    {
        return await Addressables.LoadSceneAsync(address, LoadSceneMode.Single, activateOnLoad).Task;
    }
}
