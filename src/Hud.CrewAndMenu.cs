/*
 * Draws two parts of the flight overlay. One is the crew panel: up to two round portraits with
 * condition rings, and, when names are shown, a detail block for the selected crew member with
 * radiation, life support, EVA and seat-move controls. The other is the curved autopilot and
 * settings menu around _c. Both draw through the painter _p, scale every size by _ts, and append
 * clickable areas to _hits, whose callbacks run later. State is shared across frames: _crew is
 * rebuilt on each call, _crewSel is the selected crew index, _seatPick is the kitten whose move
 * list is open, and the scroll start is read and written through CrewScroll with a null target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Core;
using KSA;
using static System.MathF;
using static System.Numerics.Vector2;

namespace SpatialHud;

internal sealed partial class Hud
{
    /// <summary>
    /// Runs once per frame. It rebuilds the crew list, draws the portraits and, only when names are
    /// shown, the detail block. It returns early with _seatPick cleared when there is no crew or
    /// the details are hidden, so a half-finished seat pick never outlives the panel.
    /// </summary>
    private void CrewBody()
    {
        // Each entry is (roster entry, seat, EVA vehicle). Seat entries carry a null EVA vehicle,
        // and the lone astronaut entry carries a null seat.
        _crew.Clear();
        //  The crew on the ship, which on an astronaut is that astronaut alone, and not the vehicle it is
        //  standing on.
        if (_v is KittenEva astronaut)
        {
            // An astronaut missing from the roster adds nothing, so the panel then returns at the
            // empty check below.
            var own = Universe.KittenRoster.Find(astronaut.Id);
            if (own != null) _crew.Add((own, null, astronaut));
        }
        else
        {
            foreach (var crewSeat in _v.Crew)
            {
                // Seats with a default hash are empty. Occupants not found in the roster are
                // skipped too, so _crew.Count can be below the number of occupied seats.
                if (crewSeat.AssignedKittenHash == default) continue;
                var found = Universe.KittenRoster.Find(crewSeat.AssignedKittenHash);
                if (found != null) _crew.Add((found, crewSeat, null));
            }
        }
        if (_crew.Count == 0)
        {
            _seatPick = null;
            return;
        }
        var portraits = GameSettings.ShowCrewPortraitCameras();
        var names = Settings.CrewOpen || ForceNames;
        var start = 0;
        try
        {
            // Clamped to 0..Count-2 so a two-wide window always fits. With 5 crew, a stored 9
            // becomes 3, showing crew 4 and 5. A failed read leaves start at 0.
            if (CrewScroll?.GetValue(null) is int scrolled) start = Math.Clamp(scrolled, 0, Math.Max(0, _crew.Count - 2));
        }
        catch
        {
        }
        var shown = Math.Min(2, _crew.Count);
        var diameter = 64f * _ts;
        var rPx = diameter * 0.5f;
        var crewGap = 14f * _ts;
        var lineStep = 16f * _ts;
        // An infinite time gives an empty string, which callers treat as "no limit" and skip. Zero
        // or less gives "OUT", and anything else a duration.
        string Lasting(UniverseTime left)
        {
            var seconds = LifeSupportForecast.ToSeconds(left);
            return double.IsPositiveInfinity(seconds) ? "" : seconds <= 0d ? "OUT" : Dur(seconds);
        }

        // Full maps to Ink and Hardship to Charge. Every other level falls through to Warn.
        Rgb LevelColour(LifeSupportLevel level) => level switch
        {
            LifeSupportLevel.Full => Ink,
            LifeSupportLevel.Hardship => Charge,
            _ => Warn,
        };

        var rowX = _aBL.X + 338f * _ts;
        var topY = _aBL.Y - 50f * _ts;
        var readY = _aBL.Y - 247f * _ts;
        var bodyX = _aBL.X;
        var rightX = bodyX + 190f * _ts;
        var now = Universe.GetElapsedTime();
        // Keeps the selection inside the visible window, so scrolling drags it along. With start 2
        // and two shown, a stored 0 becomes 2.
        _crewSel = Math.Clamp(_crewSel, start, start + shown - 1);
        for (var i = 0; i < shown; i++)
        {
            var (crewKitten, _, crewEva) = _crew[start + i];
            // Slots step by one diameter plus the gap and are rounded to whole pixels. At _ts 1,
            // slot 1 sits 78 px right of slot 0.
            var centre = new Vector2(Round(rowX + rPx + i * (diameter + crewGap)), Round(topY));
            // Hovering within the radius plus 6 scaled px selects that crew member. This runs
            // before the details read _crewSel, so they follow the pointer in the same frame.
            if (Distance(_mouse, centre) < rPx + 6f * _ts) _crewSel = start + i;
            // The portrait viewport is picked by slot position i, not by crew index.
            if (portraits) _p.ImageRound(((IViewport)Program.GetCrewPortraitViewport(i)).ImGuiTexture, centre, rPx);
            else
            {
                _p.Disc(centre, rPx, Pen.Shadow, 0.6f);
                Head(centre, rPx * 0.5f, Ink);
            }
            var dim = Dim;
            var drawHalo = true;
            // Branch order decides ring and word. Killed or unknown status shows "LOST" in Warn.
            // Incapable inside the craft, or on EVA above Stressed, keeps the condition word, in
            // Warn from Danger up and in Charge below. Other EVA cases show the suit's supply text
            // by level. A capable crew member inside shows no word and a fainter ring.
            var word = ConditionText(crewKitten, now, out var condition);
            if (crewKitten.Kia || condition.Status == ConditionLineStatus.Unknown)
            {
                word = "LOST";
                dim = Warn;
            }
            else if (condition.Status == ConditionLineStatus.Incapable &&
                     (crewEva == null || condition.Rung > ConditionRung.Stressed))
            {
                dim = condition.Rung >= ConditionRung.Danger ? Warn : Charge;
            }
            else if (crewEva != null)
            {
                var own = crewEva.LifeSupportForecast;
                word = SuitText(own);
                dim = own.Level switch
                {
                    LifeSupportLevel.Full => Sky,
                    LifeSupportLevel.Hardship => Charge,
                    _ => Warn,
                };
            }
            else
            {
                word = "";
                drawHalo = false;
            }
            _p.Circle(centre, rPx + 2.5f * _ts, dim, drawHalo ? 1f : 0.55f, drawHalo ? 1.6f : 0f);
            // Each slot's word takes its own line, 12 scaled px above the previous slot's,
            // measured up from the lower-left anchor.
            if (word.Length > 0) _p.Text(new Vector2(_aBL.X, _aBL.Y - 104f * _ts - i * 12f * _ts),
                word.ToUpperInvariant(), dim, size: 9.5f * _ts);
            // Corner brackets mark the selection only in the detailed view and only when there is
            // more than one portrait to choose from.
            if (names && shown > 1 && start + i == _crewSel)
            {
                var reach = rPx + 7f * _ts;
                var ticks = 6f * _ts;
                // Each sign pair is one corner. The two lines run back toward the centre along x
                // and along y, forming an L bracket.
                foreach (var (sx, sy) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
                {
                    var body = centre + new Vector2(sx * reach, sy * reach);
                    _p.Line(body, body - new Vector2(sx * ticks, 0f), Ink, 0.9f);
                    _p.Line(body, body - new Vector2(0f, sy * ticks), Ink, 0.9f);
                }
            }
        }
        // The cabin forecast is read only for a vehicle (not an astronaut) with the life-support
        // rule on. suited means the forecast counts at least one kitten.
        var suit = default(LifeSupportForecast);
        var suited = false;
        if (_v is not KittenEva && Universe.Rules.LifeSupport)
        {
            suit = _v.LifeSupportForecast;
            suited = suit.Kittens > 0;
        }
        // In the compact view one summary line, naming the limiting supply and its time, sits
        // below the per-slot words, and only when supplies are not at Full.
        if (suited && !names && suit.Level != LifeSupportLevel.Full)
            _p.Text(new Vector2(_aBL.X, _aBL.Y - 104f * _ts - shown * 12f * _ts),
                $"{suit.LimitName} {Lasting(suit.LevelRemaining)}".ToUpperInvariant(),
                LevelColour(suit.Level), size: 9.5f * _ts);
        var tail = rowX + shown * (diameter + crewGap) + 4f * _ts;
        if (!names)
        {
            // Shows the count of crew that are not displayed. With 5 crew and 2 shown this reads
            // "+3".
            if (_crew.Count > shown)
                _p.Text(new Vector2(tail, topY), "+" + (_crew.Count - shown).ToString(CultureInfo.InvariantCulture),
                    Dim, size: 11f * _ts);
            _seatPick = null;
            return;
        }
        _p.Line(new Vector2(bodyX, _aBL.Y - 131f * _ts),
            new Vector2(rowX + shown * (diameter + crewGap) - crewGap + 4f * _ts, _aBL.Y - 131f * _ts), Ink, 0.24f);
        var y = readY;
        // The clamp above guarantees a valid index here, since start + shown - 1 never exceeds
        // Count - 1.
        var (kitten, seat, _) = _crew[_crewSel];
        {
            _p.Text(new Vector2(bodyX, y), kitten.Name.ToUpperInvariant(), Ink, size: 11f * _ts);
            y += lineStep;
            if (Universe.Rules.Radiation)
            {
                var acute = kitten.GetAcuteDose(now);
                _p.Text(new Vector2(bodyX, y), $"ACUTE {DoseText(acute)}", DoseColour(acute), size: 10.5f * _ts);
                y += lineStep;
                // Dividing by 1 Sv/s gives a plain number in Sv/s, and ×3.6e6 (3600 s × 1000)
                // turns it into mSv/h. For example 1e-6 Sv/s gives 3.6 mSv/h.
                var taken = kitten.DoseRate / new SievertsPerSecond(1d) * 3.6e6;
                // Net subtracts the healing rate, so a negative value means the acute dose is
                // falling. The plus sign is added by hand because formatting only writes a minus.
                var net = (kitten.DoseRate - kitten.GetAcuteDoseHealingRate(now)) / new SievertsPerSecond(1d) * 3.6e6;
                _p.Text(new Vector2(bodyX, y), $"NET {(net >= 0 ? "+" : "")}{DoseRateText(net)}", Dim, size: 9.5f * _ts);
                y += lineStep;
                _p.Text(new Vector2(bodyX, y), $"TAKING IN {DoseRateText(taken)}", Dim, size: 9.5f * _ts);
                y += lineStep;
                var next = kitten.NextAcuteDoseThreshold;
                var until = Radiation.ComputeTimeToAcuteDose(acute, kitten.DoseRate, kitten.AcuteDoseHalfLife, next);
                // Shows only a finite, positive time. The wording and colour depend on whether the
                // next threshold is below the lethal dose.
                if (double.IsFinite(until) && until > 0d)
                {
                    _p.Text(new Vector2(bodyX, y), $"{(next < Radiation.LETHAL_ACUTE_DOSE ? "SICK IN " : "LETHAL IN ")}{Dur(until)}",
                        next < Radiation.LETHAL_ACUTE_DOSE ? Charge : Warn, size: 10f * _ts);
                    y += lineStep;
                }
                _p.Text(new Vector2(bodyX, y), $"LIFETIME {DoseText(kitten.LifetimeDose)}",
                    DoseColour(kitten.LifetimeDose), size: 10.5f * _ts);
                y += lineStep;
            }
            // Both the supply column and the move-to list use rightX, so supplies are hidden while
            // a seat pick is open.
            if (suited && _seatPick == null)
            {
                var headX = rightX;
                var headY = readY + lineStep;
                _p.Text(new Vector2(headX, headY - lineStep), "LIFE SUPPORT", Dim, size: 9f * _ts);
                // Supplies whose time is unlimited come back empty from Lasting and are skipped,
                // so the rows close up.
                foreach (var (limit, left) in new[]
                         {
                             ("AIR", suit.AirRemaining), ("WATER", suit.WaterRemaining),
                             ("FOOD", suit.FoodRemaining), ("CO2", suit.ScrubberRemaining),
                         })
                {
                    var lasts = Lasting(left);
                    if (lasts.Length == 0) continue;
                    _p.Text(new Vector2(headX, headY), limit, Dim, size: 9.5f * _ts);
                    _p.Text(new Vector2(headX + 46f * _ts, headY), lasts, LevelColour(suit.GetSupplyLevel(left)),
                        size: 10.5f * _ts);
                    headY += lineStep;
                }
            }
            if (seat != null)
            {
                var craft = _v;
                // Read at draw time and captured by the seat callback below, which passes it to
                // MoveCrew.
                var hand = seat.AssignedKittenHash;
                var check = craft.CheckEva(kitten, seat);
                var eva = check == EvaCheck.Passed;
                var empties = Vehicle.FindEmptySeatsInZone(craft.Parts, seat);
                // A move needs an empty seat in the same zone as this seat, and a crew member who
                // is not incapacitated now.
                var move = empties.Count > 0 && !kitten.Condition.IsIncapacitated(now);
                var picking = move && ReferenceEquals(_seatPick, kitten);
                y += 5f * _ts;
                var hx = bodyX;
                // Chip returns its width, so hx advances past each chip plus a gap and the chips
                // sit side by side.
                hx += Chip(new Vector2(hx, y), "EVA", eva, false, "crew:eva", () => EVADoor.PerformEvaForSeat(craft, seat)) + 6f * _ts;
                // Pressing MOVE again for the same kitten closes the list, and pressing it for a
                // different kitten switches the list to them.
                hx += Chip(new Vector2(hx, y), "MOVE", move, picking, "crew:move", () => _seatPick = ReferenceEquals(_seatPick, kitten) ? null : kitten) + 14f * _ts;
                // Any failed check other than SuitOutOfSupplies is reported as being too unwell.
                if (!eva)
                    _p.Text(new Vector2(hx, y), check == EvaCheck.SuitOutOfSupplies
                        ? "NO EVA: NO AIR OR CO2 CANISTERS FOR THE SUIT"
                        : "NO EVA: TOO UNWELL", Charge, size: 9.5f * _ts);
                if (picking)
                {
                    var ry = readY;
                    _p.Text(new Vector2(rightX, ry), "MOVE TO", Dim, size: 9.5f * _ts);
                    // At most five empty seats are listed, one line step apart below "MOVE TO".
                    for (var i = 0; i < empties.Count && i < 5; i++)
                    {
                        ry += lineStep;
                        var to = empties[i];
                        var wide = _p.Text(new Vector2(rightX, ry), SeatName(craft.Parts, to).ToUpperInvariant(),
                            Ink, 0.85f, size: 10.5f * _ts);
                        // The hit box spans the text width plus 3 px either side and 8 scaled px
                        // up and down. Clicking moves the crew member and closes the pick.
                        _hits.Add(new Hit("crew:seat:" + i.ToString(CultureInfo.InvariantCulture), new Vector2(rightX - 3f, ry - 8f * _ts),
                            new Vector2(rightX + wide + 3f, ry + 8f * _ts), () =>
                            {
                                Vehicle.MoveCrew(craft.Parts, hand, to);
                                _seatPick = null;
                            }, null, false));
                    }
                }
            }
            // Scroll chips appear only when the crew outnumber the slots. Writes go through
            // CrewScroll, and the clamp at the top of the next frame keeps the value in range.
            if (_crew.Count > shown)
            {
                var crewY = topY - rPx - 16f * _ts;
                var ox = rowX;
                ox += Chip(new Vector2(ox, crewY), "<", start > 0, false, "crew:prev",
                    () => CrewScroll?.SetValue(null, start - 1)) + 4f * _ts;
                ox += Chip(new Vector2(ox, crewY), ">", start < _crew.Count - shown, false, "crew:next",
                    () => CrewScroll?.SetValue(null, start + 1)) + 8f * _ts;
                // The range is one-based. Start 1 with 5 crew reads "2-3 OF 5".
                _p.Text(new Vector2(ox, crewY), string.Create(CultureInfo.InvariantCulture, $"{start + 1}-{start + shown} OF {_crew.Count}"), Dim,
                    size: 9.5f * _ts);
            }
        }
    }

    /// <summary>
    /// Draws a pill whose vertical centre is left.Y. It registers a hit only when enabled and
    /// returns the rounded width so callers can chain chips left to right.
    /// </summary>
    private float Chip(Vector2 left, string s, bool enabled, bool on, string id, Action act)
    {
        var width = Round(_p.TextWidth(s, 10.5f * _ts) + 12f * _ts);
        var height = Round(20f * _ts);
        var min = new Vector2(Round(left.X), Round(left.Y - height / 2f));
        var max = min + new Vector2(width, height);
        // Opacity is 0.25 when disabled, 0.95 when on, and otherwise 0.55.
        _p.Rect(min, max, on ? Ink : Dim, !enabled ? 0.25f : on ? 0.95f : 0.55f, 0f);
        _p.Text((min + max) * 0.5f, s, on ? Ink : Dim, enabled ? 1f : 0.4f, 10.5f * _ts, 0.5f);
        if (enabled) _hits.Add(new Hit(id, min, max, act, null, false));
        return width;
    }

    private void Head(Vector2 c, float r, Rgb col)
    {
        _p.Circle(c, r, col, 0.9f, 0f, 0);
        foreach (var side in new[] { -1f, 1f })
        {
            var tip = c + new Vector2(side * 0.8f * r, -1.5f * r);
            _p.Line(c + new Vector2(side * 0.93f * r, -0.38f * r), tip, col, 0.9f, 0f);
            _p.Line(tip, c + new Vector2(side * 0.22f * r, -0.98f * r), col, 0.9f, 0f);
        }
    }

    /// <summary>
    /// Formats into a 160-char stack buffer and returns both the text and the condition line, whose
    /// status and rung drive the ring colour.
    /// </summary>
    private static string ConditionText(KittenRosterEntryData kitten, UniverseTime now, out ConditionLine line)
    {
        Span<char> buffer = stackalloc char[160];
        var builder = new SpanBuilder(buffer);
        line = KittenConditionUi.Format(kitten, now, ref builder);
        return builder.Written.ToString();
    }

    /// <summary>
    /// Breathable outside air returns early. Otherwise the text is "Suit " followed by the time
    /// left at the current level.
    /// </summary>
    private static string SuitText(LifeSupportForecast forecast)
    {
        if (forecast.Outside == OutsideAir.Breathable) return "Outside air";
        Span<char> buffer = stackalloc char[96];
        var builder = new SpanBuilder(buffer);
        builder.Append("Suit ".AsSpan());
        LifeSupportForecast.AppendSpan(ref builder, forecast.LevelRemaining);
        return builder.Written.ToString();
    }

    /// <summary>
    /// Decimals shrink as magnitude grows, using the absolute value, so -0.4 reads "-0.40 mSv/h"
    /// and 42.7 reads "43 mSv/h".
    /// </summary>
    private static string DoseRateText(double mSvH)
    {
        var text = Math.Abs(mSvH) < 1d ? mSvH.ToString("F2", CultureInfo.InvariantCulture)
            : Math.Abs(mSvH) < 10d ? mSvH.ToString("F1", CultureInfo.InvariantCulture)
            : mSvH.ToString("F0", CultureInfo.InvariantCulture);
        return text + " mSv/h";
    }

    private static string DoseText(Sieverts dose)
    {
        Span<char> buffer = stackalloc char[64];
        return RadiationDoseReference.ToNearest(dose, buffer).ToString();
    }

    private static string SeatName(PartTree tree, IVASeat seat)
    {
        Span<char> buffer = stackalloc char[128];
        var builder = new SpanBuilder(buffer);
        SeatPicker.AppendSeatName(tree, seat, ref builder);
        return builder.Written.ToString();
    }

    /// <summary>
    /// Below a quarter of the sickness dose gives Dim, below the full sickness dose gives Charge,
    /// and from there up gives Warn.
    /// </summary>
    private static Rgb DoseColour(Sieverts dose)
    {
        var value = dose.Value();
        var sickness = Radiation.RADIATION_SICKNESS_DOSE.Value();
        if (value < 0.25 * sickness) return Dim;
        return value < sickness ? Charge : Warn;
    }

    /// <summary>
    /// Linear blend per channel: k 0 gives a and k 1 gives b. The cast to byte drops the fraction.
    /// </summary>
    private static Rgb Mix(Rgb a, Rgb b, float k) =>
        new((byte)(a.R + (b.R - a.R) * k), (byte)(a.G + (b.G - a.G) * k), (byte)(a.B + (b.B - a.B) * k));

    /// <summary>
    /// MenuOpen takes precedence: when both flags are set the autopilot menu shows, and settings
    /// only when the menu is closed.
    /// </summary>
    private void DrawMenu()
    {
        MenuItem Choice(string id, string shortName, string name, bool on, Action act) =>
            new("menu:" + id, shortName, name, on, false, act);

        if (!MenuOpen && !SettingsOpen) return;
        var settings = !MenuOpen;
        var size = 10.5f * _ts;
        var small = 9f * _ts;
        var ringStep = 22f * _ts;
        var gapItem = 10f * _ts;
        var gapGroup = 26f * _ts;
        // Innermost ring radius. Later rows sit one ringStep further out each.
        var inner = _rs * 1.045f + 25f * _ts + ringStep * 1.45f;
        // Half the angle, in radians, that each row may fill. The arc length available to a row is
        // 2 × halfSpan × its radius.
        var halfSpan = 38 * Deg;
        var groups = new List<(string Label, Rgb Colour, List<MenuItem> Items)>();
        if (!settings)
        {
            groups.Add(("", Dim, new List<MenuItem>
            {
                ModeItem("MANUAL", "MANUAL", "Autopilot off", default(FlightComputerAttitudeMode)),
            }));
            // Each attitude group gets its listed modes and then a RATE item that holds rotation
            // in that group's frame.
            foreach (var (shortName, name, frame, modes) in Att)
            {
                var items = new List<MenuItem>();
                foreach (var (modeShort, modeName, value) in modes)
                    items.Add(ModeItem(shortName + modeShort, modeShort, modeName, value));
                items.Add(ModeItem(shortName + "RATE", "RATE", "Hold rotation rate, " + name.ToLowerInvariant(), frame));
                var colour = frame switch
                {
                    VehicleReferenceFrame.InertialVelocity => Pro,
                    VehicleReferenceFrame.ToTarget => Tgt,
                    VehicleReferenceFrame.ManeuverNode => Mnv,
                    VehicleReferenceFrame.InertialReverseVelocity or VehicleReferenceFrame.AwayFromTarget => Sky,
                    _ => PastelGold,
                };
                groups.Add((shortName, colour, items));
            }
            foreach (var (group, modes) in Sets)
            {
                var items = new List<MenuItem>();
                foreach (var (modeShort, modeName, value) in modes)
                    items.Add(ModeItem(group + modeShort, modeShort, modeName, value));
                var colour = group switch
                {
                    "ROLL" => PastelPeach,
                    "PROFILE" => PastelMint,
                    _ => PastelLavender,
                };
                // The group keeps its full name in item ids but is labelled "THRUST" on the ring.
                groups.Add((group == "MANUAL THRUST" ? "THRUST" : group, colour, items));
            }
        }
        if (settings)
        {
            // On flags mirror the current settings so the active choice is underlined. Each action
            // sets the value and saves at once.
            groups.Add(("STYLE", PastelTeal, new List<MenuItem>
            {
                Choice("layoutCraft", "CRAFT", "The navball round the craft", !Settings.Panels, () =>
                {
                    Settings.Panels = false;
                    Settings.Save();
                }),
                Choice("layoutPanels", "PANELS", "The navball as a panel of its own", Settings.Panels, () =>
                {
                    Settings.Panels = true;
                    Settings.Save();
                }),
                Choice("layoutReset", "RESET", "Every place and size back as it was", false, () =>
                {
                    Settings.ResetPanels();
                    Settings.Save();
                }),
            }));
            groups.Add(("SPHERE", PastelRose, new List<MenuItem>
            {
                Choice("sphereScreen", "STEADY", "Sphere at a steady size", !Settings.VehicleScale, () =>
                {
                    Settings.VehicleScale = false;
                    Settings.Save();
                }),
                Choice("sphereVehicle", "VEHICLE", "Sphere at the vehicle's size", Settings.VehicleScale, () =>
                {
                    Settings.VehicleScale = true;
                    Settings.Save();
                }),
            }));
            groups.Add(("NAMES", PastelMint, new List<MenuItem>
            {
                Choice("namesHover", "HOVER", "Names only under the pointer", !Settings.NamesShown, () =>
                {
                    Settings.NamesShown = false;
                    Settings.Save();
                }),
                Choice("namesAlways", "ALWAYS", "Every name all the time", Settings.NamesShown, () =>
                {
                    Settings.NamesShown = true;
                    Settings.Save();
                }),
            }));
            groups.Add(("BARS", PastelLavender, new List<MenuItem>
            {
                Choice("barsOutline", "OUTLINE", "A white line round every bar", Settings.BarOutline, () =>
                {
                    Settings.BarOutline = true;
                    Settings.Save();
                }),
                Choice("barsPlain", "PLAIN", "Black bars with no line", !Settings.BarOutline, () =>
                {
                    Settings.BarOutline = false;
                    Settings.Save();
                }),
            }));
            groups.Add(("HUD", PastelPeach, new List<MenuItem>
            {
                Choice("hudOff", "OFF", "Back to the stock gauges. The button stays in the screen's corner", false, HudOff),
            }));
        }
        // CLOSE is added last in both modes, so it ends the final row.
        groups.Add(("", Dim, new List<MenuItem>
        {
            Choice("close", "CLOSE", "Close this list", false, CloseMenu),
        }));

        // Greedy packing: groups fill a row until the next one would overrun it. Room grows with
        // radius, so outer rows take more. A group that opens a row is always placed, even if
        // wider than the room.
        var rows = new List<(List<int> Groups, float Span)>();
        var row = new List<int>();
        var span = 0f;
        for (var gi = 0; gi < groups.Count; gi++)
        {
            var width = GroupWidth(groups[gi]);
            var room = 2f * halfSpan * (inner + rows.Count * ringStep);
            if (row.Count > 0 && span + gapGroup + width > room)
            {
                rows.Add((row, span));
                row = new List<int>();
                span = 0f;
            }
            span += (row.Count > 0 ? gapGroup : 0f) + width;
            row.Add(gi);
        }
        if (row.Count > 0) rows.Add((row, span));

        var outer = inner + (rows.Count - 1) * ringStep;
        var reach = outer + 14f * _ts;
        // Opens below the centre when the outer ring fits above the viewport's bottom, or when it
        // would not fit under the top bar above. With y pointing down, π/2 is straight down.
        var below = _c.Y + reach <= _vpMax.Y - 4f || _c.Y - reach < _vpMin.Y + _top + 4f;
        var mid = below ? PI / 2f : -PI / 2f;
        // The sign flip makes text run left to right in both placements: below, angles decrease
        // from the left, and above, they increase from the left.
        var dir = below ? -1f : 1f;
        var widest = 0f;
        // The widest row, measured as an angle, sets how far the two frame arcs extend either side
        // of mid.
        for (var ri = 0; ri < rows.Count; ri++)
            widest = Max(widest, rows[ri].Span / (inner + ri * ringStep));
        var pad = 16f * _ts / inner;
        var half = widest * 0.5f + pad;
        _p.Arc(_c, inner - 13f * _ts, mid - half, mid + half, Dim, 0.35f, 0f);
        _p.Arc(_c, outer + 13f * _ts, mid - half, mid + half, Dim, 0.35f, 0f);
        var toMouse = _mouse - _c;
        var mouseR = toMouse.Length();
        var mouseA = Atan2(toMouse.Y, toMouse.X);
        string? hover = null;
        for (var ri = 0; ri < rows.Count; ri++)
        {
            var radius = inner + ri * ringStep;
            // Each row starts half its angular span before mid, so it is centred on mid.
            var angle = mid - dir * rows[ri].Span / radius * 0.5f;
            var first = true;
            foreach (var gi in rows[ri].Groups)
            {
                var (label, colour, items) = groups[gi];
                if (!first)
                {
                    // The divider tick sits halfway across the gap between groups.
                    var divider = angle + dir * gapGroup * 0.5f / radius;
                    _p.Line(OnRim(divider, radius - 5f * _ts), OnRim(divider, radius + 5f * _ts), Dim, 0.45f, 0f);
                    angle += dir * gapGroup / radius;
                }
                first = false;
                if (label.Length > 0)
                {
                    var labelSpan = MenuWidth(label, small) / radius;
                    _p.BentText(_c, radius, angle + dir * labelSpan * 0.5f, label, colour, 0.9f, small, below, 1.2f);
                    angle += dir * (labelSpan + gapItem / radius);
                }
                for (var ii = 0; ii < items.Count; ii++)
                {
                    var item = items[ii];
                    var itemSpan = MenuWidth(item.Short, size) / radius;
                    var centre = angle + dir * itemSpan * 0.5f;
                    // from and to are ordered because dir can be negative, and they are widened by
                    // half a gap so the spaces between items still count as hovering.
                    var from = Min(angle, angle + dir * itemSpan) - gapItem * 0.5f / radius;
                    var to = Max(angle, angle + dir * itemSpan) + gapItem * 0.5f / radius;
                    // Hot means enabled, within half a ring step of this row's radius, and inside
                    // the item's angular range.
                    var hot = !item.Off && Abs(mouseR - radius) <= ringStep * 0.5f && mouseA >= from && mouseA <= to;
                    var ink = label.Length > 0 ? Mix(Ink, colour, 0.5f) : Ink;
                    _p.BentText(_c, radius, centre, item.Short, item.Off ? Dim : ink,
                        item.Off ? 0.35f : item.On || hot ? 1f : 0.8f, size, below, 1.2f);
                    if (item.On)
                        _p.Arc(_c, radius + (below ? 9.5f : -9.5f) * _ts, angle, angle + dir * itemSpan, ink, 1f, 0f);
                    if (hot) hover = item.Name;
                    if (!item.Off)
                    {
                        var at = OnRim(centre, radius);
                        // A hot item gets an 18 px box around the pointer so a click lands on it.
                        // Others get a zero-size box at their rim point.
                        _hits.Add(hot
                            ? new Hit(item.Id, _mouse - new Vector2(9f, 9f), _mouse + new Vector2(9f, 9f), item.Act, null, false)
                            : new Hit(item.Id, at, at, item.Act, null, false));
                    }
                    // The gap is added only between items, so the group ends exactly at its last
                    // item before the next divider.
                    angle += dir * (itemSpan + (ii < items.Count - 1 ? gapItem / radius : 0f));
                }
            }
        }
        // The hovered item's full name is drawn beside the pointer, offset away from the ring.
        if (hover != null)
            _p.Text(_mouse + new Vector2(16f, below ? -20f : 24f) * _ts, hover, Ink, 1f, 11f * _ts, 0f);
    }
}
