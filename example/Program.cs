// Example host: plays the mod loader's and the game's part on the stand-ins in stubs/. It finds the
// [StarMapMod] class, runs its lifecycle, flies a stand-in craft in orbit and prints what each frame drew.
// Usage: dotnet run --project example -- <frames> [<frame>:<x>,<y> | <frame>:<hit id>][><dx>,<dy>[+<n>]] ...
// A mouse event moves the mouse there on its frame, presses on the next and releases on the one after;
// with ">dx,dy" it drags by that much before the release, and "+n" after it holds n frames more.
// A hit id is looked up in the previous frame, and again when the button goes down.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using StarMap.API;

var docs = Path.Combine(AppContext.BaseDirectory, "documents");
Environment.SetEnvironmentVariable("SPATIALHUD_DOCUMENTS", docs);
// "scenario [film|play]" writes the mod's scenario request, flies no craft (the scenario spawns one),
// runs in real time without printing frames, and stops at the scenario's end.
var scenario = args.Length > 0 && args[0] == "scenario";
var frames = scenario ? int.MaxValue : args.Length > 0 ? int.Parse(args[0]) : 5;
var logFile = Path.Combine(docs, "logs", "SpatialHud.log");
long logFrom = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
if (scenario)
{
    Directory.CreateDirectory(Path.Combine(docs, "logs"));
    File.WriteAllText(Path.Combine(docs, "logs", "spatialhud_scenario.txt"), args.Length > 1 ? args[1] : "stills");
}

// The game: a body, a craft in a circular orbit round it, a camera behind the craft, the stock gauges.
foreach (var id in new[] { "Navball", "Telemetry", "Altitude", "Resources", "GameTime", "CrewPortraits" })
    GaugeCanvas.AllCanvases.Add(new GaugeCanvas(id));
var body = new Astronomical { Id = "Earth", Mass = 5.972e24, MeanRadius = 6.371e6 };
var craft = new Vehicle { Id = "Ship", Parent = body, Position = new double3(6.771e6, 0, 0) };
craft.Orbit = Orbit.CreateFromStateCci(body, new UniverseTime(0), craft.Position, new double3(0, 7670, 0), 0);
craft.NavBallData.Altitude = 400e3;
craft.NavBallData.DeltaV = 1500;
craft.Parts.Resources.AddRange([new() { Name = "LOX", Mass = 1800, Capacity = 2400 }, new() { Name = "RP-1", Mass = 700, Capacity = 1000 }]);
craft.Parts.SequenceList.Sequences = [new() { Number = 1, Activated = true, Slots = [(new Decoupler(), new Part())] },
    new() { Number = 2, Slots = [(new EngineController(), new Part())] }];
craft.Parts.PerformanceSequences = new() { TotalDeltaV = 2400, PerformanceSequences = [new(), new() { Isp = 320, Twr = 1.2, DeltaV = 1500 }] };
var station = new Vehicle { Id = "Station", Parent = body, Position = new double3(6.771e6, 20e3, 0) };
station.Orbit = Orbit.CreateFromStateCci(body, new UniverseTime(0), station.Position, new double3(-20, 7665, 0), 0);
craft.Target = station;
// Three kittens in three seats of one cabin and a fourth seat spare; radiation and life support on.
foreach (var (name, hash) in new[] { ("Bill", 1ul), ("Val", 2ul), ("Jeb", 3ul) })
{
    Universe.KittenRoster.Kittens.Add(new KittenRosterEntryData { Name = name, NameHash = hash, DoseRate = new(1e-7), AcuteDose = new(0.2) });
    craft.Parts.Seats.Add(new IVASeat { Name = "Seat " + hash, AssignedKittenHash = hash });
}
craft.Parts.Seats.Add(new IVASeat { Name = "Seat 4" });
Universe.Rules.Radiation = Universe.Rules.LifeSupport = true;
craft.NextCrewEvent = new CrewEvent { Kitten = Universe.KittenRoster.Kittens[0], Stage = CrewStage.Warn, Hazard = CrewHazard.Water,
    Remaining = new(7200), Vessel = craft };
CrewClock.HasHazards = true;
craft.LifeSupportForecast = new() { Kittens = 3, Level = LifeSupportLevel.Hardship, LimitName = "Water", LevelRemaining = new(7200),
    AirRemaining = new(90000), WaterRemaining = new(7200), FoodRemaining = new(200000), ScrubberRemaining = new(double.PositiveInfinity) };
