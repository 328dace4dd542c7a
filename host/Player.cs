// The host's part of the Unity player: loads a scene, runs frames and turns typed commands into
// the input and clicks a player would give.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace FutureTrain.Host
{
    public sealed class Player
    {
        public const float Frame = 1f / 30f;
        private readonly TextWriter output;
        /// <summary>The elements the pointer is over: the hovered element and its ancestors, deepest first.</summary>
        private readonly List<VisualElement> underPointer = new List<VisualElement>();
        private Vector2 pointer;

        public Player(TextWriter output) { this.output = output; }

        /// <summary>Registers the scenes, loads the first one and runs one frame.</summary>
        public void Start(string scenePath = MainMenu.ScenePath)
        {
            EngineLoop.Reset();
            GameScenes.Register();
            EngineLoop.LoadScene(scenePath);
            Step();
        }

        public bool QuitRequested => EngineLoop.QuitRequested;

        /// <summary>Runs a frame, and one more where it loaded a scene, so what the player sees has started.</summary>
        private static void Step()
        {
            int loads = EngineLoop.SceneLoads;
            EngineLoop.Step(Frame);
            if (EngineLoop.SceneLoads != loads) EngineLoop.Step(Frame);
        }

        /// <summary>Carries out one command line; errors print one line and change nothing.</summary>
        public void Execute(string line)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "show": Show(); break;
                case "click": Click(argument); break;
                case "select": Select(argument); break;
                case "hover": Hover(argument); break;
                case "key": Key(argument); break;
                case "left": Pointer(argument, Mouse.current.leftButton); break;
                case "right": Pointer(argument, Mouse.current.rightButton); break;
                case "wait":
                    if (float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) && seconds >= 0) EngineLoop.Run(seconds, Frame);
                    else output.WriteLine("wait: нужно число секунд");
                    break;
                case "quit": Application.Quit(); break;
                default: output.WriteLine("Неизвестная команда: " + parts[0]); break;
            }
        }

        private static VisualElement[] Roots() =>
            Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None).Select(d => d.rootVisualElement).ToArray();

        private static IEnumerable<VisualElement> Visible(VisualElement element)
        {
            if (element.resolvedStyle.display == DisplayStyle.None) yield break;
            yield return element;
            if (element is DropdownField || element is Button) yield break;
            foreach (var child in element.hierarchy.Children())
                foreach (var e in Visible(child)) yield return e;
        }

        private void Show()
        {
            foreach (var element in Roots().SelectMany(Visible))
            {
                if (element is DropdownField dropdown)
                    output.WriteLine("<" + dropdown.name + "> " + string.Join(" | ", dropdown.choices.Select((c, i) => i == dropdown.index ? "*" + c + "*" : c)));
                else if (element is Button button)
                    output.WriteLine("[" + (button.name ?? "") + "] " + Caption(button) + (button.enabledInHierarchy ? "" : " (недоступна)"));
                else if (element is TextElement text && !string.IsNullOrWhiteSpace(text.text))
                    output.WriteLine(text.text);
            }
            foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                output.WriteLine("Сцена: " + string.Join(" · ", Pressable(camera).OrderBy(p => p.screen.x).Select(p => p.collider.name)));
        }

        /// <summary>The colliders whose centre this camera shows, with that centre on the screen: what `left` and `right` can press.</summary>
        private static IEnumerable<(Collider2D collider, Vector3 screen)> Pressable(Camera camera) =>
            Object.FindObjectsByType<Collider2D>(FindObjectsSortMode.None).Select(c => (collider: c, screen: camera.WorldToScreenPoint(c.bounds.center)))
                .Where(p => camera.pixelRect.Contains(p.screen));

        /// <summary>A button's own text and the visible texts inside it.</summary>
        private static string Caption(Button button) =>
            string.Join(" · ", new[] { button.text }.Concat(button.hierarchy.Children().SelectMany(Visible).OfType<TextElement>().Select(t => t.text))
                .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Replace('\n', ' ')));

        /// <summary>The visible elements of that name or, where they have no name, of that text.</summary>
        private static IEnumerable<T> Named<T>(string name) where T : VisualElement =>
            Roots().SelectMany(Visible).OfType<T>().Where(e => e.name == name || string.IsNullOrEmpty(e.name)
                && (e is Button button ? Caption(button) : (e as TextElement)?.text) == name);

        private void Click(string name)
        {
            var matches = Named<Button>(name).ToList();
            var button = matches.FirstOrDefault(b => b.enabledInHierarchy);
            if (button == null)
            {
                output.WriteLine(matches.Count > 0 ? "Кнопка недоступна: " + name : "Нет такой кнопки на экране: " + name);
                return;
            }
            button.Click();
            Step();
        }

        private void Select(string argument)
        {
            int split = argument.LastIndexOf(' ');
            string name = split > 0 ? argument.Substring(0, split) : argument;
            var dropdown = Roots().SelectMany(Visible).OfType<DropdownField>().FirstOrDefault(d => d.name == name);
            if (dropdown == null || split <= 0 || !int.TryParse(argument.Substring(split + 1), out int index) || index < 0 || index >= dropdown.choices.Count)
            {
                output.WriteLine("Нет такого списка или пункта: " + argument);
                return;
            }
            dropdown.index = index;
            Step();
        }

        /// <summary>
        /// Moves the pointer to the centre of the named element (or, with no name, off every element): the elements it
        /// leaves get PointerLeaveEvent, deepest first, then those it enters get PointerEnterEvent, outermost first; then a frame.
        /// </summary>
        private void Hover(string name)
        {
            VisualElement target = null;
            if (name.Length > 0 && (target = Named<VisualElement>(name).FirstOrDefault()) == null)
            {
                output.WriteLine("Нет такого элемента на экране: " + name);
                return;
            }
            var now = new List<VisualElement>();
            for (var e = target; e != null; e = e.hierarchy.parent) now.Add(e);
            if (target != null) pointer = target.worldBound.center;
            // An element taken off its panel meanwhile is no longer under the pointer and gets no event.
            foreach (var left in underPointer.Except(now).Where(e => e.panel != null)) left.SendEvent(PointerLeaveEvent.GetPooled(pointer, -1));
            var entered = Enumerable.Reverse(now).Except(underPointer).ToList();
            underPointer.Clear();
            underPointer.AddRange(now);
            foreach (var e in entered) e.SendEvent(PointerEnterEvent.GetPooled(pointer, -1));
            Step();
        }

        private void Key(string key)
        {
            var keyboard = Keyboard.current;
            ButtonControl control = key switch
            {
                "escape" => keyboard.escapeKey,
                "space" => keyboard.spaceKey,
                "1" => keyboard.digit1Key,
                "2" => keyboard.digit2Key,
                _ => null
            };
            if (control == null) { output.WriteLine("Неизвестная клавиша: " + key); return; }
            control.Press();
            Step();
        }

        /// <summary>Presses the button over the centre of the named object's collider, through the camera that shows it.</summary>
        private void Pointer(string name, ButtonControl button)
        {
            if (!Object.FindObjectsByType<Collider2D>(FindObjectsSortMode.None).Any(c => c.name == name)) { output.WriteLine("Нет такого объекта: " + name); return; }
            foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                var shown = Pressable(camera).FirstOrDefault(p => p.collider.name == name);
                if (!shown.collider) continue;
                Mouse.current.position.Set(shown.screen);
                button.Press();
                Step();
                return;
            }
            output.WriteLine("Объект не виден: " + name);
        }
    }
}
