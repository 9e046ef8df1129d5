using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The title screen of lvlTitle. Sign-in is offered before authentication; start, ranking and the
/// prize draw after it.
/// </summary>
public class TitleManager : ManagedUI
{
    public Button btnLogin;
    public Button btnStart;
    public Button btnRanking;
    public Button btnGacha;
    public Animator animatorEntry;

    public override UILayer Layer => UILayer.SceneHUD;

    protected override void Awake()
    {
        base.Awake();
        animatorEntry.gameObject.SetActive(false);

        btnLogin.onClick.RemoveAllListeners();
        btnLogin.onClick.AddListener(() =>
        {
            SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
            GameFSMManager.Instance.TryAuthenticateFromTitleAsync().Forget();
        });

        btnStart.onClick.RemoveAllListeners();
        btnStart.onClick.AddListener(() =>
        {
            SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
            GameFSMManager.Instance.RequestEnterGameplay();
        });

        btnRanking.onClick.RemoveAllListeners();
        btnRanking.onClick.AddListener(() =>
        {
            SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
            UIManager.Instance.ShowAsync<RankingUI>().Forget();
        });

        btnGacha.onClick.RemoveAllListeners();
        btnGacha.onClick.AddListener(() =>
        {
            SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
            UIManager.Instance.ShowAsync<GachaUI>().Forget();
        });
    }

    protected override UniTask BeforeShowAsync()
    {
        RefreshButtons();
        // Back on the title after a game, the title music replaces the game's.
        if (DataManager.Instance.IsAuthenticated)
        {
            SoundManager.Instance.PlayMusic("主畫面(通用)", true);
        }

        return UniTask.CompletedTask;
    }

    /// <summary>
    /// Runs once after sign-in: the entry animation plays one full pass, then the authenticated
    /// buttons appear and the launch flag is cleared.
    /// </summary>
    public async UniTask PlayAuthenticatedEntryAsync()
    {
        btnLogin.gameObject.SetActive(false);
        animatorEntry.gameObject.SetActive(true);
        await UniTask.WaitUntil(() =>
            animatorEntry.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1.0f);
        animatorEntry.gameObject.SetActive(false);

        RefreshButtons();
        DataManager.Instance.LocalData.IsLaunch = false;
    }

    private void RefreshButtons()
    {
        var isAuthenticated = DataManager.Instance.IsAuthenticated;
        btnLogin.gameObject.SetActive(!isAuthenticated);
        btnStart.gameObject.SetActive(isAuthenticated);
        btnRanking.gameObject.SetActive(isAuthenticated);
        btnGacha.gameObject.SetActive(isAuthenticated);
    }
}
