/*
 * Handles the nickname popup: it starts hidden in Awake, is shown filled with the player's current
 * display name, and is hidden again by the base show/hide flow. RequestDisplayNameAsync loops on
 * confirm-button clicks, checks each entry in turn for being empty, for its weighted length and
 * against a character whitelist, and shows a message and waits for the next click whenever a check
 * fails. It returns only a name that passes all three checks.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class InputNameUI : ManagedUI
{
    public GameObject namePopupWindow;
    public InputField inputName;
    public Button btnNameComfirm;
    public override UILayer Layer => UILayer.Popup;

    protected override void Awake()
    {
        base.Awake();
        namePopupWindow.SetActive(false);
    }

    public async UniTask<string> RequestDisplayNameAsync()
    {
        while (true)
        {
            // Each pass waits for one confirm click, so a rejected entry is never rechecked until
            // the player clicks again.
            await btnNameComfirm.OnClickAsync();
            SoundManager.Instance.PlaySound(SoundEnumName.普通按鈕音效).Forget();
            var inputedName = inputName.text;
            var nameChars = inputedName.ToCharArray();
            var encoder = Encoding.UTF8.GetEncoder();
            var length = 0;
            // Weighted length: a char that encodes to two or more UTF-8 bytes counts as 2, any
            // other as 1. For example "ab" gives 2, "王小明" gives 6, and seven CJK chars give 14,
            // which is rejected.
            for (var i = 0; i < inputedName.Length; i++)
            {
                var count = encoder.GetByteCount(nameChars, i, 1, true);
                length += count >= 2 ? 2 : 1;
            }

            if (length == 0)
            {
                await UIManager.Instance.ShowMessageAsync("暱稱不可為空白字元");
                continue;
            }

            // The range is in half-width units, so at most 6 CJK characters or 12 ASCII letters
            // and digits pass.
            if (length is < 2 or > 12)
            {
                await UIManager.Instance.ShowMessageAsync("暱稱長度需介於 2 到 12 個半形字元間");
                continue;
            }

            if (!IsValidString(inputedName))
            {
                await UIManager.Instance.ShowMessageAsync("暱稱不得包含空白、特殊符號和 Emoji");
                continue;
            }

            return inputedName;
        }
    }

    protected override UniTask AfterShowAsync()
    {
        inputName.text = DataManager.Instance.PlayerData.DisplayName;
        namePopupWindow.SetActive(true);
        return UniTask.CompletedTask;
    }

    protected override UniTask AfterHideAsync()
    {
        namePopupWindow.SetActive(false);
        return UniTask.CompletedTask;
    }

    private bool IsValidString(string input)
    {
        // 定義正規表達式，只允許中文、英文和數字
        string pattern = @"^[\u4E00-\u9FA5a-zA-Z0-9]+$";
        // The pattern is anchored at both ends and uses +, so every character must be a CJK
        // ideograph in U+4E00–U+9FA5 or an ASCII letter or digit.
        return Regex.IsMatch(input, pattern);
    }
}
