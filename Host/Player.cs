using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OccultHost
{
    /// <summary>
    /// Plays the built scene as a player would: runs frames at a fixed step and works the stand-in
    /// mouse. The host and the tests use the same clicks.
    /// </summary>
    public sealed class Player
    {
        public const float FrameStep = 1f / 60f;

        private readonly OccultScene scene;

        public Player(OccultScene scene)
        {
            this.scene = scene;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                EngineLoop.Step(FrameStep);
        }

        public void Wait(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end - FrameStep * 0.5f)
                EngineLoop.Step(FrameStep);
        }

        /// <summary>
        /// Runs until the screen has stayed the same for a second of game time with no coroutine
        /// running, or for three seconds whatever runs (at most maxSeconds).
        /// </summary>
        public void Settle(float maxSeconds = 20f)
        {
            string last = Screen();
            float stableSince = Time.time;
            float end = Time.time + maxSeconds;
            while (Time.time < end)
            {
                float stable = Time.time - stableSince;
                if (stable >= 3f || (stable >= 1f && EngineLoop.RunningCoroutines == 0))
                    return;
                EngineLoop.Step(FrameStep);
                string now = Screen();
                if (now != last)
                {
                    last = now;
                    stableSince = Time.time;
                }
            }
        }

        public void Hold(float seconds)
        {
            Mouse.current.leftButton.Press();
            Wait(seconds);
            Mouse.current.leftButton.Release();
            Frames(1);
        }

        public void MoveTo(Vector3 world)
        {
            Vector3 screen = scene.Camera.WorldToScreenPoint(world);
            Mouse.current.MoveTo(new Vector2(screen.x, screen.y));
        }

        /// <summary>
        /// Moves the mouse over the collider of the active object with that name (or the first
        /// active collider under it), presses for a frame and releases. False when none is found.
        /// </summary>
        public bool Click(string name)
        {
            Collider2D target = FindClickable(name);
            if (target == null)
                return false;
            MoveTo(target.bounds.center);
            Frames(1);
            Mouse.current.leftButton.Press();
            Frames(1);
            Mouse.current.leftButton.Release();
            Frames(1);
            return true;
        }

        /// <summary>
        /// Presses over one object, moves to another over a few frames and releases there.
        /// </summary>
        public bool Drag(string fromName, Vector3 toWorld)
        {
            Collider2D from = FindClickable(fromName);
            if (from == null)
                return false;
            Vector3 start = from.bounds.center;
            MoveTo(start);
            Frames(1);
            Mouse.current.leftButton.Press();
            Frames(1);
            for (int i = 1; i <= 10; i++)
            {
                MoveTo(Vector3.Lerp(start, toWorld, i / 10f));
                Frames(1);
            }

            Mouse.current.leftButton.Release();
            Frames(1);
            return true;
        }

        public static Collider2D FindClickable(string name)
        {
            List<Collider2D> colliders = ActiveColliders();
            Collider2D named = colliders.Find(collider => collider.gameObject.name == name);
            return named != null ? named : colliders.Find(collider => HasAncestorNamed(collider.transform, name));
        }

        private static bool HasAncestorNamed(Transform transform, string name)
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                if (t.name == name)
                    return true;
            }

            return false;
        }

        private static List<Collider2D> ActiveColliders()
        {
            List<Collider2D> result = new List<Collider2D>();
            foreach (GameObject root in EngineLoop.RootObjects())
            {
                foreach (Collider2D collider in root.GetComponentsInChildren<Collider2D>())
                {
                    if (collider.isActiveAndEnabled)
                        result.Add(collider);
                }
            }

            return result;
        }

        /// <summary>
        /// The screen as text: each visible text, then each clickable object by name with its
        /// sprite's name and its texts.
        /// </summary>
        public string Screen()
        {
            StringBuilder texts = new StringBuilder();
            StringBuilder clickables = new StringBuilder();
            List<Collider2D> colliders = ActiveColliders();
            HashSet<TMP_Text> shownWithClickable = new HashSet<TMP_Text>();

            foreach (Collider2D collider in colliders)
            {
                SpriteRenderer renderer = collider.GetComponent<SpriteRenderer>();
                string sprite = renderer != null && renderer.enabled && renderer.sprite != null ? renderer.sprite.name : "-";
                clickables.Append("  [").Append(collider.gameObject.name).Append(']');
                if (collider.transform.parent != null && CountNamed(colliders, collider.gameObject.name) > 1)
                    clickables.Append(" in ").Append(collider.transform.parent.name);
                clickables.Append(' ').Append(sprite);
                foreach (TMP_Text text in collider.GetComponentsInChildren<TMP_Text>())
                {
                    shownWithClickable.Add(text);
                    if (IsVisible(text))
                        clickables.Append(" \"").Append(OneLine(text.text)).Append('"');
                }

                clickables.AppendLine();
            }

            foreach (GameObject rootObject in EngineLoop.RootObjects())
            {
                foreach (TMP_Text text in rootObject.GetComponentsInChildren<TMP_Text>())
                {
                    if (!shownWithClickable.Contains(text) && IsVisible(text))
                        texts.Append("  ").AppendLine(OneLine(text.text));
                }
            }

            return "screen:\n" + texts + "clickable:\n" + clickables;
        }

        private static int CountNamed(List<Collider2D> colliders, string name) =>
            colliders.FindAll(c => c.gameObject.name == name).Count;

        private static bool IsVisible(TMP_Text text) =>
            text.isActiveAndEnabled && text.color.a > 0.05f && !string.IsNullOrWhiteSpace(text.text);

        private static string OneLine(string text) =>
            text.Replace("\r", "").Replace("\n", " / ").Trim();

        public static float ParseSeconds(string text) =>
            float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
