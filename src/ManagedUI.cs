using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Base of every UI that UIManager orders and shows. Registers itself on Awake, unregisters on
/// destroy, and hides itself on Awake unless HideOnInitialize is false.
/// </summary>
public abstract class ManagedUI : MonoBehaviour
{
    public virtual string UIId => GetType().Name;
    public abstract UILayer Layer { get; }
    protected virtual bool HideOnInitialize => true;

    protected virtual void Awake()
    {
        // Hidden before registering, so UIManager does not count it as visible.
        if (HideOnInitialize)
        {
            gameObject.SetActive(false);
        }

        UIManager.Instance.Register(this);
    }

    protected virtual void OnDestroy()
    {
        UIManager.Instance.Unregister(this);
    }

    public UniTask ShowAsync()
    {
        return UIManager.Instance.ShowAsync(this);
    }

    public UniTask HideAsync()
    {
        return UIManager.Instance.HideAsync(this);
    }

    /// <summary>
    /// A cancellation thrown from BeforeShowAsync leaves the UI hidden and propagates to
    /// UIManager.ShowAsync.
    /// </summary>
    internal async UniTask InternalShowAsync()
    {
        await BeforeShowAsync();
        gameObject.SetActive(true);
        UIManager.Instance.NotifyShown(this);
        await AfterShowAsync();
    }

    internal async UniTask InternalHideAsync()
    {
        await BeforeHideAsync();
        gameObject.SetActive(false);
        UIManager.Instance.NotifyHidden(this);
        await AfterHideAsync();
    }

    protected virtual UniTask BeforeShowAsync()
    {
        return UniTask.CompletedTask;
    }

    protected virtual UniTask AfterShowAsync()
    {
        return UniTask.CompletedTask;
    }

    protected virtual UniTask BeforeHideAsync()
    {
        return UniTask.CompletedTask;
    }

    protected virtual UniTask AfterHideAsync()
    {
        return UniTask.CompletedTask;
    }
}
