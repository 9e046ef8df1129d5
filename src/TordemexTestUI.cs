/*
 * Runs a test popup for creating a payment order and showing the player's currency. While the
 * popup is shown it listens to player data updates, so the currency label is redrawn whenever
 * PlayerData raises OnUpdate. It subscribes in AfterShowAsync and unsubscribes in BeforeHideAsync.
 * Create-order and refresh are started from button listeners as fire-and-forget async methods.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class TordemexTestUI : ManagedUI
{
    public GameObject PopupWindow;
    public Text txtCurrency;
    public InputField inputAmount;
    public Button btnCreateOrder;
    public Button btnRefresh;
    public Button btnExit;

    public override UILayer Layer => UILayer.Popup;

    protected override void Awake()
    {
        base.Awake();
        PopupWindow.SetActive(false);

        btnCreateOrder.onClick.RemoveAllListeners();
        btnCreateOrder.onClick.AddListener(() => CreateOrderAsync().Forget());

        btnRefresh.onClick.RemoveAllListeners();
        btnRefresh.onClick.AddListener(() => RefreshCurrencyAsync().Forget());

        btnExit.onClick.RemoveAllListeners();
        btnExit.onClick.AddListener(() =>
        {
            SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
            HideAsync().Forget();
        });
    }

    /// <summary>
    /// These wrappers start the show or hide transition without awaiting it.
    /// </summary>
    public void Show()
    {
        ShowAsync().Forget();
    }

    public void Hide()
    {
        HideAsync().Forget();
    }

    protected override UniTask AfterShowAsync()
    {
        PopupWindow.SetActive(true);
        DataManager.Instance.PlayerData.OnUpdate += OnPlayerDataUpdated;
        // This call fills the label at once instead of waiting for the next update event.
        OnPlayerDataUpdated();
        return UniTask.CompletedTask;
    }

    protected override UniTask BeforeHideAsync()
    {
        DataManager.Instance.PlayerData.OnUpdate -= OnPlayerDataUpdated;
        return UniTask.CompletedTask;
    }

    protected override UniTask AfterHideAsync()
    {
        PopupWindow.SetActive(false);
        return UniTask.CompletedTask;
    }

    /// <summary>
    /// The button is disabled for the whole call, and the finally block turns it back on after
    /// every path: invalid input, a failed request, the editor branch, or a normal finish.
    /// </summary>
    private async UniTaskVoid CreateOrderAsync()
    {
        btnCreateOrder.interactable = false;

        try
        {
            SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
            // The input must parse as an int greater than zero, so "0", "-5", "abc" and an empty
            // field are all rejected before any request is sent.
            if (!int.TryParse(inputAmount.text, out var amount) || amount <= 0)
            {
                await UIManager.Instance.ShowMessageAsync("請輸入正整數");
                return;
            }

            var result = await HttpClient.Instance.TordemexCreateOrder(amount, "ATM");
            if (!result.isSuccess)
            {
                await UIManager.Instance.ShowMessageAsync(result.message);
                return;
            }

            // This waits until the success message is closed before opening the payment URL.
            await UIManager.Instance.ShowMessageAsync(
                $"訂單建立成功：\n{result.data.order_number}");

            // In the editor the URL goes straight to the system browser and the WebView is never
            // tried.
            if (Application.isEditor)
            {
                Debug.Log($"[TordemexTestUI] 在編輯器直接開啟付款網址：{result.data.pay_url}");
                Application.OpenURL(result.data.pay_url);
                return;
            }

            try
            {
                Debug.Log($"[TordemexTestUI] 使用 WebView 開啟付款網址：{result.data.pay_url}");
                SimplePaymentWebView.Instance.OpenPaymentUrl(result.data.pay_url);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[TordemexTestUI] WebView 開啟失敗，改用系統瀏覽器：{ex.Message}");
                Application.OpenURL(result.data.pay_url);
            }
        }
        finally
        {
            btnCreateOrder.interactable = true;
        }
    }

    private async UniTaskVoid RefreshCurrencyAsync()
    {
        SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
        // Nothing here writes the label. On success it changes only when PlayerData raises
        // OnUpdate and OnPlayerDataUpdated runs, and a failure just shows the returned message.
        var result = await HttpClient.Instance.GetPlayerCurrency();
        if (!result.isSuccess)
        {
            await UIManager.Instance.ShowMessageAsync(result.message);
        }
    }

    private void OnPlayerDataUpdated()
    {
        var playerData = DataManager.Instance.PlayerData;
        txtCurrency.text = $"目前的商城幣：{playerData.PaidCurrency} + {playerData.FreeCurrency}";
    }
}
