/*
 * Runs the block-placement board: it builds a grid of Cell objects, keeps occupancy in matrix, and
 * paints each cell from skin sprites and tints read through PlayerDecorationCatalogService. While
 * a shape is dragged, CastShapeShadows copies matrix into matrixWithShadow, adds the shape's
 * cells, highlights any rows, columns or 3×3 squares that would complete, and paints shadow
 * sprites. FillShape then writes the shape into matrix, scores one point per cell and starts
 * MatchCheckingTask. Match checking clears completed lines and squares cell by cell, scores the
 * combo, and moves the dtto friend marker to a random filled cell when it was cleared. It then
 * checks for game over against every object tagged Shape. BoardInitialize must run before any
 * placement or shadow call, because it allocates the matrices and sets gridSize.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALVIREX
{
    /// <summary>
    /// In every [a, b] index pair on the grids, a is the vertical position and b the horizontal
    /// one, matching how CreateBoardCell places cells.
    /// </summary>
    public class BoardManager : GenericMonoSingleton<BoardManager>
    {
        /// <summary>
        /// Running total. AddScore writes it only after the HUD score animation finishes, so it
        /// lags the displayed score while points animate.
        /// </summary>
        [SerializeField]
        public int score;
        /// <summary>
        /// The row and match loops use size.x for the first index and size.y for the second. The
        /// square checks and CastRandomShadows assume a 9×9 board.
        /// </summary>
        public Vector2Int size;
        public Transform boardPanel;
        [SerializeField]
        private SpriteRenderer boardBackgroundRenderer;

        /// <summary>
        /// One Cell per board position. It stays null until BoardInitialize runs, which is why the
        /// refresh and skin methods check it.
        /// </summary>
        public Cell[,] boardCells;
        /// <summary>
        /// The committed board: 0 is empty and positive is filled. Placing a shape sets 1, and
        /// clearing subtracts 1 without going below 0.
        /// </summary>
        public int[,] matrix;
        /// <summary>
        /// A value of 1 makes SetCellSprite_Highlight_All paint that cell with the highlight
        /// sprite. ResetMatrixWithShadowAndHighlight sets every entry back to 0.
        /// </summary>
        public int[,] matrixHL;
        /// <summary>
        /// A copy of matrix plus the previewed shape's cells. Only the highlight match lists read
        /// it.
        /// </summary>
        public int[,] matrixWithShadow;

        public Sprite[] cellSprites;
        /// <summary>
        /// Painting reads these sprite fields. ApplyBlockSkin and ApplyBoardSkin replace each one
        /// only when the skin supplies a non-null sprite, so inspector values remain as fallbacks.
        /// </summary>
        public Sprite spDefaultLight;
        public Sprite spDefaultDark;
        public Sprite spShadow;
        public Sprite spFill;
        public Sprite spHighlight;
        /// <summary>
        /// Tints start white and are replaced whenever a skin is applied. Only their RGB reaches
        /// the renderers; alpha stays as each renderer has it.
        /// </summary>
        private Color defaultLightColor = Color.white;
        private Color defaultDarkColor = Color.white;
        private Color shadowColor = Color.white;
        private Color fillColor = Color.white;
        private Color highlightColor = Color.white;
        private Color boardBackgroundColor = Color.white;

        public Cell cellPrefab;
        public float cellPrefabScale;
        public float cellWidth;
        /// <summary>
        /// True for the whole of MatchCheckingTask, including the clearing animation and the friend
        /// respawn.
        /// </summary>
        public bool IsMatching { get; private set; }
        /// <summary>
        /// (-1, -1) means no friend is on the board. Any other value is a [row, column] cell whose
        /// Cell shows the friend instead of its plain tile.
        /// </summary>
        public Vector2Int dttoFriendPosition = new Vector2Int(-1, -1);

        /// <summary>
        /// World size of one cell before the panel's scale, set in BoardInitialize as cellWidth *
        /// cellPrefabScale. CalculateCellShadowCordinate divides by it, so it must be non-zero.
        /// </summary>
        public float gridSize;

        /// <summary>
        /// GfxBlockCrearPrefab is instantiated as a child of each cleared cell. TextFxNormalPrefab
        /// must carry a ScoreFloatingText and is destroyed once its float finishes.
        /// </summary>
        public GameObject GfxBlockCrearPrefab;
        public GameObject TextFxNormalPrefab;

        /// <summary>
        /// Once GameOver sets this, FillShape and CastShapeShadows return immediately and
        /// GameOverCheck stops rechecking. Nothing in this class sets it back to false.
        /// </summary>
        public bool gameOver = false;

        /// <summary>
        /// Subscribes first and then paints. On the first enable boardCells is usually still null,
        /// so only the sprite fields, tints and board background change.
        /// </summary>
        private void OnEnable()
        {
            SubscribeDecorationUpdates();
            ApplyCurrentDecorationVisuals();
        }

        private void OnDisable()
        {
            // Removing the handler keeps a disabled board from being repainted by decoration
            // changes.
            UnsubscribeDecorationUpdates();
        }

        /// <summary>
        /// Decoration is applied before BoardInitialize so the new cells are painted with the
        /// current skin fields. On a restart, the refresh first repaints the old cells, which
        /// BoardInitialize then destroys.
        /// </summary>
        public void StartBoardManager()
        {
            score = 0;
            ApplyCurrentDecorationVisuals();
            BoardInitialize();

            SoundManager.Instance.PlayMusic("Blocks", true);
        }

        /// <summary>
        /// Allocates all three matrices and a fresh Cell per position, destroying the previous Cell
        /// at each position. The loops bound the first index by size.y and the second by size.x,
        /// which requires size.x to equal size.y. The old array is indexed with the new bounds, so
        /// it must be at least as large.
        /// </summary>
        private void BoardInitialize()
        {
            matrix = new int[size.x, size.y];
            matrixHL = new int[size.x, size.y];
            matrixWithShadow = new int[size.x, size.y];
            Cell[,] oldCells = boardCells;
            boardCells = new Cell[size.x, size.y];
            gridSize = cellWidth * cellPrefabScale;

            for (var r = 0; r < size.y; r++)
            {
                for (var c = 0; c < size.x; c++)
                {
                    matrix[r, c] = 0;
                    matrixHL[r, c] = 0;
                    matrixWithShadow[r, c] = 0;

                    if (oldCells != null && oldCells[r, c] != null) Destroy(oldCells[r, c].gameObject);
                    boardCells[r, c] = CreateBoardCell(r, c, matrix[r, c]);
                }
            }
        }

        /// <summary>
        /// x is the row and y the column; the name and position swap them so the column runs
        /// horizontally. New cells get the current friend skin. Without one, the prefab's look is
        /// kept.
        /// </summary>
        private Cell CreateBoardCell(int x, int y, int value)
        {
            GameObject tempGo = Instantiate(cellPrefab.gameObject, boardPanel);
            Cell tempSc = tempGo.GetComponent<Cell>();
            DttoFriendSkinDefinition currentDttoFriendSkin = PlayerDecorationCatalogService.GetCurrentDttoFriendSkin();
            if (currentDttoFriendSkin != null)
            {
                tempSc.ApplyDttoFriendSkin(currentDttoFriendSkin.variants, currentDttoFriendSkin.friendTint);
            }

            tempGo.transform.localScale = new Vector3(cellPrefabScale, cellPrefabScale);
            tempGo.name = $"c.{y},{x}";

            // CELL POSITION PROCESSING
            float scale = tempGo.transform.localScale.x;
            // For example, x = 2, y = 3, cellWidth 1 and scale 0.5 give localPosition (1.5, 1.0).
            tempGo.transform.localPosition = new Vector2(y * cellWidth * scale, x * cellWidth * scale);
            // SPRITE PROCESSING
            SetCellSprite_Default(tempSc, x, y, value).Forget(); // Fire-and-forget
            return tempSc;
        }

        /// <summary>
        /// Removing before adding leaves exactly one registration even if OnEnable runs repeatedly.
        /// Without a DataManager nothing is subscribed, and only RefreshCurrentDecorationVisuals
        /// repaints after a decoration change.
        /// </summary>
        private void SubscribeDecorationUpdates()
        {
            if (!DataManager.HasInstance)
            {
                return;
            }

            DataManager.Instance.PlayerDecorationData.OnUpdate -= HandleDecorationUpdated;
            DataManager.Instance.PlayerDecorationData.OnUpdate += HandleDecorationUpdated;
        }

        private void UnsubscribeDecorationUpdates()
        {
            if (!DataManager.HasInstance)
            {
                return;
            }

            DataManager.Instance.PlayerDecorationData.OnUpdate -= HandleDecorationUpdated;
        }

        private void HandleDecorationUpdated()
        {
            ApplyCurrentDecorationVisuals();
        }

        /// <summary>
        /// Public entry for other code to force the same repaint a decoration update triggers.
        /// </summary>
        public void RefreshCurrentDecorationVisuals()
        {
            ApplyCurrentDecorationVisuals();
        }

        /// <summary>
        /// The three skin calls update the sprite and tint fields first. RefreshBoardVisuals then
        /// repaints from them, so the order matters.
        /// </summary>
        private void ApplyCurrentDecorationVisuals()
        {
            ApplyBlockSkin(PlayerDecorationCatalogService.GetCurrentBlockSkin());
            ApplyBoardSkin(PlayerDecorationCatalogService.GetCurrentBoardSkin());
            ApplyDttoFriendSkin(PlayerDecorationCatalogService.GetCurrentDttoFriendSkin());
            RefreshBoardVisuals();
        }

        /// <summary>
        /// A null skin changes nothing. A null sprite in the skin keeps the current sprite, while
        /// both tints are always taken from the skin.
        /// </summary>
        private void ApplyBlockSkin(BlockSkinDefinition blockSkin)
        {
            if (blockSkin == null)
            {
                return;
            }

            if (blockSkin.boardFilledSprite != null)
            {
                spFill = blockSkin.boardFilledSprite;
            }

            fillColor = blockSkin.boardFilledTint;

            if (blockSkin.boardHighlightSprite != null)
            {
                spHighlight = blockSkin.boardHighlightSprite;
            }

            highlightColor = blockSkin.boardHighlightTint;
        }

        /// <summary>
        /// Follows the same rules as ApplyBlockSkin for the light, dark and shadow looks. The
        /// background renderer is repainted with whatever sprite it now holds and the new tint.
        /// </summary>
        private void ApplyBoardSkin(BoardSkinDefinition boardSkin)
        {
            if (boardSkin == null)
            {
                return;
            }

            if (boardSkin.defaultLightSprite != null)
            {
                spDefaultLight = boardSkin.defaultLightSprite;
            }

            defaultLightColor = boardSkin.defaultLightTint;

            if (boardSkin.defaultDarkSprite != null)
            {
                spDefaultDark = boardSkin.defaultDarkSprite;
            }

            defaultDarkColor = boardSkin.defaultDarkTint;

            if (boardSkin.shadowSprite != null)
            {
                spShadow = boardSkin.shadowSprite;
            }

            shadowColor = boardSkin.shadowTint;

            if (boardBackgroundRenderer != null && boardSkin.boardBackgroundSprite != null)
            {
                boardBackgroundRenderer.sprite = boardSkin.boardBackgroundSprite;
            }

            boardBackgroundColor = boardSkin.boardBackgroundTint;
            if (boardBackgroundRenderer != null)
            {
                ApplySpriteRendererVisual(boardBackgroundRenderer, boardBackgroundRenderer.sprite, boardBackgroundColor);
            }
        }

        /// <summary>
        /// Needs at least one variant. The skin goes onto the prefab, so the prefab carries it too,
        /// and onto every existing cell; null cell slots are skipped.
        /// </summary>
        private void ApplyDttoFriendSkin(DttoFriendSkinDefinition dttoFriendSkin)
        {
            if (dttoFriendSkin == null || dttoFriendSkin.variants == null || dttoFriendSkin.variants.Length == 0)
            {
                return;
            }

            if (cellPrefab != null)
            {
                cellPrefab.ApplyDttoFriendSkin(dttoFriendSkin.variants, dttoFriendSkin.friendTint);
            }

            if (boardCells == null)
            {
                return;
            }

            for (var rowIndex = 0; rowIndex < boardCells.GetLength(0); rowIndex++)
            {
                for (var colIndex = 0; colIndex < boardCells.GetLength(1); colIndex++)
                {
                    var cell = boardCells[rowIndex, colIndex];
                    if (cell == null)
                    {
                        continue;
                    }

                    cell.ApplyDttoFriendSkin(dttoFriendSkin.variants, dttoFriendSkin.friendTint);
                }
            }
        }

        /// <summary>
        /// Repaints every existing cell from matrix alone, so any shadow or highlight on screen is
        /// replaced by the default look. The friend's cell shows the friend.
        /// </summary>
        private void RefreshBoardVisuals()
        {
            if (boardCells == null)
            {
                return;
            }

            for (var r = 0; r < boardCells.GetLength(0); r++)
            {
                for (var c = 0; c < boardCells.GetLength(1); c++)
                {
                    var cell = boardCells[r, c];
                    if (cell == null)
                    {
                        continue;
                    }

                    SetCellSprite_Default(cell, r, c, matrix[r, c]).Forget();
                }
            }
        }

        /// <summary>
        /// On the friend's cell this waits for ShowDttoFriend and leaves normalTile as it is. Every
        /// other cell hides the friend and gets the default sprite and tint.
        /// </summary>
        private async UniTask SetCellSprite_Default(Cell cell, int x, int y, int value)
        {
            if (dttoFriendPosition.x == x && dttoFriendPosition.y == y)
            {
                // Dtto friend cell
                await cell.ShowDttoFriend();
            }
            else
            {
                cell.HideDttoFriend();
                ApplySpriteRendererVisual(cell.normalTile, GetCellSprite_Default(x, y, value), GetCellColor_Default(x, y, value));
            }
        }

        /// <summary>
        /// Unlike SetCellSprite_Default, the tile is repainted before the friend check, so the
        /// friend's cell also gets its cleared look while the friend animates toward the score.
        /// </summary>
        private async UniTask ClearCellSprite(Cell cell, int x, int y, int value)
        {
            ApplySpriteRendererVisual(cell.normalTile, GetCellSprite_Default(x, y, value), GetCellColor_Default(x, y, value));

            if (dttoFriendPosition.x == x && dttoFriendPosition.y == y)
            {
                // Dtto friend cell
                await cell.AnimatingDttoFriendToScore();
            }
            else
            {
                cell.HideDttoFriend();
            }
        }

        /// <summary>
        /// Filled cells (value &gt; 0) use spFill. Empty cells use spDefaultDark or spDefaultLight
        /// depending on which 3×3 block they sit in. A negative value falls through to the light
        /// sprite.
        /// </summary>
        private Sprite GetCellSprite_Default(int x, int y, int value)
        {
            Sprite cellSprite = spDefaultLight;

            if (value == 0)
            {
                // Together the two tests mean exactly one of x and y lies in 3..5. So (4, 1) is
                // dark, while (4, 4) and (0, 0) are light: the four edge-middle blocks are dark,
                // and the corner and centre blocks light.
                if ((x > 2 && x < 6) || (y > 2 && y < 6))
                {
                    if (x <= 2 || x >= 6 || y <= 2 || y >= 6)
                    {
                        cellSprite = spDefaultDark;
                    }
                }
            }
            else if (value > 0)
            {
                cellSprite = spFill;
            }

            return cellSprite;
        }

        /// <summary>
        /// Uses the same rules as GetCellSprite_Default, so every empty or filled cell gets a
        /// matching sprite and tint pair.
        /// </summary>
        private Color GetCellColor_Default(int x, int y, int value)
        {
            Color cellColor = defaultLightColor;

            if (value == 0)
            {
                if ((x > 2 && x < 6) || (y > 2 && y < 6))
                {
                    if (x <= 2 || x >= 6 || y <= 2 || y >= 6)
                    {
                        cellColor = defaultDarkColor;
                    }
                }
            }
            else if (value > 0)
            {
                cellColor = fillColor;
            }

            return cellColor;
        }

        
        /// <summary>
        /// Changes only the tile's look; none of the matrices are touched.
        /// </summary>
        private void SetCellSprite_Shadow(Cell cell)
        {
            ApplySpriteRendererVisual(cell.normalTile, spShadow, shadowColor);
        }

        /// <summary>
        /// Repaints every cell, indexing [c, r]. Cells with matrixHL 1 get the highlight look and
        /// the rest their default look. Because ShowDttoFriend is awaited inside the loop, cells
        /// after the friend's cell are painted only once it has been shown.
        /// </summary>
        private async UniTask SetCellSprite_Highlight_All()
        {
            for (var r = 0; r < size.x; r++)
            {
                for (var c = 0; c < size.y; c++)
                {
                    var cell = boardCells[c, r];
                    if (dttoFriendPosition.x == c && dttoFriendPosition.y == r)
                    {
                        // Dtto friend cell
                        await cell.ShowDttoFriend();
                    }
                    else
                    {
                        cell.HideDttoFriend();
                        Sprite sprite = matrixHL[c, r] == 1 ? spHighlight : GetCellSprite_Default(c, r, matrix[c, r]);
                        Color color = matrixHL[c, r] == 1 ? highlightColor : GetCellColor_Default(c, r, matrix[c, r]);
                        ApplySpriteRendererVisual(boardCells[c, r].normalTile, sprite, color);
                    }
                }
            }
        }

        /// <summary>
        /// Copies only red, green and blue into the renderer's colour, keeping its current alpha. A
        /// null renderer is ignored.
        /// </summary>
        private static void ApplySpriteRendererVisual(SpriteRenderer renderer, Sprite sprite, Color color)
        {
            if (renderer == null)
            {
                return;
            }

            renderer.sprite = sprite;
            var rendererColor = renderer.color;
            rendererColor.r = color.r;
            rendererColor.g = color.g;
            rendererColor.b = color.b;
            renderer.color = rendererColor;
        }

        /// <summary>
        /// Places a dragged shape for good. It fails without changing matrix if the game is over,
        /// or if any filled entry of the shape lands outside the board or on a filled cell.
        /// </summary>
        internal bool FillShape(GameObject baseObj, ShapeInfo.ShapeSt shapeSt)
        {
            if (gameOver)
            {
                return false;
            }

            ResetMatrixWithShadowAndHighlight();

            List<Vector2Int> filledCordinateList = new();
            // The shape's centre relative to the panel becomes the board cell that the shape's [0,
            // 0] entry covers.
            Vector2 centerPosi = baseObj.GetComponent<Shape>().GetShapeCenterFixedPosition() - boardPanel.transform.position;
            Vector2Int cellCordinate = CalculateCellShadowCordinate(centerPosi, boardPanel.transform.localScale.x);

            // All rows in the shape
            for (var index_r = 0; index_r < shapeSt.Rows.Length; index_r++)
            {
                // All columns in the current row
                for (var index_c = 0; index_c < shapeSt.Rows[index_r].Columns.Length; index_c++)
                {
                    if (shapeSt.Rows[index_r].Columns[index_c] == 1)
                    {
                        // For example, anchor (2, 3) with shape entry [1, 0] gives cell (3, 3).
                        Vector2Int filledCordinate = cellCordinate + new Vector2Int(index_r, index_c);
                        // The bounds test must come first, since IsEmptyCell indexes matrix
                        // without checking bounds.
                        if (IsInsideOfBoard(filledCordinate) && IsEmptyCell(filledCordinate))
                        {
                            filledCordinateList.Add(filledCordinate);
                        }
                        else
                        {
                            // Can not fill the shape, because there is collision!!
                            filledCordinateList.Clear();
                            // All or nothing: nothing has been written to matrix yet, so clearing
                            // the shadows restores the plain board.
                            ClearShadows();
                            return false;
                        }
                    }
                }
            }

            // fill the cells
            AddScore(null, filledCordinateList.Count).Forget();
            // The AddScore call above awards one point per placed cell. Its combo is 0, so no
            // floating text is made and its null transform is never used; it runs without being
            // awaited.
            foreach (Vector2Int filledCordinate in filledCordinateList)
            {
                // The cell is marked filled before repainting, so the fill sprite is chosen.
                matrix[filledCordinate.x, filledCordinate.y] = 1;
                SetCellSprite_Default(boardCells[filledCordinate.x, filledCordinate.y], filledCordinate.x, filledCordinate.y, matrix[filledCordinate.x, filledCordinate.y]).Forget();
            }

            filledCordinateList.Clear();

            // check the matching
            MatchCheckingTask().Forget();

            // Returns true while match checking is still running; IsMatching tells when it has
            // finished.
            return true;
        }

        /// <summary>
        /// Marks in matrixHL every cell of each row, column or 3×3 square that would be full with
        /// the shadow included. It then repaints the whole board. The counts are not used here.
        /// </summary>
        private async UniTask HighlightMatches()
        {
            (List<Vector2Int> columnMatches, int columnCount) = GetColumnMatchListHighlight();
            (List<Vector2Int> rowMatches, int rowCount) = GetRowMatchListHighlight();
            (List<Vector2Int> squareMatches, int squareCount) = GetSquareMatchListHighlight();
            if (columnMatches.Count > 0)
            {
                foreach (var cord in columnMatches)
                {
                    matrixHL[cord.x, cord.y] = 1;
                }
            }
            if (rowMatches.Count > 0)
            {
                foreach (var cord in rowMatches)
                {
                    matrixHL[cord.x, cord.y] = 1;
                }
            }
            if (squareMatches.Count > 0)
            {
                foreach (var cord in squareMatches)
                {
                    matrixHL[cord.x, cord.y] = 1;
                }
            }
            await SetCellSprite_Highlight_All();
            return;
        }

        /// <summary>
        /// Column c is complete when all size.y entries [r, c] are positive in matrixWithShadow.
        /// Each complete column adds its cells to the list and 1 to the count.
        /// </summary>
        private (List<Vector2Int>, int) GetColumnMatchListHighlight()
        {
            int count = 0;
            List<Vector2Int> columnMatchs = new List<Vector2Int>();
            List<Vector2Int> tempColumn = new List<Vector2Int>();
            for (var c = 0; c < size.x; c++)
            {
                tempColumn.Clear();
                for (var r = 0; r < size.y; r++)
                {
                    if (matrixWithShadow[r, c] > 0)
                    {
                        tempColumn.Add(new Vector2Int(r, c));
                    }
                }

                // Checking matches
                if (tempColumn.Count == size.y)
                {
                    columnMatchs.AddRange(tempColumn);
                    count++;
                }
            }
            return (columnMatchs, count);
        }
        /// <summary>
        /// Row r is complete when all of its entries [r, c] are positive. It is counted against
        /// size.x, the row loop's own bound.
        /// </summary>
        private (List<Vector2Int>, int) GetRowMatchListHighlight()
        {
            int count = 0;
            List<Vector2Int> rowMatchs = new List<Vector2Int>();
            List<Vector2Int> tempRow = new List<Vector2Int>();
            for (var r = 0; r < size.x; r++)
            {
                tempRow.Clear();
                for (var c = 0; c < size.y; c++)
                {
                    if (matrixWithShadow[r, c] > 0)
                    {
                        tempRow.Add(new Vector2Int(r, c));
                    }
                }

                // Checking matches
                if (tempRow.Count == size.x)
                {
                    rowMatchs.AddRange(tempRow);
                    count++;
                }
            }
            return (rowMatchs, count);
        }
        /// <summary>
        /// Splits the first nine rows and columns into nine fixed 3×3 squares and reports those
        /// whose nine cells are all positive. A cell in several complete groups appears in each
        /// group's list.
        /// </summary>
        private (List<Vector2Int>, int) GetSquareMatchListHighlight()
        {
            int count = 0;
            List<Vector2Int> squareMatchs = new List<Vector2Int>();
            List<Vector2Int> tempSquare = new List<Vector2Int>();

            Vector2Int squareSize = new Vector2Int(3, 3);
            Vector2Int squareCount = new Vector2Int(3, 3);        // 3*3 square's numbers
            for (var c = 0; c < squareCount.x; c++)
            {
                for (var r = 0; r < squareCount.y; r++)
                {
                    tempSquare.Clear();
                    for (var indexR = r * squareSize.x; indexR < (r + 1) * squareSize.x ; indexR++)
                    {
                        for (var indexC = c * squareSize.y; indexC < (c + 1) * squareSize.y; indexC++)
                        {
                            if (matrixWithShadow[indexC, indexR] > 0)
                            {
                                tempSquare.Add(new Vector2Int(indexC, indexR));
                            }
                        }
                    }

                    // Checking matches
                    if (tempSquare.Count == squareSize.x * squareSize.y)
                    {
                        squareMatchs.AddRange(tempSquare);
                        count++;
                    }
                }
            }

            return (squareMatchs, count);
        }

        /// <summary>
        /// Finds complete columns, rows and squares in matrix, scores them, waits for the animated
        /// clear, and then drops the friend marker if the friend's cell was cleared.
        /// </summary>
        private async UniTask MatchChecking()
        {
            (List<Vector2Int> columnMatches, int columnCount) = GetColumnMatchList();
            (List<Vector2Int> rowMatches, int rowCount) = GetRowMatchList();
            (List<Vector2Int> squareMatches, int squareMatchCount) = GetSquareMatchList();
            // When there is no friend, dttoFriendPosition is (-1, -1), which no list contains, so
            // there is no bonus.
            bool dttoFriend = columnMatches.Contains(dttoFriendPosition) || rowMatches.Contains(dttoFriendPosition) || squareMatches.Contains(dttoFriendPosition);

            // Calculate score
            int combo = columnCount + rowCount + squareMatchCount;
            int comboCount = combo + (dttoFriend ? 1 : 0);
            // The friend adds one doubling without adding to combo. One row gives 9 × 1 × 2 = 18.
            // A row and a column that include the friend give 9 × 2 × 2³ = 144. No matches give 0.
            int comboScore = Mathf.FloorToInt(9 * combo * Mathf.Pow(2, comboCount));

            // Runs even with nothing to clear, so the game-over check happens after every
            // placement.
            await ClearMatches_Auto(columnMatches, rowMatches, squareMatches, combo, comboScore);

            // Resetting to (-1, -1) is what lets SpawnDttoFriendIfNeeded pick a new cell.
            if (dttoFriend)
            {
                dttoFriendPosition = new Vector2Int(-1, -1);
            }

            return;
        }

        // Clear matched cells after set highlight
        private async UniTask ClearMatches_Auto(List<Vector2Int> columnMatches, List<Vector2Int> rowMatches, List<Vector2Int> squareMatches, int combo, int comboScore)
        {
            // Pauses briefly, then clears the listed cells one per frame in column, row, square
            // order. It scores the combo and finally checks for game over.
            await UniTask.Delay(TimeSpan.FromMilliseconds(200));

            bool hasMatches = columnMatches.Count > 0 || rowMatches.Count > 0 || squareMatches.Count > 0;
            // The sound starts only when something is cleared. It is awaited at the end, so the
            // method does not finish before the sound task.
            UniTask sfxTask = hasMatches
                ? SoundManager.Instance.PlaySound("消方塊的COMBO音效", true, 1f)
                : UniTask.CompletedTask;
            // The floating score text appears at the last cleared cell, or on the panel when
            // nothing was cleared.
            Transform textFxTransform = boardPanel;
            if (columnMatches.Count > 0)
            {
                for (int i = 0; i < columnMatches.Count; i++)
                {
                    int x = columnMatches[i].x;
                    int y = columnMatches[i].y;
                    // A cell in both a full row and a full column is listed twice. The first pass
                    // takes it to 0, and the clamp keeps the second pass at 0.
                    matrix[x, y] = matrix[x, y] > 0 ? matrix[x, y] - 1 : 0;
                    ClearCellSprite(boardCells[x, y], x, y, matrix[x, y]).Forget();
                    GfxCreate_BlockCrear(boardCells[x, y].transform);
                    textFxTransform = boardCells[x, y].transform;
                    // Waiting one frame per cell makes the clear run as a visible sweep.
                    await UniTask.DelayFrame(1);
                }
            }
            if (rowMatches.Count > 0)
            {
                for (int i = 0; i < rowMatches.Count; i++)
                {
                    int x = rowMatches[i].x;
                    int y = rowMatches[i].y;
                    matrix[x, y] = matrix[x, y] > 0 ? matrix[x, y] - 1 : 0;
                    ClearCellSprite(boardCells[x, y], x, y, matrix[x, y]).Forget();
                    GfxCreate_BlockCrear(boardCells[x, y].transform);
                    textFxTransform = boardCells[x, y].transform;
                    await UniTask.DelayFrame(1);
                }
            }
            if (squareMatches.Count > 0)
            {
                for (int i = 0; i < squareMatches.Count; i++)
                {
                    int x = squareMatches[i].x;
                    int y = squareMatches[i].y;
                    matrix[x, y] = matrix[x, y] > 0 ? matrix[x, y] - 1 : 0;
                    ClearCellSprite(boardCells[x, y], x, y, matrix[x, y]).Forget();
                    GfxCreate_BlockCrear(boardCells[x, y].transform);
                    textFxTransform = boardCells[x, y].transform;
                    await UniTask.DelayFrame(1);
                }
            }

            // The floating text appears only when combo > 0, and the score field changes only
            // after the HUD animation.
            await AddScore(textFxTransform, comboScore, combo);
            await sfxTask;

            GameOverCheck();

            return;
        }

        private void GfxCreate_BlockCrear(Transform parent)
        {
            Instantiate(GfxBlockCrearPrefab, parent);
        }

        /// <summary>
        /// Same test as GetColumnMatchListHighlight, but on the committed matrix. For example, a
        /// full column 4 on a 9×9 board yields nine coordinates and count 1.
        /// </summary>
        private (List<Vector2Int>, int) GetColumnMatchList()
        {
            int count = 0;
            List<Vector2Int> columnMatchs = new List<Vector2Int>();
            List<Vector2Int> tempColumn = new List<Vector2Int>();
            for (var c = 0; c < size.x; c++)
            {
                tempColumn.Clear();
                for (var r = 0; r < size.y; r++)
                {
                    if (matrix[r, c] > 0)
                    {
                        tempColumn.Add(new Vector2Int(r, c));
                    }
                }

                // Checking matches
                if (tempColumn.Count == size.y)
                {
                    columnMatchs.AddRange(tempColumn);
                    count++;
                }
            }
            return (columnMatchs, count);
        }

        /// <summary>
        /// Same test as GetRowMatchListHighlight, run on matrix.
        /// </summary>
        private (List<Vector2Int>, int) GetRowMatchList()
        {
            int count = 0;
            List<Vector2Int> rowMatchs = new List<Vector2Int>();
            List<Vector2Int> tempRow = new List<Vector2Int>();
            for (var r = 0; r < size.x; r++)
            {
                tempRow.Clear();
                for (var c = 0; c < size.y; c++)
                {
                    if (matrix[r, c] > 0)
                    {
                        tempRow.Add(new Vector2Int(r, c));
                    }
                }

                // Checking matches
                if (tempRow.Count == size.x)
                {
                    rowMatchs.AddRange(tempRow);
                    count++;
                }
            }
            return (rowMatchs, count);
        }

        /// <summary>
        /// Same nine 3×3 squares as GetSquareMatchListHighlight, run on matrix and visited in a
        /// different order.
        /// </summary>
        private (List<Vector2Int>, int) GetSquareMatchList()
        {
            int count = 0;
            List<Vector2Int> squareMatchs = new List<Vector2Int>();
            List<Vector2Int> tempSquare = new List<Vector2Int>();

            Vector2Int squareSize = new Vector2Int(3, 3);
            Vector2Int squareCount = new Vector2Int(3, 3);        // 3*3 square's numbers
            for (var r = 0; r < squareCount.x; r++)
            {
                for (var c = 0; c < squareCount.y; c++)
                {
                    tempSquare.Clear();
                    for (var indexR = r * squareSize.x; indexR < (r + 1) * squareSize.x; indexR++)
                    {
                        for (var indexC = c * squareSize.y; indexC < (c + 1) * squareSize.y; indexC++)
                        {
                            if (matrix[indexC, indexR] > 0)
                            {
                                tempSquare.Add(new Vector2Int(indexC, indexR));
                            }
                        }
                    }

                    // Checking matches
                    if (tempSquare.Count == squareSize.x * squareSize.y)
                    {
                        squareMatchs.AddRange(tempSquare);
                        count++;
                    }
                }
            }

            return (squareMatchs, count);
        }

        /// <summary>
        /// Paints 3 to 49 shadow sprites, since Random.Range with ints excludes its maximum.
        /// Positions are in 0..8 and may repeat. Only the look changes; no matrix is touched.
        /// </summary>
        internal void CastRandomShadows()
        {
            ClearShadows();

            int pureShadowCount = UnityEngine.Random.Range(3, 50);
            for (int index = 0; index < pureShadowCount; index++)
            {
                int indexR = UnityEngine.Random.Range(0, 9);
                int indexC = UnityEngine.Random.Range(0, 9);
                CastShadowOnCell(indexR, indexC);
            }
        }

        private void CastShadowOnCell(int rowNo, int colNo)
        {
            SetCellSprite_Shadow(boardCells[rowNo, colNo]);
            return;
        }

        /// <summary>
        /// Resets the preview matrices and repaints every cell in its default look, dropping any
        /// shadow or highlight.
        /// </summary>
        public void ClearShadows()
        {
            ResetMatrixWithShadowAndHighlight();

            for (var r = 0; r < size.x; r++)
            {
                for (var c = 0; c < size.y; c++)
                {
                    SetCellSprite_Default(boardCells[r, c], r, c, matrix[r, c]).Forget();
                }
            }
        }

        /// <summary>
        /// Copying matrix into matrixWithShadow drops the previous preview before a new one is
        /// added.
        /// </summary>
        private void ResetMatrixWithShadowAndHighlight()
        {
            for (var r = 0; r < size.x; r++)
            {
                for (var c = 0; c < size.y; c++)
                {
                    matrixWithShadow[r, c] = matrix[r, c];
                    matrixHL[r, c] = 0;
                }
            }
        }

        /// <summary>
        /// Previews a dragged shape. If every filled entry fits on empty cells, their cells show
        /// the shadow sprite, and lines or squares the drop would complete are highlighted.
        /// Otherwise no preview is shown. blockList is not read.
        /// </summary>
        internal async UniTask CastShapeShadows(GameObject baseObj, List<GameObject> blockList, ShapeInfo.ShapeSt shapeSt)
        {
            if (gameOver)
            {
                return;
            }

            ResetMatrixWithShadowAndHighlight();

            List<Vector2Int> CordinateList = new List<Vector2Int>();
            Vector2 centerPosi = baseObj.GetComponent<Shape>().GetShapeCenterFixedPosition() - boardPanel.transform.position;
            Vector2Int shadowCordinate = CalculateCellShadowCordinate(centerPosi, boardPanel.transform.localScale.x);

            // All rows in the shape
            for (var index_r = 0; index_r < shapeSt.Rows.Length; index_r++)
            {
                // All columns in the current row
                for (var index_c = 0; index_c < shapeSt.Rows[index_r].Columns.Length; index_c++)
                {
                    if (shapeSt.Rows[index_r].Columns[index_c] == 1)
                    {
                        Vector2Int cordinate = shadowCordinate + new Vector2Int(index_r, index_c);
                        if (IsInsideOfBoard(cordinate) && IsEmptyCell(cordinate))
                        {
                            CordinateList.Add(cordinate);
                        }
                        else
                        {
                            // Can not spawn shadow, because there is already taken!!
                            CordinateList.Clear();
                            // A single blocked or off-board cell removes the whole preview rather
                            // than showing part of it.
                            ClearShadows();
                            return;
                        }
                    }
                }
            }

            // Clears the preview from the previous drag position before the new one is marked.
            ClearShadows();
            // Spawn shadows
            foreach (Vector2Int cordinate in CordinateList)
            {
                matrixWithShadow[cordinate.x, cordinate.y] = 1;
            }

            // Highlighting repaints every cell, so the shadow sprites are painted afterwards; in
            // the other order the shadows would be overwritten.
            await HighlightMatches();

            foreach (Vector2Int cordinate in CordinateList)
            {
                CastShadowOnCell(cordinate.x, cordinate.y);
            }

            CordinateList.Clear();
        }

        /// <summary>
        /// Returns [row from y, column from x], the same order CreateBoardCell uses, so shape
        /// offsets can be added to it directly.
        /// </summary>
        private Vector2Int CalculateCellShadowCordinate(Vector2 d, float scale = 1)
        {
            d += new Vector2(gridSize * 0.5f, gridSize * 0.5f);
            // Adding half a cell before flooring snaps to the nearest cell.
            // For example, with gridSize 1 and scale 1, d = (2.4, 0.6) becomes (2.9, 1.1), which
            // gives row 1, col 2, and d = (0, -0.7) gives row -1, off the board. Dividing by scale
            // undoes the panel's scale.
            int row = Mathf.FloorToInt((d.y * (1f / scale)) / gridSize);
            int col = Mathf.FloorToInt((d.x * (1f / scale)) / gridSize);
            return new Vector2Int(row, col);
        }

        /// <summary>
        /// Indexes matrix without bounds checks, so callers test IsInsideOfBoard first.
        /// </summary>
        private bool IsEmptyCell(Vector2Int cordinate) => matrix[cordinate.x, cordinate.y] == 0;
        /// <summary>
        /// Valid rows are 0..size.x - 1 and valid columns 0..size.y - 1.
        /// </summary>
        private bool IsInsideOfBoard(Vector2Int c) => c.x >= 0 && c.x < size.x && c.y >= 0 && c.y < size.y;
        private bool IsInsideOfBoard(int rowNo, int colNo) => rowNo >= 0 && rowNo < size.x && colNo >= 0 && colNo < size.y;

        /// <summary>
        /// The game ends only when at least one object tagged Shape exists and none of them reports
        /// that it fits. With no such objects it does not end. The return value is the current
        /// flag.
        /// </summary>
        internal bool GameOverCheck()
        {
            if (!gameOver)
            {
                int shapeCount = 0;
                int canFitCount = 0;

                GameObject[] allShapes = GameObject.FindGameObjectsWithTag("Shape");
                foreach (GameObject shape in allShapes)
                {
                    bool fittingRes = shape.GetComponent<Shape>().CheckFitting();
                    shapeCount++;
                    canFitCount = fittingRes ? canFitCount + 1 : canFitCount;
                }

                if (shapeCount > 0 && canFitCount == 0)
                {
                    GameOver();
                }
            }

            return gameOver;
        }

        /// <summary>
        /// Sets the flag before showing the UI, so the board stops accepting shapes and previews
        /// right away.
        /// </summary>
        private void GameOver()
        {
            gameOver = true;
            GameHUD.Instance.ShowGameOverUI(score, false);
        }

        /// <summary>
        /// Tries every anchor row by row and stops at the first one where the shape fits. Anchors
        /// that push the shape past the edge simply fail.
        /// </summary>
        internal bool CanFitShapeOnBoard(ShapeInfo.ShapeSt shapeSt)
        {
            bool canFit = false;
            for (var indexR = 0; indexR < size.x && canFit == false; indexR++)
            {
                for (var indexC = 0; indexC < size.y && canFit == false; indexC++)
                {
                    canFit = CanFitShapeAt(shapeSt, new Vector2Int(indexR, indexC));
                }
            }

            return canFit;
        }

        /// <summary>
        /// Uses the same tests as FillShape but changes nothing. It is true when every filled entry
        /// lands on an empty in-board cell, so a shape with no filled entries fits anywhere.
        /// </summary>
        internal bool CanFitShapeAt(ShapeInfo.ShapeSt shapeSt, Vector2Int atCordinate)
        {
            List<Vector2Int> cordinateList = new List<Vector2Int>();
            // All rows in the shape
            for (var index_r = 0; index_r < shapeSt.Rows.Length; index_r++)
            {
                // All columns in the current row
                for (var index_c = 0; index_c < shapeSt.Rows[index_r].Columns.Length; index_c++)
                {
                    if (shapeSt.Rows[index_r].Columns[index_c] == 1)
                    {
                        Vector2Int cordinate = atCordinate + new Vector2Int(index_r, index_c);
                        if (IsInsideOfBoard(cordinate) && IsEmptyCell(cordinate))
                        {
                            cordinateList.Add(cordinate);
                        }
                        else
                        {
                            // currentpiece row x column는 넘지 않음!(칸 밖으로 튐)
                            // 굳이 저 칸에 놓을 필요도 없으니
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// When combo &gt; 0, it waits for the floating text first. The HUD animation lasts value /
        /// 100 seconds, clamped to 0..2: 18 points take 0.18 s, and 250 points take 2 s.
        /// </summary>
        private async UniTask AddScore(Transform textFxTransform, int value, int combo = 0)
        {
            if (combo > 0)
            {
                await TextFxCreate_Score(textFxTransform, value, combo);
            }
            float addScoreDuration = Mathf.Clamp(value / 100f, 0f, 2f);
            // The new total is taken from score at call time and stored only after the HUD call
            // completes.
            int newScore = score + value;
            await GameHUD.Instance.SetScoreUI(newScore, addScoreDuration);
            score = newScore;

        }

        /// <summary>
        /// The floating text lives only as long as its animation and is destroyed afterwards.
        /// </summary>
        private async UniTask TextFxCreate_Score(Transform textFxTransform, int score, int combo)
        {
            GameObject go = Instantiate(TextFxNormalPrefab, textFxTransform);
            await go.GetComponent<ScoreFloatingText>().NormalFloating(score, combo);
            Destroy(go);
        }

        /// <summary>
        /// Returns the stored total, which may lag the HUD while an AddScore is running.
        /// </summary>
        public int GetScore()
        {
            return score;
        }

        // ===========================================================================
        // Functions for matching check
        // ===========================================================================

        public async UniTask MatchCheckingTask()
        {
            // The friend is placed after MatchChecking, because MatchChecking is what resets its
            // position when it gets cleared.
            IsMatching = true;
            await MatchChecking();
            SpawnDttoFriendIfNeeded();
            IsMatching = false;
        }

        /// <summary>
        /// Only the (-1, -1) state counts as missing. In that case a random filled cell becomes the
        /// friend's position.
        /// </summary>
        private void SpawnDttoFriendIfNeeded()
        {
            // Spawn a new "friend" if the existing one disappears
            if (dttoFriendPosition.x < 0 && dttoFriendPosition.y < 0)
            {
                List<Vector2Int> filledPositions = new List<Vector2Int>();
                for (var r = 0; r < size.x; r++)
                {
                    for (var c = 0; c < size.y; c++)
                    {
                        if (matrix[r, c] > 0)
                        {
                            filledPositions.Add(new Vector2Int(r, c));
                        }
                    }
                }

                // With no filled cells, the position stays (-1, -1) and no friend is shown.
                if (filledPositions.Count == 0)
                {
                    return;
                }

                int randomIndex = UnityEngine.Random.Range(0, filledPositions.Count);
                dttoFriendPosition = filledPositions[randomIndex];
            }

            // Runs on every call, so an existing friend is shown again at its current cell.
            boardCells[dttoFriendPosition.x, dttoFriendPosition.y].ShowDttoFriend().Forget();
        }


        // ===========================================================================

    }
}
