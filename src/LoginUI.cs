/*
 * Runs the login popup. The caller calls RequestLoginAsync to get a task, and the account-login or
 * guest-login button listeners complete it with the chosen mode and credentials. Showing fills
 * both fields from the locally stored member ID and transfer code. Hiding drops the pending
 * source.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class LoginUI : ManagedUI
{
    public GameObject loginPopupWindow;
    public InputField inputMemberId;
    public InputField inputTransferCode;
    public Button btnLogin;
    public Button btnGuestLogin;
    public override UILayer Layer => UILayer.Popup;
    private UniTaskCompletionSource<LoginRequestResult> loginRequestSource;

    protected override void Awake()
    {
        base.Awake();
        loginPopupWindow.SetActive(false);

        btnLogin.onClick.RemoveAllListeners();
        btnLogin.onClick.AddListener(() =>
        {
            // The null-conditional means clicks with no active request do nothing. TrySetResult
            // keeps only the first click of a request, and any later clicks are ignored.
            loginRequestSource?.TrySetResult(
                new LoginRequestResult(LoginRequestMode.Credential, inputMemberId.text, inputTransferCode.text));
        });

        btnGuestLogin.onClick.RemoveAllListeners();
        btnGuestLogin.onClick.AddListener(() =>
        {
            // Guest login sends empty strings in place of the field contents.
            loginRequestSource?.TrySetResult(
                new LoginRequestResult(LoginRequestMode.Guest, string.Empty, string.Empty));
        });
    }

    public UniTask<LoginRequestResult> RequestLoginAsync()
    {
        // Each call makes a fresh source, so a listener completes only the task from the most
        // recent request.
        loginRequestSource = new UniTaskCompletionSource<LoginRequestResult>();
        return loginRequestSource.Task;
    }

    protected override UniTask AfterShowAsync()
    {
        inputMemberId.text = DataManager.Instance.LocalData.MemberId;
        inputTransferCode.text = DataManager.Instance.LocalData.TransferCode;
        btnLogin.interactable = true;
        btnGuestLogin.interactable = true;
        loginPopupWindow.SetActive(true);
        return UniTask.CompletedTask;
    }

    protected override UniTask AfterHideAsync()
    {
        loginPopupWindow.SetActive(false);
        // Clearing the source after hiding means the buttons have no effect until
        // RequestLoginAsync is called again.
        loginRequestSource = null;
        return UniTask.CompletedTask;
    }
}
