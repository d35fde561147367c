// Stand-in for UnityEngine: the vectors, the MonoBehaviour base and the IMGUI calls that the plug-in
// and its editor make, so that a host can drive an IMGUI window. For one pass the host marks the
// label of the button it clicks and the text it types into the first text area; labels are written
// to standard output.
using System;

namespace UnityEngine;

public struct Vector2
{
    public static Vector2 zero => default;
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;

    public static float Distance(Vector3 a, Vector3 b) =>
        MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
}

public record struct Rect(float x, float y, float width, float height);

public record struct Color(float r, float g, float b);

public static class Screen
{
    public static int width = 1280, height = 720;
}

public class Texture2D
{
    public static Texture2D blackTexture { get; } = new();
}

public enum CursorLockMode { None }

public static class Cursor
{
    public static CursorLockMode lockState;
    public static bool visible;
}

public enum TextAnchor { UpperCenter }

public class GUIStyleState
{
    public Color textColor;
}

public class GUIStyle
{
    public GUIStyle() { }
    public GUIStyle(GUIStyle other) { }
    public TextAnchor alignment;
    public bool wordWrap, stretchWidth;
    public int fontSize;
    public GUIStyleState normal = new();
}

public class GUISkin
{
    public GUIStyle box = new(), label = new();
}

public static class GUI
{
    public delegate void WindowFunction(int id);

    public static bool enabled = true;
    public static GUISkin skin = new();

    public static void Box(Rect position, Texture2D image) { }
    public static string GetNameOfFocusedControl() => "";
    public static void SetNextControlName(string name) { }
}

public class GUILayoutOption { }

public static class GUILayout
{
    /// <summary>Set by the host for one pass: the label of the button it clicks.</summary>
    public static string? clicked;
    /// <summary>Set by the host for one pass: the text it types into the first text area drawn.</summary>
    public static string? typed;

    public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
    {
        func(id);
        return screenRect;
    }

    public static void BeginVertical(params GUILayoutOption[] options) { }
    public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
    public static void EndVertical() { }
    public static void BeginHorizontal(params GUILayoutOption[] options) { }
    public static void EndHorizontal() { }
    public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
    public static void EndScrollView() { }

    public static bool Button(string text, params GUILayoutOption[] options) => GUI.enabled && text == clicked;
    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(text, options);

    public static string TextArea(string text, params GUILayoutOption[] options)
    {
        string result = typed ?? text;
        typed = null;
        return result;
    }

    public static void Label(string text, params GUILayoutOption[] options) => Console.WriteLine(text);
    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Console.WriteLine(text);

    public static GUILayoutOption ExpandWidth(bool expand) => new();
    public static GUILayoutOption ExpandHeight(bool expand) => new();
    public static GUILayoutOption Height(float height) => new();
}

public enum EventType { KeyDown, KeyUp }

public enum KeyCode { Tab }

public class Event
{
    public static Event current = new();
    public bool isKey;
    public EventType type;
    public KeyCode keyCode;
    public char character;
    public void Use() { }
}

public class TextEditor
{
    public string text = "";
    public void Insert(char c) => text += c;
}

public static class GUIUtility
{
    public static int keyboardControl;
    public static object GetStateObject(Type t, int controlID) => Activator.CreateInstance(t)!;
}

public class Transform
{
    public Vector3 position;
}

public class Component
{
    public Transform transform { get; } = new();
}

public class MonoBehaviour : Component { }
