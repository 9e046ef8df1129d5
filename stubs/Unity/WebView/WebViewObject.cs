// Stand-in for the web-view plugin (WebViewObject): nothing is shown; the URL asked for is printed.
using System;
using UnityEngine;

public class WebViewObject : MonoBehaviour
{
    // No page is ever loaded, so the callbacks are never raised.
    public void Init(Action<string> cb = null, Action<string> err = null, Action<string> ld = null)
    {
    }

    public void LoadURL(string url) => Console.WriteLine("[WebView] LoadURL " + url);

    public void SetVisibility(bool v) { }

    public void SetMargins(int left, int top, int right, int bottom) { }
}
