/// <summary>
/// Shape.cs
/// Board上的物件(用於實現:放置的形狀)
/// </summary>

using UnityEngine;
using P = PrimeTween;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;

namespace VALVIREX
{
	/// <summary>
	/// One draggable shape built from block sprites: it creates a block for each 1 cell in its
	/// grid, offsets the blocks by half their bounding span, fades and scales them in, and colours
	/// them by whether the shape still fits on the board.
	/// </summary>
	public class Shape : MonoBehaviour
	{
		public Sprite normalTile;
		public Sprite blockTile;

		[Space]
		public ShapeInfo.ShapeSt shapeSt;//this shape's shapeInfo
		public Transform blocksGroup;//blocks' parent
		public List<GameObject> blockList;//創建的方塊

		private float blockWidth;
		private GameObject blockPrefab;
		private List<SpriteRenderer> RendererList = new List<SpriteRenderer>();

		/// <summary>
		/// Chooses between the normal and blocked sprite and tint in SetBlockColors; CheckFitting
		/// updates it.
		/// </summary>
		public bool canFit; //是否can直接放至Board上
		public float blockScale_base;
		public float blockScale_underPanel;
		//用於定位GameObject座標
		public Vector2 blocksMin;
		public Vector2 blocksMax;
		/// <summary>
		/// Half the width and height of the blocks' bounding box; it is subtracted from every block
		/// and from the position GetShapeCenterFixedPosition returns.
		/// </summary>
		public Vector3 blocksMinMaxGap;
		private Color normalTint = Color.white;
		private Color blockedTint = Color.white;

		/// <summary>
		/// Keeps AnimatingCreate from starting again while its fade-in is still running.
		/// </summary>
		private bool IsAnimating { get; set; }

		/// <summary>
		/// The order matters: the skin is chosen, the bounds are seeded, the blocks are built at
		/// alpha 0, canFit is set to true and colours are applied, and only then does the fade-in
		/// run and get awaited.
		/// </summary>
		public async UniTask Initialize(ShapeInfo.ShapeSt shapeSt) {
			this.shapeSt = shapeSt;
			blockWidth = ShapeInfo.Instance.BlockWidth;
			blockPrefab = ShapeInfo.Instance.blockPrefab;
			ApplyCurrentBlockSkin();

			//setting
			blocksMin = new Vector2(10f, 10f);
			// Min starts at 10 and max at -10, so the first block replaces both as long as block
			// coordinates lie between -10 and 10.
			blocksMax = new Vector2(-10f, -10f);

			CreateShapeBlocks();
			canFit = true;
			SetBlockColors();

			await AnimatingCreate();
		}

		public void ApplyCurrentBlockSkin() {
			ApplyBlockSkin(PlayerDecorationCatalogService.GetCurrentBlockSkin());
		}

		/// <summary>
		/// A null skin is ignored. A null sprite keeps the current sprite, but both tints are
		/// always replaced, and blocks are recoloured only if they already exist.
		/// </summary>
		public void ApplyBlockSkin(BlockSkinDefinition blockSkin) {
			if (blockSkin == null) {
				return;
			}

			if (blockSkin.shapeNormalSprite != null) {
				normalTile = blockSkin.shapeNormalSprite;
			}
			normalTint = blockSkin.shapeNormalTint;
			if (blockSkin.shapeBlockedSprite != null) {
				blockTile = blockSkin.shapeBlockedSprite;
			}
			blockedTint = blockSkin.shapeBlockedTint;

			if (blockList != null && blockList.Count > 0) {
				SetBlockColors();
			}
		}


		private void CreateShapeBlocks() {
			// A new list on each build, so blocks from an earlier build are not tracked.
			blockList = new List<GameObject>(); //method call this by repeatedly, must re-init

			//name it
			name = "Shape_" + shapeSt.name + "-" + GenericMonoSingleton<ShapeManager>.Instance.shapeCounter;

			//create blocks, one by one
			for (int row = 0; row < shapeSt.Rows.Length; row++) {
				for (int col = 0; col < shapeSt.Rows[row].Columns.Length; col++) {
					// Only cells equal to 1 become blocks. The column sets x and the row sets y,
					// spaced blockWidth * blockScale_underPanel apart; with width 1 and scale 0.5,
					// cell row 1, column 2 sits at (1.0, 0.5).
					if (shapeSt.Rows[row].Columns[col] == 1) {
						//instantiate a cube
						var clonedObj = Instantiate(blockPrefab, blocksGroup);
						clonedObj.transform.localScale = new Vector3(blockScale_underPanel, blockScale_underPanel);
						clonedObj.transform.localPosition = new Vector2(col * blockWidth * blockScale_underPanel,
																		row * blockWidth * blockScale_underPanel);

						blockList.Add(clonedObj);
						BlockSetMinMax(clonedObj);

						var spr = clonedObj.GetComponent<SpriteRenderer>();
						var tmpColor = spr.color;
						// Blocks start transparent so that AnimatingCreate can fade them in to
						// alpha 1.
						tmpColor.a = 0;
						spr.color = tmpColor;
						RendererList.Add(spr);
					}
				}
			}
			// The offset is applied only after every block has widened the bounding box.
			BlocksFixCenterPosition();
		}


