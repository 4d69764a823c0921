/*
 * Holds the HUD's options as static state, loaded from a key = value text file and written back by
 * Save. Refresh adds up the elapsed time it is given. Once two seconds have gathered, it checks
 * the file's write time and parses the file again only when that time differs; if the file is
 * missing, it creates one from the current values. Save records the write time it produced, so
 * Refresh does not read back its own write. Setters clamp their values, and a key missing from a
 * dictionary stands for that group's default, so clearing an entry restores the usual look.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;

namespace SpatialHud;

/// <summary>User settings, kept in the user's folder and read again while the
/// game runs, so they can be changed without restarting. They cover the things
/// some of the HUD lets the reader choose: whether it is drawn at all, whether
/// the stock gauges it replaces are hidden, whether the wide backings show a
/// colored outline, and the size of the text and symbols.</summary>
internal static class Settings
{
    public static bool Enabled { get; set; } = true;
    /// <summary>
    /// Only Refresh sets this and Scale. Save writes back whatever was last read.
    /// </summary>
    public static bool HideStockGauges { get; private set; } = true;
    public static bool NamesShown { get; set; }
    public static bool BarOutline { get; set; } = true;
    public static float Scale { get; private set; } = 1f;

    /// <summary>The blue button's factor for the sphere's size round the craft.</summary>
    private static float _craftScale = 1f;

    /// <summary>
    /// True for layout "panels", false for "craft".
    /// </summary>
    public static bool Panels { get; set; }
    /// <summary>
    /// True for sphere "vehicle", false for "screen".
    /// </summary>
    public static bool VehicleScale { get; set; }

    /// <summary>True for the airplane mode.</summary>
    public static bool Plane { get; set; }

    /// <summary>The sphere's size around the craft, as a multiple of its usual
    /// size, kept from half to twice.</summary>
    public static float CraftScale
    {
        get => _craftScale;
        // Refresh also assigns through this setter, so a file value of 3 is stored as 2 and 0.1 as
        // 0.5.
        set => _craftScale = Math.Clamp(value, 0.5f, 2f);
    }

    /// <summary>The navball panel's radius, in pixels on a 1080-line screen.</summary>
    public static float NavRadius { get; set; } = 160f;

    /// <summary>How dark the disc is behind the navball panel, 0 (clear) to 1 (solid).</summary>
    public static float NavBacking { get; set; } = 0.55f;

    /// <summary>How dark the disc is behind the top-centre strip and the crew
    /// portraits, 0 (clear) to 1 (solid), each its own option.</summary>
    public static float TopBacking { get; set; } = DefaultBacking;
    /// <summary>
    /// The crew group's key is "bl", so BackingOf and SetBacking send "bl" here rather than to the
    /// Backings dictionary.
    /// </summary>
    public static float CrewBacking { get; set; } = DefaultBacking;

    /// <summary>The other groups' backings, 0 to 1, kept like the rest; a
    /// missing value keeps the usual plate.</summary>
    private static readonly Dictionary<string, float> Backings = [];

    /// <summary>Each movable group's key, in the order the file lists them.</summary>
    public static readonly string[] PanelKeys =
        ["nav", "tl", "tr", "bl", "br", "orb", "fly", "top"];

    /// <summary>
    /// Dragged positions as fractions of the view, each axis from 0 to 1; a group with no entry has
    /// not been dragged. It can also hold "menu", which is not in PanelKeys.
    /// </summary>
    private static readonly Dictionary<string, Vector2>
        Places = [];

    /// <summary>
    /// Holds only the values 1 and 2, because SetState removes a key set to 0 or below. A missing
    /// key therefore means the group is shown.
    /// </summary>
    private static readonly Dictionary<string, int> States = [];

    /// <summary>True while the bar of panel icons at the top right is shown;
    /// false when it is folded to its one mark.</summary>
    public static bool MenuBar { get; set; } = true;
    /// <summary>
    /// Per-group size factors; a group with no entry is drawn at 1.
    /// </summary>
    private static readonly Dictionary<string, float> Sizes = [];

    /// <summary>
    /// Save creates the SpatialHud folder if it does not exist.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Log.UserDir, "SpatialHud", "settings.txt");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The last write time that was either read or produced by Save. It starts at DateTime's
    /// default, so the first check reads an existing file.
    /// </summary>
    private static DateTime _stamp;
    /// <summary>
    /// Starts above the two-second gate so the first Refresh call checks the file at once.
    /// </summary>
    private static double _sinceRead = 99;

    /// <summary>
    /// Used for the top and crew backings; DefaultPlate is the value for groups that have no entry
    /// in Backings.
    /// </summary>
    public const float DefaultBacking = 0.35f;
    public const float DefaultPlate = 0.5f;

    /// <summary>The backing for one group, 0 to 1.</summary>
    public static float BackingOf(string key) => key switch
    {
        "nav" => NavBacking,
        "top" => TopBacking,
        "bl" => CrewBacking,
        _ => Backings.TryGetValue(key, out var v) ? v : DefaultPlate,
    };

    /// <summary>
    /// Clamps the value to 0..1, so SetBacking("orb", 1.4f) stores 1. The keys nav, top and bl go
    /// to their own properties and are saved as nav_backing, top_backing and crew_backing, so a
    /// backing_nav line in the file also lands in NavBacking.
    /// </summary>
    public static void SetBacking(string key, float v)
    {
        v = Math.Clamp(v, 0, 1);
        switch (key)
        {
            case "nav": NavBacking = v; break;
            case "top": TopBacking = v; break;
            case "bl": CrewBacking = v; break;
            default: Backings[key] = v; break;
        }
    }

    /// <summary>A group's place, as fractions of the screen, if dragged.</summary>
    public static Vector2? Place(string key)
        => Places.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Each axis is clamped on its own, so (1.2, -0.1) is stored as (1, 0).
    /// </summary>
    public static void SetPlace(string key, Vector2 v)
        => Places[key] = Vector2.Clamp(v, Vector2.Zero, Vector2.One);

    /// <summary>Back to the defaults, every group shown at the usual size.</summary>
    public static void ResetPanels()
    {
        // Clearing the dictionaries makes every per-group accessor return its default. Enabled,
        // Scale, layout, sphere and mode are left as they are. Nothing is written here; the file
        // changes only when Save runs.
        Places.Clear();
        Sizes.Clear();
        Backings.Clear();
        States.Clear();
        MenuBar = true;
        NavRadius = 160;
        NavBacking = 0.55f;
        TopBacking = CrewBacking = DefaultBacking;
        CraftScale = 1f;
    }

    /// <summary>0 shown, 1 minimized to its icon, 2 closed; absent reads as 0.</summary>
    public static int StateOf(string key)
        => States.TryGetValue(key, out var v) ? v : 0;

    /// <summary>
    /// A state of 0 or below removes the key, and values above 2 are capped. For example, 5 is
    /// stored as 2 and -1 leaves no entry.
    /// </summary>
    public static void SetState(string key, int state)
    {
        if (state <= 0) States.Remove(key);
        else States[key] = Math.Min(state, 2);
    }

    /// <summary>True when the crew panel draws its portraits' extra detail:
    /// each kitten's doses, life support, EVA and MOVE.</summary>
    public static bool CrewOpen { get; set; }

    /// <summary>True while the stages panel draws each stage's figures beneath
    /// its symbols; false for the compact strip of symbols alone.</summary>
    public static bool StagesOpen { get; set; }

    /// <summary>One group's size, 0.6 to 2.2.</summary>
    public static float PanelScale(string key)
        => Sizes.TryGetValue(key, out var s) ? s : 1f;

    /// <summary>
    /// The size is clamped to 0.6..2.2, so 3 is stored as 2.2.
    /// </summary>
    public static void SetPanelScale(string key, float s)
        => Sizes[key] = Math.Clamp(s, 0.6f, 2.2f);

    /// <summary>Reads the file again from time to time, and only when it changed.</summary>
    public static void Refresh(double dt)
    {
        // Each call adds at most one second and never a negative amount, so a long stall cannot
        // skip the gate. _sinceRead starts past the gate, so the first call checks the file.
        _sinceRead += Math.Clamp(dt, 0, 1);
        if (_sinceRead < 2) return;
        _sinceRead = 0;

        // Any exception is logged, and values parsed before it stay applied. Because _stamp is
        // updated before parsing, the same file is not retried until its write time changes again.
        try
        {
            // A missing file is written from the current values and not read. Save sets _stamp, so
            // the next check finds no change.
            if (!File.Exists(FilePath)) { Save(); return; }
            var when = File.GetLastWriteTimeUtc(FilePath);
            if (when == _stamp) return;
            _stamp = when;
            // A place, size or backing line deleted from the file puts that group's default back.
            Places.Clear(); Sizes.Clear(); Backings.Clear();

            foreach (var raw in File.ReadAllLines(FilePath))
            {
                // The line is split only at its first '=', so a value may itself contain '='.
                // Lines without '=', such as most '#' comments, are skipped.
                var parts = raw.Split('=', 2);
                if (parts.Length != 2) continue;
                var key = parts[0].Trim();
                var value = parts[1].Trim();
                // Keys are matched case-sensitively. Unknown keys and unparsable values leave the
                // current value alone, and an option missing from the file, other than the
                // per-group place, size and backing, keeps its in-memory value.
                switch (key)
                {
                    case "enabled":
                        // bool.TryParse accepts "true" or "false" in any letter case.
                        if (bool.TryParse(value, out var e)) Enabled = e;
                        break;
                    case "hide_stock_gauges":
                        if (bool.TryParse(value, out var h)) HideStockGauges = h;
                        break;
                    case "names_shown":
                        if (bool.TryParse(value, out var sh)) NamesShown = sh;
                        break;
                    case "bar_outline":
                        if (bool.TryParse(value, out var b)) BarOutline = b;
                        break;
                    case "scale":
                        // The number is parsed with the invariant culture, so "1.5" works and
                        // "1,5" fails. Accepted values are clamped to 0.5..3.
                        if (float.TryParse(value, Inv, out var s)) Scale = Math.Clamp(s, 0.5f, 3f);
                        break;
                    case "layout":
                        // Any value other than "panels", including a misspelling, selects the
                        // craft layout.
                        Panels = value.Equals("panels", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "sphere":
                        VehicleScale = value.Equals("vehicle", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "mode":
                        Plane = value.Equals("airplane", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "craft_scale":
                        // The value is clamped to 0.5..2 by the CraftScale setter.
                        if (float.TryParse(value, Inv, out var cs)) CraftScale = cs;
                        break;
                    case "nav_radius":
                        // The radius is clamped to 60..360, so 400 becomes 360.
                        if (float.TryParse(value, Inv, out var nr)) NavRadius = Math.Clamp(nr, 60f, 360f);
                        break;
                    case "nav_backing":
                        if (float.TryParse(value, Inv, out var nb)) NavBacking = Math.Clamp(nb, 0f, 1f);
                        break;
                    case "top_backing":
                        if (float.TryParse(value, Inv, out var tb)) TopBacking = Math.Clamp(tb, 0f, 1f);
                        break;
                    case "crew_backing":
                        if (float.TryParse(value, Inv, out var cb)) CrewBacking = Math.Clamp(cb, 0f, 1f);
                        break;
                    case "stages_details":
                        if (bool.TryParse(value, out var sd)) StagesOpen = sd;
                        break;
                    case "crew_details":
                        if (bool.TryParse(value, out var cd)) CrewOpen = cd;
                        break;
                    // This line is matched here before the default branch, so it is never taken as
                    // the state of a group named "bar".
                    case "panel_bar":
                        // Anything other than "folded" leaves the bar shown.
                        MenuBar = !value.Equals("folded", StringComparison.OrdinalIgnoreCase);
                        break;
                    default:
                        // For prefixed keys, the text after the prefix is the group key, and any
                        // name is accepted, not only those in PanelKeys. For example, "place_nav =
                        // 0.5,0.25" stores (0.5, 0.25) under "nav".
                        if (key.StartsWith("place_", StringComparison.Ordinal))
                        {
                            // Exactly two comma-separated numbers are required. The invariant
                            // culture uses '.' for decimals, so the comma is free to act as the
                            // separator.
                            var xy = value.Split(',');
                            if (xy.Length == 2
                                && float.TryParse(xy[0], Inv, out var px)
                                && float.TryParse(xy[1], Inv, out var py))
                                SetPlace(key[6..], new Vector2(px, py));
                        }
                        else if (key.StartsWith("size_", StringComparison.Ordinal)
                            && float.TryParse(value, Inv, out var ps))
                            SetPanelScale(key[5..], ps);
                        else if (key.StartsWith("backing_", StringComparison.Ordinal)
                            && float.TryParse(value, Inv, out var pb))
                            SetBacking(key[8..], pb);
                        else if (key.StartsWith("panel_", StringComparison.Ordinal))
                            SetState(key[6..],
                                value.Equals("closed", StringComparison.OrdinalIgnoreCase) ? 2
                                : value.Equals("minimized", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                        // "closed" gives 2 and "minimized" gives 1. Any other word gives 0, which
                        // removes the entry and shows the group.
                        break;
                }
            }
        }
        catch (Exception e) { Log.Error("settings: " + e.Message); }
    }

    /// <summary>
    /// Writes every option with a '#' line explaining it. Per-group lines are written only for
    /// PanelKeys, plus place_menu, so a dictionary entry under any other key is left out of the
    /// file.
    /// </summary>
    public static void Save()
    {
        try
        {
            // FilePath always contains a folder, so GetDirectoryName does not return null here.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var lines = new List<string>
            {
                "# SpatialHud. Read again whenever this file changes, while the game runs.",
                "# enabled: draw the HUD. The settings button (magenta) flips this in the game.",
                "enabled = " + (Enabled ? "true" : "false"),
                "# hide_stock_gauges: switch off the stock gauges the HUD replaces while it is on.",
                "hide_stock_gauges = " + (HideStockGauges ? "true" : "false"),
                "# names_shown: show every name all the time, not only under the pointer.",
                "names_shown = " + (NamesShown ? "true" : "false"),
                "bar_outline = " + (BarOutline ? "true" : "false"),
                "# scale: size of text and symbols. 1 fits a 1080-line screen and grows with the screen's height.",
                "scale = " + Scale.ToString(Inv),
                "# layout: craft (the navball is a sphere round the craft) or panels (the navball is a panel you drag about).",
                "layout = " + (Panels ? "panels" : "craft"),
                "# sphere: screen (held near a third of the screen's height) or vehicle (the vehicle's own size, so it",
                "# grows and shrinks with the camera's distance).",
                "sphere = " + (VehicleScale ? "vehicle" : "screen"),
                "# mode: rocket (the orbit's markers on the sphere) or airplane (pitch ladder, bank, flight path, speed and height).",
                "mode = " + (Plane ? "airplane" : "rocket"),
                "# craft_scale: the sphere round the craft, as a multiple of its usual size, 0.5 to 2. The blue button changes it.",
                "craft_scale = " + CraftScale.ToString("F2", Inv),
                "# nav_radius: the navball panel's radius, in pixels on a 1080-line screen.",
                "nav_radius = " + NavRadius.ToString("F0", Inv),
                "# nav_backing: how dark the disc behind the navball panel is, 0 (clear) to 1 (solid).",
                "nav_backing = " + NavBacking.ToString("F2", Inv),
                "# top_backing, crew_backing: how dark the black behind the top-centre strip and the crew portraits is, 0 (clear) to 1 (solid).",
                "top_backing = " + TopBacking.ToString("F2", Inv),
                "crew_backing = " + CrewBacking.ToString("F2", Inv),
                "# place_*: where each panel was dragged to, as fractions of the view's width and height. Delete a line to put that panel back.",
            };
            // A place line is written only for dragged groups, with four decimals.
            foreach (var key in PanelKeys)
                if (Places.TryGetValue(key, out var v))
                    lines.Add($"place_{key} = {v.X.ToString("F4", Inv)},{v.Y.ToString("F4", Inv)}");
            // "menu" is not in PanelKeys, so its place is written on its own.
            if (Places.TryGetValue("menu", out var mp))
                lines.Add("place_menu = " + mp.X.ToString("F4", Inv) + "," + mp.Y.ToString("F4", Inv));
            lines.Add("# size_*: how big each group is drawn, 0.6 to 2.2. Delete a line for the common size.");
            foreach (var key in PanelKeys)
                if (Sizes.TryGetValue(key, out var sh))
                    lines.Add("size_" + key + " = " + sh.ToString("F2", Inv));
            lines.Add("# backing_*: how dark the black behind each other group is, 0 (clear) to 1 (solid). Delete a line for the usual 0.50.");
            foreach (var key in PanelKeys)
                if (Backings.TryGetValue(key, out var bk))
                    lines.Add("backing_" + key + " = " + bk.ToString("F2", Inv));
            lines.Add("# panel_*: open, minimized (only its icon shows, where the panel was) or closed (the menu at the top right brings it back).");
            // Every group gets a panel line, including open ones, so the file lists each group's
            // state.
            foreach (var key in PanelKeys)
                lines.Add("panel_" + key + " = " + StateOf(key) switch
                {
                    1 => "minimized",
                    2 => "closed",
                    _ => "open",
                });
            lines.Add("# stages_details: the stages panel shows each stage's figures (true) or only the strip of symbols (false).");
            lines.Add("stages_details = " + (StagesOpen ? "true" : "false"));
            lines.Add("# crew_details: the crew panel shows the kitten's doses, life support, EVA and MOVE (true) or only the portraits and the two meters (false).");
            lines.Add("crew_details = " + (CrewOpen ? "true" : "false"));
            lines.Add("# panel_bar: the bar of panel icons at the top right is shown, or folded to its one mark.");
            lines.Add("panel_bar = " + (MenuBar ? "shown" : "folded"));
            // WriteAllLines replaces the whole file with these lines.
            File.WriteAllLines(FilePath, lines);
            // Recording the new write time makes the next Refresh see no change and skip rereading
            // this file.
            _stamp = File.GetLastWriteTimeUtc(FilePath);
        }
        catch (Exception e) { Log.Error("settings: " + e.Message); }
    }
}
