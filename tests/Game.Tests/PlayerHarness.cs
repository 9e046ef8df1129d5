// Runs the game server stand-in once for the job tests and the player program once per game,
// feeding it typed commands and reading its screen back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Sdk;
using Net = System.Net.Http;

namespace Game.Tests
{
    /// <summary>
    /// Binds every test class marked [Collection("Player")] to one shared ServerFixture, so the
    /// server process starts once before the first of them and is disposed after the last.
    /// </summary>
    [CollectionDefinition("Player")]
    public class PlayerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Owns the server process and one HttpClient for the collection's lifetime. Players read Url
    /// to reach the server and Folder to place their prefs files, and tests use Call and Get to
    /// inspect server state directly.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        readonly Process server;
        /// <summary>
        /// One client serves the readiness probe, Call and Get, and Dispose releases it.
        /// </summary>
        readonly Net.HttpClient http = new Net.HttpClient();

        /// <summary>
        /// Ends with a slash, so paths are appended directly; for example Url + "api/leaderboard".
        /// </summary>
        public string Url { get; }

        // The suite's PlayerPrefs files, removed at the end.
        public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"game-tests-{Guid.NewGuid():N}")).FullName;

        public ServerFixture()
        {
            // Binding to port 0 makes the OS pick a free loopback port. The listener is stopped
            // right away so the server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/";

            var info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameServer.dll"));
            info.ArgumentList.Add("--urls");
            // The server's --urls value is given without the trailing slash that Url keeps.
            info.ArgumentList.Add(Url.TrimEnd('/'));
            server = Process.Start(info);
            // Both handlers discard every line. Reading the redirected streams still matters,
            // because an unread pipe that fills up would block the server's writes.
            server.OutputDataReceived += (_, _) => { };
            server.ErrorDataReceived += (_, _) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();

            // Up once it answers (unauthorised) on a leaderboard call.
            for (var i = 0; i < 200; i++)
            {
                // Any HTTP reply ends the wait, whatever its status code, because GetAsync only
                // throws when no response arrives. .Result wraps that failure in the
                // AggregateException caught below, and a received reply is disposed unread. With
                // 200 tries 100 ms apart, the wait lasts about 20 seconds.
                try
                {
                    http.GetAsync(Url + "api/leaderboard").Result.Dispose();
                    return;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(100);
                }
            }
            // Reached only when none of the 200 probes got a reply.
            throw new InvalidOperationException("game server did not start");
        }

        // A call as another device of the account would make it: the server's data envelope.
        public JToken Call(string method, string path, string memberId, string code, object body = null)
        {
            // Sends the member id and transfer code headers that the server uses to identify the
            // account, plus a JSON body when one is given. It returns the reply's "data" property
            // without checking the status code. JObject.Parse throws if the reply is not a JSON
            // object, and a reply without "data" yields null.
            using var request = new Net.HttpRequestMessage(new Net.HttpMethod(method), Url + path);
            request.Headers.Add("X-Member-Id", memberId);
            request.Headers.Add("X-Transfer-Code", code);
            if (body != null)
            {
                request.Content = new Net.StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            }
            using var reply = http.SendAsync(request).Result;
            return JObject.Parse(reply.Content.ReadAsStringAsync().Result)["data"];
        }

        /// <summary>
        /// Takes an absolute address, not one relative to Url; GetStringAsync throws on a
        /// non-success status.
        /// </summary>
        public string Get(string url) => http.GetStringAsync(url).Result;

        public void Dispose()
        {
            try
            {
                // Kill(true) ends the whole process tree. The catch lets Dispose go on to release
                // the client and the folder when the process can no longer be killed.
                server.Kill(true);
                server.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            server.Dispose();
            http.Dispose();
            // Deletes every prefs file the suite's players wrote, recursively.
            Directory.Delete(Folder, true);
        }
    }

    // One player program: one game, its own PlayerPrefs file unless one is handed over.
    public sealed class GamePlayer : IDisposable
    {
        /// <summary>
        /// Appended after every batch of commands. It advances no game time, and its echo marks
        /// where a Do call's output ends.
        /// </summary>
        const string Sync = "wait 0";
        readonly Process process;
        /// <summary>
        /// Filled by the stdout reader thread and drained by Do. CompleteAdding at end of stream
        /// makes TryTake return false at once once empty, so a player that has exited fails
        /// immediately instead of after the timeout.
        /// </summary>
        readonly BlockingCollection<string> output = new BlockingCollection<string>();
        /// <summary>
        /// Collects stderr lines; Fail appends them to every failure message.
        /// </summary>
        readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();

        public string PrefsPath { get; }

        public GamePlayer(ServerFixture server, int? seed = null, string prefsPath = null)
        {
            // Each player gets a new prefs file in the fixture's folder. Passing another player's
            // PrefsPath starts this program from that player's saved state, as a relaunch would.
            PrefsPath = prefsPath ?? Path.Combine(server.Folder, $"{Guid.NewGuid():N}.json");
            var info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Path.GetTempPath(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            // The player finds the server and its prefs file through these variables. The seed
            // variable is set only when a seed is given.
            info.Environment["GAME_SERVER_URL"] = server.Url;
            info.Environment["PLAYERPREFS_PATH"] = PrefsPath;
            if (seed != null)
            {
                info.Environment["PLAYER_RANDOM_SEED"] = seed.ToString();
            }
            process = Process.Start(info);
            process.OutputDataReceived += (_, e) =>
            {
                // A null line means stdout has closed.
                if (e.Data == null)
                {
                    output.CompleteAdding();
                }
                else
                {
                    output.Add(e.Data);
                }
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    errors.Enqueue(e.Data);
                }
            };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Reads and parses the file on every access, so it reflects the latest save. It throws if
        /// the player has not written the file yet.
        /// </summary>
        public JObject Prefs => JObject.Parse(File.ReadAllText(PrefsPath));

        // Runs the commands and returns what they printed (the echo lines left out).
        public string Do(params string[] commands)
        {
            // All commands are written before anything is read, then Sync last. For example,
            // Do("click btnStart") writes "click btnStart" and "wait 0". The player echoes ">
            // click btnStart", prints anything the click produced, then echoes "> wait 0", at
            // which point the printed lines are returned.
            foreach (var command in commands.Append(Sync))
            {
                process.StandardInput.WriteLine(command);
            }
            process.StandardInput.Flush();

            var text = new StringBuilder();
            while (true)
            {
                // Each line may take up to 60 seconds of real time; a player that stays silent
                // that long fails the test with everything read so far.
                if (!output.TryTake(out var line, TimeSpan.FromSeconds(60)))
                {
                    throw Fail("the player stopped answering", text.ToString());
                }
                if (line == "> " + Sync)
                {
                    return text.ToString();
                }
                // Lines starting with "> " are treated as command echoes and dropped, including
                // any printed line that happens to start that way.
                if (!line.StartsWith("> ", StringComparison.Ordinal))
                {
                    text.AppendLine(line);
                }
            }
        }

        public string Screen() => Do("screen");

        // Runs game time in steps until the screen satisfies done.
        public string WaitFor(Func<string, bool> done, string what, float step = 0.25f, int tries = 80)
        {
            // The screen is checked once before any time passes, so a condition already met
            // returns without advancing the game. Otherwise each try runs step seconds and dumps
            // the screen again; the defaults allow 80 × 0.25 = 20 seconds of game time. The
            // invariant culture keeps the step as "0.25" rather than "0,25".
            var screen = Screen();
            for (var i = 0; !done(screen); i++)
            {
                if (i == tries)
                {
                    throw Fail("timed out waiting for " + what, screen);
                }
                screen = Do("wait " + step.ToString(System.Globalization.CultureInfo.InvariantCulture), "screen");
            }
            return screen;
        }

        public string Title() =>
            WaitFor(s => s.Contains("state TitleUnauthenticatedState") && s.Contains("button btnLogin"), "the title");

        public string SignedIn() =>
            WaitFor(s => s.Contains("state TitleAuthenticatedState") && s.Contains("button btnStart"), "the signed-in title");

        public string SignIn(string memberId, string code)
        {
            Title();
            // Each Do is a separate batch, so the WaitFor calls between them can advance game time
            // while the dialogs open.
            Do("click btnLogin");
            WaitFor(s => s.Contains("[LoginUI]"), "the login dialog");
            Do($"type inputMemberId {memberId}", $"type inputTransferCode {code}", "click btnLogin");
            return SignedIn();
        }

        public string SignInGuest(string name)
        {
            Title();
            Do("click btnLogin");
            WaitFor(s => s.Contains("[LoginUI]"), "the login dialog");
            Do("click btnGuestLogin");
            WaitFor(s => s.Contains("[InputNameUI]"), "the name dialog");
            Do($"type inputName {name}", "click btnNameComfirm");
            return SignedIn();
        }

        // Starts a game and waits for the start animation to end (the exit button enabled).
        public Board EnterGame()
        {
            // The exit button must be printed with its label, and not in its disabled form. A
            // start that has not finished its animation therefore keeps the wait going.
            Do("click btnStart");
            return Board.Parse(WaitFor(s => s.Contains("scene lvlGame") && s.Contains("button btnExit [離開]\n")
                && !s.Contains("button btnExit [離開] (disabled)"), "the game to start"));
        }

        // Drags, retrying while the game still ignores drags (clearing, start animation).
        public string Drag(int panel, int row, int column)
        {
            // The player prints "did not follow" while the game ignores drags. Each retry waits
            // 0.25 s of game time, up to 41 tries in all, before the test fails.
            for (var i = 0; ; i++)
            {
                var printed = Do($"drag {panel} {row} {column}");
                if (!printed.Contains("did not follow"))
                {
                    return printed;
                }
                if (i == 40)
                {
                    throw Fail("the shape never followed the drag", printed);
                }
                Do("wait 0.25");
            }
        }

        // Places a shape and waits until the board, the score and the marker show the outcome
        // that the rules give; returns that outcome and the settled board.
        public (Move move, Board board) Place(Board before, int panel, int row, int column)
        {
            // The expected outcome comes from the board as parsed before the drag, so before must
            // be the current screen, and the placement must fit, because Simulate does not
            // range-check.
            var move = before.Simulate(before.Tray[panel], row, column);
            Drag(panel, row, column);
            // For example, 4 cells that complete one row without the marker gain 4 + 9·1·2¹ = 22,
            // so a score of 100 must read 122.
            var expected = before.Score + move.Gain;
            var after = Board.Parse(WaitFor(s =>
            {
                var b = Board.Parse(s);
                // Settled means the score and every cell match the simulation, and the marker is
                // shown again, unless the board is empty or the game is over.
                return b.Score == expected && b.SameCells(move.Cells) && (b.Marker != null || b.FilledCount == 0 || b.GameOver);
            }, $"the placement of panel {panel} at ({row}, {column}) to score {expected}"));
            return (move, after);
        }

        public string Errors => string.Join("\n", errors);

        /// <summary>
        /// Builds the failure with the last output read and all stderr collected so far.
        /// </summary>
        Exception Fail(string what, string last) =>
            new XunitException($"{what}\n--- last output ---\n{last}\n--- stderr ---\n{Errors}");

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    // Asks the player to quit first. The process tree is killed only when it has
                    // not exited after 5 seconds. The catch covers a pipe already closed or a
                    // process already gone.
                    process.StandardInput.WriteLine("quit");
                    process.StandardInput.Flush();
                    if (!process.WaitForExit(5000))
                    {
                        process.Kill(true);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
            }
            process.Dispose();
        }
    }

    // A tray shape as printed: its cells as (row, column) offsets from its first row and column.
    public sealed class TrayShape
    {
        public string Name;
        public string Sprite;
        /// <summary>
        /// Offsets grow upward from the shape's bottom printed row, which is row 0; c counts
        /// columns from the left.
        /// </summary>
        public List<(int r, int c)> Cells = new List<(int, int)>();
    }

    public sealed class Move
    {
        public bool[,] Cells;
        /// <summary>
        /// Placed is the shape's cell count. Rows, Columns and Squares count the groups that became
        /// full.
        /// </summary>
        public int Placed, Rows, Columns, Squares;
        public bool MarkerBonus;
        public int Combo => Rows + Columns + Squares;
        /// <summary>
        /// For example, 3 cells completing a row and a column whose clear takes the marker: Combo
        /// is 2, the factor is 2^(2+1) = 8, and the gain is 3 + 9·2·8 = 147. With Combo 0 the gain
        /// is just Placed.
        /// </summary>
        public int Gain => Placed + (int)(9 * Combo * Math.Pow(2, Combo + (MarkerBonus ? 1 : 0)));
    }

    // The board part of a lvlGame screen.
    public sealed class Board
    {
        public const int Size = 9;
        /// <summary>
        /// Indexed [row, column]; true when the cell is printed as '#' or '@'.
        /// </summary>
        public bool[,] Filled = new bool[Size, Size];
        /// <summary>
        /// The '@' cell, or null when none is printed; if several are printed, the last one parsed
        /// wins.
        /// </summary>
        public (int r, int c)? Marker;
        public int Score;
        /// <summary>
        /// One slot per panel, null for a slot printed as "-" or not printed at all.
        /// </summary>
        public TrayShape[] Tray = new TrayShape[3];
        public string Text;

        public bool GameOver => Text.Contains("遊戲結束");
        public int FilledCount => Filled.Cast<bool>().Count(f => f);
        /// <summary>
        /// Returns the first line whose text after leading spaces begins with prefix, trimmed, or
        /// null when there is none.
        /// </summary>
        public string Line(string prefix) => Text.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith(prefix, StringComparison.Ordinal))?.Trim();

        /// <summary>
        /// Matches a board row: two spaces, the row digit, two spaces, then nine cells separated by
        /// single spaces, each '.', '#' or '@'. Cell c therefore sits at index c·2 of group 2.
        /// </summary>
        static readonly Regex RowLine = new Regex(@"^  (\d)  ([.#@](?: [.#@]){8})$");
        /// <summary>
        /// Matches a panel heading: its index, a colon, then "-" for an empty slot or a name
        /// followed by the sprite in parentheses. Group 3 succeeds only for a filled slot.
        /// </summary>
        static readonly Regex Head = new Regex(@"(\d): (-|(\S+) \(([^)]*)\))");

        public static Board Parse(string screen)
        {
            var board = new Board { Text = screen };
            // Carriage returns are stripped so the anchored row pattern still matches.
            var lines = screen.Replace("\r", "").Split('\n');
            var tray = -1;
            for (var i = 0; i < lines.Length; i++)
            {
                var m = RowLine.Match(lines[i]);
                if (m.Success)
                {
                    var r = int.Parse(m.Groups[1].Value);
                    for (var c = 0; c < Size; c++)
                    {
                        var ch = m.Groups[2].Value[c * 2];
                        board.Filled[r, c] = ch != '.';
                        if (ch == '@')
                        {
                            board.Marker = (r, c);
                        }
                    }
                }
                else if (lines[i].StartsWith("score ", StringComparison.Ordinal))
                {
                    board.Score = int.Parse(lines[i].Substring(6));
                }
                else if (lines[i].StartsWith("tray ", StringComparison.Ordinal))
                {
                    // If the screen holds several tray headings, the last one is used.
                    tray = i;
                }
            }
            if (tray < 0)
            {
                // Rows, score and marker alone are not enough; a screen without a tray heading is
                // rejected.
                throw new XunitException("no board on the screen:\n" + screen);
            }

            // Each panel's grid is printed top row first, three columns right of its heading.
            var grid = lines.Skip(tray + 1).TakeWhile(l => l.StartsWith("     ", StringComparison.Ordinal)).ToList();
            // Grid lines are those right after the heading that start with five spaces. Each
            // panel's column of text begins 3 characters after its heading match. At that column,
            // the first space-separated token of each grid line is one printed row, stopping at
            // the first line that has none.
            foreach (Match h in Head.Matches(lines[tray]))
            {
                var shape = new TrayShape();
                board.Tray[int.Parse(h.Groups[1].Value)] = h.Groups[3].Success ? shape : null;
                if (!h.Groups[3].Success)
                {
                    continue;
                }
                shape.Name = h.Groups[3].Value;
                shape.Sprite = h.Groups[4].Value;
                var start = h.Index + 3;
                var rows = grid.Select(l => l.Length > start ? l.Substring(start).Split(' ')[0] : "")
                    .TakeWhile(s => s.Length > 0).ToList();
                for (var t = 0; t < rows.Count; t++)
                {
                    for (var c = 0; c < rows[t].Length; c++)
                    {
                        if (rows[t][c] == '#')
                        {
                            // Rows are printed top first, so the last printed row becomes offset
                            // row 0. For example, printed rows "#." then "##" give (1,0) from the
                            // first, and (0,0) and (0,1) from the second.
                            shape.Cells.Add((rows.Count - 1 - t, c));
                        }
                    }
                }
            }
            return board;
        }

        /// <summary>
        /// A placement fits only when every cell of the shape lands inside the 9×9 board on a free
        /// cell; gaps in the shape's grid are ignored.
        /// </summary>
        public bool Fits(TrayShape shape, int row, int column) =>
            shape.Cells.All(p => row + p.r >= 0 && row + p.r < Size && column + p.c >= 0 && column + p.c < Size && !Filled[row + p.r, column + p.c]);

        /// <summary>
        /// Lists every fitting placement, ordered by panel, then row, then column. It is empty
        /// exactly when no tray shape fits anywhere.
        /// </summary>
        public IEnumerable<(int panel, int r, int c)> Moves() =>
            from p in Enumerable.Range(0, 3)
            where Tray[p] != null
            from r in Enumerable.Range(0, Size)
            from c in Enumerable.Range(0, Size)
            where Fits(Tray[p], r, c)
            select (p, r, c);

        // The rules' outcome of a placement: the cells after clearing and what was cleared.
        public Move Simulate(TrayShape shape, int row, int column)
        {
            // Works on a copy, so the parsed board stays unchanged. The shape's cells are set
            // without a range check, so the placement must fit.
            var cells = (bool[,])Filled.Clone();
            foreach (var (r, c) in shape.Cells)
            {
                cells[row + r, column + c] = true;
            }
            var cleared = new HashSet<(int, int)>();
            int Full(IEnumerable<(int, int)> group)
            {
                var all = group.ToList();
                if (!all.All(p => cells[p.Item1, p.Item2]))
                {
                    return 0;
                }
                // Cells are only recorded here and cleared after every group has been checked. A
                // cell shared by a full row and a full column thus counts toward both.
                cleared.UnionWith(all);
                return 1;
            }
            var move = new Move { Placed = shape.Cells.Count };
            for (var i = 0; i < Size; i++)
            {
                move.Rows += Full(Enumerable.Range(0, Size).Select(j => (i, j)));
                move.Columns += Full(Enumerable.Range(0, Size).Select(j => (j, i)));
                // Square i covers rows i/3·3 to +2 and columns i%3·3 to +2. For example, i = 5
                // gives rows 3–5 and columns 6–8.
                move.Squares += Full(Enumerable.Range(0, Size).Select(j => (i / 3 * 3 + j / 3, i % 3 * 3 + j % 3)));
            }
            foreach (var (r, c) in cleared)
            {
                cells[r, c] = false;
            }
            // The bonus applies only when the marker's cell is among those cleared.
            move.MarkerBonus = Marker != null && cleared.Contains(Marker.Value);
            move.Cells = cells;
            return move;
        }

        /// <summary>
        /// Compares all 81 cells, mapping index i to row i/9 and column i%9.
        /// </summary>
        public bool SameCells(bool[,] cells) => Enumerable.Range(0, Size * Size).All(i => Filled[i / Size, i % Size] == cells[i / Size, i % Size]);
    }
}
