/*
 * Turns a text description of one or more hitboxes into a single Monocle ColliderList. Entries are
 * separated by semicolons and fields by commas. For example, "R,8,16,-4,-16;C,6,0,-8" gives an
 * 8x16 rectangle at (-4,-16) and a radius-6 circle at (0,-8).
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik
{
    public static class HitboxParser
    {
        public static ColliderList Parse(string data)
        {
            // Null or blank input yields an empty ColliderList rather than throwing.
            if (string.IsNullOrWhiteSpace(data))
                return new ColliderList();
                
            System.Collections.Generic.List<Collider> colliders = new System.Collections.Generic.List<Collider>();

            // divide user data into different hitboxes

            string[] hitboxStrings = data.Split(';');

            // A trailing semicolon leaves an empty entry; its type is "", so it reaches the
            // default case and throws.
            foreach (string hitboxString in hitboxStrings)
            {
                // get useful info from current hitbox

                string[] parameters = hitboxString.Split(',');

                // The type letter ignores case and surrounding spaces, so " r" is accepted as a
                // rectangle.
                string type = parameters[0].Trim().ToUpperInvariant();

                switch (type)
                {
                    // rectangle

                    case "R":

                        // The count includes the type letter, so five fields mean four numbers; an
                        // extra or missing field throws and quotes the offending entry.
                        if (parameters.Length != 5)
                            throw new System.ArgumentException("Rectangle requires 4 values: R,width,height,x,y. Got: " + hitboxString);

                        // Numbers are read with the invariant culture, so "8.5" is 8.5 whatever the
                        // game's culture; text that is not a number throws FormatException.
                        float rectWidth = float.Parse(parameters[1], CultureInfo.InvariantCulture);
                        float rectHeight = float.Parse(parameters[2], CultureInfo.InvariantCulture);
                        float rectX = float.Parse(parameters[3], CultureInfo.InvariantCulture);
                        float rectY = float.Parse(parameters[4], CultureInfo.InvariantCulture);

                        // Hitbox takes width and height first, then the x and y offset of the box
                        // relative to its entity.
                        colliders.Add(new Hitbox(rectWidth, rectHeight, rectX, rectY));
                        break;

                    // circle

                    case "C":

                        if (parameters.Length != 4)
                            throw new System.ArgumentException("Circle requires 3 values: C,radius,x,y. Got: " + hitboxString);

                        float circleRadius = float.Parse(parameters[1], CultureInfo.InvariantCulture);
                        float circleX = float.Parse(parameters[2], CultureInfo.InvariantCulture);
                        float circleY = float.Parse(parameters[3], CultureInfo.InvariantCulture);

                        // A circle's x and y give the offset of its center.
                        colliders.Add(new Circle(circleRadius, circleX, circleY));
                        break;
                    
                    default:
                        throw new System.ArgumentException("Unknown hitbox type '" + parameters[0] + "' in: " + hitboxString);
                }
            }

            // Any exception above ends the whole parse, so one bad entry means no list is returned
            // at all.
            return new ColliderList(colliders.ToArray());
        }
    }
}
