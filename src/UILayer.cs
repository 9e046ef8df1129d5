/*
 * Defines UI layer levels, spaced by ten from Bootstrap at 0 up to Popup at 40.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using WebGLSupport;

public enum UILayer {
	Bootstrap = 0,
	SceneHUD = 10,
	ScenePanel = 20,
	Overlay = 30,
	Popup = 40,
}
