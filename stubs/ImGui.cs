// Stand-in for the engine's ImGui bindings (Brutal.ImGuiApi). It keeps what was drawn in plain lists so a
// run can read it back, takes the mouse from settable fields, and answers invisible buttons from them.
using System;
using System.Collections.Generic;
using Brutal.Numerics;

namespace Brutal.ImGuiApi;

public readonly record struct ImColor8(byte R, byte G, byte B, byte A);

public struct ImString(string s)
{
    public readonly string S = s;
    public static implicit operator ImString(string s) => new(s);
    public override readonly string ToString() => S;
}

public readonly record struct ImTextureRef(ulong Id);
public sealed class ImFontPtr { }

[Flags] public enum ImDrawFlags { None = 0, RoundCornersAll = 0xF0 }
public enum ImGuiCond { None, Always }
public enum ImGuiStyleVar { WindowPadding, WindowBorderSize, WindowMinSize }
public enum ImGuiMouseCursor { Arrow, Hand, ResizeAll }
public enum ImGuiMouseButton { Left, Right, Middle }
public enum ImGuiButtonFlags { None }
public enum ImGuiHoveredFlags { None }
[Flags]
public enum ImGuiWindowFlags
{
    None = 0, NoDecoration = 1, NoResize = 2, NoMove = 4, NoScrollbar = 8, NoScrollWithMouse = 16,
    NoBackground = 32, NoSavedSettings = 64, NoFocusOnAppearing = 128, NoNav = 256, NoDocking = 512,
}

public struct ImDrawVert
{
    public float2 pos;
}

/// <summary>One drawn shape or text: its kind, its points, its colour and, for text, the string.</summary>
public sealed record DrawCmd(string Kind, float2[] Pts, ImColor8 Col, string? Text = null, float Size = 0);

public sealed class VtxList
{
    internal ImDrawVert[] Items = new ImDrawVert[64];
    public int Count { get; internal set; }
    public Span<ImDrawVert> Span => Items.AsSpan(0, Count);
    internal void Add(float2 p)
    {
        if (Count == Items.Length) Array.Resize(ref Items, Count * 2);
        Items[Count++] = new ImDrawVert { pos = p };
    }
}

/// <summary>A draw list that keeps every command; text adds one vertex per corner so it can be turned.</summary>
public sealed class ImDrawList
{
    public readonly List<DrawCmd> Cmds = [];
    public readonly VtxList VtxBuffer = new();
    readonly List<float2> _path = [];
    void Add(string kind, ImColor8 col, params float2[] pts)
    {
        Cmds.Add(new DrawCmd(kind, pts, col));
        foreach (var p in pts) VtxBuffer.Add(p);
    }
    public IEnumerable<string> Texts() { foreach (var c in Cmds) if (c.Text != null) yield return c.Text; }
    public void Clear() { Cmds.Clear(); VtxBuffer.Count = 0; }
    public void AddLine(float2 a, float2 b, ImColor8 col, float w) => Add("line", col, a, b);
    public void AddCircle(float2 c, float r, ImColor8 col, int seg, float w) => Add("circle", col, c, new float2(r, r));
    public void AddCircleFilled(float2 c, float r, ImColor8 col) => Add("disc", col, c, new float2(r, r));
    public void AddRect(float2 a, float2 b, ImColor8 col, float rounding, ImDrawFlags f, float w) => Add("rect", col, a, b);
    public void AddRectFilled(float2 a, float2 b, ImColor8 col, float rounding, ImDrawFlags f = 0) => Add("rectfill", col, a, b);
    public void AddTriangle(float2 a, float2 b, float2 c, ImColor8 col, float w) => Add("triangle", col, a, b, c);
    public void AddTriangleFilled(float2 a, float2 b, float2 c, ImColor8 col) => Add("trianglefill", col, a, b, c);
    public void AddConcavePolyFilled(ReadOnlySpan<float2> pts, ImColor8 col) => Add("poly", col, pts.ToArray());
    public void AddImage(ImTextureRef t, float2 a, float2 b, float2? uv0, float2? uv1, ImColor8 col) => Add("image", col, a, b);
    public void AddImageRounded(ImTextureRef t, float2 a, float2 b, float2 uv0, float2 uv1, ImColor8 col, float r, ImDrawFlags f) => Add("image", col, a, b);
    public void AddText(ImFontPtr font, float size, float2 at, ImColor8 col, string s)
    {
        var w = ImGui.CalcTextSize(s).X * size / ImGui.GetFontSize();
        Cmds.Add(new DrawCmd("text", [at], col, s, size));
        VtxBuffer.Add(at); VtxBuffer.Add(new float2(at.X + w, at.Y));
        VtxBuffer.Add(new float2(at.X + w, at.Y + size)); VtxBuffer.Add(new float2(at.X, at.Y + size));
    }
    public void PathClear() => _path.Clear();
    public void PathArcTo(float2 c, float r, float a0, float a1, int segs)
    {
        for (var i = 0; i <= segs; i++)
        {
            var a = a0 + (a1 - a0) * i / segs;
            _path.Add(new float2(c.X + r * MathF.Cos(a), c.Y + r * MathF.Sin(a)));
        }
    }
    public void PathStroke(ImColor8 col, ImDrawFlags f, float w) { Add("path", col, _path.ToArray()); _path.Clear(); }
    /// <summary>
    /// Clip rectangles are ignored in this stub, so drawing outside them is still recorded; Dear
    /// ImGui clips later drawing to the pushed rectangle.
    /// </summary>
    public void PushClipRect(ref float2 min, ref float2 max, bool intersect) { }
    public void PopClipRect() { }
}

