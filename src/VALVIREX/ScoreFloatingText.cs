/// <summary>
/// ScoreFloatingText.cs
/// 消除時飄出的得分文字
/// </summary>

using UnityEngine;
using TMPro;
using P = PrimeTween;
using Cysharp.Threading.Tasks;

namespace VALVIREX
{
	public class ScoreFloatingText : MonoBehaviour
	{
		public TextMeshProUGUI txtScore;
		public TextMeshProUGUI txtCombo;

		/// <summary>
		/// Shows "+score" and, from two clears at once, the combo count; both float up one unit
		/// and fade out over one second. The caller destroys the object afterwards.
		/// </summary>
		public async UniTask NormalFloating(int score, int combo) {
			txtScore.text = "+" + score;
			txtCombo.text = combo > 1 ? $"連擊 x{combo}" : string.Empty;

			Vector3 startPosition = transform.localPosition;
			await P.Tween.Custom(0f, 1f, 1f, t => {
				transform.localPosition = startPosition + new Vector3(0f, t, 0f);
				SetAlpha(txtScore, 1f - t);
				SetAlpha(txtCombo, 1f - t);
			});
		}

		private static void SetAlpha(TextMeshProUGUI text, float alpha) {
			var color = text.color;
			color.a = alpha;
			text.color = color;
		}
	}
}
