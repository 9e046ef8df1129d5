/// <summary>
/// Utility.cs
/// 觀念類似BoardManager.Cs
/// </summary>

using UnityEngine;
using Cysharp.Threading.Tasks;

namespace VALVIREX {
	public class Utility : MonoBehaviour
	{
		/// <summary>
		/// Maps a button's string key to creating shapes, casting random shadows, restarting or
		/// going to the title; any other key logs an error.
		/// </summary>
		public void OnButton_Click(string key) {
			if (key == "create-random-shape") {
				ShapeManager.Instance.CreateShapes().Forget();
			}
			else if (key == "cast-random-shadow") {
				BoardManager.Instance.CastRandomShadows();
			}
			else if (key == "start-new-game") {
				GameManager.Instance.Restart();
			}
			else if (key == "go-to-title") {
				GameManager.Instance.GoToMain();
			}
			else {
				Debug.LogError("Unknown key.");
			}
		}
	}
}
