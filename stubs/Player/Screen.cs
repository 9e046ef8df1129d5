// The start (the engine's part): stand-in for the player's screen. Prints what a player would see —
// the visible UI of every root in hierarchy order, the music, and in lvlGame the board and the
// tray — and finds the visible buttons and input fields that commands name.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Scrmizu;
using VALVIREX;

static class PlayerScreen
{
    static Dictionary<Transform, int> pagedContents = new Dictionary<Transform, int>();

    public static void Print()
    {
        var state = GenericSingleton<GameFSMManager>.HasInstance ? GameFSMManager.Instance.CurrentStateName : string.Empty;
        var sound = UnityEngine.Object.FindObjectOfType<SoundManager>();
        var music = sound != null && sound.musicSource != null && sound.musicSource.isPlaying && sound.musicSource.clip != null
            ? sound.musicSource.clip.name
            : "none";
        Console.WriteLine($"scene {SceneManager.GetActiveScene().name} | state {state} | music {music}");
        pagedContents = UnityEngine.Object.FindObjectsOfType<PagedScrollRect>()
            .Where(p => p.Content != null)
            .ToDictionary(p => (Transform)p.Content, p => p.Page);

        foreach (var root in Engine.RootObjects.ToList())
        {
            var lines = Walk(root.transform, "  ");
            if (lines.Count > 0)
            {
                Console.WriteLine($"== {root.name} ==");
                lines.ForEach(Console.WriteLine);
            }
        }

        if (SceneManager.GetActiveScene().name == "lvlGame")
        {
            PrintBoard();
        }
    }

    // Visible buttons, input fields and non-empty texts under t; a ManagedUI heads its own block.
    static List<string> Walk(Transform t, string indent)
    {
        var lines = new List<string>();
        var go = t.gameObject;
        if (!go.activeSelf)
        {
            return lines;
        }

        var button = go.GetComponent<Button>();
        if (button != null)
        {
            lines.Add($"{indent}button {go.name} [{LabelOf(t)}]{(button.interactable ? string.Empty : " (disabled)")}");
            return lines;
        }

        var input = go.GetComponent<InputField>();
        if (input != null)
        {
            lines.Add($"{indent}input {go.name} = \"{input.text}\"");
            return lines;
        }

        var text = TextOf(go);
        if (!string.IsNullOrEmpty(text))
        {
            lines.Add($"{indent}{go.name}: {text.Replace("\n", "\n" + indent + "  ")}");
        }

        var ui = go.GetComponent<ManagedUI>();
        var childIndent = ui != null ? indent + "  " : indent;
        var childLines = new List<string>();
        var leafTexts = new List<string>();
        var onlyLeafTexts = true;
        // A paged scroll view shows only its current page.
        var shown = pagedContents.TryGetValue(t, out var page) ? Enumerable.Range(page, page < t.childCount ? 1 : 0) : Enumerable.Range(0, t.childCount);
        foreach (var i in shown)
        {
            var child = t.GetChild(i);
            var sub = Walk(child, childIndent);
            var leaf = TextOf(child.gameObject);
            if (sub.Count == 1 && !string.IsNullOrEmpty(leaf) && child.GetComponent<Button>() == null && child.GetComponent<InputField>() == null)
            {
                leafTexts.Add(leaf);
            }
            else if (sub.Count > 0)
            {
                onlyLeafTexts = false;
            }
            childLines.AddRange(sub);
        }

        if (ui != null && childLines.Count > 0)
        {
            lines.Insert(0, $"{indent}[{ui.GetType().Name}]");
        }
        if (ui == null && lines.Count == 0 && onlyLeafTexts && leafTexts.Count > 1)
        {
            // A row of plain texts (a ranking row, a list item) reads as one line.
            lines.Add($"{indent}{go.name}: {string.Join(" | ", leafTexts).Replace("\n", "\n" + indent + "  ")}");
            return lines;
        }
        lines.AddRange(childLines);
        return lines;
    }

    static string TextOf(GameObject go)
    {
        var text = go.GetComponent<Text>();
        if (text != null)
        {
            return text.text;
        }
        var tmp = go.GetComponent<TextMeshProUGUI>();
        return tmp != null ? tmp.text : null;
    }

    static string LabelOf(Transform t)
    {
        for (var i = 0; i < t.childCount; i++)
        {
            var child = t.GetChild(i);
            if (!child.gameObject.activeSelf)
            {
                continue;
            }
            var label = TextOf(child.gameObject);
            if (string.IsNullOrEmpty(label))
            {
                label = LabelOf(child);
            }
            if (!string.IsNullOrEmpty(label))
            {
                return label;
            }
        }
        return string.Empty;
    }

    // The visible T whose object name or path ends with name. When several match, the one in the
    // highest UI layer (a popup over the scene), and then the last drawn, is the one on top.
    public static T Find<T>(string name) where T : Component
    {
        T found = null;
        var foundLayer = int.MinValue;
        foreach (var root in Engine.RootObjects.ToList())
        {
            Collect(root.transform, root.name, name, ref found, ref foundLayer);
        }
        return found;
    }

