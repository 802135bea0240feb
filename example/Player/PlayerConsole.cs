// The host's screen and mouse: prints what is visible and sends pointer, typing and dropdown input to objects
// found by their path of names, one command a line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telbenix.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Player
{
    /// <summary>
    /// Commands are queued from whichever thread calls ReadCommands and are run only by RunPending,
    /// on the loop's thread, so scene objects are touched on one thread alone.
    /// </summary>
    public sealed class PlayerConsole
    {
        readonly ConcurrentQueue<string> _commands = new();
        readonly TextWriter _output;
        float _waitUntil;

        public PlayerConsole(TextWriter output) => _output = output;

        public void ReadCommands(TextReader input)
        {
            // Blocks until the reader ends, so it belongs off the loop's thread; the concurrent
            // queue lets RunPending dequeue meanwhile.
            for (string line; (line = input.ReadLine()) != null;) _commands.Enqueue(line);
        }

        /// <summary>Runs the commands that are due, between frames, on the loop's thread.</summary>
        public void RunPending()
        {
            // The wait is checked before each dequeue, so a "wait" run in this pass holds back the
            // lines after it until a later frame. A failing line is reported and the next one
            // still runs.
            while (Time.unscaledTime >= _waitUntil && _commands.TryDequeue(out var line))
            {
                try { Run(line); }
                catch (Exception e) { _output.WriteLine($"error: {e.Message}"); }
            }
        }

        public void Run(string line)
        {
            // At most three parts: command, path, rest. The rest keeps its spaces, so typed text
            // and drag's "X Y" stay one argument, and a path cannot hold a space. A missing
            // argument throws, and RunPending prints that as an error.
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            switch (parts[0])
            {
                case "screen":
                    _output.Write(Screen());
                    break;
                case "click":
                    Click(Find(parts[1]));
                    break;
                case "doubleclick":
                    var target = Find(parts[1]);
                    Click(target);
                    Click(target);
                    break;
                case "type":
                    var field = Find(parts[1]).GetComponent<TMP_InputField>();
                    field.text = string.Empty;
                    // The field is cleared first, so "type PATH" with no text leaves it empty.
                    foreach (var ch in parts.Length > 2 ? parts[2] : string.Empty) field.Append(ch);
                    break;
                case "select":
                    // The index counts from 0, as Screen prints the options ("0 a | 1 b").
                    Find(parts[1]).GetComponent<TMP_Dropdown>().value = int.Parse(parts[2]);
                    break;
                case "drag":
                    // One drag event at that screen position between enter and exit; no begin-drag
                    // or end-drag is sent.
                    var xy = parts[2].Split(' ');
                    var data = new PointerEventData(null) { position = new Vector2(float.Parse(xy[0]), float.Parse(xy[1])) };
                    var dragged = Find(parts[1]);
                    ExecuteEvents.Execute(dragged, data, ExecuteEvents.pointerEnterHandler);
                    ExecuteEvents.Execute(dragged, data, ExecuteEvents.dragHandler);
                    ExecuteEvents.Execute(dragged, data, ExecuteEvents.pointerExitHandler);
                    break;
                case "wait":
                    // Unscaled time, so a time scale of 0 does not stall the queue.
                    _waitUntil = Time.unscaledTime + float.Parse(parts[1]);
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    _output.WriteLine($"unknown command: {parts[0]}");
                    break;
            }
        }

        static void Click(GameObject target)
        {
            // Every click lands at the origin; handlers that read the position all see (0, 0).
            var data = new PointerEventData(null) { position = Vector2.zero };
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
        }

        #region Paths

        /// <summary>The active object at PATH: names from any object down, "#N" picking the Nth of same-named siblings.</summary>
        public static GameObject Find(string path)
        {
            var names = path.Split('/');
            // The first name may sit anywhere, and the first start, in AllObjects order, whose
            // whole path resolves wins. ToArray takes the candidates before the walk begins.
            foreach (var start in EngineLoop.AllObjects.Where(o => Visible(o) && Matches(o, names[0])).ToArray())
            {
                var current = start;
                foreach (var name in names.Skip(1))
                {
                    current = Children(current).FirstOrDefault(c => Matches(c, name));
                    if (current == null) break;
                }
                if (current != null) return current;
            }
            throw new ArgumentException($"nothing visible at {path}");
        }

        /// <summary>
        /// Matches compares with Name, suffix included, so a plain "Row" matches nothing once two
        /// active siblings are called Row: use "Row#2".
        /// </summary>
        static bool Matches(GameObject go, string name) => Name(go) == name;

        static IEnumerable<GameObject> Children(GameObject go) =>
            go.transform.Cast<Transform>().Select(t => t.gameObject).Where(g => g.activeSelf && !(g.GetComponent<CanvasGroup>()?.alpha <= 0f));

        /// <summary>Active, and not faded out by its own or a parent's CanvasGroup.</summary>
        static bool Visible(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                // With no CanvasGroup the lifted comparison is false, so the object is not hidden
                // by it.
                if (t.GetComponent<CanvasGroup>()?.alpha <= 0f) return false;
            }
            return go.activeInHierarchy;
        }

        /// <summary>An object's name, with "#N" when active siblings share it.</summary>
        static string Name(GameObject go)
        {
            var parent = go.transform.parent;
            if (parent == null) return go.name;
            var same = Children(parent.gameObject).Where(c => c.name == go.name).ToList();
            // N is 1-based and counts only active, unfaded siblings, so it shifts when one of them
            // hides. Three visible "Row" give Row#1, Row#2, Row#3.
            return same.Count > 1 ? $"{go.name}#{same.IndexOf(go) + 1}" : go.name;
        }

        #endregion

        #region Screen

        /// <summary>Every visible view and what it shows, by path from the view, then the audio sources.</summary>
        public static string Screen()
        {
            var lines = new List<string>();
            // Only outermost views head a section; a nested view is printed inside its parent's
            // tree.
            var views = EngineLoop.AllObjects.Where(o => Visible(o) && o.GetComponent<ViewObjectBase>() != null
                                                         && !Ancestors(o).Any(a => a.GetComponent<ViewObjectBase>() != null));
            foreach (var view in views)
            {
                lines.Add($"[{view.name}]");
                Describe(view, view.name, lines);
            }
            // What is heard: every playing audio source, wherever it sits.
            var sources = EngineLoop.AllObjects.Where(o => o.activeInHierarchy && o.GetComponent<AudioSource>() != null).ToList();
            if (sources.Count > 0) lines.Add("[Audio]");
            lines.AddRange(sources.Select(o => $"  {o.name}: {(o.GetComponent<AudioSource>().mute ? "audio (muted)" : "audio")}"));
            return string.Join(Environment.NewLine, lines) + Environment.NewLine;
        }

        static IEnumerable<GameObject> Ancestors(GameObject go)
        {
            for (var t = go.transform.parent; t != null; t = t.parent) yield return t.gameObject;
        }

        static void Describe(GameObject go, string path, List<string> lines)
        {
            var shown = new List<string>();
            if (go.GetComponent<TMP_InputField>() is { } input) shown.Add($"input \"{input.text}\"");
            else if (go.GetComponent<TMP_Text>() is { } text) shown.Add($"\"{text.text}\"");
            if (go.GetComponent<Button>() is { } button) shown.Add(button.interactable ? "button" : "button (disabled)");
            if (go.GetComponent<Toggle>() is { } toggle) shown.Add(toggle.isOn ? "toggle [x]" : "toggle [ ]");
            if (go.GetComponent<TMP_Dropdown>() is { } dropdown)
            {
                shown.Add($"dropdown {dropdown.value}: {string.Join(" | ", dropdown.options.Select((o, i) => $"{i} {o.text}"))}");
            }
            // A RawImage with no texture prints nothing here, since a RawImage is not an Image.
            if (go.GetComponent<RawImage>() is { texture: { } texture } raw)
            {
                shown.Add($"image {texture.width}x{texture.height} uv ({raw.uvRect.x:0.##}, {raw.uvRect.y:0.##}, {raw.uvRect.width:0.##}, {raw.uvRect.height:0.##})");
            }
            else if (go.GetComponent<Image>() != null) shown.Add("image");
            if (go.GetComponent<AspectRatioFitter>() is { } fitter) shown.Add($"aspect {fitter.aspectRatio:0.###} {fitter.aspectMode}");
            if (go.GetComponent<IDragHandler>() != null && go.transform is RectTransform { parent: RectTransform area } handle)
            {
                // Position over the parent's width: x 300 of 1200 prints "divider at 300 of 1200
                // (25%)".
                shown.Add($"divider at {handle.anchoredPosition.x:0} of {area.sizeDelta.x:0} ({handle.anchoredPosition.x / area.sizeDelta.x:0%})");
            }
            if (go.GetComponent<GridLayoutGroup>() is { } grid) shown.Add($"grid {grid.constraintCount} columns, cell {grid.cellSize.x:0}x{grid.cellSize.y:0}");
            if (shown.Count > 0) lines.Add($"  {path}: {string.Join(", ", shown)}");
            // Child segments use Name, the same "#N" form Find matches.
            foreach (var child in Children(go)) Describe(child, $"{path}/{Name(child)}", lines);
        }

        #endregion
    }
}
