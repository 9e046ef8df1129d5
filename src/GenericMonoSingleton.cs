using UnityEngine;

/// <summary>
/// Unityのシングルトンベースを実装する抽象クラス
/// Add this component to the root object of the dependency-management module of each scene.
/// Add this component to the, for example, 'resident scene/SystemRoot'.-
/// </summary>
/// <typeparam name="T">Singleton Object.(For example, GameManager)</typeparam>
public abstract class GenericMonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T s_Instance;
    public static T Instance
    {
        get
        {
            if (s_Instance != null)
            {
                return s_Instance;
            }

            // Lazy lookup finds an instance already placed in a scene before building one, so a
            // scene-authored component wins over a generated one.
            s_Instance = FindObjectOfType<T>();
            if (s_Instance != null)
            {
                return s_Instance;
            }

            Create();

            return s_Instance;
        }
    }

    private static void Create()
    {
        var obj = new GameObject(typeof(T).Name + " (Singleton)");
        s_Instance = obj.AddComponent<T>();
    }
    protected virtual string GetSingletonName()
    {
        return typeof(T).Name;
    }

    protected virtual bool IsDontDestroyOnLoad()
    {
        return false;
    }

    protected virtual void AfterAwake()
    {

    }

    /// <summary>
    /// Awakeメソッド
    /// </summary>
    private void Awake()
    {
        // Reading Instance here may adopt this object when none is cached; any later duplicate
        // sees a different instance and destroys its whole GameObject, not just the component.
        if (Instance != this)
        {
            Destroy(gameObject);
            return;

        }

        if (IsDontDestroyOnLoad())
        {
            DontDestroyOnLoad(gameObject);
        }

        // AfterAwake runs only on the surviving instance, after the persistence choice.
        AfterAwake();
    }
}
