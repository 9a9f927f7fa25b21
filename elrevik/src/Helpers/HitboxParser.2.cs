/*
 * Turns a text description of shapes into a Monocle ColliderList of rectangles and circles, one
 * collider per semicolon-separated entry, kept in the order written.
 */
using System;
using System.Collections.Generic;
using Monocle;

namespace Celeste.Mod.elrevik.Helpers;

public static class HitboxParser
{
    // Format:
    // R,width,height,x,y;C,radius,x,y
    // where "x" and "y" are relative to the entity's position
    public static ColliderList Parse(string data)
    {
        var colliders = new List<Collider>();

        // Null, empty or whitespace input gives an empty ColliderList instead of throwing.
        if (string.IsNullOrWhiteSpace(data))
            return new ColliderList(Array.Empty<Collider>());

        var shapes = data.Split(';');

        foreach (var shape in shapes)
        {
            // Fields are comma separated, and the first field picks the shape case-insensitively
            // after trimming; an empty entry, such as one after a trailing semicolon, has type ""
            // and throws as unknown.
            var parts = shape.Split(',');

            var type = parts[0].Trim().ToUpperInvariant();

            switch (type)
            {
                case "R": // Rectangle
                    // Field counts include the type letter, so "R,8,16,0,-4" has five parts and
                    // gives an 8 by 16 Hitbox offset by (0, -4).
                    if (parts.Length != 5)
                        throw new ArgumentException("Rectangle requires 4 values: R,width,height,x,y. Got: " + shape);

                    float rw = float.Parse(parts[1]);
                    float rh = float.Parse(parts[2]);
                    float rx = float.Parse(parts[3]);
                    float ry = float.Parse(parts[4]);

                    colliders.Add(new Hitbox(rw, rh, rx, ry));
                    break;

                case "C": // Circle
                    if (parts.Length != 4)
                        throw new ArgumentException("Circle requires 3 values: C,radius,x,y. Got: " + shape);

                    float cr = float.Parse(parts[1]);
                    float cx = float.Parse(parts[2]);
                    float cy = float.Parse(parts[3]);

                    colliders.Add(new Circle(cr, cx, cy));
                    break;

                default:
                    throw new ArgumentException($"Unknown hitbox type '{parts[0]}' in: {shape}");
            }
        }

        return new ColliderList(colliders.ToArray());
    }
}