/// <summary>A handle to a draw list, as the bindings pass it.</summary>
public readonly struct ImDrawListPtr(ImDrawList l)
{
    readonly ImDrawList _l = l;
    public VtxList VtxBuffer => _l.VtxBuffer;
    public void AddLine(float2 a, float2 b, ImColor8 col, float w) => _l.AddLine(a, b, col, w);
    public void AddCircle(float2 c, float r, ImColor8 col, int seg, float w) => _l.AddCircle(c, r, col, seg, w);
    public void AddCircleFilled(float2 c, float r, ImColor8 col) => _l.AddCircleFilled(c, r, col);
    public void AddRect(float2 a, float2 b, ImColor8 col, float rounding, ImDrawFlags f, float w) => _l.AddRect(a, b, col, rounding, f, w);
    public void AddRectFilled(float2 a, float2 b, ImColor8 col, float rounding, ImDrawFlags f = 0) => _l.AddRectFilled(a, b, col, rounding, f);
    public void AddTriangle(float2 a, float2 b, float2 c, ImColor8 col, float w) => _l.AddTriangle(a, b, c, col, w);
    public void AddTriangleFilled(float2 a, float2 b, float2 c, ImColor8 col) => _l.AddTriangleFilled(a, b, c, col);
    public void AddConcavePolyFilled(ReadOnlySpan<float2> pts, ImColor8 col) => _l.AddConcavePolyFilled(pts, col);
    public void AddImage(ImTextureRef t, float2 a, float2 b, float2? uv0, float2? uv1, ImColor8 col) => _l.AddImage(t, a, b, uv0, uv1, col);
    public void AddImageRounded(ImTextureRef t, float2 a, float2 b, float2 uv0, float2 uv1, ImColor8 col, float r, ImDrawFlags f) => _l.AddImageRounded(t, a, b, uv0, uv1, col, r, f);
    public void AddText(ImFontPtr font, float size, float2 at, ImColor8 col, string s) => _l.AddText(font, size, at, col, s);
    public void PathClear() => _l.PathClear();
    public void PathArcTo(float2 c, float r, float a0, float a1, int segs) => _l.PathArcTo(c, r, a0, a1, segs);
    public void PathStroke(ImColor8 col, ImDrawFlags f, float w) => _l.PathStroke(col, f, w);
    public void PushClipRect(ref float2 min, ref float2 max, bool intersect) => _l.PushClipRect(ref min, ref max, intersect);
    public void PopClipRect() => _l.PopClipRect();
}

public sealed class ImGuiViewport
{
    public uint ID = 1;
    public float2 Pos, Size = new(1920, 1080), WorkPos = new(0, 20);
}

public sealed class ImGuiIO
{
    public float DeltaTime = 1 / 60f;
    public float2 MouseDelta;
}

