using UnityEngine;

/// <summary>
/// Opens the payment page in the web-view plugin; the WebViewObject is created on first use and
/// reused afterwards.
/// </summary>
public class SimplePaymentWebView : GenericMonoSingleton<SimplePaymentWebView>
{
    private WebViewObject webViewObject;

    public void OpenPaymentUrl(string url)
    {
        if (webViewObject == null)
        {
            webViewObject = new GameObject("WebViewObject").AddComponent<WebViewObject>();
            webViewObject.transform.SetParent(transform, false);
            webViewObject.Init();
            webViewObject.SetMargins(0, 0, 0, 0);
        }

        webViewObject.SetVisibility(true);
        webViewObject.LoadURL(url);
    }
}
