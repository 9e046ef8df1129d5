/*
 * Keeps a registry of managed screens, keyed both by exact runtime type and by UIId. It loads
 * global screens on demand under a persistent root and shows or hides them through each screen's
 * own internal methods. Among the children of that root, visible screens are ordered by layer and
 * then by when they were last shown. Messages, whether requested directly or through the event bus
 * subscription made in Initialize, go into a queue that a single loop drains one at a time. Each
 * caller awaits its own completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

public sealed class UIManager : GenericSingleton<UIManager>
{
    /// <summary>
    /// Holds one screen per concrete type, so registering a second screen of the same type replaces
    /// the first.
    /// </summary>
    private readonly Dictionary<Type, ManagedUI> managedUIsByType = new Dictionary<Type, ManagedUI>();
    private readonly Dictionary<string, ManagedUI> managedUIsById = new Dictionary<string, ManagedUI>();
    /// <summary>
    /// Maps each visible screen to a stamp taken from nextVisibleOrder. A larger stamp means the
    /// screen was shown more recently, so it sorts later within its layer.
    /// </summary>
    private readonly Dictionary<ManagedUI, long> visibleOrder = new Dictionary<ManagedUI, long>();
    private readonly Queue<QueuedMessage> messageQueue = new Queue<QueuedMessage>();
    private long nextVisibleOrder;
    private Transform persistentRoot;
    private IDisposable messageRequestSubscription;
    private sealed class QueuedMessage
    {
        public string Message;
        public bool ShowButton;
        public UniTaskCompletionSource CompletionSource;
    }
    private bool isInitialized;
    private bool isProcessingMessageQueue;

    public void Initialize(Transform root)
    {
        // Repeat calls never subscribe again. They only fill in a root if none was set yet.
        if (isInitialized)
        {
            if (persistentRoot == null && root != null)
            {
                persistentRoot = root;
            }
            return;
        }

        persistentRoot = root;
        // The handler does not await the message, so whoever raises the event is not held up while
        // it is shown.
        messageRequestSubscription = GameEventBus.Instance.Subscribe<UIMessageRequested>(request =>
        {
            ShowMessageAsync(request.Message, request.ShowButton).Forget();
        });
        isInitialized = true;
    }
    
    public void Register(ManagedUI ui)
    {
        if (ui == null)
        {
            return;
        }

        managedUIsByType[ui.GetType()] = ui;
        managedUIsById[ui.UIId] = ui;
        // A screen that is inactive when it registers gets no stamp until it is reported shown.
        if (ui.gameObject.activeSelf)
        {
            visibleOrder[ui] = ++nextVisibleOrder;
            ApplySiblingOrder(ui.transform.parent);
        }
    }

    public void Unregister(ManagedUI ui)
    {
        if (ui == null)
        {
            return;
        }

        managedUIsByType.Remove(ui.GetType());
        managedUIsById.Remove(ui.UIId);
        visibleOrder.Remove(ui);
    }

    public T Get<T>() where T : ManagedUI
    {
        // The lookup matches the exact runtime type, so asking for a base class finds nothing.
        return managedUIsByType.TryGetValue(typeof(T), out var ui)
            ? ui as T
            : null;
    }

    public async UniTask<T> LoadGlobalUIAsync<T>(string address) where T : ManagedUI
    {
        var existing = Get<T>();
        if (existing != null)
        {
            return existing;
        }

        var instance = await AssetLoader.Instance.InstantiateAsync<T>(address);
        if (instance == null)
        {
            return null;
        }

        // The screen is reparented before its visibility is reported, because sibling ordering
        // only acts on children of persistentRoot.
        if (persistentRoot != null)
        {
            instance.transform.SetParent(persistentRoot, false);
        }

        if (instance.gameObject.activeSelf)
        {
            NotifyShown(instance);
        }
        else
        {
            NotifyHidden(instance);
        }

        return instance;
    }

    public UniTask ShowAsync<T>() where T : ManagedUI
    {
        return ShowAsync(Get<T>());
    }

    public async UniTask ShowAsync(ManagedUI ui)
    {
        if (ui == null)
        {
            return;
        }

        // A cancelled show is swallowed here, while HideAsync lets cancellation reach the caller.
        try
        {
            await ui.InternalShowAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    public UniTask HideAsync<T>() where T : ManagedUI
    {
        return HideAsync(Get<T>());
    }

    public async UniTask HideAsync(ManagedUI ui)
    {
        if (ui == null)
        {
            return;
        }

        await ui.InternalHideAsync();
    }

    public void NotifyShown(ManagedUI ui)
    {
        if (ui == null)
        {
            return;
        }

        // For example, A holds stamp 3 and B is then shown and gets 4. When A is shown again it
        // gets 5, so it moves after B in the same layer.
        visibleOrder[ui] = ++nextVisibleOrder;
        ApplySiblingOrder(ui.transform.parent);
    }

    public void NotifyHidden(ManagedUI ui)
    {
        if (ui == null)
        {
            return;
        }

        visibleOrder.Remove(ui);
        ApplySiblingOrder(ui.transform.parent);
    }

    public async UniTask ShowMessageAsync(string message, bool showButton = true)
    {
        var completionSource = new UniTaskCompletionSource();
        messageQueue.Enqueue(new QueuedMessage
        {
            Message = message,
            ShowButton = showButton,
            CompletionSource = completionSource
        });

        // The loop sets its flag before its first await, so a call made right after this one sees
        // it running and does not start a second loop.
        if (!isProcessingMessageQueue)
        {
            ProcessMessageQueueAsync().Forget();
        }

        await completionSource.Task;
    }

    public async UniTask<LoginRequestResult> RequestLoginAsync()
    {
        // The screen is loaded if needed, shown, asked for a result and then hidden, in that
        // order.
        var loginUI = await EnsureGlobalUIAsync<LoginUI>("Login");
        await ShowAsync(loginUI);
        var result = await loginUI.RequestLoginAsync();
        await HideAsync(loginUI);
        return result;
    }

    public async UniTask<string> RequestDisplayNameAsync()
    {
        var ui = await EnsureGlobalUIAsync<InputNameUI>("InputName");
        await ShowAsync(ui);
        var displayName = await ui.RequestDisplayNameAsync();
        await HideAsync(ui);
        return displayName;
    }

    private async UniTask ProcessMessageQueueAsync()
    {
        isProcessingMessageQueue = true;
        // Messages queued while the loop is awaiting are handled by this same loop, since it
        // checks Count again on each pass.
        while (messageQueue.Count > 0)
        {
            var request = messageQueue.Dequeue();
            try
            {
                var messageUI = await EnsureGlobalUIAsync<MessageUI>("Message");
                await ShowAsync(messageUI);
                await messageUI.PresentAsync(request.Message, request.ShowButton);
                // A message without a button stays up; the next message or a hide closes it.
                if (request.ShowButton)
                {
                    await HideAsync(messageUI);
                }
                // Each caller is released only after its own message has been hidden, or shown
                // when it has no button.
                request.CompletionSource.TrySetResult();
            }
            catch (Exception e)
            {
                // A message that fails to load or show releases its caller with the error, and the
                // loop goes on to the next one.
                request.CompletionSource.TrySetException(e);
            }
        }

        isProcessingMessageQueue = false;
    }

    private async UniTask<T> EnsureGlobalUIAsync<T>(string address) where T : ManagedUI
    {
        var existing = Get<T>();
        if (existing != null)
        {
            return existing;
        }

        return await LoadGlobalUIAsync<T>(address);
    }

    private void ApplySiblingOrder(Transform parent)
    {
        // Screens under any other parent keep their sibling indices untouched.
        if (parent == null || parent != persistentRoot)
        {
            return;
        }

        // The null checks skip screens that have been destroyed but are still in the map. For
        // example, Layer 0 with stamps 7 and 2 plus Layer 1 with stamp 1 gives the order: stamp 2,
        // stamp 7, then the Layer 1 screen.
        var ordered = visibleOrder
            .Where(pair => pair.Key != null && pair.Key.transform != null && pair.Key.transform.parent == parent)
            .OrderBy(pair => pair.Key.Layer)
            .ThenBy(pair => pair.Value)
            .Select(pair => pair.Key)
            .ToArray();

        // Indices start at 0 and cover only the visible screens, so hidden siblings are shifted
        // behind them by SetSiblingIndex.
        for (var i = 0; i < ordered.Length; i++)
        {
            ordered[i].transform.SetSiblingIndex(i);
        }
    }
}
