/*
 * Shows a single message popup and, when the button is shown, waits for one click before closing
 * it.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class MessageUI : ManagedUI
{
    public GameObject msgWindow;
    public Button btnMsg;
    public Text txtMsg;

    public override UILayer Layer => UILayer.Popup;

    protected override void Awake()
    {
        base.Awake();
        msgWindow.SetActive(false);
        // Clearing the listeners leaves OnClickAsync as the only thing that reacts to the button.
        btnMsg.onClick.RemoveAllListeners();
    }

    public async UniTask PresentAsync(string message, bool showButton = true)
    {
        txtMsg.text = message;
        msgWindow.SetActive(true);
        btnMsg.gameObject.SetActive(showButton);
        // Without a button the window stays open until the next message or a hide closes it.
        if (showButton)
        {
            // The await finishes on one click, so only then are the sound played and the window
            // closed.
            await btnMsg.OnClickAsync();
            SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
            msgWindow.SetActive(false);
        }
    }

    protected override UniTask AfterHideAsync()
    {
        msgWindow.SetActive(false);
        return UniTask.CompletedTask;
    }
}
