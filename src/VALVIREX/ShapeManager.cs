/// <summary>
/// ShapeManager.cs
/// 受GameManager控制
/// 用於管理場上的Shapes
/// </summary>

using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;

namespace VALVIREX
{
	/// <summary>
	/// Keeps one shape in each panel. It fills all panels with random shapes, counts the live ones,
	/// refills every panel once all have been placed, and reapplies block skins when the player's
	/// decoration data changes.
	/// </summary>
	public class ShapeManager : GenericMonoSingleton<ShapeManager>
	{
		//---------------------------------------------------

		public Transform[] shapesPanel; //放shape的3個位寘
		/// <summary>
		/// Rises only after a shape's Initialize finishes and falls in DestroyShape; reaching zero
		/// starts a new batch.
		/// </summary>
		public int shapeCounter;

		private List<UniTask> creatingTasks = new List<UniTask>();
        /// <summary>
        /// True from the start of CreateShapes until the game-over check after all shapes have been
        /// created.
        /// </summary>
        public bool IsCreatingShapes { get; private set; }

		private void OnEnable() {
			SubscribeDecorationUpdates();
		}

        private void OnDisable() {
			UnsubscribeDecorationUpdates();
		}

        //---------------------------------------------------
		public void StartShapeManager() {
			CreateShapes().Forget();
		}
        //---------------------------------------------------
        //創建形狀
        public async UniTask CreateShapes()
		{
			IsCreatingShapes = true;
			// The counter is reset and the old children are destroyed before the new shapes are
			// added.
			ClearPanels();//先清空

			creatingTasks.Clear();
			// One shape per panel, all created at the same time; WhenAll waits for every fade-in,
			// so the game-over check sees the full set.
			for (int i = 0; i < shapesPanel.Length; i++) {
				var shapeSt = ShapeInfo.Instance.GetRandomShape();
				var task = CreateShape(shapeSt, shapesPanel[i]);
				creatingTasks.Add(task);
			}
			await UniTask.WhenAll(creatingTasks); //等待所有任務完成

			GenericMonoSingleton<BoardManager>.Instance.GameOverCheck();
			IsCreatingShapes = false;
		}

        //---------------------------------------------------
        //刪除shape群
        private void ClearPanels() {
			for (int panelID = 0; panelID < shapesPanel.Length; panelID++) {
				for (int i = 0; i < shapesPanel[panelID].childCount; i++) {
					Destroy(shapesPanel[panelID].GetChild(i).gameObject);
				}
			}
			shapeCounter = 0;	//計數器歸零
		}

        //---------------------------------------------------
        //創建一個shape
		public async UniTask CreateShape(ShapeInfo.ShapeSt shapeSt, Transform shapePanel) {
			var clone = Instantiate(ShapeInfo.Instance.shapePrefab, shapePanel);
			await clone.GetComponent<Shape>().Initialize(shapeSt);
			// Counted only after the fade-in finishes, so with three panels the counter reaches 3
			// when WhenAll returns.
			shapeCounter++; //計數器
		}

		//刪除一個shape，計數器歸零=重製shapePanel
		internal void DestroyShape(GameObject shapeObj)
		{
			Destroy(shapeObj);
			// With three panels, the third placed shape brings the counter to 0 and triggers a
			// fresh CreateShapes.
			shapeCounter--;
			if (shapeCounter == 0)
				CreateShapes().Forget();
		}

		private void SubscribeDecorationUpdates() {
			if (!GenericSingleton<DataManager>.HasInstance) {
				return;
			}

			// Removing before adding keeps a single subscription across repeated OnEnable calls;
			// with no DataManager nothing is hooked.
			GenericSingleton<DataManager>.Instance.PlayerDecorationData.OnUpdate -= HandleDecorationUpdated;
			GenericSingleton<DataManager>.Instance.PlayerDecorationData.OnUpdate += HandleDecorationUpdated;
		}

		private void UnsubscribeDecorationUpdates() {
			if (!GenericSingleton<DataManager>.HasInstance) {
				return;
			}

			GenericSingleton<DataManager>.Instance.PlayerDecorationData.OnUpdate -= HandleDecorationUpdated;
		}

		private void HandleDecorationUpdated() {
			RefreshActiveShapeSkins();
		}

		public void RefreshCurrentDecorationVisuals() {
			RefreshActiveShapeSkins();
		}

		/// <summary>
		/// Walks every child of each panel, skipping null panels and children without a Shape
		/// component.
		/// </summary>
		private void RefreshActiveShapeSkins() {
			for (int panelIndex = 0; panelIndex < shapesPanel.Length; panelIndex++) {
				Transform shapePanel = shapesPanel[panelIndex];
				if (shapePanel == null) {
					continue;
				}

				for (int childIndex = 0; childIndex < shapePanel.childCount; childIndex++) {
					Shape shape = shapePanel.GetChild(childIndex).GetComponent<Shape>();
					if (shape != null) {
						shape.ApplyCurrentBlockSkin();
					}
				}
			}
		}
	}
}