/// <summary>The immediate-mode calls the mod makes, answered from settable state.</summary>
public static class ImGui
{
    public static readonly ImGuiViewport MainViewport = new();
    public static readonly ImGuiIO IO = new();
    public static readonly ImDrawList Background = new(), Foreground = new();
    /// <summary>Where the mouse is, and whether its left button is down, as the host sets them.</summary>
    public static float2 MousePos;
    public static bool MouseDown;
    public static ImGuiMouseCursor Cursor;
    static bool _wasDown;
    static float2 _lastPos, _cursor, _nextPos;
    static string? _active, _item;

    /// <summary>Starts a frame: clears the draw lists and works out the mouse delta.</summary>
    public static void NewFrame(float dt)
    {
        IO.DeltaTime = dt;
        IO.MouseDelta = new float2(MousePos.X - _lastPos.X, MousePos.Y - _lastPos.Y);
        Background.Clear();
        Foreground.Clear();
    }
    /// <summary>Ends a frame: remembers the mouse for the next one.</summary>
    public static void EndFrame()
    {
        if (!MouseDown) _active = null;
        _wasDown = MouseDown;
        _lastPos = MousePos;
    }

    public static ImGuiViewport GetMainViewport() => MainViewport;
    public static ImGuiIO GetIO() => IO;
    public static ImDrawListPtr GetBackgroundDrawList(ImGuiViewport? vp = null) => new(Background);
    public static ImDrawListPtr GetForegroundDrawList(ImGuiViewport? vp) => new(Foreground);
    public static float2 GetMousePos() => MousePos;
    /// <summary>
    /// Only the left button can read as down here; the right and middle buttons always give false.
    /// </summary>
    public static bool IsMouseDown(ImGuiMouseButton b) => b == ImGuiMouseButton.Left && MouseDown;
    public static ImFontPtr GetFont() => new();
    public static float GetFontSize() => 13f;
    public static float GetFrameHeight() => 19f;
    /// <summary>A plain monospace measure: 7 px a character at the 13 px font.</summary>
    public static float2 CalcTextSize(string s, bool hideAfterHashes = false, float wrap = -1f) => new(s.Length * 7f, 13f);
    public static void SetNextWindowPos(float2 p, ImGuiCond c) => _nextPos = p;
    /// <summary>
    /// The size is dropped in this stub, and only the position reaches the next Begin; Dear ImGui
    /// applies the size to the next window.
    /// </summary>
    public static void SetNextWindowSize(float2 s, ImGuiCond c) { }
    public static void SetNextWindowViewport(uint id) { }
    /// <summary>
    /// Style pushes and pops do nothing here, so padding, border and minimum size never change;
    /// Dear ImGui keeps a style stack.
    /// </summary>
    public static void PushStyleVar(ImGuiStyleVar v, float2 x) { }
    public static void PushStyleVar(ImGuiStyleVar v, float x) { }
    public static void PopStyleVar(int n) { }
    /// <summary>
    /// Always true in this stub, and only moves the cursor to the set position; Dear ImGui returns
    /// false when the window is collapsed or fully clipped.
    /// </summary>
    public static bool Begin(string name, ImGuiWindowFlags flags) { _cursor = _nextPos; return true; }
    public static void End() { }
    public static void SetWindowFocus() { }
    public static void SetCursorScreenPos(float2 p) => _cursor = p;
    public static void SetMouseCursor(ImGuiMouseCursor c) => Cursor = c;
    /// <summary>Pressed on the press's release over the button; active from a press over it while held.</summary>
    public static bool InvisibleButton(ImString id, float2 size, ImGuiButtonFlags flags = ImGuiButtonFlags.None)
    {
        _item = id.S;
        var over = Over(size);
        if (over && MouseDown && !_wasDown) _active = id.S;
        return _active == id.S && !MouseDown && _wasDown && over;
    }
    static bool Over(float2 size) => MousePos.X >= _cursor.X && MousePos.X <= _cursor.X + size.X
        && MousePos.Y >= _cursor.Y && MousePos.Y <= _cursor.Y + size.Y;
    public static bool IsItemActive() => _item != null && _active == _item && MouseDown;
    /// <summary>
    /// Always true here, unlike Dear ImGui, which gives true only while the mouse is over the last
    /// item.
    /// </summary>
    public static bool IsItemHovered(ImGuiHoveredFlags f = ImGuiHoveredFlags.None) => true;
}
