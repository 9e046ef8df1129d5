// The rules the jobs rest on, run in-process on the engine stand-in with the player's scene and
// prefab builders. The game's singletons are process-wide, so these never run in parallel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VALVIREX;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>
    /// Tests in this collection run with no other collection in parallel, since the game's
    /// singletons are shared across the process. They also share the EnginePrefs fixture, which
    /// removes the prefs file afterwards.
    /// </summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection : ICollectionFixture<EnginePrefs>
    {
    }

    // This process's PlayerPrefs file, removed at the end.
    public sealed class EnginePrefs : IDisposable
    {
        /// <summary>
        /// Static, so Stage can point the engine at the file without a fixture instance. The random
        /// name keeps separate test processes apart.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Path.GetTempPath(), $"game-tests-{Guid.NewGuid():N}.json");

        /// <summary>
        /// File.Delete does nothing when the file is already gone.
        /// </summary>
        public void Dispose() => File.Delete(FilePath);
    }

    static class Stage
    {
        /// <summary>
        /// Scenes.RegisterAll runs on the first Boot only; later boots in the same process skip it.
        /// </summary>
        static bool registered;

        /// <summary>
        /// Every test calls Boot. The prefs variable is set before Engine.Initialize, so the engine
        /// reads this process's file. A SoundManager is created only when none exists, so repeated
        /// boots never stack a second one.
        /// </summary>
        public static void Boot()
        {
            Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", EnginePrefs.FilePath);
            Engine.Initialize();
            // As at the game's boot, the data holders exist before any scene.
            DataManager.Instance.InitializeRuntimeData();
            if (!registered)
            {
                Scenes.RegisterAll();
                registered = true;
            }
            if (Object.FindObjectOfType<SoundManager>() == null)
            {
                Await(AssetLoader.Instance.InstantiateAsync<SoundManager>("SoundManager"));
            }
        }

        // A fresh install: PlayerPrefs read again from a file that does not exist yet.
        public static void FreshPrefs()
        {
            Boot();
            // The file is deleted, then PlayerPrefs' non-public static Load runs through
            // reflection, so the in-memory prefs are re-read from a missing file.
            File.Delete(EnginePrefs.FilePath);
            typeof(PlayerPrefs).GetMethod("Load", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        public static void Seconds(float seconds)
        {
            // Runs seconds / FrameTime frames, rounded to the nearest whole count; a duration
            // under half a frame runs none.
            for (var i = (int)Math.Round(seconds / Engine.FrameTime); i > 0; i--)
            {
                Engine.RunFrame();
            }
        }

        public static void Until(Func<bool> done)
        {
            // The condition is checked before each frame. After 3600 frames without it, the test
            // fails.
            for (var i = 0; !done(); i++)
            {
                Assert.True(i < 3600, "the game never got there");
                Engine.RunFrame();
            }
        }

        public static void Await(UniTask task) => Until(() => task.AsTask().IsCompleted);

        public static T Await<T>(UniTask<T> task)
        {
            // Converted to a Task once, then frames run until it completes. Result rethrows a
            // fault wrapped in an AggregateException.
            var t = task.AsTask();
            Until(() => t.IsCompleted);
            return t.Result;
        }

        public static void Load(string scene)
        {
            Await(AssetLoader.Instance.LoadSceneAsync(scene));
            // Runs one more frame after the load task completes, before the test looks at the
            // scene.
            Engine.RunFrame();
        }

        // lvlGame with its first three shapes dealt.
        public static BoardManager Game()
        {
            Boot();
            Load("lvlGame");
            // The game is ready for tests once three shapes are dealt and dealing has stopped.
            Until(() => ShapeManager.Instance.shapeCounter == 3 && !ShapeManager.Instance.IsCreatingShapes);
            return BoardManager.Instance;
        }

        /// <summary>
        /// Pass a Type to call a static method, or an instance otherwise. Methods are found by name
        /// across public and non-public, instance and static members; GetMethod throws
        /// AmbiguousMatchException for an overloaded name.
        /// </summary>
        public static object Call(object target, string method, params object[] args) =>
            (target as Type ?? target.GetType()).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(target is Type ? null : target, args);

        /// <summary>
        /// Rows are given top-down but stored bottom-up, so Rows[0] is the bottom row. For example,
        /// Shape("###", ".#.") stores [0,1,0] then [1,1,1], and is named "###/.#.".
        /// </summary>
        public static ShapeInfo.ShapeSt Shape(params string[] rowsTopDown) => new ShapeInfo.ShapeSt
        {
            name = string.Join("/", rowsTopDown),
            Rows = rowsTopDown.Reverse().Select(r => new ShapeInfo.ShapeRow { Columns = r.Select(ch => ch == '#' ? 1 : 0).ToArray() }).ToArray(),
        };

        public static void Fill(BoardManager board, Func<int, int, bool> filled)
        {
            for (var r = 0; r < 9; r++)
            {
                for (var c = 0; c < 9; c++)
                {
                    // Overwrites all 81 cells, so nothing from the previous layout survives.
                    board.matrix[r, c] = filled(r, c) ? 1 : 0;
                }
            }
        }
    }

    [Collection("Engine")]
    public class RuleTests
    {
        [Fact]
        public void UIManager_OrdersVisibleUIsByLayerThenRecency()
        {
            Stage.Boot();
            Stage.Load("lvlTitle");
            var ui = UIManager.Instance;
            var canvas = GameObject.Find("Canvas").transform;
            // The canvas is the parent that global UIs are created under, as the assertion on
            // message's parent checks next.
            ui.Initialize(canvas);
            var title = Object.FindObjectOfType<TitleManager>(true);
            var ranking = Object.FindObjectOfType<RankingUI>(true);
            var message = Stage.Await(ui.LoadGlobalUIAsync<MessageUI>("Message"));
            var login = Stage.Await(ui.LoadGlobalUIAsync<LoginUI>("Login"));
            Assert.Same(canvas, message.transform.parent);

            // Popups first, the scene's HUD last: still HUD, panel, then popups oldest first.
            foreach (var shown in new ManagedUI[] { message, login, ranking, title })
            {
                // Shown in the order message, login, ranking, then title.
                Stage.Await(ui.ShowAsync(shown));
            }
            // Maps each UI to its sibling index under the canvas. First throws if a UI is not a
            // direct child.
            int[] Order(params ManagedUI[] uis) => uis.Select(u => Enumerable.Range(0, canvas.childCount).First(i => canvas.GetChild(i) == u.transform)).ToArray();
            Assert.Equal(new[] { 0, 1, 2, 3 }, Order(title, ranking, message, login));

            // Shown again, a popup goes over the other; a hidden one no longer counts.
            Stage.Await(ui.ShowAsync(message));
            // Showing message again moves it after login.
            Assert.Equal(new[] { 0, 1, 2, 3 }, Order(title, ranking, login, message));
            Stage.Await(ui.HideAsync(login));
            // With login hidden, message sits directly after ranking.
            Assert.Equal(new[] { 0, 1, 2 }, Order(title, ranking, message));
        }

        [Fact]
        public void UIManager_AMessageWithoutAButtonStaysUpAndAFailedOneReleasesItsCaller()
        {
            Stage.Boot();
            Stage.Load("lvlTitle");
            var ui = UIManager.Instance;
            ui.Initialize(GameObject.Find("Canvas").transform);

            // Without a button the message stays up; the next one takes its place and closes on a click.
            Stage.Await(ui.ShowMessageAsync("讀取中", false));
            // The call without a button has already completed while the message stays shown.
            var message = ui.Get<MessageUI>();
            Assert.True(message.gameObject.activeSelf && message.msgWindow.activeSelf);
            Assert.Equal(("讀取中", false), (message.txtMsg.text, message.btnMsg.gameObject.activeSelf));
            // The second message is not awaited. Within 0.1 s it replaces the text of the one
            // already up, and completes only when its button is clicked.
            var next = ui.ShowMessageAsync("完成").AsTask();
            Stage.Seconds(0.1f);
            Assert.Equal("完成", message.txtMsg.text);
            message.btnMsg.OnPointerClick(null);
            Stage.Until(() => next.IsCompleted);
            Assert.False(message.gameObject.activeSelf);

            // A message UI that fails to load releases its caller with the error; later ones still show.
            var prefabs = (System.Collections.IDictionary)typeof(Engine).GetField("prefabs", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The MessageUI is destroyed, and a frame is run, so the next show has to load the
            // prefab afresh. That prefab is then swapped for a bare GameObject with no MessageUI.
            // Engine's private prefabs dictionary is reached by reflection because only
            // registration is public.
            Object.Destroy(message.gameObject);
            Engine.RunFrame();
            prefabs.Remove("Message");
            Engine.RegisterPrefab("Message", () => new GameObject("Message"));
            var failed = ui.ShowMessageAsync("失敗").AsTask();
            Stage.Until(() => failed.IsCompleted);
            Assert.True(failed.IsFaulted);
            // The bare entry is removed before Scenes.RegisterAll, so the real Message prefab can
            // be registered again for the retry and for later tests.
            prefabs.Remove("Message");
            Scenes.RegisterAll();
            var shown = ui.ShowMessageAsync("再試").AsTask();
            Stage.Until(() => ui.Get<MessageUI>() != null && ui.Get<MessageUI>().msgWindow.activeSelf);
            ui.Get<MessageUI>().btnMsg.OnPointerClick(null);
            Stage.Until(() => shown.IsCompleted);
        }

        [Fact]
        public void LeaderBoardData_RanksByPositionEvenOnTies()
        {
            var data = new LeaderBoardData();
            var updates = 0;
            data.OnUpdated += () => updates++;
            // Two players share 500 and still get ranks 2 and 3; rank follows list position, not
            // score.
            data.SyncLeaderBoardPlayers(new[] { 900, 500, 500, 10 }.Select(s => new LeaderBoardPlayer { Score = s }).ToList());
            Assert.Equal(new[] { 1, 2, 3, 4 }, data.LeaderBoardPlayers.Select(p => p.rank));

            // A null list empties the ranking. Each of the two syncs fires OnUpdated once.
            data.SyncLeaderBoardPlayers(null);
            Assert.Empty(data.LeaderBoardPlayers);
            Assert.Equal(2, updates);
        }

        [Fact]
        public void PlayerDecorationData_NormalisesOwnedIdsAndFallsBackToTheDefault()
        {
            var data = new PlayerDecorationData();
            data.SetSnapshot(new PlayerDecorationSnapshotData
            {
                ownedBlockSkinIds = new[] { " block_mint ", "block_candy", "", null, "block_candy" },
                currentBlockSkinId = "block_mint",
                ownedBoardSkinIds = null,
                currentBoardSkinId = "board_night",
                ownedDttoFriendSkinIds = new[] { "dtto_friend_cat" },
                currentDttoFriendSkinId = " dtto_friend_cat",
            });
            // Owned ids are trimmed, with blank, null and duplicate ids dropped. The default id is
            // added, and the list is sorted.
            Assert.Equal(new[] { "block_candy", "block_mint", "default_block" }, data.OwnedBlockSkinIds);
            Assert.Equal("block_mint", data.CurrentBlockSkinId);
            Assert.Equal(new[] { "default_board" }, data.OwnedBoardSkinIds);
            // The current id must be one of the owned ids. board_night is not owned, so the
            // default is used.
            Assert.Equal("default_board", data.CurrentBoardSkinId);
            Assert.Equal(new[] { "default_dtto_friend", "dtto_friend_cat" }, data.OwnedDttoFriendSkinIds);
            // The current id is not trimmed: " dtto_friend_cat" matches no owned id and falls back
            // to the default.
            Assert.Equal("default_dtto_friend", data.CurrentDttoFriendSkinId);

            data.SetSnapshot(null);
            // A null snapshot leaves only the defaults.
            Assert.Equal(new[] { "default_block" }, data.OwnedBlockSkinIds);
            Assert.Equal("default_block", data.CurrentBlockSkinId);
        }

        [Fact]
        public void LocalData_DefaultsAndNeedsBothIdAndCodeForAnAccount()
        {
            Stage.FreshPrefs();
            var local = new LocalData();
            Assert.True(local.MusicVolume);
            Assert.False(local.IsLaunch);
            Assert.Equal("", local.MemberId);
            Assert.False(local.HasAccount);

            local.MemberId = "10001";
            // An id without a transfer code is not an account.
            Assert.False(local.HasAccount);
            local.TransferCode = "ALPHA001";
            local.MusicVolume = false;
            local.Initialize();
            // A new instance reads the stored values back. It sees the account, the muted music
            // and, after Initialize, the launch flag.
            var again = new LocalData();
            Assert.True(again.HasAccount);
            Assert.False(again.MusicVolume);
            Assert.True(again.IsLaunch);
        }

        /// <summary>
        /// Builds a successful reply carrying the fields ApplyPlayerResponse reads. A null
        /// decoration stands for no owned skins.
        /// </summary>
        static HttpServerResponse PlayerReply(int memberId, string code, bool music, object decoration) => new HttpServerResponse
        {
            success = true,
            data = JObject.FromObject(new { memberId, transferCode = code, displayName = "名", musicVolume = music, paidCurrency = 1, freeCurrency = 2, decoration }),
        };

        [Fact]
        public void DataManager_PlayerReplyKeepsAStoredIdOnZeroAndAStoredCodeOnEmpty()
        {
            Stage.FreshPrefs();
            var data = DataManager.Instance;
            data.ApplyPlayerResponse(PlayerReply(42, "CODE42", false, new { ownedBlockSkinIds = new[] { "block_candy" }, currentBlockSkinId = "block_candy" }));
            Assert.Equal("42", data.LocalData.MemberId);
            Assert.Equal("CODE42", data.LocalData.TransferCode);
            Assert.False(data.LocalData.MusicVolume);
            Assert.Equal("block_candy", data.PlayerDecorationData.CurrentBlockSkinId);

            // A member id of 0 and an empty code keep the stored id and code, while PlayerData
            // takes the reply's values as they are. The null decoration resets the current block
            // skin to the default.
            data.ApplyPlayerResponse(PlayerReply(0, "", true, null));
            Assert.Equal("0", data.PlayerData.MemberId);
            Assert.Equal("42", data.LocalData.MemberId);
            Assert.Equal("CODE42", data.LocalData.TransferCode);
            Assert.True(data.LocalData.MusicVolume);
            Assert.Equal("default_block", data.PlayerDecorationData.CurrentBlockSkinId);

            // A reply without data throws, and the stored id is left as it was.
            Assert.Throws<InvalidOperationException>(() => data.ApplyPlayerResponse(new HttpServerResponse { success = true }));
            Assert.Equal("42", data.LocalData.MemberId);
        }

        [Fact]
        public void InputNameUI_CountsWideCharactersTwiceAndAllowsOnlyLettersDigitsAndCjk()
        {
            Stage.Boot();
            var ui = Stage.Await(AssetLoader.Instance.InstantiateAsync<InputNameUI>("InputName"));
            Stage.Await(ui.ShowAsync());
            const string Length = "暱稱長度需介於 2 到 12 個半形字元間";
            const string Symbols = "暱稱不得包含空白、特殊符號和 Emoji";

            string Confirm(Task<string> request, string name)
            {
                // Confirm types the name and clicks confirm. It then runs frames until either the
                // request completes or a message window shows. In the second case it returns the
                // message text after dismissing it and running 0.1 s more; message is looked up
                // again on each frame because the message UI may not exist at first.
                ui.inputName.text = name;
                ui.btnNameComfirm.OnPointerClick(null);
                var message = UIManager.Instance.Get<MessageUI>();
                Stage.Until(() => request.IsCompleted || (message = UIManager.Instance.Get<MessageUI>()) != null && message.msgWindow.activeInHierarchy);
                if (request.IsCompleted)
                {
                    return request.Result;
                }
                var text = message.txtMsg.text;
                message.btnMsg.OnPointerClick(null);
                Stage.Until(() => !message.msgWindow.activeInHierarchy);
                Stage.Seconds(0.1f);
                return text;
            }

            // One request stays pending through every rejected name and completes with the first
            // accepted one.
            var first = ui.RequestDisplayNameAsync().AsTask();
            Assert.Equal("暱稱不可為空白字元", Confirm(first, ""));
            // Letters and digits count 1 and CJK characters count 2, within a range of 2 to 12.
            // For example, "a" is 1 and fails, "明" is 2 and passes, six CJK characters make 12 and
            // pass, and seven make 14 and fail.
            Assert.Equal(Length, Confirm(first, "a"));
            Assert.Equal(Length, Confirm(first, "abcdefghijklm"));
            Assert.Equal(Length, Confirm(first, "一二三四五六七"));
            Assert.Equal(Symbols, Confirm(first, "a b"));
            Assert.Equal(Symbols, Confirm(first, "名字！"));
            Assert.Equal(Symbols, Confirm(first, "ab😀"));
            Assert.Equal("明", Confirm(first, "明"));

            Assert.Equal("一二三四五六", Confirm(ui.RequestDisplayNameAsync().AsTask(), "一二三四五六"));
            Assert.Equal("abcdefghijk9", Confirm(ui.RequestDisplayNameAsync().AsTask(), "abcdefghijk9"));
        }

        [Fact]
        public void BoardManager_MatchListsHoldFullRowsColumnsAndSquaresOnly()
        {
            var board = Stage.Game();
            // Row 1, column 7 and the square of rows 6-8, columns 0-2 full; row 4 one short.
            Stage.Fill(board, (r, c) => r == 1 || c == 7 || (r >= 6 && c <= 2) || (r == 4 && c < 8));

            // Each match method is private and returns the matched cells with a count. The cells
            // are compared as sets, so order and repeats do not matter.
            HashSet<Vector2Int> List(string method, int count)
            {
                // In this layout, row 4 lacks (4,8), and rows 6–8 are full only in columns 0–2 and
                // 7. The one full column is 7 and the one full square is rows 6–8, columns 0–2.
                var (cells, found) = ((List<Vector2Int>, int))Stage.Call(board, method);
                Assert.Equal(count, found);
                return cells.ToHashSet();
            }
            Assert.Equal(Enumerable.Range(0, 9).Select(c => new Vector2Int(1, c)).ToHashSet(), List("GetRowMatchList", 1));
            Assert.Equal(Enumerable.Range(0, 9).Select(r => new Vector2Int(r, 7)).ToHashSet(), List("GetColumnMatchList", 1));
            Assert.Equal(Enumerable.Range(0, 9).Select(i => new Vector2Int(6 + i / 3, i % 3)).ToHashSet(), List("GetSquareMatchList", 1));
        }

        [Fact]
        public void BoardManager_ComboScoreDoublesPerClearAndTheMarkerAddsOneDoubling()
        {
            var board = Stage.Game();
            // Starts from 0 so the score equals this check's gain. The placed-cell term of
            // Move.Gain is not part of this score.
            board.score = 0;

            // A row and a column with the marker in the row: 9 x 2 x 2^3.
            Stage.Fill(board, (r, c) => r == 1 || c == 7 || (r == 5 && c == 5));
            // Row 1 and column 7 are full, so Combo is 2. The marker at (1,3) is cleared, adding
            // one doubling: 9·2·2^(2+1) = 144.
            board.dttoFriendPosition = new Vector2Int(1, 3);
            Stage.Await(board.MatchCheckingTask());
            Assert.Equal(144, board.score);
            Assert.Equal("144", GameHUD.Instance.scoreText.text);
            Assert.Equal(0, board.matrix[1, 3] + board.matrix[8, 7]);
            Assert.Equal(1, board.matrix[5, 5]);
            // After the clear, the marker sits on (5,5), the only filled cell left.
            Assert.Equal(new Vector2Int(5, 5), board.dttoFriendPosition);

            // One row, the marker elsewhere: 9 x 1 x 2^1; nothing full: nothing.
            Stage.Fill(board, (r, c) => r == 0 || (r == 5 && c == 5));
            // Row 0 alone is full, and the marker at (5,5) stays, so the gain is 9·1·2¹ = 18,
            // taking the score from 144 to 162. The row is cleared by then, so the next check
            // finds nothing full and adds 0.
            Stage.Await(board.MatchCheckingTask());
            Assert.Equal(162, board.score);
            Stage.Await(board.MatchCheckingTask());
            Assert.Equal(162, board.score);
        }

        [Fact]
        public void BoardManager_FitsOnlyOnFreeCellsInsideTheBoardAndEndsWhenNoShapeFits()
        {
            var board = Stage.Game();
            var o2 = Stage.Shape("##", "##");
            // CanFitShapeAt is private. Positions are (row, column) of the shape's bottom-left
            // grid cell.
            bool FitsAt(ShapeInfo.ShapeSt shape, int r, int c) => (bool)Stage.Call(board, "CanFitShapeAt", shape, new Vector2Int(r, c));

            Stage.Fill(board, (r, c) => r == 0 && c == 0);
            // With (0,0) taken, a 2×2 fits at (0,1) and at (7,7), which reaches (8,8). At (8,8) it
            // would leave the board.
            Assert.False(FitsAt(o2, 0, 0));
            Assert.True(FitsAt(o2, 0, 1));
            Assert.True(FitsAt(o2, 7, 7));
            Assert.False(FitsAt(o2, 8, 8));
            // Only a shape's blocks count: the T's gap may sit on a taken cell.
            Assert.True(FitsAt(Stage.Shape("###", ".#."), 0, 0));

            // Every tray shape an O2 on a checkerboard: nothing fits, the game is over.
            foreach (var shape in GameObject.FindGameObjectsWithTag("Shape"))
            {
                // Every tray shape becomes a 2×2 block, so only a free 2×2 window can keep the
                // game going.
                shape.GetComponent<Shape>().shapeSt = o2;
            }
            // Cells with an even row+column are filled, except (7,7) and (8,8), which leaves one
            // free window at (7,7). Every 2×2 window holds a cell with an even sum, so filling
            // (8,8) leaves no window at all.
            Stage.Fill(board, (r, c) => (r + c) % 2 == 0 && !(r >= 7 && c >= 7));
            Assert.False((bool)Stage.Call(board, "GameOverCheck"));
            board.matrix[8, 8] = 1;
            board.score = 77;
            Assert.True((bool)Stage.Call(board, "GameOverCheck"));
            Assert.True(GameHUD.Instance.gameOverGroup.activeSelf);
            Assert.Equal("Your Score : 77", GameHUD.Instance.finalScoreText.text);
            // Even on a cleared board, the check keeps returning true once the game is over.
            Stage.Fill(board, (r, c) => false);
            Assert.True((bool)Stage.Call(board, "GameOverCheck"));
        }

        [Fact]
        public void Drag_ALetGoPieceHandsItsDragSoundBackOnlyOnce()
        {
            Stage.Game();
            // Drags are tried only after the HUD animation has finished.
            Stage.Until(() => !GameHUD.Instance.IsAnimatorPlaying);
            var tray = GameObject.FindGameObjectsWithTag("Shape");

            // The first piece is let go off the board and goes back to the tray.
            Input.mousePosition = new Vector3(100f, 100f, 0f);
            // Position (100, 100) puts the pointer off the board, so letting go sends the piece
            // back to the tray, which gets 1 s to finish.
            tray[0].SendMessage("OnMouseDrag");
            Engine.RunFrame();
            tray[0].SendMessage("OnMouseUp");
            Stage.Seconds(1f);

            // While the second is held, another let-go on the first stops neither the held one's
            // sound nor its own placing sound.
            tray[1].SendMessage("OnMouseDrag");
            // The first piece is let go a second time while the second piece is held. Both
            // asserted clips must still be playing 0.1 s later.
            Engine.RunFrame();
            tray[0].SendMessage("OnMouseUp");
            Stage.Seconds(0.1f);
            var playing = SoundManager.Instance.GetComponentsInChildren<AudioSource>().Where(s => s.isPlaying).Select(s => s.clip.name);
            Assert.Contains("方塊移動時", playing);
            Assert.Contains("放置方塊音效", playing);
        }

        [Fact]
        public void Catalog_VariantRatesAreWeightSharesOfTheValidVariants()
        {
            Stage.Boot();
            double[] Rates(string skinId) => PlayerDecorationCatalogService.GetPresentation(PlayerDecorationCategory.DttoFriendSkin, skinId)
                .VariantPreviews.Select(v => v.RatePercent).ToArray();
            // Rates are each weight's share of the valid total. An unknown skin id gets its own
            // 75/25 presentation.
            Assert.Equal(new[] { 50d, 30d, 20d }, Rates("dtto_friend_cat"));
            Assert.Equal(new[] { 75d, 25d }, Rates("no_such_skin"));

            // A variant without a sprite or a positive weight counts for nothing.
            var skin = ScriptableObject.CreateInstance<DttoFriendSkinDefinition>();
            // Weights 1, 3, -2, 4, 5, with the last variant given no sprite. Only 1, 3 and 4
            // count; they total 8, giving 12.5, 37.5 and 50 percent.
            var sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            skin.variants = new[] { 1, 3, -2, 4, 5 }.Select((w, i) => new DttoFriendSkinVariantDefinition { sprite = i == 4 ? null : sprite, weight = w }).ToArray();
            var previews = (DecorationVariantPreviewData[])Stage.Call(typeof(PlayerDecorationCatalogService), "BuildVariantPreviewData", skin);
            Assert.Equal(new[] { 12.5, 37.5, 50 }, previews.Select(p => p.RatePercent));
        }

        [Fact]
        public void GachaUI_PagesPreviewsEveryThreeSecondsAndRestartsAfterASwipe()
        {
            Stage.Boot();
            var gacha = Stage.Await(AssetLoader.Instance.InstantiateAsync<GachaUI>("Gacha"));
            var pages = gacha.previewPagedScrollRect;
            GachaPoolInfo Pool(int items) => new GachaPoolInfo
            {
                poolId = "p",
                name = "測試",
                items = Enumerable.Range(0, items).Select(i => new GachaPoolItem { rewardType = "blockSkin", rewardId = "block_candy", ratePercent = 10 }).ToArray(),
            };

            // Three items give three pages; every item is the same skin and rate.
            DataManager.Instance.SetOpenGachaPools("", new[] { Pool(3) });
            Stage.Call(gacha, "RefreshPoolDisplay");
            var seen = new List<int> { pages.Page };
            // Each page holds for 2.9 s and turns at 3.0 s. The page after the last is 0 again,
            // giving 0, 1, 2, 0.
            for (var i = 0; i < 3; i++)
            {
                Stage.Seconds(2.9f);
                Assert.Equal(seen.Last(), pages.Page);
                Stage.Seconds(0.1f);
                seen.Add(pages.Page);
            }
            Assert.Equal(new[] { 0, 1, 2, 0 }, seen);

            // A swipe starts the three seconds again.
            Stage.Seconds(1.5f);
            // Setting Page as a swipe would, halfway through an interval, restarts the full three
            // seconds. The page then wraps from 2 to 0.
            pages.Page = 2;
            Stage.Seconds(2.9f);
            Assert.Equal(2, pages.Page);
            Stage.Seconds(0.1f);
            Assert.Equal(0, pages.Page);

            // A single preview never moves.
            DataManager.Instance.SetOpenGachaPools("", new[] { Pool(1) });
            // A single preview stays on page 0 through 7 seconds, more than two intervals.
            Stage.Call(gacha, "RefreshPoolDisplay");
            Stage.Seconds(7f);
            Assert.Equal(0, pages.Page);
        }

        // A new decoration snapshot reskins the board and the tray; selection items tell
        // owned and current.
        [Fact]
        public void Decorations_ANewSnapshotReskinsBoardAndShapes()
        {
            // The first SetSnapshot(null) resets to the defaults, so the snapshot that follows is
            // a real change. Cell (4,4) is filled first so that a filled tile is drawn.
            var board = Stage.Game();
            var decoration = DataManager.Instance.PlayerDecorationData;
            decoration.SetSnapshot(null);
            board.matrix[4, 4] = 1;
            decoration.SetSnapshot(new PlayerDecorationSnapshotData
            {
                ownedBlockSkinIds = new[] { "block_candy" },
                currentBlockSkinId = "block_candy",
                ownedBoardSkinIds = new[] { "board_night" },
                currentBoardSkinId = "board_night",
                ownedDttoFriendSkinIds = new[] { "dtto_friend_cat" },
                currentDttoFriendSkinId = "dtto_friend_cat",
            });

            var blockSkin = PlayerDecorationCatalogService.GetBlockSkin("block_candy");
            var boardSkin = PlayerDecorationCatalogService.GetBoardSkin("board_night");
            // Only the tint's red, green and blue are compared; alpha may differ.
            void Drawn(SpriteRenderer renderer, string sprite, Color tint)
            {
                Assert.Equal(sprite, renderer.sprite.name);
                Assert.Equal((tint.r, tint.g, tint.b), (renderer.color.r, renderer.color.g, renderer.color.b));
            }
            Drawn(board.boardCells[4, 4].normalTile, "block_candy_filled", blockSkin.boardFilledTint);
            Drawn(board.boardCells[0, 0].normalTile, "board_night_light", boardSkin.defaultLightTint);
            // (0,0) and (4,1) differ in the parity of row+column, and they get the light and dark
            // board sprites respectively.
            Drawn(board.boardCells[4, 1].normalTile, "board_night_dark", boardSkin.defaultDarkTint);
            Drawn(GameObject.Find("Board Background").GetComponent<SpriteRenderer>(), "board_night_background", boardSkin.boardBackgroundTint);
            var friendTint = PlayerDecorationCatalogService.GetDttoFriendSkin("dtto_friend_cat").friendTint;
            // The friend's colour is compared in full, alpha included.
            Assert.Equal(friendTint, board.boardCells[2, 2].dttoFriendRenderer.color);
            foreach (var shape in GameObject.FindGameObjectsWithTag("Shape"))
            {
                Drawn(shape.GetComponent<Shape>().blockList[0].GetComponent<SpriteRenderer>(), "block_candy_normal", blockSkin.shapeNormalTint);
            }

            var items = PlayerDecorationCatalogService.GetSelectionItems(PlayerDecorationCategory.BlockSkin).ToDictionary(i => i.SkinId);
            // The default skin is unlocked but not current, block_candy is both, and block_mint,
            // which is not owned, is neither.
            Assert.Equal((true, false), (items["default_block"].IsUnlocked, items["default_block"].IsCurrent));
            Assert.Equal((true, true), (items["block_candy"].IsUnlocked, items["block_candy"].IsCurrent));
            Assert.Equal((false, false), (items["block_mint"].IsUnlocked, items["block_mint"].IsCurrent));
        }
    }
}
