/// <summary>
/// GameManager.cs
/// 遊戲內核心管理
/// (負責指揮其他Manager與實現:開始/結束/重新開始/離開)
/// </summary>

using Cysharp.Threading.Tasks;
using UnityEngine;

namespace VALVIREX {
	/// <summary>
	/// Scene-level singleton that starts the board, then the shapes, and turns go-to-title and
	/// restart into SceneTransitionRequested messages on the event bus.
	/// </summary>
	public class GameManager : GenericMonoSingleton<GameManager>
	{
		private void Start()
		{
			// The board starts before the shapes, because CreateShapes ends by calling
			// BoardManager.GameOverCheck.
			GenericMonoSingleton<BoardManager>.Instance.StartBoardManager();
			GenericMonoSingleton<ShapeManager>.Instance.StartShapeManager();
			//遊戲的初始化資料就到這裡即可..
		}

		public void GoToMain()
		{
			GenericSingleton<GameEventBus>.Instance.Publish(new SceneTransitionRequested(SceneTransitionKind.ReturnToTitle));
		}

		internal void Restart()
		{
			GenericSingleton<GameEventBus>.Instance.Publish(new SceneTransitionRequested(SceneTransitionKind.ReloadGameplay));
		}
	}
}