Universe.CurrentSystem = new StarSystem();
Universe.CurrentSystem.All.AddRange(scenario ? [body, station] : [body, craft, station]);
var vp = new Viewport();
vp.Camera = new Camera { Viewport = vp, Position = craft.Position - new double3(30, 0, 0) };
KSA.Program.MainViewport = vp;
KSA.Program.ControlledVehicle = scenario ? null : craft;
TimedAlert.CreateWarning("EXAMPLE ALERT", 60);

// The loader: the marked class and its marked methods.
var type = Assembly.Load("SpatialHud").GetTypes().Single(t => t.GetCustomAttribute<StarMapModAttribute>() != null);
var mod = Activator.CreateInstance(type)!;
void Call<T>(params object[] a) where T : Attribute
{
    foreach (var m in type.GetMethods().Where(m => m.GetCustomAttribute<T>() != null)) m.Invoke(mod, a);
}
Call<StarMapBeforeMainAttribute>();
Call<StarMapAllModsLoadedAttribute>();

var steps = new Dictionary<int, List<Action>>();
void At(int f, Action a) { if (!steps.TryGetValue(f, out var l)) steps[f] = l = []; l.Add(a); }
foreach (var arg in args.Skip(1).Where(_ => !scenario))
{
    var colon = arg.IndexOf(':');
    var frame = int.Parse(arg[..colon]);
    var parts = arg[(colon + 1)..].Split('>');
    var target = parts[0];
    At(frame, () =>
    {
        ImGui.MousePos = Where(target);
        Console.WriteLine($"  mouse to {target} ({ImGui.MousePos.X}, {ImGui.MousePos.Y})");
        // A panel under the pointer may lay itself out anew (names shown), so the id is looked up again.
        At(frame + 1, () =>
        {
            if (!char.IsDigit(target[0])) ImGui.MousePos = Where(target);
            ImGui.MouseDown = true;
        });
        if (parts.Length > 1)
        {
            var hold = parts[1].Split('+');
            var d = Point(hold[0]);
            At(frame + 2, () => ImGui.MousePos = new float2(ImGui.MousePos.X + d.X, ImGui.MousePos.Y + d.Y));
            At(frame + 3 + (hold.Length > 1 ? int.Parse(hold[1]) : 0), () => ImGui.MouseDown = false);
        }
        else
            At(frame + 2, () => ImGui.MouseDown = false);
    });
}

const double dt = 1 / 60.0;
var done = false;
for (var f = 1; f <= frames && !done; f++)
{
    if (scenario)
    {
        System.Threading.Thread.Sleep(16);
        if (f % 60 == 0) PrintLog();
    }
    if (KSA.Program.ControlledVehicle is { } flown) vp.Camera.Position = flown.Position - new double3(30, 0, 0);
    if (steps.Remove(f, out var todo)) todo.ForEach(a => a());
    Universe.Time += dt;
    ImGui.NewFrame((float)dt);
    // The game draws its alerts and crew clock, then runs the mods' after-GUI step.
    TimedAlert.Active.RemoveAll(a => a.Until < Universe.Time);
    foreach (var (text, _) in TimedAlert.Active)
        Alert.DrawCenteredAlertText(120f, text, 0xFFFFFF, 1f, out _, out _);
    CrewClock.Draw();
    Call<StarMapAfterGuiAttribute>(dt);
    // The game takes what the mod put into its input buffers.
    foreach (var e in InputEvents.TeleportInputBuffer)
    {
        e.Vehicle.Orbit = e.Orbit;
        e.Vehicle.Position = e.Orbit.Parent.Position + e.Orbit.StateVectors.PositionCci;
        e.Vehicle.NavBallData.Altitude = e.Orbit.StateVectors.PositionCci.Length() - e.Orbit.Parent.MeanRadius;
        e.Vehicle.Props.Situation = Situation.Orbiting;
        e.Vehicle.FlightPlan.Patches = [e.Orbit];
    }
    foreach (var e in InputEvents.FlightComputerInputBuffer)
        if (e.EnumValue is FlightComputerAttitudeTrackTarget target)
            (e.Vehicle.FlightComputer.AttitudeMode, e.Vehicle.FlightComputer.AttitudeTrackTarget) = (FlightComputerAttitudeMode.Track, target);
        else if (e.EnumValue is FlightComputerAttitudeMode mode)
            e.Vehicle.FlightComputer.AttitudeMode = mode;
    foreach (var e in InputEvents.ChangeTargetBuffer) e.Vehicle.Target = e.Target;
    foreach (var e in InputEvents.BurnUpdateBuffer) e.FlightComputer.Burn = e.Burn;
    if (!scenario) Print(f);
    Alert.Drawn.Clear();
    InputEvents.FlightComputerInputBuffer.Clear(); InputEvents.BurnUpdateBuffer.Clear(); InputEvents.AutoWarpBuffer.Clear();
    InputEvents.VehicleInputBuffer.Clear(); InputEvents.ChangeTargetBuffer.Clear(); InputEvents.TeleportInputBuffer.Clear();
    ImGui.EndFrame();
}