    static void Collect<T>(Transform t, string path, string name, ref T found, ref int foundLayer) where T : Component
    {
        if (!t.gameObject.activeSelf)
        {
            return;
        }

        var component = t.GetComponent<T>();
        if (component != null && (path == name || path.EndsWith("/" + name, StringComparison.Ordinal)))
        {
            var layer = LayerOf(t);
            if (layer >= foundLayer)
            {
                found = component;
                foundLayer = layer;
            }
        }

        for (var i = 0; i < t.childCount; i++)
        {
            var child = t.GetChild(i);
            Collect(child, path + "/" + child.name, name, ref found, ref foundLayer);
        }
    }

    static int LayerOf(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            var ui = t.GetComponent<ManagedUI>();
            if (ui != null)
            {
                return (int)ui.Layer;
            }
        }
        return -1;
    }

    // ---- lvlGame ----

    static void PrintBoard()
    {
        var board = UnityEngine.Object.FindObjectOfType<BoardManager>();
        if (board == null || board.matrix == null || board.boardCells == null)
        {
            return;
        }

        var rows = board.matrix.GetLength(0);
        var columns = board.matrix.GetLength(1);
        var filled = new SortedSet<string>();
        var empty = new SortedSet<string>();
        var marker = new SortedSet<string>();
        Console.WriteLine($"board (row {rows - 1} on top; '#' filled, '@' marker, '.' empty):");
        Console.WriteLine("     " + string.Join(" ", Enumerable.Range(0, columns)));
        for (var r = rows - 1; r >= 0; r--)
        {
            var line = new List<string>();
            for (var c = 0; c < columns; c++)
            {
                var cell = board.boardCells[r, c];
                var isMarker = cell != null && cell.dttoFriendRenderer != null && cell.dttoFriendRenderer.gameObject.activeSelf;
                line.Add(isMarker ? "@" : board.matrix[r, c] > 0 ? "#" : ".");
                if (cell == null)
                {
                    continue;
                }
                if (isMarker)
                {
                    marker.Add(SpriteName(cell.dttoFriendRenderer));
                }
                else
                {
                    (board.matrix[r, c] > 0 ? filled : empty).Add(SpriteName(cell.normalTile));
                }
            }
            Console.WriteLine($"  {r}  {string.Join(" ", line)}");
        }

        var hud = UnityEngine.Object.FindObjectOfType<GameHUD>();
        if (hud != null && hud.scoreText != null)
        {
            Console.WriteLine($"score {hud.scoreText.text}");
        }
        var background = GameObject.Find("Board Background");
        Console.WriteLine($"cell sprites: filled {string.Join(", ", filled)} | empty {string.Join(", ", empty)}"
            + $" | marker {string.Join(", ", marker)} | background {(background != null ? SpriteName(background.GetComponent<SpriteRenderer>()) : string.Empty)}");

        var shapes = UnityEngine.Object.FindObjectOfType<ShapeManager>();
        if (shapes == null)
        {
            return;
        }
        var grids = new List<string[]>();
        var heads = new List<string>();
        for (var p = 0; p < shapes.shapesPanel.Length; p++)
        {
            var shape = TrayShape(shapes.shapesPanel[p]);
            if (shape == null || shape.shapeSt.Rows == null)
            {
                heads.Add($"{p}: -");
                grids.Add(Array.Empty<string>());
                continue;
            }
            var block = shape.blockList != null && shape.blockList.Count > 0 ? shape.blockList[0].GetComponent<SpriteRenderer>() : null;
            heads.Add($"{p}: {shape.shapeSt.name} ({SpriteName(block)})");
            grids.Add(shape.shapeSt.Rows.Reverse()
                .Select(row => string.Concat(row.Columns.Select(v => v == 1 ? '#' : '.')))
                .ToArray());
        }
        var width = Math.Max(8, heads.Max(h => h.Length) + 2);
        Console.WriteLine("tray " + string.Concat(heads.Select(h => h.PadRight(width))).TrimEnd());
        for (var i = 0; i < grids.Max(g => g.Length); i++)
        {
            Console.WriteLine("     " + string.Concat(grids.Select(g => "   " + (i < g.Length ? g[i] : string.Empty).PadRight(width - 3))).TrimEnd());
        }
    }

    // The last Shape under a tray panel: the live one, as the dealt set replaces the old.
    public static Shape TrayShape(Transform tray)
    {
        Shape shape = null;
        for (var i = 0; i < tray.childCount; i++)
        {
            var candidate = tray.GetChild(i).GetComponent<Shape>();
            if (candidate != null)
            {
                shape = candidate;
            }
        }
        return shape;
    }

    static string SpriteName(SpriteRenderer renderer)
    {
        return renderer != null && renderer.sprite != null ? renderer.sprite.name : "-";
    }
}
