/*
 * Shows the first open gacha pool in a popup with a paged preview of its items, a probability list
 * and a single-draw flow that ends in a result panel. The layout comes from serialized references
 * when all of them are set; otherwise it is built in code, once. Awake and BeforeShowAsync both
 * run the layout and listener setup, and repeating either has no further effect. Before showing,
 * open pools are requested from the server. After showing, the currency label follows player data
 * updates and the pool view is rebuilt. The preview pager advances every three seconds through a
 * self-rescheduling one-shot timer. A flag tells the pager's own page changes apart from other
 * changes, and those other changes restart the countdown. Probability rows and preview pages are
 * pooled: they grow on demand and are hidden, not destroyed, when fewer items are shown.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using R3;
using Scrmizu;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class GachaUI : ManagedUI
{
    /// <summary>
    /// Delay before each automatic page advance. Each advance schedules a fresh one-shot timer with
    /// this interval. A page change the timer did not cause restarts it, so a swipe gets the full
    /// three seconds before the next automatic step.
    /// </summary>
    private static readonly TimeSpan PreviewAutoPageInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Text colors used by both the generated layout and the text styling reapplied on every
    /// refresh.
    /// </summary>
    private static readonly Color GachaPrimaryTextColor = new Color32(78, 88, 134, 255);
    private static readonly Color GachaSecondaryTextColor = new Color32(111, 120, 164, 255);
    private static readonly Color GachaHintTextColor = new Color32(126, 132, 168, 255);
    /// <summary>
    /// Color32 alpha runs from 0 to 255. The preview area's 104 is about 41% opacity, and the
    /// probability rows' 44 on the next line is about 17%.
    /// </summary>
    private static readonly Color GachaPreviewAreaColor = new Color32(255, 255, 255, 104);
    private static readonly Color GachaProbabilityRowColor = new Color32(255, 255, 255, 44);
    /// <summary>
    /// Button tints, written into both the Image color and the Button ColorBlock by
    /// ApplyGachaButtonStyle.
    /// </summary>
    private static readonly Color GachaButtonNormalColor = new Color32(66, 72, 128, 255);
    private static readonly Color GachaButtonHighlightedColor = new Color32(84, 92, 156, 255);
    private static readonly Color GachaButtonPressedColor = new Color32(48, 54, 102, 255);
    private static readonly Color GachaButtonDisabledColor = new Color32(172, 177, 203, 255);

    /// <summary>
    /// Serialized references. When all eighteen are assigned, EnsureGeneratedLayout keeps them.
    /// When any is missing, it builds a complete layout in code and assigns every one of these
    /// fields.
    /// </summary>
    public Button btnExit;
    public TextMeshProUGUI txtCurrency;
    public TextMeshProUGUI txtPoolTitle;
    public TextMeshProUGUI txtPoolCost;
    public TextMeshProUGUI txtEmptyHint;
    /// <summary>
    /// The pager's Page index is treated as the item index: AdvancePreviewPage wraps at
    /// currentItems.Length - 1.
    /// </summary>
    public PagedScrollRect previewPagedScrollRect;
    public RectTransform previewContainer;
    /// <summary>
    /// Template cloned once per preview page. RefreshPreviewPage and RefreshVariantPreviewStrip
    /// look up its children by name, so it needs the same child names CreatePreviewPageTemplate
    /// produces. DetachPreviewTemplateFromContent keeps it out of previewContainer and inactive.
    /// </summary>
    public Transform previewPrefab;
    public Button btnMoney;
    public Button btnProbability;
    public Button btnDraw;
    public GameObject goProbabilityPanel;
    public Button btnProbabilityExit;
    /// <summary>
    /// Parent of the generated probability rows. In the generated layout it carries a
    /// VerticalLayoutGroup that sets row widths.
    /// </summary>
    public RectTransform probabilityContentRoot;
    public GameObject goResultPanel;
    public Button btnResultExit;
    public TextMeshProUGUI txtResult;
    public Image imgResult;

    /// <summary>
    /// Items of the pool on display. It is never null; it is empty when there is no pool or the
    /// pool has no items. The pager and draw button check its length without a null test.
    /// </summary>
    private GachaPoolItem[] currentItems = Array.Empty<GachaPoolItem>();
    /// <summary>
    /// Pooled row objects. The list only grows; rows beyond the current item count are deactivated.
    /// </summary>
    private readonly List<GameObject> probabilityItems = new List<GameObject>();
    /// <summary>
    /// Pooled page clones. Page i shows currentItems[i]; extra pages are deactivated.
    /// </summary>
    private readonly List<RectTransform> previewPages = new List<RectTransform>();
    /// <summary>
    /// Handle of the pending one-shot timer, or null when no automatic paging is scheduled.
    /// </summary>
    private IDisposable previewAutoPageDisposable;
    /// <summary>
    /// Set just before code writes the pager's Page, so HandlePreviewPageChanged can swallow the
    /// resulting event instead of restarting the countdown. Cleared when consumed and whenever
    /// paging is stopped.
    /// </summary>
    private bool isPreviewPageChangeFromAutoPaging;
    /// <summary>
    /// Guards EnsureGeneratedLayout so its work runs only once per instance.
    /// </summary>
    private bool isLayoutInitialized;
    public override UILayer Layer => UILayer.Popup;

    /// <summary>
    /// Builds or adopts the layout and binds buttons as soon as the object exists, before any show.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        EnsureGeneratedLayout();
        BindButtonListeners();
    }

    /// <summary>
    /// Repeats the idempotent setup, then asks the server for open pools. This result is only
    /// checked for success; RefreshPoolDisplay later reads pools from DataManager's GachaPoolData.
    /// </summary>
    protected override async UniTask BeforeShowAsync()
    {
        EnsureGeneratedLayout();
        BindButtonListeners();

        var loadPoolsResult = await GenericSingleton<HttpClient>.Instance.GetOpenGachaPools();
        if (!loadPoolsResult.success)
        {
            await GenericSingleton<UIManager>.Instance.ShowMessageAsync(loadPoolsResult.message);
            // Thrown only after the message call has been awaited, so the failure text is shown
            // before the show is interrupted.
            throw new OperationCanceledException("Failed to load gacha pools.");
        }
    }

    protected override UniTask AfterShowAsync()
    {
        // Paired with the removal in BeforeHideAsync. Each show must be matched by a hide before
        // the next show, or RefreshCurrency would be attached twice.
        GenericSingleton<DataManager>.Instance.PlayerData.OnUpdate += RefreshCurrency;
        // Fills the label right away instead of waiting for the next OnUpdate.
        RefreshCurrency();
        RefreshPoolDisplay();
        return UniTask.CompletedTask;
    }

    protected override UniTask BeforeHideAsync()
    {
        // Skips the unsubscribe when no DataManager instance exists, so hiding does not create or
        // touch a missing singleton.
        if (GenericSingleton<DataManager>.HasInstance)
        {
            GenericSingleton<DataManager>.Instance.PlayerData.OnUpdate -= RefreshCurrency;
        }

        // Stops the timer and closes both overlay panels, so the next show opens on the main view
        // with no stale result.
        StopAutoPreviewPaging();
        goProbabilityPanel.SetActive(false);
        goResultPanel.SetActive(false);
        return UniTask.CompletedTask;
    }

    protected override void OnDestroy()
    {
        // Disposing the timer here keeps its callback from touching the pager after this component
        // is destroyed.
        StopAutoPreviewPaging();
        base.OnDestroy();
    }

    /// <summary>
    /// Shows the sum of free and paid currency. For example, 120 free and 30 paid display as 150.
    /// </summary>
    private void RefreshCurrency()
    {
        var playerData = GenericSingleton<DataManager>.Instance.PlayerData;
        txtCurrency.text = $"商城幣：{playerData.FreeCurrency + playerData.PaidCurrency}";
    }

    /// <summary>
    /// Rebuilds the view for the first pool only. It stops the timer, refreshes rows and pages,
    /// resets to page 0, then starts the timer again. In the empty case both action buttons are
    /// disabled, but the refresh helpers still run with an empty array so that rows and pages from
    /// an earlier pool are hidden.
    /// </summary>
    private void RefreshPoolDisplay()
    {
        // Stopped first so the timer cannot move the pager while pages are being rebuilt.
        StopAutoPreviewPaging();

        var pools = GenericSingleton<DataManager>.Instance.GachaPoolData.Pools;
        if (pools == null || pools.Length == 0)
        {
            currentItems = Array.Empty<GachaPoolItem>();
            txtPoolTitle.text = "目前沒有開放中的轉蛋池";
            txtPoolCost.text = string.Empty;
            txtEmptyHint.text = "目前沒有可抽的造型。";
            txtEmptyHint.gameObject.SetActive(true);
            btnDraw.interactable = false;
            btnProbability.interactable = false;
            RefreshProbabilityItems(currentItems);
            RefreshPreviewPages(currentItems);
            return;
        }

        var pool = pools[0];
        // Null item lists are treated as empty.
        currentItems = pool.items ?? Array.Empty<GachaPoolItem>();

        txtPoolTitle.text = GetPoolTitle(pool);
        // A pool without a cost shows 0.
        txtPoolCost.text = $"單抽消耗：{pool.cost?.amount ?? 0}";
        txtEmptyHint.text = "這個轉蛋池目前沒有內容物。";
        // The hint stays hidden whenever the pool has items; the draw and probability buttons
        // follow the same count.
        txtEmptyHint.gameObject.SetActive(currentItems.Length == 0);
        btnDraw.interactable = currentItems.Length > 0;
        btnProbability.interactable = currentItems.Length > 0;

        RefreshProbabilityItems(currentItems);
        RefreshPreviewPages(currentItems);

        // With no items there is nothing to page, and the timer stays stopped from the top of this
        // method.
        if (currentItems.Length == 0)
        {
            return;
        }

        // If resetting Page to 0 raises OnPageChanged, the flag has just been cleared, so the
        // handler restarts the timer. The explicit restart on the next line then replaces that
        // timer.
        ResetPreviewPagingToFirstPage();
        RestartAutoPreviewPaging();
    }

    /// <summary>
    /// Shows one row per item, in order: row i gets item i's title and rate. The "0.##" format
    /// drops trailing zeros, so 12.5 shows "12.5%", 3.333 shows "3.33%" and 5 shows "5%".
    /// </summary>
    private void RefreshProbabilityItems(GachaPoolItem[] items)
    {
        EnsureProbabilityItemCount(items.Length);

        for (var i = 0; i < probabilityItems.Count; i++)
        {
            var itemObject = probabilityItems[i];
            var isActive = i < items.Length;
            itemObject.SetActive(isActive);

            if (!isActive)
            {
                continue;
            }

            var item = items[i];
            // Children are found by the names CreateProbabilityItem gives them. A missing name
            // makes Find return null, and GetComponent on that null would throw.
            var nameText = itemObject.transform.Find("Text - Name").GetComponent<TextMeshProUGUI>();
            var rateText = itemObject.transform.Find("Text - Rate").GetComponent<TextMeshProUGUI>();
            // Styling is reapplied on every refresh. The name truncates with an ellipsis, while
            // the rate may run past its box.
            ConfigureSingleLineText(nameText, GachaPrimaryTextColor, TextOverflowModes.Ellipsis);
            ConfigureSingleLineText(rateText, GachaPrimaryTextColor, TextOverflowModes.Overflow);

            // Title order: a non-blank catalog title, then the display JSON, then rewardId.
            nameText.text = GetRewardTitle(item.rewardType, item.rewardId, item.display);
            rateText.text = $"{item.ratePercent:0.##}%";
        }
    }

    /// <summary>
    /// Pages grow to match the item count, and extra pages are hidden. The layout is then rebuilt
    /// immediately, so sizes are current in this frame before the caller resets the page.
    /// </summary>
    private void RefreshPreviewPages(GachaPoolItem[] items)
    {
        EnsurePreviewPageCount(items.Length);

        for (var i = 0; i < previewPages.Count; i++)
        {
            var pageRect = previewPages[i];
            var isActive = i < items.Length;
            pageRect.gameObject.SetActive(isActive);

            if (!isActive)
            {
                continue;
            }

            RefreshPreviewPage(pageRect, items[i]);
        }

        // Content is rebuilt first and the scroll view second, so the outer rebuild sees the
        // content's new size. The canvas update then flushes everything.
        LayoutRebuilder.ForceRebuildLayoutImmediate(previewContainer);
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)previewPagedScrollRect.transform);
        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Fills one page. It uses the catalog presentation when the catalog knows the reward, and the
    /// item's display JSON otherwise.
    /// </summary>
    private void RefreshPreviewPage(RectTransform page, GachaPoolItem item)
    {
        var presentation = PlayerDecorationCatalogService.GetRewardPresentation(item.rewardType, item.rewardId);
        var iconImage = page.Find("Image - Icon").GetComponent<Image>();
        var nameText = page.Find("Text - Name").GetComponent<TextMeshProUGUI>();
        var infoText = page.Find("Text - Info").GetComponent<TextMeshProUGUI>();
        var variantSummaryText = page.Find("Text - Variant Summary").GetComponent<TextMeshProUGUI>();
        ConfigureSingleLineText(nameText, GachaPrimaryTextColor, TextOverflowModes.Ellipsis);
        ConfigureSingleLineText(infoText, GachaSecondaryTextColor, TextOverflowModes.Overflow);
        ConfigureMultiLineText(variantSummaryText, GachaSecondaryTextColor);

        // The icon is hidden when there is no thumbnail, and its sprite and color are reset so a
        // reused page keeps nothing from its previous item.
        if (presentation != null && presentation.Thumbnail != null)
        {
            iconImage.sprite = presentation.Thumbnail;
            iconImage.color = presentation.ThumbnailTint;
            iconImage.gameObject.SetActive(true);
        }
        else
        {
            iconImage.sprite = null;
            iconImage.color = Color.white;
            iconImage.gameObject.SetActive(false);
        }

        // Name fallback chain: presentation title, then display name or string, then rewardId,
        // then entryId. For example, with no presentation and display {"name":"Hat"} the name is
        // "Hat"; with null display and null rewardId it is entryId.
        nameText.text = presentation?.Title ?? GetDisplayName(item.display, item.rewardId ?? item.entryId);

        // Category name followed by the rate in the same "0.##" format, for example "<category> ·
        // 12.5%".
        infoText.text = $"{PlayerDecorationCategory.GetDisplayName(item.rewardType)} · {item.ratePercent:0.##}%";

        if (presentation != null && presentation.HasVariantPreviews)
        {
            variantSummaryText.text = BuildVariantSummaryText(presentation);
            variantSummaryText.gameObject.SetActive(true);
            // The strip shows at most three variant thumbnails, while the summary text reports the
            // full variant count.
            RefreshVariantPreviewStrip(page, presentation.VariantPreviews, 3);
        }
        else
        {
            variantSummaryText.gameObject.SetActive(false);
            // A maximum of zero makes RefreshVariantPreviewStrip hide the strip entirely.
            RefreshVariantPreviewStrip(page, Array.Empty<DecorationVariantPreviewData>(), 0);
        }
    }

    /// <summary>
    /// Stops any drag inertia and snaps the content back to the origin before selecting page 0.
    /// Page is written only when it differs.
    /// </summary>
    private void ResetPreviewPagingToFirstPage()
    {
        previewPagedScrollRect.StopMovement();
        previewContainer.anchoredPosition = Vector2.zero;
        isPreviewPageChangeFromAutoPaging = false;

        if (previewPagedScrollRect.Page != 0)
        {
            previewPagedScrollRect.Page = 0;
        }
    }

    /// <summary>
    /// Replaces any pending timer with a new one-shot timer. When it fires, it advances the page
    /// and calls this method again, forming a loop that runs until StopAutoPreviewPaging is called.
    /// With zero or one item nothing is scheduled.
    /// </summary>
    private void RestartAutoPreviewPaging()
    {
        StopAutoPreviewPaging();

        if (currentItems.Length <= 1)
        {
            return;
        }

        // The timer emits once after the interval. The recursive call stores the next subscription
        // in previewAutoPageDisposable. Because that call begins with StopAutoPreviewPaging, the
        // flag set by AdvancePreviewPage only lasts for the Page write itself.
        previewAutoPageDisposable = Observable
            .Timer(PreviewAutoPageInterval)
            .Subscribe(_ =>
            {
                AdvancePreviewPage();
                RestartAutoPreviewPaging();
            });
    }

    private void StopAutoPreviewPaging()
    {
        // The null-conditional makes this a no-op when nothing is scheduled, so callers can stop
        // at any time.
        previewAutoPageDisposable?.Dispose();
        previewAutoPageDisposable = null;
        isPreviewPageChangeFromAutoPaging = false;
    }

    /// <summary>
    /// Steps to the next page and wraps to the first after the last. With four items the pages go
    /// 0, 1, 2, 3, 0.
    /// </summary>
    private void AdvancePreviewPage()
    {
        if (currentItems.Length <= 1)
        {
            return;
        }

        var nextPage = previewPagedScrollRect.Page < currentItems.Length - 1
            ? previewPagedScrollRect.Page + 1
            : 0;

        SetPreviewPage(nextPage, true);
    }

    /// <summary>
    /// The flag is set before Page is written so that an OnPageChanged raised by the write is
    /// recognized. If the page is already current, no change happens and the flag is cleared, so it
    /// cannot swallow a later swipe.
    /// </summary>
    private void SetPreviewPage(int page, bool fromAutoPaging)
    {
        isPreviewPageChangeFromAutoPaging = fromAutoPaging;

        if (previewPagedScrollRect.Page == page)
        {
            isPreviewPageChangeFromAutoPaging = false;
            return;
        }

        previewPagedScrollRect.Page = page;
    }

    /// <summary>
    /// The page argument is unused. A change not caused by automatic paging, such as a drag,
    /// restarts the three-second countdown. One caused by automatic paging only consumes the flag,
    /// because the timer callback reschedules itself.
    /// </summary>
    private void HandlePreviewPageChanged(int page)
    {
        if (isPreviewPageChangeFromAutoPaging)
        {
            isPreviewPageChangeFromAutoPaging = false;
            return;
        }

        RestartAutoPreviewPaging();
    }

    /// <summary>
    /// Requests one draw from the first pool and shows the first reward. Pools are read again from
    /// DataManager rather than taken from currentItems. The draw button stays disabled for the
    /// whole request, and the finally block re-enables it from currentItems unless the component
    /// has been destroyed.
    /// </summary>
    private async UniTaskVoid DrawOnceAsync()
    {
        var pools = GenericSingleton<DataManager>.Instance.GachaPoolData.Pools;
        if (pools == null || pools.Length == 0)
        {
            await GenericSingleton<UIManager>.Instance.ShowMessageAsync("目前沒有開放中的轉蛋池");
            return;
        }

        // Disabled before the first await, so a second tap during the request cannot start another
        // draw.
        btnDraw.interactable = false;

        try
        {
            var drawResult = await GenericSingleton<HttpClient>.Instance.DrawGachaPool(pools[0].poolId, 1);
            // An unsuccessful call, a missing response and an empty reward list all take this
            // branch. The server message is shown and the open pools are fetched again, and the
            // view is refreshed only if that fetch succeeds.
            if (!drawResult.success || drawResult.response?.rewards == null || drawResult.response.rewards.Length == 0)
            {
                await GenericSingleton<UIManager>.Instance.ShowMessageAsync(drawResult.message);

                var reloadPoolsResult = await GenericSingleton<HttpClient>.Instance.GetOpenGachaPools();
                // A screen left meanwhile is refreshed when it is shown again.
                if (reloadPoolsResult.success && this != null && gameObject.activeSelf)
                {
                    RefreshPoolDisplay();
                }

                return;
            }

            // A screen left before the answer shows no result when it is opened again.
            if (this == null || !gameObject.activeSelf)
            {
                return;
            }

            // The currency label is re-read from player data before the result appears.
            RefreshCurrency();
            // Only the first reward is shown, matching the count of 1 sent with the request.
            ShowResult(drawResult.response.rewards[0]);
        }
        finally
        {
            // Unity's overloaded equality makes this false once the component is destroyed, so a
            // destroyed screen's button is left alone.
            if (this != null)
            {
                btnDraw.interactable = currentItems.Length > 0;
            }
        }
    }

    /// <summary>
    /// Builds the result text from the display name, a duplicate marker, and, when the catalog
    /// lists variants, a second line with the variant count. For example, a duplicate with four
    /// variants shows the name, the duplicate suffix, then a new line counting 4.
    /// </summary>
    private void ShowResult(GachaDrawReward reward)
    {
        var presentation = PlayerDecorationCatalogService.GetRewardPresentation(reward.rewardType, reward.rewardId);
        var displayName = presentation?.Title ?? GetDisplayName(reward.display, reward.rewardId ?? reward.entryId);
        var duplicateSuffix = reward.isDuplicate ? "（重複）" : string.Empty;
        var collectSuffix = presentation != null && presentation.HasVariantPreviews
            ? $"{Environment.NewLine}內含 {presentation.VariantPreviews.Length} 種圖樣"
            : string.Empty;

        txtResult.text = $"抽卡結果：{displayName}{duplicateSuffix}{collectSuffix}";
        ConfigureMultiLineText(txtResult, GachaPrimaryTextColor);
        // Same thumbnail handling as the preview icon: the image is hidden and reset when there is
        // no sprite.
        if (presentation != null && presentation.Thumbnail != null)
        {
            imgResult.sprite = presentation.Thumbnail;
            imgResult.color = presentation.ThumbnailTint;
            imgResult.gameObject.SetActive(true);
        }
        else
        {
            imgResult.sprite = null;
            imgResult.color = Color.white;
            imgResult.gameObject.SetActive(false);
        }

        goResultPanel.SetActive(true);
    }

    /// <summary>
    /// Each button's listeners are cleared before its handler is added, so repeated calls from
    /// Awake and BeforeShowAsync leave one code-added handler per button. RemoveAllListeners does
    /// not remove persistent listeners set in the inspector. Every handler plays the same click
    /// sound without awaiting it.
    /// </summary>
    private void BindButtonListeners()
    {
        btnExit.onClick.RemoveAllListeners();
        btnExit.onClick.AddListener(() =>
        {
            GenericMonoSingleton<SoundManager>.Instance.PlaySound("普通按鈕音效").Forget();
            HideAsync().Forget();
        });

        btnMoney.onClick.RemoveAllListeners();
        btnMoney.onClick.AddListener(() =>
        {
            GenericMonoSingleton<SoundManager>.Instance.PlaySound("普通按鈕音效").Forget();
            // Opens another screen on top without awaiting it.
            GenericSingleton<UIManager>.Instance.ShowAsync<TordemexTestUI>().Forget();
        });

        btnProbability.onClick.RemoveAllListeners();
        btnProbability.onClick.AddListener(() =>
        {
            GenericMonoSingleton<SoundManager>.Instance.PlaySound("普通按鈕音效").Forget();
            goProbabilityPanel.SetActive(true);
        });

        btnProbabilityExit.onClick.RemoveAllListeners();
        btnProbabilityExit.onClick.AddListener(() =>
        {
            GenericMonoSingleton<SoundManager>.Instance.PlaySound("普通按鈕音效").Forget();
            goProbabilityPanel.SetActive(false);
        });

        btnResultExit.onClick.RemoveAllListeners();
        btnResultExit.onClick.AddListener(() =>
        {
            GenericMonoSingleton<SoundManager>.Instance.PlaySound("普通按鈕音效").Forget();
            goResultPanel.SetActive(false);
        });

        btnDraw.onClick.RemoveAllListeners();
        btnDraw.onClick.AddListener(() =>
        {
            GenericMonoSingleton<SoundManager>.Instance.PlaySound("普通按鈕音效").Forget();
            // Started fire-and-forget; DrawOnceAsync guards its own button state.
            DrawOnceAsync().Forget();
        });

        // RemoveListener with the same method group drops any earlier registration before adding,
        // so the handler is attached only once.
        previewPagedScrollRect.OnPageChanged.RemoveListener(HandlePreviewPageChanged);
        previewPagedScrollRect.OnPageChanged.AddListener(HandlePreviewPageChanged);
    }

    /// <summary>
    /// Only grows the pool of rows; surplus rows are hidden by RefreshProbabilityItems.
    /// </summary>
    private void EnsureProbabilityItemCount(int requiredCount)
    {
        while (probabilityItems.Count < requiredCount)
        {
            probabilityItems.Add(CreateProbabilityItem(probabilityContentRoot));
        }
    }

    /// <summary>
    /// Builds an 80-pixel row split at 70% of its width, with the name on the left and the rate on
    /// the right. On a row 700 wide, the name box spans 28 to 478 and the rate box 502 to 672.
    /// </summary>
    private GameObject CreateProbabilityItem(Transform parent)
    {
        var item = DecorationUIFactory.CreateChildRectTransform("Probability Item", parent);
        // The content's layout group leaves child heights alone, so this 80 is the real height,
        // while the group sets the width.
        item.sizeDelta = new Vector2(0, 80);
        var layout = item.gameObject.AddComponent<LayoutElement>();
        layout.preferredHeight = 80;
        DecorationUIFactory.AddImage(item.gameObject, null, GachaProbabilityRowColor, false);

        var nameTextRect = DecorationUIFactory.CreateChildRectTransform("Text - Name", item);
        nameTextRect.anchorMin = new Vector2(0f, 0f);
        nameTextRect.anchorMax = new Vector2(0.7f, 1f);
        nameTextRect.offsetMin = new Vector2(28, 0);
        nameTextRect.offsetMax = new Vector2(-12, 0);
        // The name uses ellipsis overflow, so long titles stay on one line inside the 70% column.
        ConfigureSingleLineText(
            DecorationUIFactory.AddText(nameTextRect.gameObject, string.Empty, 28, TextAnchor.MiddleLeft, GachaPrimaryTextColor),
            GachaPrimaryTextColor,
            TextOverflowModes.Ellipsis);

        var rateTextRect = DecorationUIFactory.CreateChildRectTransform("Text - Rate", item);
        rateTextRect.anchorMin = new Vector2(0.7f, 0f);
        rateTextRect.anchorMax = new Vector2(1f, 1f);
        rateTextRect.offsetMin = new Vector2(12, 0);
        rateTextRect.offsetMax = new Vector2(-28, 0);
        ConfigureSingleLineText(
            DecorationUIFactory.AddText(rateTextRect.gameObject, string.Empty, 28, TextAnchor.MiddleRight, GachaPrimaryTextColor),
            GachaPrimaryTextColor,
            TextOverflowModes.Overflow);

        return item.gameObject;
    }

    /// <summary>
    /// Clones the template into previewContainer until there are enough pages. Clones are activated
    /// because the template itself is inactive. The cast needs the template root to be a
    /// RectTransform.
    /// </summary>
    private void EnsurePreviewPageCount(int requiredCount)
    {
        while (previewPages.Count < requiredCount)
        {
            var page = Instantiate(previewPrefab, previewContainer);
            // Named by index for inspection in the hierarchy; the index is the page number the
            // clone will show.
            page.name = $"Preview Page - {previewPages.Count}";
            page.gameObject.SetActive(true);
            previewPages.Add((RectTransform)page);
        }
    }

    /// <summary>
    /// Child 0 of the strip is the template and is always hidden; the child at index i shows
    /// variant i - 1. Clones are added until there are previewCount of them and are never removed.
    /// For example, with five variants, a maximum of three and only the template present, three
    /// clones named "Variant - 1" to "Variant - 3" are made and show variants 0 to 2.
    /// </summary>
    private void RefreshVariantPreviewStrip(RectTransform page, DecorationVariantPreviewData[] variantPreviews, int maxVisibleCount)
    {
        var stripRoot = page.Find("Variants - Preview Strip");
        var shouldShow = variantPreviews != null && variantPreviews.Length > 0 && maxVisibleCount > 0;
        stripRoot.gameObject.SetActive(shouldShow);

        if (!shouldShow)
        {
            return;
        }

        var templateImage = stripRoot.Find("Variant - Template").GetComponent<Image>();
        var previewCount = Mathf.Min(maxVisibleCount, variantPreviews.Length);

        while (stripRoot.childCount - 1 < previewCount)
        {
            var clone = Instantiate(templateImage, stripRoot);
            // The clone is already a child at this point, so childCount - 1 equals its own index.
            clone.name = $"Variant - {stripRoot.childCount - 1}";
            clone.gameObject.SetActive(true);
        }

        for (var i = 0; i < stripRoot.childCount; i++)
        {
            var entry = stripRoot.GetChild(i).GetComponent<Image>();
            // A child without an Image is skipped but still takes up an index.
            if (entry == null)
            {
                continue;
            }

            if (i == 0)
            {
                entry.gameObject.SetActive(false);
                continue;
            }

            var variantIndex = i - 1;
            var isActive = variantIndex < previewCount;
            entry.gameObject.SetActive(isActive);

            if (!isActive)
            {
                continue;
            }

            entry.sprite = variantPreviews[variantIndex].Sprite;
            entry.color = variantPreviews[variantIndex].Tint;
        }
    }

    /// <summary>
    /// Prefers a non-blank "title" in the display JSON, then the pool name, then an empty string.
    /// display is indexed by key, so a non-null display is expected to be a JSON object.
    /// </summary>
    private static string GetPoolTitle(GachaPoolInfo pool)
    {
        if (pool?.display != null && pool.display.Type != JTokenType.Null)
        {
            var title = pool.display["title"]?.ToString();
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title;
            }
        }

        return pool?.name ?? string.Empty;
    }

    /// <summary>
    /// Catalog title when it is non-blank, otherwise the display name, with rewardId as the last
    /// fallback. Unlike RefreshPreviewPage, entryId is not used here.
    /// </summary>
    private static string GetRewardTitle(string rewardType, string rewardId, JToken display)
    {
        var presentation = PlayerDecorationCatalogService.GetRewardPresentation(rewardType, rewardId);
        if (presentation != null && !string.IsNullOrWhiteSpace(presentation.Title))
        {
            return presentation.Title;
        }

        return GetDisplayName(display, rewardId);
    }

    /// <summary>
    /// Accepts a null or JSON-null token, a plain string, or an object with a "name" key. For
    /// example, "Hat" gives "Hat", {"name":" "} gives the fallback, and null with a null fallback
    /// gives an empty string.
    /// </summary>
    private static string GetDisplayName(JToken display, string fallback)
    {
        if (display == null || display.Type == JTokenType.Null)
        {
            return fallback ?? string.Empty;
        }

        if (display.Type == JTokenType.String)
        {
            return string.IsNullOrWhiteSpace(display.ToString()) ? fallback ?? string.Empty : display.ToString();
        }

        var name = display["name"]?.ToString();
        return string.IsNullOrWhiteSpace(name) ? fallback ?? string.Empty : name;
    }

    /// <summary>
    /// Reports the variant count and the first variant's rate, which the text labels as the main
    /// pattern. For example, four variants with the first at 40 give "內含 4 種圖樣 · 主圖樣 40%".
    /// </summary>
    private static string BuildVariantSummaryText(DecorationPresentationData presentation)
    {
        if (presentation == null || !presentation.HasVariantPreviews)
        {
            return string.Empty;
        }

        return $"內含 {presentation.VariantPreviews.Length} 種圖樣 · 主圖樣 {presentation.VariantPreviews[0].RatePercent:0.##}%";
    }

    /// <summary>
    /// Runs its work only once, by one of two paths. When every serialized reference is present, it
    /// only restyles text and moves the preview template out of the content. Otherwise it builds
    /// the whole hierarchy under this transform on a 900×1280 panel and assigns every field.
    /// </summary>
    private void EnsureGeneratedLayout()
    {
        if (isLayoutInitialized)
        {
            return;
        }

        var hasCoreLayout =
            btnExit != null &&
            txtCurrency != null &&
            txtPoolTitle != null &&
            txtPoolCost != null &&
            txtEmptyHint != null &&
            previewPagedScrollRect != null &&
            previewContainer != null &&
            previewPrefab != null &&
            btnMoney != null &&
            btnProbability != null &&
            btnDraw != null &&
            goProbabilityPanel != null &&
            btnProbabilityExit != null &&
            probabilityContentRoot != null &&
            goResultPanel != null &&
            btnResultExit != null &&
            txtResult != null &&
            imgResult != null;

        if (hasCoreLayout)
        {
            // Serialized layouts get the same text material and colors as the generated one.
            ApplyTextStyling();
            DetachPreviewTemplateFromContent();
            isLayoutInitialized = true;
            return;
        }

        // Stretches the root over its parent; the cast needs this object to have a RectTransform.
        var rootRect = (RectTransform)transform;
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.offsetMin = Vector2.zero;
        rootRect.offsetMax = Vector2.zero;

        DecorationUIFactory.AddImage(gameObject, null, DecorationUIFactory.OverlayColor, true);

        var panel = DecorationUIFactory.CreateChildRectTransform("Panel", transform);
        panel.anchorMin = new Vector2(0.5f, 0.5f);
        panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = new Vector2(900, 1280);
        DecorationUIFactory.AddImage(panel.gameObject, null, DecorationUIFactory.PanelColor, true);

        var titleText = DecorationUIFactory.CreateChildRectTransform("Text - Title", panel);
        titleText.anchorMin = new Vector2(0.5f, 1f);
        titleText.anchorMax = new Vector2(0.5f, 1f);
        titleText.pivot = new Vector2(0.5f, 1f);
        // Anchor and pivot are at the top, so negative y measures distance down from the panel's
        // top edge: the title's top sits 90 pixels below it.
        titleText.anchoredPosition = new Vector2(0, -90);
        titleText.sizeDelta = new Vector2(520, 76);
        ConfigureSingleLineText(
            DecorationUIFactory.AddText(titleText.gameObject, "轉蛋", 54, TextAnchor.MiddleCenter, GachaPrimaryTextColor),
            GachaPrimaryTextColor,
            TextOverflowModes.Overflow);

        // Anchor and pivot share the panel's top-left corner, so the button's corner sits 70
        // pixels right of and 60 pixels below it, with a size of 200×88.
        btnExit = CreateActionButton(
            panel,
            "Button - Exit",
            "返回",
            new Vector2(0f, 1f),
            new Vector2(70, -60),
            new Vector2(200, 88));

        var currencyTextRect = DecorationUIFactory.CreateChildRectTransform("Text - Currency", panel);
        currencyTextRect.anchorMin = new Vector2(0.5f, 1f);
        currencyTextRect.anchorMax = new Vector2(0.5f, 1f);
        currencyTextRect.pivot = new Vector2(0.5f, 1f);
        currencyTextRect.anchoredPosition = new Vector2(0, -180);
        currencyTextRect.sizeDelta = new Vector2(560, 60);
        txtCurrency = ConfigureSingleLineText(
            DecorationUIFactory.AddText(currencyTextRect.gameObject, string.Empty, 30, TextAnchor.MiddleCenter, GachaSecondaryTextColor),
            GachaSecondaryTextColor,
            TextOverflowModes.Overflow);

        btnMoney = CreateActionButton(
            panel,
            "Button - Money",
            "儲值",
            new Vector2(0.5f, 1f),
            new Vector2(0, -250),
            new Vector2(260, 84));

        btnProbability = CreateActionButton(
            panel,
            "Button - Probability",
            "機率",
            new Vector2(0.5f, 1f),
            new Vector2(0, -350),
            new Vector2(260, 84));

        // A 740×500 box whose top is 470 pixels below the panel top. It holds the pool title,
        // cost, pager and empty hint.
        var previewArea = DecorationUIFactory.CreateChildRectTransform("Preview Area", panel);
        previewArea.anchorMin = new Vector2(0.5f, 1f);
        previewArea.anchorMax = new Vector2(0.5f, 1f);
        previewArea.pivot = new Vector2(0.5f, 1f);
        previewArea.anchoredPosition = new Vector2(0, -470);
        previewArea.sizeDelta = new Vector2(740, 500);
        DecorationUIFactory.AddImage(previewArea.gameObject, null, GachaPreviewAreaColor, false);

        var poolTitleText = DecorationUIFactory.CreateChildRectTransform("Text - Pool Title", previewArea);
        poolTitleText.anchorMin = new Vector2(0.5f, 1f);
        poolTitleText.anchorMax = new Vector2(0.5f, 1f);
        poolTitleText.pivot = new Vector2(0.5f, 1f);
        poolTitleText.anchoredPosition = new Vector2(0, -34);
        poolTitleText.sizeDelta = new Vector2(640, 56);
        txtPoolTitle = ConfigureSingleLineText(
            DecorationUIFactory.AddText(poolTitleText.gameObject, string.Empty, 34, TextAnchor.MiddleCenter, GachaPrimaryTextColor),
            GachaPrimaryTextColor,
            TextOverflowModes.Overflow);

        var poolCostText = DecorationUIFactory.CreateChildRectTransform("Text - Pool Cost", previewArea);
        poolCostText.anchorMin = new Vector2(0.5f, 1f);
        poolCostText.anchorMax = new Vector2(0.5f, 1f);
        poolCostText.pivot = new Vector2(0.5f, 1f);
        poolCostText.anchoredPosition = new Vector2(0, -88);
        poolCostText.sizeDelta = new Vector2(640, 44);
        txtPoolCost = ConfigureSingleLineText(
            DecorationUIFactory.AddText(poolCostText.gameObject, string.Empty, 26, TextAnchor.MiddleCenter, GachaSecondaryTextColor),
            GachaSecondaryTextColor,
            TextOverflowModes.Overflow);

        var previewScroll = DecorationUIFactory.CreateChildRectTransform("Paged Scroll View", previewArea);
        previewScroll.anchorMin = new Vector2(0.5f, 0.5f);
        previewScroll.anchorMax = new Vector2(0.5f, 0.5f);
        previewScroll.pivot = new Vector2(0.5f, 0.5f);
        // The pager is centered 28 pixels below the middle of the preview area and is 660×320.
        previewScroll.anchoredPosition = new Vector2(0, -28);
        previewScroll.sizeDelta = new Vector2(660, 320);
        previewPagedScrollRect = previewScroll.gameObject.AddComponent<PagedScrollRect>();
        previewPagedScrollRect.Direction = Direction.Right;
        previewPagedScrollRect.MovementType = ScrollRect.MovementType.Elastic;

        var previewViewport = DecorationUIFactory.CreateChildRectTransform("Viewport", previewScroll);
        previewViewport.anchorMin = Vector2.zero;
        previewViewport.anchorMax = Vector2.one;
        previewViewport.offsetMin = Vector2.zero;
        previewViewport.offsetMax = Vector2.zero;
        // A nearly transparent image gives the Mask a Graphic to clip with; showMaskGraphic false
        // keeps that image from being drawn.
        DecorationUIFactory.AddImage(previewViewport.gameObject, null, new Color(1f, 1f, 1f, 0.01f), true);
        previewViewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;

        // The content stretches over the viewport. ResetPreviewPagingToFirstPage later returns it
        // to anchoredPosition zero.
        previewContainer = DecorationUIFactory.CreateChildRectTransform("Content", previewViewport);
        previewContainer.anchorMin = Vector2.zero;
        previewContainer.anchorMax = Vector2.one;
        previewContainer.offsetMin = Vector2.zero;
        previewContainer.offsetMax = Vector2.zero;
        previewContainer.pivot = new Vector2(0f, 0.5f);

        previewPagedScrollRect.Viewport = previewViewport;
        previewPagedScrollRect.Content = previewContainer;

        // Built under the root rather than the content and kept inactive. The detach call then
        // finds it already outside the content and does nothing.
        previewPrefab = CreatePreviewPageTemplate(transform);
        previewPrefab.gameObject.SetActive(false);
        DetachPreviewTemplateFromContent();

        var emptyHintText = DecorationUIFactory.CreateChildRectTransform("Text - Empty Hint", previewArea);
        emptyHintText.anchorMin = new Vector2(0.5f, 0.5f);
        emptyHintText.anchorMax = new Vector2(0.5f, 0.5f);
        emptyHintText.pivot = new Vector2(0.5f, 0.5f);
        emptyHintText.anchoredPosition = new Vector2(0, -20);
        emptyHintText.sizeDelta = new Vector2(560, 140);
        txtEmptyHint = ConfigureMultiLineText(
            DecorationUIFactory.AddText(emptyHintText.gameObject, string.Empty, 30, TextAnchor.MiddleCenter, GachaHintTextColor),
            GachaHintTextColor);
        // Hidden until RefreshPoolDisplay decides whether there is anything to say.
        txtEmptyHint.gameObject.SetActive(false);

        // Anchored at the bottom center, so the draw button sits 220 pixels above the panel's
        // bottom edge.
        btnDraw = CreateActionButton(
            panel,
            "Button - Draw",
            "抽 1 次",
            new Vector2(0.5f, 0f),
            new Vector2(0, 220),
            new Vector2(320, 96));

        goProbabilityPanel = CreateOverlayPanel("Probability Panel", transform, new Vector2(820, 1160));
        // CreateOverlayPanel places its centered panel at child index 0, which this cast relies
        // on.
        var probabilityPanel = (RectTransform)goProbabilityPanel.transform.GetChild(0);

        probabilityContentRoot = CreateProbabilityContent(probabilityPanel);

        btnProbabilityExit = CreateActionButton(
            probabilityPanel,
            "Button - Probability Exit",
            "返回",
            new Vector2(0.5f, 0f),
            new Vector2(0, 70),
            new Vector2(260, 88));
        // Both overlays start hidden; their buttons and the draw flow toggle them.
        goProbabilityPanel.SetActive(false);

        goResultPanel = CreateOverlayPanel("Result Panel", transform, new Vector2(760, 960));
        var resultPanel = (RectTransform)goResultPanel.transform.GetChild(0);

        var resultImageRect = DecorationUIFactory.CreateChildRectTransform("Image - Result", resultPanel);
        imgResult = DecorationUIFactory.AddImage(resultImageRect.gameObject, null, Color.white, false);
        imgResult.rectTransform.anchorMin = new Vector2(0.5f, 1f);
        imgResult.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        imgResult.rectTransform.pivot = new Vector2(0.5f, 1f);
        // A 220-pixel square whose top is 180 pixels below the panel top. preserveAspect keeps the
        // sprite undistorted inside it.
        imgResult.rectTransform.anchoredPosition = new Vector2(0, -180);
        imgResult.rectTransform.sizeDelta = new Vector2(220, 220);
        imgResult.preserveAspect = true;

        var resultTextRect = DecorationUIFactory.CreateChildRectTransform("Text - Result", resultPanel);
        resultTextRect.anchorMin = new Vector2(0.5f, 1f);
        resultTextRect.anchorMax = new Vector2(0.5f, 1f);
        resultTextRect.pivot = new Vector2(0.5f, 1f);
        resultTextRect.anchoredPosition = new Vector2(0, -454);
        resultTextRect.sizeDelta = new Vector2(580, 220);
        txtResult = ConfigureMultiLineText(
            DecorationUIFactory.AddText(resultTextRect.gameObject, string.Empty, 34, TextAnchor.UpperCenter, GachaPrimaryTextColor),
            GachaPrimaryTextColor);

        btnResultExit = CreateActionButton(
            resultPanel,
            "Button - Result Exit",
            "好",
            new Vector2(0.5f, 0f),
            new Vector2(0, 70),
            new Vector2(240, 88));
        goResultPanel.SetActive(false);

        ApplyTextStyling();
        isLayoutInitialized = true;
    }

    /// <summary>
    /// Moves the template out of the content, but only when its direct parent is previewContainer.
    /// worldPositionStays false keeps its local layout values, and it is deactivated so only clones
    /// appear as pages.
    /// </summary>
    private void DetachPreviewTemplateFromContent()
    {
        if (previewPrefab == null || previewContainer == null)
        {
            return;
        }

        if (previewPrefab.parent != previewContainer)
        {
            return;
        }

        previewPrefab.SetParent(transform, false);
        previewPrefab.gameObject.SetActive(false);
    }

    /// <summary>
    /// A page 640 wide whose height follows its parent: the x anchors sit at 0, the y anchors span
    /// 0 to 1, and the height delta is 0. Children stack down from the top at 26, 220, 272, 316 and
    /// 382 pixels. Their names must match the lookups in RefreshPreviewPage.
    /// </summary>
    private static Transform CreatePreviewPageTemplate(Transform parent)
    {
        var root = DecorationUIFactory.CreateChildRectTransform("Preview Page Template", parent);
        root.anchorMin = new Vector2(0f, 0f);
        root.anchorMax = new Vector2(0f, 1f);
        root.pivot = new Vector2(0.5f, 0.5f);
        root.sizeDelta = new Vector2(640, 0);

        var iconRect = DecorationUIFactory.CreateChildRectTransform("Image - Icon", root);
        iconRect.anchorMin = new Vector2(0.5f, 1f);
        iconRect.anchorMax = new Vector2(0.5f, 1f);
        iconRect.pivot = new Vector2(0.5f, 1f);
        iconRect.anchoredPosition = new Vector2(0, -26);
        iconRect.sizeDelta = new Vector2(170, 170);
        var iconImage = DecorationUIFactory.AddImage(iconRect.gameObject, null, Color.white, false);
        iconImage.preserveAspect = true;

        var nameRect = DecorationUIFactory.CreateChildRectTransform("Text - Name", root);
        nameRect.anchorMin = new Vector2(0.5f, 1f);
        nameRect.anchorMax = new Vector2(0.5f, 1f);
        nameRect.pivot = new Vector2(0.5f, 1f);
        nameRect.anchoredPosition = new Vector2(0, -220);
        nameRect.sizeDelta = new Vector2(540, 54);
        ConfigureSingleLineText(
            DecorationUIFactory.AddText(nameRect.gameObject, string.Empty, 34, TextAnchor.MiddleCenter, GachaPrimaryTextColor),
            GachaPrimaryTextColor,
            TextOverflowModes.Overflow);

        var infoRect = DecorationUIFactory.CreateChildRectTransform("Text - Info", root);
        infoRect.anchorMin = new Vector2(0.5f, 1f);
        infoRect.anchorMax = new Vector2(0.5f, 1f);
        infoRect.pivot = new Vector2(0.5f, 1f);
        infoRect.anchoredPosition = new Vector2(0, -272);
        infoRect.sizeDelta = new Vector2(540, 40);
        ConfigureSingleLineText(
            DecorationUIFactory.AddText(infoRect.gameObject, string.Empty, 24, TextAnchor.MiddleCenter, GachaSecondaryTextColor),
            GachaSecondaryTextColor,
            TextOverflowModes.Overflow);

        var variantSummaryRect = DecorationUIFactory.CreateChildRectTransform("Text - Variant Summary", root);
        variantSummaryRect.anchorMin = new Vector2(0.5f, 1f);
        variantSummaryRect.anchorMax = new Vector2(0.5f, 1f);
        variantSummaryRect.pivot = new Vector2(0.5f, 1f);
        variantSummaryRect.anchoredPosition = new Vector2(0, -316);
        variantSummaryRect.sizeDelta = new Vector2(540, 56);
        var variantSummaryText = DecorationUIFactory.AddText(
            variantSummaryRect.gameObject,
            string.Empty,
            22,
            TextAnchor.MiddleCenter,
            GachaSecondaryTextColor);
        ConfigureMultiLineText(variantSummaryText, GachaSecondaryTextColor);
        // The summary and strip start hidden; RefreshPreviewPage shows them only for items that
        // have variants.
        variantSummaryRect.gameObject.SetActive(false);

        var variantStripRect = DecorationUIFactory.CreateChildRectTransform("Variants - Preview Strip", root);
        variantStripRect.anchorMin = new Vector2(0.5f, 1f);
        variantStripRect.anchorMax = new Vector2(0.5f, 1f);
        variantStripRect.pivot = new Vector2(0.5f, 1f);
        variantStripRect.anchoredPosition = new Vector2(0, -382);
        variantStripRect.sizeDelta = new Vector2(280, 72);
        // The layout does not size its children, so each 60×60 thumbnail keeps its size at
        // 12-pixel spacing. Three thumbnails take 204 of the strip's 280 pixels.
        var variantStripLayout = variantStripRect.gameObject.AddComponent<HorizontalLayoutGroup>();
        variantStripLayout.spacing = 12f;
        variantStripLayout.childAlignment = TextAnchor.MiddleCenter;
        variantStripLayout.childControlWidth = false;
        variantStripLayout.childControlHeight = false;
        variantStripLayout.childForceExpandWidth = false;
        variantStripLayout.childForceExpandHeight = false;

        var variantTemplateRect = DecorationUIFactory.CreateChildRectTransform("Variant - Template", variantStripRect);
        variantTemplateRect.sizeDelta = new Vector2(60, 60);
        var variantTemplateLayout = variantTemplateRect.gameObject.AddComponent<LayoutElement>();
        variantTemplateLayout.preferredWidth = 60f;
        variantTemplateLayout.preferredHeight = 60f;
        var variantTemplateImage = DecorationUIFactory.AddImage(variantTemplateRect.gameObject, null, Color.white, false);
        variantTemplateImage.preserveAspect = true;
        // The template stays inactive; RefreshVariantPreviewStrip only activates its clones.
        variantTemplateImage.gameObject.SetActive(false);
        variantStripRect.gameObject.SetActive(false);

        return root;
    }

    /// <summary>
    /// Anchor and pivot share one point, so anchoredPosition offsets that point of the button from
    /// the same point of the parent. The image starts white and ApplyGachaButtonStyle replaces the
    /// color. The label fills the whole button.
    /// </summary>
    private static Button CreateActionButton(
        Transform parent,
        string name,
        string label,
        Vector2 anchorPivot,
        Vector2 anchoredPosition,
        Vector2 sizeDelta)
    {
        var rect = DecorationUIFactory.CreateChildRectTransform(name, parent);
        rect.anchorMin = anchorPivot;
        rect.anchorMax = anchorPivot;
        rect.pivot = anchorPivot;
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = sizeDelta;

        var image = DecorationUIFactory.AddImage(rect.gameObject, DecorationUIFactory.GetButtonSprite(), Color.white, true);
        var button = DecorationUIFactory.AddStyledButton(rect.gameObject, image);
        ApplyGachaButtonStyle(button, image);

        var textRect = DecorationUIFactory.CreateChildRectTransform("Text", rect);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;
        ConfigureSingleLineText(
            DecorationUIFactory.AddText(textRect.gameObject, label, 34, TextAnchor.MiddleCenter, DecorationUIFactory.ButtonTextColor),
            DecorationUIFactory.ButtonTextColor,
            TextOverflowModes.Overflow);

        return button;
    }

    /// <summary>
    /// Creates a full-screen dimming root with a centered panel of the given size as child 0, and
    /// returns the root so callers can toggle the whole overlay.
    /// </summary>
    private static GameObject CreateOverlayPanel(string name, Transform parent, Vector2 panelSize)
    {
        var root = DecorationUIFactory.CreateChildRectTransform(name, parent);
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.offsetMin = Vector2.zero;
        root.offsetMax = Vector2.zero;
        DecorationUIFactory.AddImage(root.gameObject, null, DecorationUIFactory.OverlayColor, true);

        var panel = DecorationUIFactory.CreateChildRectTransform("Panel", root);
        panel.anchorMin = new Vector2(0.5f, 0.5f);
        panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = panelSize;
        DecorationUIFactory.AddImage(panel.gameObject, null, DecorationUIFactory.PanelColor, true);

        return root.gameObject;
    }

    /// <summary>
    /// Adds a title, then a 700×760 content box 170 pixels below the top with a vertical layout.
    /// The layout forces row widths and takes heights from the rows. Eight 80-pixel rows with
    /// 14-pixel spacing use 738 of the 760 pixels.
    /// </summary>
    private static RectTransform CreateProbabilityContent(RectTransform panelRect)
    {
        var titleText = DecorationUIFactory.CreateChildRectTransform("Text - Title", panelRect);
        titleText.anchorMin = new Vector2(0.5f, 1f);
        titleText.anchorMax = new Vector2(0.5f, 1f);
        titleText.pivot = new Vector2(0.5f, 1f);
        titleText.anchoredPosition = new Vector2(0, -70);
        titleText.sizeDelta = new Vector2(520, 68);
        ConfigureSingleLineText(
            DecorationUIFactory.AddText(titleText.gameObject, "機率資訊", 46, TextAnchor.MiddleCenter, GachaPrimaryTextColor),
            GachaPrimaryTextColor,
            TextOverflowModes.Overflow);

        var contentRect = DecorationUIFactory.CreateChildRectTransform("Content", panelRect);
        contentRect.anchorMin = new Vector2(0.5f, 1f);
        contentRect.anchorMax = new Vector2(0.5f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        contentRect.anchoredPosition = new Vector2(0, -170);
        contentRect.sizeDelta = new Vector2(700, 760);
        var layout = contentRect.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 14;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlHeight = false;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;

        return contentRect;
    }

    /// <summary>
    /// Null arguments leave the button unchanged. ColorBlock is a struct, so it is copied, edited
    /// and assigned back; edits to the copy alone would not reach the button.
    /// </summary>
    private static void ApplyGachaButtonStyle(Button button, Image image)
    {
        if (button == null || image == null)
        {
            return;
        }

        image.color = GachaButtonNormalColor;

        var colors = button.colors;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        colors.normalColor = GachaButtonNormalColor;
        colors.highlightedColor = GachaButtonHighlightedColor;
        colors.pressedColor = GachaButtonPressedColor;
        colors.selectedColor = GachaButtonHighlightedColor;
        colors.disabledColor = GachaButtonDisabledColor;
        button.colors = colors;
    }

    /// <summary>
    /// Turns off wrapping, sets the overflow mode and clears margins. It returns the same
    /// component, so it can wrap a factory call inside a field assignment. Null in gives null out.
    /// </summary>
    private static TextMeshProUGUI ConfigureSingleLineText(TextMeshProUGUI textComponent, Color color, TextOverflowModes overflowMode = TextOverflowModes.Ellipsis)
    {
        if (textComponent == null)
        {
            return null;
        }

        textComponent.color = color;
        textComponent.enableWordWrapping = false;
        textComponent.overflowMode = overflowMode;
        textComponent.margin = Vector4.zero;
        return textComponent;
    }

    /// <summary>
    /// Multi-line counterpart: wrapping on and overflow allowed, so long text is never truncated.
    /// </summary>
    private static TextMeshProUGUI ConfigureMultiLineText(TextMeshProUGUI textComponent, Color color)
    {
        if (textComponent == null)
        {
            return null;
        }

        textComponent.color = color;
        textComponent.enableWordWrapping = true;
        textComponent.overflowMode = TextOverflowModes.Overflow;
        textComponent.margin = Vector4.zero;
        return textComponent;
    }

    /// <summary>
    /// Runs the factory's material pass over the whole hierarchy first, then reapplies colors and
    /// wrapping to the five persistent labels, so serialized and generated layouts look alike.
    /// </summary>
    private void ApplyTextStyling()
    {
        DecorationUIFactory.ApplyPlainTextMaterialRecursively(transform);

        ConfigureSingleLineText(txtCurrency, GachaSecondaryTextColor, TextOverflowModes.Overflow);
        ConfigureSingleLineText(txtPoolTitle, GachaPrimaryTextColor, TextOverflowModes.Overflow);
        ConfigureSingleLineText(txtPoolCost, GachaSecondaryTextColor, TextOverflowModes.Overflow);
        ConfigureMultiLineText(txtEmptyHint, GachaHintTextColor);
        ConfigureMultiLineText(txtResult, GachaPrimaryTextColor);
    }
}
