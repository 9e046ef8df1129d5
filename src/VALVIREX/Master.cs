/// <summary>
/// Master.cs
/// Version 1.0 (UnityEngine 2022.3.21f LTS URP)
/// 用於控制"程式程序"的全域設定
/// 放到縮圖的場景中即可應用全域設定
/// </summary>

using UnityEngine;

namespace VALVIREX {
	public class Master : GenericMonoSingleton<Master> {
		private bool DebugMode = false; //生成方塊是否以隨機生成
		/// <summary>
		/// This is read only in debug mode and only when its first entry is zero or more. Entries
		/// are indices into ShapeInfo.shapes.
		/// </summary>
		public int[] debugShapesIndex;  //使用固定的形狀(debugShapesIndex的編號)

		public bool IsDebugMode() {
			return DebugMode;
		}
	}
}
