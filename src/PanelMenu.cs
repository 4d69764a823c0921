/*
 * Keeps a shared list of menu buttons keyed by id, plus a tick stamp that Drawn sets and Active
 * reads to tell whether the menu is showing.
 */
using System;
using System.Collections.Generic;
using KSA;

#nullable enable

namespace SpatialHud;

/// <summary>Buttons that panels place in the game's Play menu.</summary>
public static class PanelMenu
{
	internal sealed record Entry(string Id, string Name, string Icon, Func<int> State, Action<int> Set, Func<int> Alert);

	internal static readonly List<Entry> Entries = [];

	/// <summary>When the Play panel last drew our buttons.</summary>
	private static long _drawnAt = long.MinValue / 2;

	/// <summary>Add (or replace) a button with the given id.</summary>
	public static void Register(string id, string name, string icon, Func<int> state, Action<int> set, Func<int> alert)
	{
		// Removing any entry with the same id first keeps ids unique and moves a replaced button
		// to the end.
		Entries.RemoveAll((e) => e.Id == id);
		Entries.Add(new Entry(id, name, icon, state, set, alert));
	}

	/// <summary>The Play panel drew our buttons within the last half second.</summary>
	public static bool Active
	{
		get
		{
			// The starting stamp is low enough that this subtraction cannot overflow, so Active
			// stays false until Drawn runs.
			return Environment.TickCount64 - _drawnAt < 500;
		}
	}

	internal static void Drawn()
	{
		_drawnAt = Environment.TickCount64;
	}

	/// <summary>Whether our buttons draw an outline.</summary>
	public static bool BarOutline
	{
		get
		{
			return Settings.BarOutline;
		}
	}
}