Console.WriteLine("stock gauges hidden: " + string.Join(", ", GaugeCanvas.AllCanvases.Where(c => !c.Enabled).Select(c => c.Id)));
Call<StarMapUnloadAttribute>();
Console.WriteLine("after unload, hidden: " + string.Join(", ", GaugeCanvas.AllCanvases.Where(c => !c.Enabled).Select(c => c.Id)));
PrintLog();
Console.WriteLine("log: " + logFile);
Console.WriteLine("settings: " + Path.Combine(docs, "SpatialHud", "settings.txt"));

// Prints what the mod logged since the last call; the scenario's end line stops the run.
void PrintLog()
{
    if (!File.Exists(logFile)) return;
    using var r = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    r.Seek(logFrom, SeekOrigin.Begin);
    var text = new StreamReader(r).ReadToEnd();
    logFrom += System.Text.Encoding.UTF8.GetByteCount(text);
    foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
    {
        Console.WriteLine("  log: " + line.TrimEnd('\r'));
        done |= line.Contains("SCENARIO END") || line.Contains("SCENARIO HANDOFF");
    }
}

// What a frame drew and the input the mod sent.
static void Print(int f)
{
    Console.WriteLine($"frame {f}{(ImGui.MouseDown ? " (mouse down)" : "")}");
    var cmds = ImGui.Background.Cmds.Concat(ImGui.Foreground.Cmds).ToList();
    // A text drawn several times over itself (its outline) is printed once.
    var texts = cmds.Where(c => c.Text != null).Select(c => c.Text!).ToList();
    Console.WriteLine("  texts: " + string.Join(" | ", texts.Where((t, i) => i == 0 || texts[i - 1] != t)));
    Console.WriteLine("  shapes: " + string.Join(", ", cmds.Where(c => c.Text == null).GroupBy(c => c.Kind).Select(g => $"{g.Key} {g.Count()}")));
    if (Alert.Drawn.Count > 0) Console.WriteLine("  game alerts drawn by the game: " + string.Join(" | ", Alert.Drawn));
    foreach (var e in InputEvents.FlightComputerInputBuffer) Console.WriteLine($"  input: flight computer {e.EnumValue.GetType().Name}.{e.EnumValue}{(e.Toggle ? " (toggle)" : "")}");
    foreach (var e in InputEvents.BurnUpdateBuffer) Console.WriteLine($"  input: burn {(e.AddBurn ? "add" : "update")} at {e.Burn.Time.S:F0} s");
    foreach (var e in InputEvents.AutoWarpBuffer) Console.WriteLine($"  input: warp {(e.StopWarp ? "stop" : $"to {e.WarpToTime.S:F0} s")}");
    foreach (var e in InputEvents.VehicleInputBuffer) Console.WriteLine($"  input: vehicle {e.Action} {e.KeyAction}");
    foreach (var e in InputEvents.ChangeTargetBuffer) Console.WriteLine($"  input: target {e.Target.Id}");
    foreach (var e in InputEvents.TeleportInputBuffer) Console.WriteLine($"  input: teleport {e.Vehicle.Id}");
}
static float2 Point(string s)
{
    var xy = s.Split(',');
    return new float2(float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture));
}

// A screen point, or the centre of the hit the mod registered under that id last frame.
float2 Where(string target)
{
    if (char.IsDigit(target[0])) return Point(target);
    var hud = type.GetField("_hud", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(mod)!;
    foreach (var h in (IEnumerable)hud.GetType().GetProperty("Hits")!.GetValue(hud)!)
    {
        var t = h.GetType();
        if ((string)t.GetProperty("Id")!.GetValue(h)! != target) continue;
        var c = ((Vector2)t.GetProperty("Min")!.GetValue(h)! + (Vector2)t.GetProperty("Max")!.GetValue(h)!) / 2;
        return new float2(c.X, c.Y);
    }
    Console.WriteLine($"  no hit {target} last frame");
    return ImGui.MousePos;
}
