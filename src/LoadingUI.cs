/*
 * Drives the boot loading screen. Callers set a target value with SetProgress, and Update eases
 * the slider toward it each frame and writes the rounded percent. Once the slider passes 0.99 it
 * snaps to 100% and sets the flag that WaitUntilCompletedAsync polls. Awake, BeforeShowAsync and
 * AfterHideAsync all reset the progress, so each showing starts again from 0%.
 */
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Loading 畫面，平滑顯示目前進度（%數），並於顯示時重置進度。
/// </summary>
public class LoadingUI : ManagedUI
{
    public override UILayer Layer => UILayer.Bootstrap;
    protected override bool HideOnInitialize => false;
    public float Progress { get; private set; }

    public Slider Slider;
    public TextMeshProUGUI txtProgress;
    public TextMeshProUGUI txtVersion;

    private bool isCompleted;

    protected override void Awake()
    {
        base.Awake();
        txtVersion.text = "ver. " + Application.version;
        ResetProgress();
    }

    /// <summary>
    /// 設定目標進度（0 ~ 1）。實際顯示進度會平滑遞增。
    /// </summary>
    public void SetProgress(float progress)
    {
        Progress = Mathf.Clamp01(progress);
    }

    public async UniTask WaitUntilCompletedAsync()
    {
        await UniTask.WaitUntil(() => isCompleted);
    }

    protected override UniTask BeforeShowAsync()
    {
        ResetProgress();
        return UniTask.CompletedTask;
    }

    protected override UniTask AfterHideAsync()
    {
        ResetProgress();
        return UniTask.CompletedTask;
    }

    private void Update()
    {
        // Once the slider reaches 0.99 it stops moving, so a later SetProgress does nothing
        // visible until ResetProgress runs.
        if (Slider.value >= 0.99f)
        {
            return;
        }

        var from = Slider.value;
        var to = Progress;
        var ratio = Time.deltaTime * 3f;  // 這裡的 3 是平滑係數，可以根據需求調整

        // Lerp moves a share of the remaining gap each frame. For example, at 60 fps the ratio is
        // about 0.05, so going from 0 toward 1 gives 0.05 ("5%") on the first frame, and later
        // steps get smaller.
        Slider.value = Mathf.Lerp(from, to, ratio);
        txtProgress.text = $"{Mathf.RoundToInt(Slider.value * 100f)}%";

        // Lerp nears its target only gradually, so passing 0.99 is treated as done. It forces
        // exactly 1 and marks completion.
        if (Slider.value > 0.99f)
        {
            Slider.value = 1;
            txtProgress.text = "100%";
            isCompleted = true;
        }
    }

    private void ResetProgress()
    {
        Progress = 0f;
        isCompleted = false;

        Slider.value = 0f;
        txtProgress.text = "0%";
    }
}
