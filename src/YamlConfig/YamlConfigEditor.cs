/*
 * Draws a full-screen IMGUI window in which the text of every file of one YAML source can be
 * edited, checked live and then saved, applied or discarded. Open copies the source's file texts
 * into the input dictionary, and the window works only on that copy until a save button hands it
 * to the manager's SetLocalFiles. Close just drops the active source. Each Draw pass renders the
 * buttons first. It then handles Tab for every file, draws a collapsible text area and re-parses
 * the text into a fresh document to collect errors and warnings. The hasErrors flag found in one
 * pass gates the save buttons in the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Cursor = UnityEngine.Cursor;
using YamlDotNet.Core;

namespace YamlConfig
{
    public sealed class YamlConfigEditor
    {
        /// <summary>
        /// Identity by default. The button captions and the valid-syntax label pass through it, but
        /// the per-file error and warning texts built in Draw do not.
        /// </summary>
        public Func<string, string> Translate { get; set; } = s => s;
        private const int WindowId = -69;

        private readonly YamlConfigManager manager;
        private readonly string windowTitle;

        private YamlConfigSource active;
        /// <summary>
        /// Working copy mapping file path to text for the active source. Edits land here, not in
        /// the source, until a save button is pressed.
        /// </summary>
        private Dictionary<string, string> input = new();
        /// <summary>
        /// Collapse and scroll state are keyed by path and kept across Open calls, so reopening a
        /// source keeps its layout.
        /// </summary>
        private readonly Dictionary<string, bool> collapsed = new();
        private readonly Dictionary<string, Vector2> scroll = new();
        private Vector2 errorScroll;
        private bool hasErrors;

        public YamlConfigEditor(YamlConfigManager manager, string windowTitle)
        {
            this.manager = manager;
            this.windowTitle = windowTitle;
        }

        public bool IsOpen => active != null;

        public void Open(YamlConfigSource source)
        {
            active = source;
            // Copied so that discarding leaves source.Files untouched.
            input = source.Files.ToDictionary(kv => kv.Key, kv => kv.Value);
            foreach (string path in input.Keys)
            {
                if (!collapsed.ContainsKey(path))
                {
                    // Count is read before the new key is added. The first four paths ever seen
                    // therefore start expanded (counts 0 to 3 give false), and any later new path
                    // starts collapsed: with six new files, the fifth and sixth are collapsed.
                    collapsed[path] = collapsed.Count > 3;
                    scroll[path] = Vector2.zero;
                }
            }
        }

        public void Close() => active = null;

        public void DrawOpenButtons()
        {
            GUILayout.BeginVertical();
            foreach (YamlConfigSource source in manager.Sources)
            {
                // Sources with no loaded files get no button.
                if (source.Files.Count > 0 && GUILayout.Button(source.EditButtonName(), GUILayout.ExpandWidth(true)))
                {
                    Open(source);
                }
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Keeps the cursor unlocked and visible while the editor is open.
        /// </summary>
        public void Update()
        {
            if (active != null)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        public void OnGUI()
        {
            if (active == null)
            {
                return;
            }

            // Also frees the cursor on every GUI event, not only when the host calls Update.
            Update();
            GUILayout.Window(WindowId, new Rect(10f, 10f, Screen.width - 20, Screen.height - 20), Draw, windowTitle);
        }

        private void Draw(int _)
        {
            if (active == null)
            {
                return;
            }

            GUI.Box(
                new Rect(0f, 0f, Screen.width, Screen.height),
                Texture2D.blackTexture
            );

            GUILayout.BeginHorizontal();
            // The save buttons are disabled when the previous pass found errors, or when the
            // configuration is locked and this instance is not the source of truth. The extra
            // !hasErrors checks guard the click itself.
            GUI.enabled = !hasErrors && (!manager.IsLocked || manager.IsSourceOfTruth);
            if (GUILayout.Button(Translate("Save and Apply")) && !hasErrors)
            {
                manager.SetLocalFiles(active, input, true);
                // The horizontal group is closed before returning so IMGUI's Begin/End layout
                // calls stay balanced.
                GUILayout.EndHorizontal();
                Close();
                return;
            }
            // Offered only to the source of truth. It passes saveToDisk false, so the change is
            // applied without touching the files.
            if (manager.IsSourceOfTruth && GUILayout.Button(Translate("Apply without Saving")) && !hasErrors)
            {
                manager.SetLocalFiles(active, input, false);
                GUILayout.EndHorizontal();
                Close();
                return;
            }

            GUI.enabled = true;
            if (GUILayout.Button(Translate("Discard and Close")))
            {
                GUILayout.EndHorizontal();
                Close();
                return;
            }
            GUILayout.EndHorizontal();

            // Reset here and recomputed below, so the value that gated the buttons above came from
            // the previous pass.
            hasErrors = false;
            string errorText = "";
            string warningText = "";

            // Keys are copied with ToList because the loop assigns into input while walking them.
            foreach (string path in input.Keys.ToList())
            {
                string fieldName = $"yaml textarea for {path}";
                bool isFocusedTextInput = GUI.GetNameOfFocusedControl() == fieldName && Event.current.isKey && Event.current.type is EventType.KeyDown or EventType.KeyUp;
                // Both KeyDown and KeyUp of Tab are consumed so IMGUI does not move focus away
                // from the text area. Only KeyDown inserts two spaces, and the editor text is
                // copied back into input so the insertion is kept.
                if (isFocusedTextInput && (Event.current.keyCode == KeyCode.Tab || Event.current.character == '\t'))
                {
                    if (Event.current.type == EventType.KeyDown)
                    {
                        TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                        editor.Insert(' ');
                        editor.Insert(' ');
                        input[path] = editor.text;
                    }
                    Event.current.Use();
                }

                // A header box is drawn only when there are several files, and clicking a file's
                // name toggles it. A lone file is forced open.
                if (input.Count > 1)
                {
                    GUILayout.BeginVertical(GUI.skin.box);
                    if (GUILayout.Button(Path.GetFileName(path), new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true, stretchWidth = true, fontSize = 15 }, GUILayout.ExpandWidth(true)))
                    {
                        collapsed[path] = !collapsed[path];
                    }
                }
                else
                {
                    collapsed[path] = false;
                }

                if (!collapsed[path])
                {
                    scroll[path] = GUILayout.BeginScrollView(scroll[path], GUILayout.ExpandHeight(true));
                    GUI.SetNextControlName(fieldName);
                    input[path] = GUILayout.TextArea(input[path], GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                    GUILayout.EndScrollView();
                }

                if (input.Count > 1)
                {
                    GUILayout.EndVertical();
                }

                // Each file is parsed on its own into a fresh document from the source's factory,
                // so errors and warnings are reported under that file's name.
                try
                {
                    YamlDocument document = active.CreateDocument();
                    document.Parse(YamlDocument.ParseYaml(input[path]));

                    if (document.configErrors.Count > 0)
                    {
                        hasErrors = true;
                        errorText += "There are errors in " + Path.GetFileName(path) + ":\n" + string.Join("\n", document.configErrors) + "\n";
                    }

                    if (document.configWarnings.Count > 0)
                    {
                        warningText += "Warnings for " + Path.GetFileName(path) + " (not critical, but results may be unexpected):\n" + string.Join("\n", document.configWarnings) + "\n";
                    }
                }
                catch (YamlException e)
                {
                    hasErrors = true;
                    // The inner exception's message, if any, is appended after a colon.
                    errorText += "The syntax of " + Path.GetFileName(path) + " is invalid:\n" + e.Message + (e.InnerException != null ? ": " + e.InnerException.Message : "") + "\n";
                }
            }

            GUILayout.BeginVertical(GUI.skin.box);
            // Messages sit in a fixed 100-pixel scroll area: errors in red, otherwise the
            // valid-syntax line, then any warnings in the default style.
            errorScroll = GUILayout.BeginScrollView(errorScroll, GUILayout.Height(100f));
            if (errorText != "")
            {
                GUIStyle style = new GUIStyle(GUI.skin.label);
                style.normal.textColor = new Color(0.9f, 0.2f, 0.2f);
                GUILayout.Label(errorText, style);
            }
            else
            {
                GUILayout.Label(Translate("Configuration syntax is valid."));
            }
            if (warningText != "")
            {
                GUILayout.Label(warningText);
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }
    }
}
