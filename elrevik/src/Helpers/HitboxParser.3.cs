/*
 * Turns text into a ColliderList: entries split by ';', each a comma list led by R (width, height,
 * x, y) for a Hitbox or C (radius, x, y) for a Circle, letter case ignored.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.elrevik.Helpers;

public static class HitboxParser
{
	public static ColliderList Parse(string data)
	{
		var colliders = new List<Collider>();

		// Empty or whitespace input yields an empty list rather than an error.
		if (string.IsNullOrWhiteSpace(data))
			return new ColliderList(Array.Empty<Collider>());

		// A trailing ';' leaves an empty entry, which reaches the default case and throws.
		foreach (var hitboxes in data.Split(';'))
		{
			var argSplit = hitboxes.Split(',');
			switch (argSplit[0].Trim().ToUpperInvariant())
			{
				case "R":
					if (argSplit.Length != 5)
						throw new ArgumentException($"Rectangle requires 4 values: R,width,height,x,y. Got: {hitboxes}");

					// float.Parse throws on bad numbers. "R,8,8,-4,-8" gives an 8x8 box at offset
					// (-4,-8).
					var width = float.Parse(argSplit[1]);
					var height = float.Parse(argSplit[2]);
					var x = float.Parse(argSplit[3]);
					var y = float.Parse(argSplit[4]);

					colliders.Add(new Hitbox(width, height, x, y));
					break;

				case "C":
					if (argSplit.Length != 4)
						throw new ArgumentException($"Circle requires 3 values: C,radius,x,y. Got: {hitboxes}");

					var radius = float.Parse(argSplit[1]);
					var cx = float.Parse(argSplit[2]);
					var cy = float.Parse(argSplit[3]);

					colliders.Add(new Circle(radius, cx, cy));
					break;

				default:
					throw new ArgumentException($"Unknown hitbox type '{argSplit[0]}' in: {hitboxes}");
			}

		}

		return new ColliderList(colliders.ToArray());
	}
}
