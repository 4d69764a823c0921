using System;
using System.IO;
using System.Linq;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using SpatialHud;
using Xunit;

namespace SpatialHud.Tests;

public class LifecycleTests
{
    // The mod fixes its documents folder on first use, so it is pointed at a temp folder first.
    static readonly string Docs = Path.Combine(Path.GetTempPath(), "spatialhud-tests-" + Guid.NewGuid().ToString("N"));
    static LifecycleTests() => Environment.SetEnvironmentVariable("SPATIALHUD_DOCUMENTS", Docs);

    static Vehicle Fly()
    {
        var body = new Astronomical { Id = "Earth", Mass = 5.972e24, MeanRadius = 6.371e6 };
        var v = new Vehicle { Id = "Ship", Parent = body, Position = new double3(6.771e6, 0, 0) };
        v.Orbit = Orbit.CreateFromStateCci(body, new UniverseTime(0), new double3(6.771e6, 0, 0), new double3(0, 7670, 0), 0);
        Universe.CurrentSystem = new StarSystem();
        Universe.CurrentSystem.All.Add(body);
        Universe.CurrentSystem.All.Add(v);
        var vp = new Viewport();
        vp.Camera = new Camera { Viewport = vp, Position = v.Position - new double3(30, 0, 0) };
        Program.MainViewport = vp;
        Program.ControlledVehicle = v;
        return v;
    }

    [Fact]
    public void LifecycleWritesFilesHidesGaugesAndDraws()
    {
        var navball = new GaugeCanvas("Navball");
        GaugeCanvas.AllCanvases.Add(navball);
        Fly();
        var mod = new SpatialHudMod();
        mod.OnBeforeMain();
        mod.OnAllModsLoaded();
        var texts = 0;
        for (var i = 0; i < 3; i++)
        {
            ImGui.NewFrame(1 / 60f);
            mod.OnAfterGui(1 / 60.0);
            texts += ImGui.Background.Texts().Count() + ImGui.Foreground.Texts().Count();
            ImGui.EndFrame();
        }
        Assert.False(navball.Enabled);
        Assert.True(texts > 0);
        mod.OnUnload();
        Assert.True(navball.Enabled);
        Assert.True(File.Exists(Path.Combine(Docs, "SpatialHud", "settings.txt")));
        Assert.True(File.Exists(Path.Combine(Docs, "logs", "SpatialHud.log")));
    }
}
