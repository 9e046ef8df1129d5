// Stand-in for Addressables: scenes and prefabs registered with Engine, loaded in the frame loop.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        sealed class Locator : IResourceLocator { }

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync() => NextFrame<IResourceLocator>(() => new Locator());

        // A copy of the registered prefab, made in the next frame.
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null) =>
            NextFrame(() => Object.Instantiate(Engine.Prefab((string)key), parent));

        // Unloads the active scene (not DontDestroyOnLoad) and builds the registered one in the next frame;
        // without activateOnLoad the switch waits for SceneInstance.ActivateAsync().
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true)
        {
            var address = (string)key;
            if (!Engine.HasScene(address)) throw new ArgumentException("No scene registered for " + address);
            return NextFrame(() =>
            {
                var instance = new SceneInstance(address);
                if (activateOnLoad) instance.Activate();
                return instance;
            });
        }

        internal static AsyncOperationHandle<T> NextFrame<T>(Func<T> work)
        {
            var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var due = Engine.frame + 1;
            Engine.AddTick(() =>
            {
                if (Engine.frame < due) return false;
                try { source.TrySetResult(work()); }
                catch (Exception e) { source.TrySetException(e); }
                return true;
            });
            return new AsyncOperationHandle<T>(source.Task);
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator { }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public readonly struct AsyncOperationHandle<T>
    {
        public AsyncOperationHandle(Task<T> task) { Task = task; }
        public Task<T> Task { get; }
        public T Result => Task.IsCompletedSuccessfully ? Task.Result : default;
        public bool IsDone => Task.IsCompleted;
        public TaskAwaiter<T> GetAwaiter() => Task.GetAwaiter();
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        readonly string address;
        readonly Box state;
        sealed class Box { public bool active; public AsyncOperation activation; }

        internal SceneInstance(string address) { this.address = address; state = new Box(); }

        public Scene Scene => state != null && state.active ? SceneManager.GetActiveScene() : default;

        internal void Activate()
        {
            state.active = true;
            Engine.LoadRegisteredScene(address);
        }

        // The switch happens in the next frame.
        public AsyncOperation ActivateAsync()
        {
            if (state.activation != null) return state.activation;
            if (state.active) return state.activation = new AsyncOperation(System.Threading.Tasks.Task.CompletedTask);
            var self = this;
            return state.activation = new AsyncOperation(UnityEngine.AddressableAssets.Addressables.NextFrame(() => { self.Activate(); return true; }).Task);
        }
    }
}
