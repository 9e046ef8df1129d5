// One test per job, each played through the player program against the game server stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Each test starts its own GamePlayer against the shared ServerFixture and drives it with text
    /// commands through Do (click, type, wait, screen). It asserts on the returned text, and
    /// WaitFor polls until a condition on the screen holds. Accounts sign in by member id and
    /// transfer code. server.Call reads or changes server state directly, so the game's view can be
    /// checked against the server's. The board tests pass a seed and choose each move by scoring
    /// every legal move with Board.Simulate, steering toward a wanted outcome. The xUnit collection
    /// "Player" keeps these tests from running in parallel with one another.
    /// </summary>
    [Collection("Player")]
    public class JobTests
    {
        /// <summary>
        /// xUnit hands this in and every test in the collection shares it, so server-side changes
        /// made by one test, such as balances or names, remain for later ones.
        /// </summary>
        readonly ServerFixture server;

        public JobTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// True when the message dialog is shown and its txtMsg text starts with the given text; a
        /// prefix such as "商城幣不足" also matches the longer full message.
        /// </summary>
        static bool Message(string screen, string text) => screen.Contains("[MessageUI]") && screen.Contains("txtMsg: " + text);

        [Fact]
        public void LoadingReachesFullThenTheTitleIsNotSignedIn()
        {
            using var game = new GamePlayer(server);
            var progress = new List<int>();
            var screen = game.Screen();
            // Samples the screen every 0.017 s of game time until the title scene appears,
            // recording each progress percent shown. After 600 samples (about 10.2 s) the test
            // fails.
            for (var i = 0; !screen.Contains("scene lvlTitle"); i++)
            {
                Assert.True(i < 600, "loading never ended:\n" + screen);
                var m = Regex.Match(screen, @"txtProgress: (\d+)%");
                if (m.Success)
                {
                    progress.Add(int.Parse(m.Groups[1].Value));
                }
                screen = game.Do("wait 0.017", "screen");
            }

            // Progress must end at 100 and never go down, because sorting must leave the list
            // unchanged (repeats are allowed). At least one value must lie strictly between 0 and
            // 100, so a jump straight from 0 to 100 fails.
            Assert.Equal(100, progress.Last());
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Contains(progress, p => p > 0 && p < 100);
            screen = game.Title();
            // The title after loading must be the signed-out one: no start button and no login
            // dialog.
            Assert.DoesNotContain("[LoadingUI]", screen);
            Assert.DoesNotContain("btnStart", screen);
            Assert.DoesNotContain("[LoginUI]", screen);
        }

        [Fact]
        public void GuestSignInRefusesAnEmptyNameThenTakesAName()
        {
            using var game = new GamePlayer(server);
            game.Title();
            game.Do("click btnLogin");
            game.WaitFor(s => s.Contains("[LoginUI]"), "the login dialog");
            game.Do("click btnGuestLogin");
            game.WaitFor(s => s.Contains("[InputNameUI]"), "the name dialog");

            // Confirmed as shown, with nothing typed.
            game.Do("click btnNameComfirm");
            game.WaitFor(s => Message(s, "暱稱不可為空白字元"), "the empty-name message");
            game.Do("click btnMsg");
            game.WaitFor(s => !s.Contains("[MessageUI]"), "the message to close");
            // Typing a name and confirming again must now get past the name dialog and sign in.
            game.Do("type inputName 阿明", "click btnNameComfirm");
            var screen = game.SignedIn();
            Assert.DoesNotContain("[InputNameUI]", screen);

            var prefs = game.Prefs;
            // Logs in on the server with the saved credentials to prove the name was stored on the
            // account. The header credentials are empty because this request carries them in its
            // body.
            var account = server.Call("POST", "api/auth/login", "", "", new { memberId = (string)prefs["MemberId"], transferCode = (string)prefs["TransferCode"] });
            Assert.Equal("阿明", (string)account["displayName"]);
        }

        [Fact]
        public void MemberIdSignInShowsTheRefusalThenSignsIn()
        {
            using var game = new GamePlayer(server);
            game.Title();
            game.Do("click btnLogin");
            game.WaitFor(s => s.Contains("[LoginUI]"), "the login dialog");
            // The server must refuse WRONG999 for 10001, and the refusal must leave the title in
            // its unauthenticated state.
            game.Do("type inputMemberId 10001", "type inputTransferCode WRONG999", "click btnLogin");
            var screen = game.WaitFor(s => Message(s, "會員編號或引繼碼錯誤"), "the server's refusal");
            Assert.Contains("state TitleUnauthenticatedState", screen);

            game.Do("click btnMsg");
            screen = game.WaitFor(s => !s.Contains("[MessageUI]"), "the message to close");
            // With the message closed, the login button is back and the start button is still
            // absent.
            Assert.Contains("button btnLogin", screen);
            Assert.DoesNotContain("btnStart", screen);

            // The right code then signs in, and the member id is saved in the prefs.
            game.SignIn("10001", "ALPHA001");
            Assert.Equal("10001", (string)game.Prefs["MemberId"]);
        }

        [Fact]
        public void NextStartSignsInWithSavedCredentials()
        {
            string prefsPath;
            using (var first = new GamePlayer(server))
            {
                first.SignIn("10002", "BRAVO002");
                // The second player reuses this prefs file, like starting the game again on the
                // same device.
                prefsPath = first.PrefsPath;
            }

            using var game = new GamePlayer(server, prefsPath: prefsPath);
            game.Title();
            game.Do("click btnLogin");
            var dialog = false;
            game.WaitFor(s =>
            {
                // The |= keeps dialog true once the login or name dialog has appeared on any
                // polled screen before the authenticated state.
                dialog |= s.Contains("[LoginUI]") || s.Contains("[InputNameUI]");
                return s.Contains("state TitleAuthenticatedState");
            }, "the silent sign-in");
            Assert.False(dialog, "a dialog was shown");
        }

        [Fact]
        public void RankingShowsOwnRankAndTheServersTopRows()
        {
            using var game = new GamePlayer(server);
            game.SignIn("10003", "CHARLIE3");
            game.Do("click btnRanking");
            var screen = game.WaitFor(s => s.Contains("[RankingUI]") && s.Contains("selfRanking:"), "the ranking");

            // Assumes the server's data puts 10003 at rank 3 with this name and score.
            Assert.Contains("selfRanking: 3 | 櫻花 | 7420", screen);
            var top = server.Call("GET", "api/leaderboard?top=10", "10003", "CHARLIE3");
            // Rank is the index in the server's top ten plus one. It is taken before unnamed rows
            // are filtered out, so a skipped row still uses up a rank.
            var named = top.Select((p, i) => (rank: i + 1, name: (string)p["displayName"], score: (int)p["score"]))
                .Where(p => !string.IsNullOrEmpty(p.name)).ToList();
            // Requires at least six named rows, so an empty or short leaderboard cannot pass.
            Assert.True(named.Count >= 6);
            foreach (var (rank, name, score) in named)
            {
                Assert.Contains($"Rank {rank}: {rank} | {name} | {score}", screen);
            }
        }

        // Sprite prefix of each prize by its title; the rest stay on the defaults.
        static readonly Dictionary<string, string> PrizeSprites = new Dictionary<string, string>
        {
            ["糖果方塊"] = "block_candy_", ["薄荷方塊"] = "block_mint_",
            ["夜空棋盤"] = "board_night_", ["櫻花棋盤"] = "board_sakura_",
            ["貓咪夥伴"] = "dtto_friend_cat_", ["星星夥伴"] = "dtto_friend_star_",
        };

        [Fact]
        public void PrizeDrawSpendsShowsTheRewardAndRefusesWhenShort()
        {
            using var game = new GamePlayer(server);
            game.SignInGuest("抽獎人");
            game.Do("click btnGacha");
            var screen = game.WaitFor(s => s.Contains("Text - Pool Title: 外觀轉蛋"), "the prize draw");
            Assert.Contains("Text - Pool Cost: 單抽消耗：100", screen);
            // A balance of 300 at a cost of 100 per draw allows exactly three draws.
            Assert.Contains("Text - Currency: 商城幣：300", screen);
            screen = game.Do("click Button - Probability", "screen");
            // Every item in the server's first pool must be listed with its title and rate
            // percent.
            foreach (var item in server.Call("GET", "api/gacha/pools", (string)game.Prefs["MemberId"], (string)game.Prefs["TransferCode"])["pools"][0]["items"])
            {
                Assert.Contains($"Probability Item: {item["display"]["title"]} | {(double)item["ratePercent"]}%", screen);
            }
            game.Do("click Button - Probability Exit");

            // Three draws spend the 300; each new prize is put on.
            var current = new Dictionary<string, string> { ["block"] = "block_default_", ["board"] = "board_default_", ["dtto"] = "dtto_friend_default_" };
            for (var i = 1; i <= 3; i++)
            {
                game.Do("click Button - Draw");
                screen = game.WaitFor(s => s.Contains("Text - Result: 抽卡結果："), "the draw result");
                // The balance after draw i is 300 − 100·i: 200, then 100, then 0.
                Assert.Contains($"Text - Currency: 商城幣：{300 - 100 * i}", screen);
                // Group 1 is the prize title. Group 2 matches the duplicate mark, and a duplicate
                // leaves current unchanged. An unknown title makes the PrizeSprites lookup throw,
                // which fails the test.
                var result = Regex.Match(screen, @"抽卡結果：(\w+)(（重複）)?");
                if (!result.Groups[2].Success)
                {
                    var sprite = PrizeSprites[result.Groups[1].Value];
                    current[sprite.Split('_')[0]] = sprite;
                }
                game.Do("click Button - Result Exit");
            }
            game.Do("click Button - Draw");
            // A fourth draw with 0 left must be refused by the server with the shortage message.
            game.WaitFor(s => Message(s, "商城幣不足：需要 100，目前只有 0"), "the server's refusal");
            game.Do("click btnMsg", "click Button - Exit");

            // The skins on show in a game are the prizes won.
            var board = game.EnterGame();
            // A move that clears nothing, so the marker stays on the board.
            var move = board.Moves().First(m => board.Simulate(board.Tray[m.panel], m.r, m.c).Combo == 0);
            board = game.Place(board, move.panel, move.r, move.c).board;
            var sprites = board.Line("cell sprites:");
            // Shapes in the tray must use the block skin, the background must use the board skin,
            // and the marker must use the dtto skin.
            Assert.All(board.Tray.Where(t => t != null), t => Assert.StartsWith(current["block"], t.Sprite));
            Assert.Contains("background " + current["board"], sprites);
            Assert.Contains("marker " + current["dtto"], sprites);
        }

        [Fact]
        public void TopUpChecksTheAmountCreatesAnOrderAndRefreshes()
        {
            using var game = new GamePlayer(server);
            game.SignIn("10005", "ECHO0005");
            game.Do("click btnGacha");
            game.WaitFor(s => s.Contains("Text - Pool Title:"), "the prize draw");
            game.Do("click Button - Money");
            var screen = game.WaitFor(s => s.Contains("[TordemexTestUI]"), "the top-up panel");
            // This account is expected to show 50 + 300 at the start.
            Assert.Contains("txtCurrency: 目前的商城幣：50 + 300", screen);

            foreach (var amount in new[] { "abc", "0" })
            {
                // "abc" and then "0" must each be refused with the positive-integer message before
                // any order is made. The short wait lets the dialog close before the next try.
                game.Do($"type inputAmount {amount}", "click btnCreateOrder");
                game.WaitFor(s => Message(s, "請輸入正整數"), "the amount message");
                game.Do("click btnMsg", "wait 0.1");
            }

            game.Do("type inputAmount 100", "click btnCreateOrder");
            screen = game.WaitFor(s => Message(s, "訂單建立成功"), "the order");
            // The order id is the first run of "TDX" followed by digits on the screen.
            var order = Regex.Match(screen, @"TDX\d+").Value;
            var printed = game.Do("click btnMsg");
            // Closing the message should lead to the payment page loading. Each call's output is
            // appended, allowing up to 20 waits of 0.25 s (5 s) for the WebView line to be
            // printed.
            for (var i = 0; i < 20 && !printed.Contains("[WebView] LoadURL"); i++)
            {
                printed += game.Do("wait 0.25");
            }
            var url = Regex.Match(printed, @"\[WebView\] LoadURL (\S+)").Groups[1].Value;
            // The URL must end with this order's pay path, and fetching it from the server must
            // show the order id.
            Assert.EndsWith("/tordemex/pay/" + order, url);
            Assert.Contains(order, server.Get(url));

            // Spent on another device: shown after a refresh.
            server.Call("POST", "api/gacha/draw", "10005", "ECHO0005", new { poolId = "decoration_standard", count = 1 });
            Assert.Contains("目前的商城幣：50 + 300", game.Screen());
            game.Do("click btnRefresh");
            game.WaitFor(s => s.Contains("txtCurrency: 目前的商城幣：50 + 200"), "the refreshed balance");
        }

        [Fact]
        public void EnteringAGameShowsAnEmptyBoardAndThreeShapes()
        {
            using var game = new GamePlayer(server);
            game.SignIn("10006", "FOXTROT6");
            game.Do("click btnStart");
            var screen = game.WaitFor(s => s.Contains("scene lvlGame") && s.Contains("tray "), "the game");
            // At the first screen with a tray, the exit button must still be disabled.
            Assert.Contains("button btnExit [離開] (disabled)", screen);

            var board = game.EnterGame();
            // Counts board rows in the dump: two spaces, a row digit, two spaces, then nine cells
            // each drawn as one of . # @ with spaces between. Nine such lines means a 9 by 9
            // board.
            Assert.Equal(9, board.Text.Split('\n').Count(l => Regex.IsMatch(l, @"^  \d  ([.#@] ){8}[.#@]$")));
            Assert.Equal(0, board.FilledCount);
            Assert.Equal(0, board.Score);
            Assert.All(board.Tray, t => Assert.NotEmpty(t.Cells));
        }

        [Fact]
        public void AShapeFillsFreeCellsAndIsRefusedOnATakenOne()
        {
            using var game = new GamePlayer(server, seed: 9);
            game.SignIn("10006", "FOXTROT6");
            var board = game.EnterGame();
            var (_, after) = game.Place(board, 0, 0, 0);
            // On an empty board nothing clears, so the score and the filled count both equal the
            // shape's cell count; a 4-cell shape gives 4 and 4.
            Assert.Equal(board.Tray[0].Cells.Count, after.Score);
            Assert.Equal(board.Tray[0].Cells.Count, after.FilledCount);
            Assert.Null(after.Tray[0]);

            // Panel 1 dropped where one of its blocks lands on a taken cell.
            var shape = after.Tray[1];
            // The first position, scanning rows then columns, where the whole shape stays inside
            // the board yet Fits is false. The refusal then comes from overlap, not from the edge.
            // If no such position exists, First throws.
            var (r, c) = (from rr in Enumerable.Range(0, 9)
                          from cc in Enumerable.Range(0, 9)
                          where shape.Cells.All(p => rr + p.r < 9 && cc + p.c < 9) && !after.Fits(shape, rr, cc)
                          select (rr, cc)).First();
            game.Drag(1, r, c);
            // After a second of game time, the refused drop must have changed nothing: the same
            // cells, the same score, and the shape still in panel 1.
            var refused = Board.Parse(game.Do("wait 1", "screen"));
            Assert.True(refused.SameCells(after.Filled));
            Assert.Equal(after.Score, refused.Score);
            Assert.Equal(shape.Name, refused.Tray[1]?.Name);
        }

        [Fact]
        public void LinesAndSquaresClearWithTheComboScoreAndMarkerBonus()
        {
            using var game = new GamePlayer(server, seed: 10);
            game.SignIn("10006", "FOXTROT6");
            var board = game.EnterGame();
            // The loop ends once all four kinds of clear have been seen, or after 60 moves.
            bool row = false, column = false, square = false, bonus = false;
            for (var i = 0; i < 60 && !(row && column && square && bonus); i++)
            {
                // Greedy: a kind of clear not seen yet first, then the fullest lines.
                var best = board.Moves().OrderByDescending(m =>
                {
                    var sim = board.Simulate(board.Tray[m.panel], m.r, m.c);
                    var placed = (bool[,])board.Filled.Clone();
                    board.Tray[m.panel].Cells.ForEach(p => placed[m.r + p.r, m.c + p.c] = true);
                    // Each kind not yet seen that the move would produce adds 1000. This is
                    // weighed against 100 per combo and the fullness of the board with the shape
                    // placed but before any clearing.
                    return (sim.Rows > 0 && !row ? 1000 : 0) + (sim.Columns > 0 && !column ? 1000 : 0)
                        + (sim.Squares > 0 && !square ? 1000 : 0) + (sim.MarkerBonus && !bonus ? 1000 : 0)
                        + 100 * sim.Combo + Fullness(placed);
                }).First();
                var (move, after) = game.Place(board, best.panel, best.r, best.c);
                row |= move.Rows > 0;
                column |= move.Columns > 0;
                square |= move.Squares > 0;
                bonus |= move.MarkerBonus;
                board = after;
            }
            Assert.True(row && column && square && bonus, $"row {row}, column {column}, square {square}, marker bonus {bonus}");
        }

        /// <summary>
        /// Sums the squared filled counts of every row, column and 3 by 3 square, so cells packed
        /// into one line score more than spread ones: a row of 8 gives 64, two rows of 4 give 32.
        /// Square i, cell j is at row i/3*3 + j/3 and column i%3*3 + j%3; for example, i = 4 and j
        /// = 0 give (3, 3).
        /// </summary>
        static int Fullness(bool[,] cells)
        {
            var sum = 0;
            for (var i = 0; i < 9; i++)
            {
                int inRow = 0, inColumn = 0, inSquare = 0;
                for (var j = 0; j < 9; j++)
                {
                    inRow += cells[i, j] ? 1 : 0;
                    inColumn += cells[j, i] ? 1 : 0;
                    inSquare += cells[i / 3 * 3 + j / 3, i % 3 * 3 + j % 3] ? 1 : 0;
                }
                sum += inRow * inRow + inColumn * inColumn + inSquare * inSquare;
            }
            return sum;
        }

        [Fact]
        public void GameOverWhenNoShapeFitsThenRestartIsFresh()
        {
            using var game = new GamePlayer(server, seed: 11);
            game.SignIn("10006", "FOXTROT6");
            var board = game.EnterGame();
            // Holds every shape name met in the tray so far, used as the shapes that may come
            // next.
            var seen = new Dictionary<string, TrayShape>();
            for (var i = 0; i < 80 && !board.GameOver; i++)
            {
                foreach (var t in board.Tray.Where(t => t != null))
                {
                    seen[t.Name] = t;
                }
                // Clears avoided, and the fewest places left for the shapes seen so far.
                var best = board.Moves().OrderBy(m =>
                {
                    var sim = board.Simulate(board.Tray[m.panel], m.r, m.c);
                    var next = new Board { Filled = sim.Cells };
                    // Sorted ascending. A clearing move costs 10000 per combo. The rest of the
                    // cost is the total number of positions where each seen shape still fits on
                    // the board left by the move, so the cheapest move pushes toward no fit at
                    // all.
                    return 10000 * sim.Combo + seen.Values.Sum(t => Enumerable.Range(0, 81).Count(k => next.Fits(t, k / 9, k % 9)));
                }).First();
                board = game.Place(board, best.panel, best.r, best.c).board;
            }

            // The game must end within 80 moves, leaving no legal move and a final score line that
            // matches the shown score.
            Assert.True(board.GameOver, "no game over:\n" + board.Text);
            Assert.Empty(board.Moves());
            Assert.Equal($"finalScoreText: Your Score : {board.Score}", board.Line("finalScoreText:"));
            // Restart may be shown while still disabled, so the test waits for the enabled form
            // before clicking.
            game.WaitFor(s => s.Contains("button btnRestart [重新開始]") && !s.Contains("btnRestart [重新開始] (disabled)"), "restart to be enabled");
            game.Do("click btnRestart");
            // A fresh game is recognized by the game-over text being gone and a score of 0. It
            // must have an empty board and all three panels filled.
            var fresh = Board.Parse(game.WaitFor(s => !s.Contains("遊戲結束") && s.Contains("score 0"), "a fresh game"));
            Assert.Equal(0, fresh.FilledCount);
            Assert.All(fresh.Tray, t => Assert.NotNull(t));
        }

        [Fact]
        public void LeavingAGameReturnsToTheSignedInTitle()
        {
            using var game = new GamePlayer(server);
            game.SignIn("10006", "FOXTROT6");
            game.EnterGame();
            game.Do("click btnExit");
            var screen = game.SignedIn();
            // Leaving must return to the title scene with its music and without any sign-in
            // controls.
            Assert.Contains("scene lvlTitle", screen);
            Assert.Contains("music 主畫面(通用)", screen);
            Assert.DoesNotContain("[LoginUI]", screen);
            Assert.DoesNotContain("button btnLogin", screen);
        }

        [Fact]
        public void MessagesAskedTogetherShowOneAtATimeInOrder()
        {
            using var game = new GamePlayer(server);
            game.SignIn("10004", "DELTA004");
            game.Do("click btnGacha");
            game.WaitFor(s => s.Contains("Text - Pool Title:"), "the prize draw");
            game.Do("click Button - Money");
            game.WaitFor(s => s.Contains("[TordemexTestUI]"), "the top-up panel");

            // The amount message first, then the draw's refusal while it is still up.
            game.Do("type inputAmount x", "click btnCreateOrder", "click Button - Draw", "wait 2");
            var screen = game.Screen();
            Assert.Single(Regex.Matches(screen, "txtMsg:"));
            Assert.Contains("txtMsg: 請輸入正整數", screen);

            game.Do("click btnMsg");
            // Closing the first message must bring up the shortage message next, again alone.
            screen = game.WaitFor(s => s.Contains("txtMsg: 商城幣不足"), "the second message");
            Assert.Single(Regex.Matches(screen, "txtMsg:"));
            game.Do("click btnMsg");
            game.WaitFor(s => !s.Contains("[MessageUI]"), "the messages to close");
        }

        [Fact]
        public void UtilityButtonsDealShadowRestartAndLeave()
        {
            using var game = new GamePlayer(server, seed: 15);
            game.SignIn("10006", "FOXTROT6");
            var board = game.EnterGame();
            // Uses panel 0 so that one panel is empty before asking for new shapes.
            board = game.Place(board, 0, 0, 0).board;
            Assert.Null(board.Tray[0]);

            game.Do("click Button - New Shapes");
            // Every panel must be refilled, and no shadow sprite may be on the board yet.
            board = Board.Parse(game.WaitFor(s => Board.Parse(s).Tray.All(t => t != null), "new shapes"));
            Assert.DoesNotContain("shadow", board.Line("cell sprites:"));

            // Random Shadows must put the default shadow sprite on the board.
            board = Board.Parse(game.Do("click Button - Random Shadows", "screen"));
            Assert.Contains("board_default_shadow", board.Line("cell sprites:"));
            Assert.NotEqual(0, board.FilledCount);

            game.Do("click Button - New Game");
            // New Game must bring back score 0 and an empty board. Title must then lead to the
            // signed-in title.
            game.WaitFor(s => s.Contains("score 0") && Board.Parse(s).FilledCount == 0, "a new game");

            game.Do("click Button - Title");
            game.SignedIn();
        }
    }
}
