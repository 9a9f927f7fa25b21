/*
 * Turns a text description into a ColliderList of rectangles and circles. Shapes are separated by
 * ';' and their values by ','. For example, "R,8,16,-4,-16;C,6,0,-8" gives an 8 by 16 hitbox at
 * -4,-16 and a circle of radius 6 at 0,-8.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.elrevik.Helpers;

public static class HitboxParser
{
    public static ColliderList Parse(string data)
    {
        List<Collider> bits = [];
        // Empty or whitespace-only text gives an empty list instead of throwing.
        if (string.IsNullOrWhiteSpace(data))
        {
            return new ColliderList([]);
        }

        string[] components = data.Split(';');

        foreach (string component in components)
        {
            string[] attr = component.Split(',');

            // Type letters are trimmed and case-insensitive. An empty piece, such as the one after
            // a trailing ';', reaches the default case and throws.
            switch (attr[0].Trim().ToUpperInvariant())
            {
                case "R":
                    if (attr.Length != 5)
                    {
                        throw new ArgumentException("Rectangle requires 4 values: R,width,height,x,y. Got: " + component);
                    }

                    // float.Parse reads the invariant culture's decimal point and throws on text
                    // that is not a number.
                    float width = float.Parse(attr[1], CultureInfo.InvariantCulture);
                    float height = float.Parse(attr[2], CultureInfo.InvariantCulture);
                    float x = float.Parse(attr[3], CultureInfo.InvariantCulture);
                    float y = float.Parse(attr[4], CultureInfo.InvariantCulture);
                    bits.Add(new Hitbox(width, height, x, y));
                    break;

                case "C":
                    if (attr.Length != 4)
                    {
                        throw new ArgumentException("Circle requires 3 values: C,radius,x,y. Got: " + component);
                    }

                    float radius = float.Parse(attr[1], CultureInfo.InvariantCulture);
                    float cx = float.Parse(attr[2], CultureInfo.InvariantCulture);
                    float cy = float.Parse(attr[3], CultureInfo.InvariantCulture);
                    bits.Add(new Circle(radius, cx, cy));
                    break;

                default:
                    throw new ArgumentException("Unknown hitbox type '" + attr[0] + "' in: " + component);
            }
        }

        return new ColliderList(bits.ToArray());
    }
}
