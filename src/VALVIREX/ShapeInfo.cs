/// <summary>
/// ShapeInfo.cs
/// 存放創造block的相關資訊(形狀, 預製體...創造時的選項)
/// </summary>

using UnityEngine;

namespace VALVIREX
{
	/// <summary>
	/// Singleton holding the block width, block and shape prefabs and the list of shape grids; it
	/// hands out shapes picked at random.
	/// </summary>
	public class ShapeInfo : GenericMonoSingleton<ShapeInfo>
	{
        [System.Serializable]
        public struct ShapeRow
        {
            /// <summary>
            /// A value of 1 marks a block cell; the row index is the y position and the column
            /// index is the x position.
            /// </summary>
            public int[] Columns;
        }

        [System.Serializable]
        public struct ShapeSt
        {
            public string name;     //shape名稱
            public ShapeRow[] Rows; //格狀配置
        }


		[SerializeField] private float blockWidth;
		public GameObject blockPrefab;

		public GameObject shapePrefab;	//生成shape用的樣板

		public ShapeSt[] shapes;        //方塊設置陣列


		public float BlockWidth {
			get { return blockWidth; }
		}

        //---------------------------------------------------

        //return a random shape
		public ShapeInfo.ShapeSt GetRandomShape() {
			// Random.Range with int bounds excludes the upper bound, so the index runs from 0 to
			// shapes.Length - 1.
			int randIdx = Random.Range(0, shapes.Length);
			//debug模式下使用固定的形狀
			if (GenericMonoSingleton<Master>.Instance.IsDebugMode() && 
				GenericMonoSingleton<Master>.Instance.debugShapesIndex[0] >= 0)
			{
				// In debug mode with a first entry of at least 0, a random entry of
				// debugShapesIndex is used as the shapes index; {2, 5} yields shapes[2] or
				// shapes[5].
				randIdx = GenericMonoSingleton<Master>.Instance.debugShapesIndex[
					Random.Range(0, GenericMonoSingleton<Master>.Instance.debugShapesIndex.Length)
				];
			}
			return shapes[randIdx];
		}
        //---------------------------------------------------
    }
}
