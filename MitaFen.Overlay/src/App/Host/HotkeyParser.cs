/*
 * Turns a shortcut written as keys joined by '+' into Windows virtual-key codes. It throws
 * FormatException for no keys, more than five keys, an unknown key or a repeated key.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using UiStrings = Localization.UiStrings;

namespace App.Host;

/// <summary>Turns a "+"-separated shortcut into distinct virtual-key codes.</summary>
static class HotkeyParser
{
	internal static ushort[] ParseChord(string chord)
	{
		// Blank pieces and spaces are dropped, so "A + B" and "A++B" both give two parts.
		var parts = chord.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (parts.Length == 0 || parts.Length > 5)
			throw new FormatException(UiStrings.Vr());

		var keys = new List<ushort>();
		foreach (var part in parts)
		{
			var upper = part.ToUpperInvariant();
			ushort key;
			// Four modifier names, compared after upper-casing, map straight to fixed key codes; 0
			// means the part is not a modifier.
			if (upper == UiStrings.VS())
				key = 17;
			else if (upper == UiStrings.Vs())
				key = 18;
			else if (upper == UiStrings.VT())
				key = 16;
			else if (upper == UiStrings.Vt())
				key = 91;
			else
				key = 0;

			if (key == 0)
			{
				var name = part.Length == 1 && char.IsDigit(part[0]) ? UiStrings.VU() + part : part;
				// IsDefined rejects numeric text that Enum.TryParse accepts but that names no Key
				// member.
				if (!Enum.TryParse(name, true, out Key parsed) || parsed == Key.None || !Enum.IsDefined(parsed))
					throw new FormatException(UiStrings.Vu() + part);
				key = (ushort)KeyInterop.VirtualKeyFromKey(parsed);
			}

			// A part with no virtual-key code, or one already in the chord, is rejected.
			if (key == 0 || keys.Contains(key))
				throw new FormatException(UiStrings.VV());
			keys.Add(key);
		}
		return keys.ToArray();
	}
}
