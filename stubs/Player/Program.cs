// The start (the engine's part): stand-in for Unity's player. Builds the bootstrap scene, registers
// the scene and prefab stand-ins, runs the frame loop and takes typed commands from standard input.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using VALVIREX;

static class Program
{
    const string Usage = "commands: wait S | click NAME | type NAME TEXT | drag P R C | screen | quit";

    static void Main()
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.InputEncoding = Encoding.UTF8;

        Engine.Initialize();
        var seed = Environment.GetEnvironmentVariable("PLAYER_RANDOM_SEED");
        if (!string.IsNullOrEmpty(seed))
        {
            UnityEngine.Random.InitState(int.Parse(seed, CultureInfo.InvariantCulture));
        }

        Scenes.RegisterAll();
        Engine.LoadScene("bootstrap", Scenes.BuildBootstrap);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.TrimEnd('\r').TrimStart();
            if (line.Length == 0)
            {
                continue;
            }

            Console.WriteLine("> " + line);
            var space = line.IndexOf(' ');
            var command = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? string.Empty : line.Substring(space + 1);
            if (command == "quit")
            {
                break;
            }

            switch (command)
            {
                case "wait" when float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds):
                    Wait(seconds);
                    break;
                case "click" when rest.Length > 0:
                    Click(rest.Trim());
                    break;
                case "type" when rest.Length > 0:
                    TypeText(rest);
                    break;
                case "drag" when TryParseInts(rest, out var args) && args.Length == 3:
                    Drag(args[0], args[1], args[2]);
                    break;
                case "screen":
                    PlayerScreen.Print();
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }
    }

    static void Wait(float seconds)
    {
        var frames = (int)Math.Round(seconds / Engine.FrameTime);
        for (var i = 0; i < frames; i++)
        {
            Engine.RunFrame();
            // A short real pause, so replies of the game server arrive in game time.
            Thread.Sleep(3);
        }
    }

    static void Click(string name)
    {
        var button = PlayerScreen.Find<Button>(name);
        if (button == null)
        {
            Console.WriteLine($"no active button '{name}'");
            return;
        }

        if (!button.interactable)
        {
            Console.WriteLine($"'{name}' is disabled");
        }
        button.OnPointerClick(null);
    }

    static void TypeText(string rest)
    {
        // The field name may itself contain spaces: the longest leading words naming an active
        // input field are the name, the remainder (possibly empty) is the text.
        var words = rest.Split(' ');
        for (var count = words.Length; count > 0; count--)
        {
            var field = PlayerScreen.Find<InputField>(string.Join(" ", words.Take(count)));
            if (field != null)
            {
                field.text = string.Join(" ", words.Skip(count));
                return;
            }
        }
        Console.WriteLine($"no active input field in '{rest}'");
    }

    // Drags the shape of tray panel P so that its first row and column are released over board
    // cell (R, C), inverting the game's own mapping (BoardManager.CalculateCellShadowCordinate).
    static void Drag(int panel, int row, int column)
    {
        var shapes = UnityEngine.Object.FindObjectOfType<ShapeManager>();
        var board = UnityEngine.Object.FindObjectOfType<BoardManager>();
        if (shapes == null || board == null || panel < 0 || panel >= shapes.shapesPanel.Length)
        {
            Console.WriteLine("no such tray panel");
            return;
        }

        var shape = PlayerScreen.TrayShape(shapes.shapesPanel[panel]);
        if (shape == null)
        {
            Console.WriteLine($"tray panel {panel} is empty");
            return;
        }

        // The anchor cell comes from the first block's position relative to the panel: add half a
        // cell, divide by the panel scale, divide by the cell size and floor. Aim at the middle
        // of the wanted cell.
        var grid = board.gridSize;
        var scale = board.boardPanel.localScale.x;
        var anchor = board.boardPanel.position + new Vector3(
            ((column + 0.5f) * scale - 0.5f) * grid,
            ((row + 0.5f) * scale - 0.5f) * grid,
            0f);
        // The first block sits at the shape's position minus blocksMinMaxGap, and Drag puts the
        // shape at the mouse raised by y_offset (the camera maps screen to world as identity).
        var drag = shape.GetComponent<VALVIREX.Drag>();
        Input.mousePosition = anchor + shape.blocksMinMaxGap - new Vector3(0f, drag.y_offset, 0f);

        for (var i = 0; i < 3; i++)
        {
            shape.gameObject.SendMessage("OnMouseDrag");
            Engine.RunFrame();
        }
        if (!drag.IsDragging())
        {
            // The game ignores drags while the start animation plays, the board clears or it is over.
            Console.WriteLine($"the shape in tray panel {panel} did not follow the drag");
        }
        shape.gameObject.SendMessage("OnMouseUp");
        Engine.RunFrame();
    }

    static bool TryParseInts(string text, out int[] values)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        values = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i]))
            {
                return false;
            }
        }
        return true;
    }
}
