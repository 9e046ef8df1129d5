/// <summary>
/// GameHUD.cs
/// 用於管理遊戲內UI介面
/// </summary>

using UnityEngine;
using UnityEngine.UI;
using P = PrimeTween;
using Cysharp.Threading.Tasks;

namespace VALVIREX{

/// <summary>
/// Singleton HUD that runs the countdown intro, shows the live score with an optional count-up
/// tween, and shows the game-over panel with its score and new-record marker.
/// </summary>
public class GameHUD : GenericMonoSingleton<GameHUD>
{
	public Text finalScoreText;
	public Text scoreText;
	public Text txtBestScore;
	[Space]
	public Button btnRestart;
	public Button btnExit;
    
    //開始動畫
	[Space]
	public Animator animatorStart;

	//結束畫面
	[Space]
	public GameObject gameOverGroup;
	public Animator gameOverAnimator;

	/// <summary>
	/// True from Start until the start animator's first layer reaches normalized time 1, when the
	/// intro object is hidden again.
	/// </summary>
	public bool IsAnimatorPlaying { get; private set;}

	private void Start()
	{
		// Clearing runtime listeners before adding keeps a single handler per button even if Start
		// runs again.
		btnExit.onClick.RemoveAllListeners();
		btnExit.onClick.AddListener(OnBtnExitClicked);

		btnRestart.onClick.RemoveAllListeners();
		btnRestart.onClick.AddListener(()=> {
			SoundManager.Instance.PlaySound("普通按鈕音效").Forget();
			GameManager.Instance.Restart();
		});

		//關閉gameOverGroup(這個就別動畫了..)
		gameOverGroup.SetActive(false);

		//開啟Animator，開場動畫
		btnExit.interactable = false;
		// Both buttons stay locked during the intro; the WaitUntil continuation below unlocks them
		// once the animation finishes.
		btnRestart.interactable = false;
		IsAnimatorPlaying = true;
		animatorStart.gameObject.SetActive(true);
		// Sound-only sequence: the countdown sound plays at 0, 1 and 2 seconds and the start sound
		// at 3 seconds, independently of the animator wait below.
		P.Sequence.Create()
		.ChainCallback(() => SoundManager.Instance.PlaySound("遊戲開始前321倒數音效").Forget())//開始動畫(1)
		.ChainDelay(1)
		.ChainCallback(() => SoundManager.Instance.PlaySound("遊戲開始前321倒數音效").Forget())//開始動畫(2)
		.ChainDelay(1)
		.ChainCallback(() => SoundManager.Instance.PlaySound("遊戲開始前321倒數音效").Forget())//開始動畫(3)
		.ChainDelay(1)
		.ChainCallback(() => SoundManager.Instance.PlaySound("遊戲開始音效(像吹哨這種?)(和↑上面那個一起使用的)").Forget())//START!!
		;

		//動畫結束會關掉
		UniTask.WaitUntil(() =>
			animatorStart.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1.0f
		).ContinueWith(() => {
			btnExit.interactable = true;
			btnRestart.interactable = true;
			animatorStart.gameObject.SetActive(false);
			IsAnimatorPlaying = false;
		}).Forget();
		
    }

	private void OnBtnExitClicked() {
		SoundManager.Instance.PlaySound("普通按鈕音效").Forget();
		// Locked before GoToMain publishes the return-to-title request, so a second click cannot
		// send another request.
		btnExit.interactable = false;

		GameManager.Instance.GoToMain();
	}

	public void ShowGameOverUI(int score, bool isNewRecord)
	{
		// Restart stays locked until the game-over animator passes 0.98 normalized time; the exit
		// button is left as it is.
		btnRestart.interactable = false;
		SoundManager.Instance.PlaySound("遊戲失敗音效").Forget();

		gameOverGroup.SetActive(true);
		finalScoreText.text = "Your Score : "+score;
		// The new-record label is found by its path under gameOverGroup and shown only when
		// isNewRecord is true.
		var newRecordText = gameOverGroup.transform.Find("Dummy/New Record Text").gameObject;
		newRecordText.SetActive(isNewRecord);

		UniTask.WaitUntil(() =>
			gameOverAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime > 0.98f
		).ContinueWith(() => {
			btnRestart.interactable = true;
		}).Forget();
	}


	/// <summary>
	/// With time &lt;= 0 the text is set at once; otherwise it tweens from BoardManager's current
	/// score to the target over time seconds, rounding every step, so 120 to 150 shows whole
	/// numbers in between, and the await ends when the tween does.
	/// </summary>
	public async UniTask SetScoreUI(int score, float time = 0f)
	{
		if (time <= 0) {
			SetScoreInternal(score);
		}
		else {
			await P.Tween.Custom(
				GenericMonoSingleton<BoardManager>.Instance.score,
				score,
				time,
				(newScore) => {
					SetScoreInternal(Mathf.RoundToInt(newScore));
				}
			);
		}
	}

	private void SetScoreInternal(int score) {
		scoreText.text = score.ToString();
	}
}
}