		private async UniTask AnimatingCreate() {
			if (IsAnimating) return;
			IsAnimating = true;

			//init current position & scale
			Vector3 orginScale = new Vector3(0.1f, 0.1f, 1f);
			Vector3 targetScale = new Vector3(blockScale_underPanel, blockScale_underPanel, 1f);
			transform.localScale = orginScale;
			// Scale and every alpha tween are grouped to run in parallel for 0.5 s, and the
			// transform grows from 0.1 to blockScale_underPanel.
			var seq = P.Sequence.Create().Group(
				//scale
				P.Tween.Scale(transform, targetScale, 0.5f)
			);

			//alpha
			foreach (var sprRenderer in RendererList) {
				seq = seq.Group(
					P.Tween.Alpha(sprRenderer, 1, 0.5f)
				);
			}

			await seq;
			
			IsAnimating = false;
		}

		private void BlockSetMinMax(GameObject block) {
			if (block.transform.localPosition.x < blocksMin.x) blocksMin.x = block.transform.localPosition.x;
			if (block.transform.localPosition.x > blocksMax.x) blocksMax.x = block.transform.localPosition.x;
			if (block.transform.localPosition.y < blocksMin.y) blocksMin.y = block.transform.localPosition.y;
			if (block.transform.localPosition.y > blocksMax.y) blocksMax.y = block.transform.localPosition.y;
		}

		/// <summary>
		/// The gap is half the bounding span. With blocks from x 0 to 1 and y 0 to 0.5, the gap is
		/// (0.5, 0.25) and the blocks move to -0.5..0.5 and -0.25..0.25, which centres them when
		/// the minimum is 0.
		/// </summary>
		private void BlocksFixCenterPosition() {
			//fix center position (hide bugs)
			blocksMinMaxGap = new Vector3(
				(blocksMax.x-blocksMin.x) / 2f,
				(blocksMax.y-blocksMin.y) / 2f
			);
			foreach (var block in blockList)
				block.transform.localPosition -= blocksMinMaxGap;
		}

		/// <summary>
		/// The world position minus the same gap that was applied to the blocks.
		/// </summary>
		public Vector3 GetShapeCenterFixedPosition() {
			return transform.position - blocksMinMaxGap;
		}

		internal void DraggingUpdate()
		{
			// Shadows are cast on every drag update without waiting for them, and blocks stay at
			// board scale while dragging.
			GenericMonoSingleton<BoardManager>.Instance.CastShapeShadows(gameObject, blockList, shapeSt).Forget();

			SetBlockScales(blockScale_underPanel);//BOARD尺寸等於dragging尺寸
		}

		internal void DragRelease() {
			// Shadows are cleared first. If FillShape accepts the shape, ShapeManager destroys it,
			// and that can start a new batch of shapes.
			GenericMonoSingleton<BoardManager>.Instance.ClearShadows();
			SetBlockScales(blockScale_underPanel);
			//落在BOARD上
			if (GenericMonoSingleton<BoardManager>.Instance.FillShape(gameObject, shapeSt)) {
				//刪除, 並且生成新的形狀物件
				GenericMonoSingleton<ShapeManager>.Instance.DestroyShape(gameObject);
			}
		}

		/// <summary>
		/// Only the red, green and blue channels are copied from the tint, so the alpha from the
		/// fade-in is kept.
		/// </summary>
		private void SetBlockColors()
		{
			//用個人shape的fitting設定每個blocks的顏色
			var newSprite = canFit ? normalTile : blockTile;
			var blockTint = canFit ? normalTint : blockedTint;
			foreach (var block in blockList) {
				var spr = block.GetComponent<SpriteRenderer>();

				spr.sprite = newSprite;
				var spriteColor = spr.color;
				spriteColor.r = blockTint.r;
				spriteColor.g = blockTint.g;
				spriteColor.b = blockTint.b;
				spr.color = spriteColor;
			}
		}

		private void SetBlockScales(float value) {
			foreach (var block in blockList)
				block.transform.localScale = new Vector3(value, value, 1f);
		}

		internal bool CheckFitting()	//from dragging release to check"can fill on BoardManager"
		{
			// Asks the board whether this grid fits anywhere, then recolours the blocks to match
			// the answer.
			canFit = GenericMonoSingleton<BoardManager>.Instance.CanFitShapeOnBoard(shapeSt);	//can fill on BoardManager?
			SetBlockColors();
			return canFit;
		}

	}


}
