/*
 * Unity entry object that keeps a single bootstrap alive across scenes, sets frame pacing, and
 * passes its serialized scene name and loading UI to GameFSMManager to start the game flow.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

public class GameMain : MonoBehaviour
{
	private static GameMain activeBootstrap;

	[FormerlySerializedAs("NextScene")]
	[SerializeField]
	private string nextScene;

	[FormerlySerializedAs("LoadingUI")]
	[SerializeField]
	private LoadingUI loadingUI;

	private bool isBootstrapped;

	private void Awake()
	{
		// Any later copy, e.g. from reloading the scene that holds it, destroys itself so only the
		// first copy runs the bootstrap.
		if (activeBootstrap != null && activeBootstrap != this)
		{
			Destroy(gameObject);
			return;
		}

		activeBootstrap = this;
		DontDestroyOnLoad(gameObject);
		QualitySettings.vSyncCount = 0;
		Application.targetFrameRate = 60;
		Application.runInBackground = true;
	}

	private void Start()
	{
		if (this.isBootstrapped)
		{
			return;
		}

		this.isBootstrapped = true;
		this.BootstrapAsync().Forget();
	}

	private async UniTaskVoid BootstrapAsync()
	{
		if (this.loadingUI == null)
		{
			Debug.LogError("GameMain 缺少 LoadingUI 參考，無法啟動外層框架。");
			return;
		}

		var context = new GameBootstrapContext(this.transform, this.loadingUI, this.nextScene);
		await GameFSMManager.Instance.InitializeAsync(context);
	}
}
