/// <summary>
/// Lazily creates one instance per subclass on first Instance access, using a lock and a second
/// null check so concurrent first calls build only one, and runs OnInitialize once on it.
/// HasInstance checks for an instance without creating one.
/// </summary>
public abstract class GenericSingleton<T> where T : GenericSingleton<T>, new()
{
    private static readonly object SyncRoot = new object();
    private static T instance;
    private bool isInitialized;

    public static T Instance
    {
        get
        {
            if (instance != null)
            {
                return instance;
            }

            lock (SyncRoot)
            {
                if (instance == null)
                {
                    instance = new T();
                    instance.InitializeOnce();
                }
            }

            return instance;
        }
    }

    public static bool HasInstance => instance != null;

    protected virtual void OnInitialize()
    {
    }

    private void InitializeOnce()
    {
        if (isInitialized)
        {
            return;
        }

        isInitialized = true;
        OnInitialize();
    }
}
