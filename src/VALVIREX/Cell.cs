/// <summary>
/// Cell.cs
/// Board上的格子(底圖 + 小夥伴標記)
/// </summary>

using UnityEngine;
using P = PrimeTween;
using Cysharp.Threading.Tasks;

namespace VALVIREX
{
	/// <summary>
	/// One board cell: normalTile draws the cell, dttoFriendRenderer (child "DttoFriend", inactive
	/// while hidden) draws the bonus marker.
	/// </summary>
	public class Cell : MonoBehaviour
	{
		public SpriteRenderer normalTile;
		public SpriteRenderer dttoFriendRenderer;

		private DttoFriendSkinVariantDefinition[] dttoFriendVariants;
		private Color dttoFriendTint = Color.white;
		private Vector3 dttoFriendBaseScale = Vector3.one;
		private Vector3 dttoFriendBasePosition;
		private bool isDttoFriendShown;

		private void Awake() {
			dttoFriendBaseScale = dttoFriendRenderer.transform.localScale;
			dttoFriendBasePosition = dttoFriendRenderer.transform.localPosition;
		}

		/// <summary>
		/// A shown marker takes a new variant of the new skin at once.
		/// </summary>
		public void ApplyDttoFriendSkin(DttoFriendSkinVariantDefinition[] variants, Color tint) {
			dttoFriendVariants = variants;
			dttoFriendTint = tint;
			dttoFriendRenderer.color = tint;
			if (isDttoFriendShown) {
				dttoFriendRenderer.sprite = PickVariantSprite();
			}
		}

		/// <summary>
		/// The variant is picked when the marker appears and kept while it stays shown, so the
		/// board's frequent redraws do not change it.
		/// </summary>
		public async UniTask ShowDttoFriend() {
			if (isDttoFriendShown) return;
			isDttoFriendShown = true;

			var markerTransform = dttoFriendRenderer.transform;
			dttoFriendRenderer.sprite = PickVariantSprite();
			dttoFriendRenderer.color = dttoFriendTint;
			markerTransform.localPosition = dttoFriendBasePosition;
			markerTransform.localScale = Vector3.zero;
			dttoFriendRenderer.gameObject.SetActive(true);

			//pop-in
			await P.Tween.Scale(markerTransform, dttoFriendBaseScale, 0.2f);
		}

		public void HideDttoFriend() {
			isDttoFriendShown = false;
			dttoFriendRenderer.gameObject.SetActive(false);
		}

		/// <summary>
		/// The marker flies up toward the score while fading out, then hides and is put back in
		/// place for the next time it is shown.
		/// </summary>
		public async UniTask AnimatingDttoFriendToScore() {
			var markerTransform = dttoFriendRenderer.transform;
			await P.Sequence.Create()
				.Group(P.Tween.Custom(0f, 1f, 0.5f, t => {
					markerTransform.localPosition = dttoFriendBasePosition + new Vector3(0f, t * 3f, 0f);
				}))
				.Group(P.Tween.Alpha(dttoFriendRenderer, 0f, 0.5f));

			HideDttoFriend();
			markerTransform.localPosition = dttoFriendBasePosition;
			markerTransform.localScale = dttoFriendBaseScale;
			dttoFriendRenderer.color = dttoFriendTint;
		}

		/// <summary>
		/// Weighted pick over the variants with a sprite and a positive weight; for example weights
		/// 3 and 1 pick the first three times in four.
		/// </summary>
		private Sprite PickVariantSprite() {
			if (dttoFriendVariants == null) return dttoFriendRenderer.sprite;

			int totalWeight = 0;
			foreach (var variant in dttoFriendVariants) {
				if (variant != null && variant.sprite != null && variant.weight > 0) totalWeight += variant.weight;
			}
			if (totalWeight <= 0) return dttoFriendRenderer.sprite;

			int roll = Random.Range(0, totalWeight);
			foreach (var variant in dttoFriendVariants) {
				if (variant == null || variant.sprite == null || variant.weight <= 0) continue;
				if (roll < variant.weight) return variant.sprite;
				roll -= variant.weight;
			}
			return dttoFriendRenderer.sprite;
		}
	}
}
