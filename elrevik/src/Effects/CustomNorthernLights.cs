/*
 * Draws an animated aurora into a 320x180 render target and shows it as a level backdrop. The
 * constructor reads level attributes into global ranges, per-strand overrides, colours and a
 * particle count, then builds one Strand per override entry, each holding a random walk of Nodes.
 * Update advances each strand's fade and each node's sine phase, and moves particles downward.
 * BeforeRender turns consecutive node pairs into textured quads and draws the optional gradient,
 * the quads, a blur pass and the wrapped particles into the buffer. Render then draws that buffer,
 * and Ended frees it so it is rebuilt on the next BeforeRender.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using Celeste;
using Celeste.BinaryPacker;
using Celeste.Mod.Backdrops;
using Celeste.Mod.elrevik.Effects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

// Using Dimensions: 320 x 180

namespace Celeste.Mod.elrevik.Effects {
    /// <summary>
    /// Level backdrop data with this name is built through the constructor that takes the
    /// BinaryPacker element.
    /// </summary>
    [CustomBackdrop("ElreVik/CustomNorthernLights")]
    public class CustomNorthernLights : Backdrop
	{
        /// <summary>
        /// Key into GFX.Misc for the strand texture; the constructor always replaces this initial
        /// value with the attribute or its default.
        /// </summary>
        private readonly string spritePath = "NorthernLights";
        /// <summary>
        /// Global X start range for a strand's first node, used by any strand whose settings leave
        /// XMin or XMax null.
        /// </summary>
        private float globalXMin;
        private float globalXMax;
        private float globalYMin;
        private float globalYMax;
        private float globalHeightMin;
        private float globalHeightMax;
        /// <summary>
        /// Seconds a strand stays fully shown before it fades out and restarts, picked per strand
        /// between these bounds.
        /// </summary>
        private float minDuration;
        private float maxDuration;
        private Color gradientTop;
        private Color gradientBottom;
        private bool displayBackground;
        /// <summary>
        /// Stored as a fraction, being the parsed value divided by 100; each node's texture offset
        /// advances by a value in this range.
        /// </summary>
        private float nodeThinnessMin;
        private float nodeThinnessMax;
        private float nodeXSpreadMin;
        private float nodeXSpreadMax;
        private float nodeYSpreadMin;
        private float nodeYSpreadMax;
        /// <summary>
        /// Amplitude in pixels of each node's vertical sine sway.
        /// </summary>
        private float maxYMovement;
        private int nodeCountMin;
        private int nodeCountMax;
        /// <summary>
        /// Colour pool shared by particles and by strands without their own colours; ParseColors
        /// guarantees it is never empty, which Calc.Choose relies on.
        /// </summary>
        private readonly List<Color> colors;
        /// <summary>
        /// One entry per strand, in strand order; Strand.Reset reads its entry by index every time
        /// the strand restarts.
        /// </summary>
        private readonly List<StrandSettings> strandSettings;
        private List<Strand> strands;
        /// <summary>
        /// Raw per-strand text, kept after parsing; ParseStrandSettings fills strandSettings from
        /// it.
        /// </summary>
        private readonly string strandString;
        /// <summary>
        /// Particles are structs, so the code updates them through the array index; a foreach would
        /// only change copies.
        /// </summary>
        private Particle[] particles;
        /// <summary>
        /// Reused each frame; sized in the constructor for the longest strand any settings entry
        /// allows, six vertices per node pair.
        /// </summary>
        private VertexPositionColorTexture[] verts;
        /// <summary>
        /// Two triangles that cover the whole 320x180 target, used only when displayBackground is
        /// true.
        /// </summary>
        private VertexPositionColor[] gradient;
        /// <summary>
        /// Created lazily in BeforeRender and released in Ended; Render draws whatever BeforeRender
        /// last wrote into it.
        /// </summary>
        private VirtualRenderTarget buffer;

        /// <summary>
        /// Per-strand overrides; a null field means the matching global value is used, and Colors
        /// null means the shared colour list.
        /// </summary>
        private struct StrandSettings
        {
            public float? XMin;
            public float? XMax;
            public float? YMin;
            public float? YMax;
            public float? HeightMin;
            public float? HeightMax;
            public float? DurationMin;
            public float? DurationMax;
            public float? ThinnessMin;
            public float? ThinnessMax;
            public float? XSpreadMin;
            public float? XSpreadMax;
            public float? YSpreadMin;
            public float? YSpreadMax;
            public float? MaxYMovement;
            public int? NodeCountMin;
            public int? NodeCountMax;
            public List<Color> Colors;
        }
        /// <summary>
        /// Added to every vertex Y in BeforeRender, so outside code can shift the whole aurora
        /// vertically.
        /// </summary>
        public float OffsetY = 0;
        /// <summary>
        /// Multiplies every strand vertex colour in BeforeRender, fading all strands together
        /// without touching their own fade state.
        /// </summary>
        public float NorthernLightsAlpha = 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomNorthernLights(BinaryPacker.Element data) {
			// SpritePath setting
			this.spritePath = data.Attr("spritePath", "NorthernLights");

            // Background Display
            this.displayBackground = data.AttrBool("displayBackground", false);

            // NodeCount setting
            this.ParseNodeCountRange(data.Attr("nodeCountRange", "40..40"));

			// Global constraints
			this.ParseXRange(data.Attr("xStartRange", "-40..60"));
			// Each Parse call sets its fallback first and replaces it only if the text parses, so
			// the attribute default applies when the key is absent and the method's own values
			// apply only when the text is malformed.
			this.ParseYRange(data.Attr("yRange", "40..90"));
			this.ParseHeightRange(data.Attr("heightRange", "10..80"));
			this.maxYMovement = data.AttrFloat("maxYMovement", 3.0f);
			// Thinness is given in hundredths, so "2..20" becomes 0.02 to 0.2 texture units per
			// node.
			this.ParseNodeThinness(data.Attr("nodeThinnessRange", "2..20"));
			this.ParseNodeXSpread(data.Attr("nodeXSpread", "4..20"));
			this.ParseNodeYSpread(data.Attr("nodeYSpread", "-15..15"));
			this.ParseDuration(data.Attr("strandDuration", "12..32"));
            this.ParseGradientColors(data.Attr("gradientColors", "020825,170c2f"));
            // Colours must be parsed before strands and particles are built, since both pick from
            // this list.
            this.colors = new List<Color>();
            this.ParseColors(data.Attr("colors", "2de079,#62F4F6,#45bc2e,3856f0"));
               
            // Strand setting
            strandString = data.Attr("strands", "y=40..60|height=10..10;y=120..160|height=80..100;y=150..180|height=30..55");
            // Strand settings must exist before any Strand is built, because the Strand
            // constructor calls Reset, which indexes this list.
            this.strandSettings = new List<StrandSettings>();
            this.ParseStrandSettings(strandString);
            this.strands = new List<Strand>();

			// Amount of particles
			int particleCount = data.AttrInt("particleCount", 50);
			// A negative count is clamped so the array allocation cannot fail.
			if (particleCount < 0) particleCount = 0;
			this.particles = new Particle[particleCount];

			// Verticies
			int maxNodeCount = this.nodeCountMax;
			// Strands may allow more nodes than the global maximum, so the largest allowed count
			// across all entries sizes the buffer.
			foreach (StrandSettings settings in this.strandSettings)
			{
				maxNodeCount = Math.Max(maxNodeCount, settings.NodeCountMax ?? this.nodeCountMax);
			}
			// Each node pair gives two triangles, six vertices; with three strands of 40 nodes
			// that is 3 * 39 * 6 = 702 vertices, and a count of 0 or 1 gives none.
			this.verts = new VertexPositionColorTexture[this.strandSettings.Count * (Math.Max(maxNodeCount - 1, 0) * 6)]; // Enough verts for the longest possible strand
			this.gradient = new VertexPositionColor[6];


			// Create the strands
            for (int i = 0; i < this.strandSettings.Count; i++) {
				// Each strand starts at a random point in its cycle (Reset with a random percent),
				// so strands do not fade in and out together.
				this.strands.Add(new Strand(this, i));
			}

            // Circumfluorescent particles
            for (int i = 0; i < this.particles.Length; i++)
            {
                // Integer overloads of Calc.Range are used here, so particles start on whole
                // pixels inside the 320x180 target and have whole-number speeds.
                this.particles[i].Position = new Vector2(Calc.Range(Calc.Random, 0, 320), Calc.Range(Calc.Random, 0, 180));
                this.particles[i].Speed = Calc.Range(Calc.Random, 4, 14);
                this.particles[i].Color = Calc.Choose(Calc.Random, this.colors);
            }

			// Gradient verts
            // Vertices 0-2 and 3-5 form two triangles covering the screen; top corners take the
            // top colour and bottom corners the bottom colour, giving a vertical gradient.
            this.gradient[0] = new VertexPositionColor(new Vector3(0f, 0f, 0f), this.gradientTop);
            this.gradient[1] = new VertexPositionColor(new Vector3(320f, 0f, 0f), this.gradientTop);
            this.gradient[2] = new VertexPositionColor(new Vector3(320f, 180f, 0f), this.gradientBottom);
            this.gradient[3] = new VertexPositionColor(new Vector3(0f, 0f, 0f), this.gradientTop);
            this.gradient[4] = new VertexPositionColor(new Vector3(320f, 180f, 0f), this.gradientBottom);
            this.gradient[5] = new VertexPositionColor(new Vector3(0f, 180f, 0f), this.gradientBottom);
        }

        /// <summary>
        /// Strands are separated by ';' and each strand's fields by '|' as key=value pairs; keys
        /// are case-insensitive with several aliases, and unknown keys or values that fail to parse
        /// are skipped so that field falls back to the global setting.
        /// </summary>
        private void ParseStrandSettings(string value)
        {
            this.strandSettings.Clear();

            // Blank text uses the same three-strand default as the attribute default.
            if (string.IsNullOrWhiteSpace(value)) {
                value = "y=40..60|height=10..10;y=120..160|height=80..100;y=150..180|height=30..55";
            }

            var strandDefinitions = value.Split(';');
            foreach (string strandDefinition in strandDefinitions)
            {
                string trimmedDefinition = strandDefinition.Trim();
                if (string.IsNullOrWhiteSpace(trimmedDefinition))
                {
                    continue;
                }

                // The word "default" adds a strand with every field null, so it takes all global
                // values.
                if (string.Equals(trimmedDefinition, "default", StringComparison.OrdinalIgnoreCase))
                {
                    this.strandSettings.Add(new StrandSettings());
                    continue;
                }

                var settings = new StrandSettings();
                var parts = trimmedDefinition.Split('|');
                foreach (string part in parts)
                {
                    string trimmedPart = part.Trim();
                    if (string.IsNullOrWhiteSpace(trimmedPart))
                    {
                        continue;
                    }

                    int separator = trimmedPart.IndexOf('=');
                    // Skips parts with no '=' and parts that start with '=', since both lack a
                    // key.
                    if (separator <= 0)
                    {
                        continue;
                    }

                    string key = trimmedPart.Substring(0, separator).Trim();
                    string partValue = trimmedPart.Substring(separator + 1).Trim();

                    switch (key.ToLowerInvariant())
                    {
                        case "nodecount":
                        case "nodecountrange":
                            if (this.TryParseIntRange(partValue, out int nodeMin, out int nodeMax))
                            {
                                settings.NodeCountMin = nodeMin;
                                settings.NodeCountMax = nodeMax;
                            }
                            break;
                        case "x":
                        case "xrange":
                        case "xstart":
                        case "xstartrange":
                            if (this.TryParseRange(partValue, out float xMin, out float xMax))
                            {
                                settings.XMin = xMin;
                                settings.XMax = xMax;
                            }
                            break;
                        case "y":
                        case "yrange":
                            if (this.TryParseRange(partValue, out float yMin, out float yMax))
                            {
                                settings.YMin = yMin;
                                settings.YMax = yMax;
                            }
                            break;
                        case "height":
                        case "heightrange":
                            if (this.TryParseRange(partValue, out float heightMin, out float heightMax))
                            {
                                settings.HeightMin = heightMin;
                                settings.HeightMax = heightMax;
                            }
                            break;
                        case "duration":
                        case "strandduration":
                            if (this.TryParseRange(partValue, out float durationMin, out float durationMax))
                            {
                                settings.DurationMin = durationMin;
                                settings.DurationMax = durationMax;
                            }
                            break;
                        case "thinness":
                        case "nodethinness":
                        case "nodethinnessrange":
                            if (this.TryParseRange(partValue, out float thinnessMin, out float thinnessMax))
                            {
                                // Per-strand thinness is scaled by 1/100 the same way as the
                                // global value, so both are in texture units.
                                settings.ThinnessMin = thinnessMin / 100f;
                                settings.ThinnessMax = thinnessMax / 100f;
                            }
                            break;
                        case "xspread":
                        case "nodexspread":
                            if (this.TryParseRange(partValue, out float xSpreadMin, out float xSpreadMax))
                            {
                                settings.XSpreadMin = xSpreadMin;
                                settings.XSpreadMax = xSpreadMax;
                            }
                            break;
                        case "yspread":
                        case "nodeyspread":
                            if (this.TryParseRange(partValue, out float ySpreadMin, out float ySpreadMax))
                            {
                                settings.YSpreadMin = ySpreadMin;
                                settings.YSpreadMax = ySpreadMax;
                            }
                            break;
                        case "maxymovement":
                        case "ymovement":
                            if (this.TryParseFloat(partValue, out float maxYMovementValue))
                            {
                                settings.MaxYMovement = maxYMovementValue;
                            }
                            break;
                        // Colours inside a strand are comma separated, which cannot clash with the
                        // ';' and '|' separators; an empty result leaves Colors null so the strand
                        // uses the shared list.
                        case "colors":
                            var parsedColors = this.ParseColorList(partValue);
                            if (parsedColors.Count > 0)
                            {
                                settings.Colors = parsedColors;
                            }
                            break;
                    }
                }

                this.strandSettings.Add(settings);
            }

            // If every definition was blank, three all-default strands are used so the backdrop
            // still shows something.
            if (this.strandSettings.Count == 0)
            {
                this.strandSettings.Add(new StrandSettings());
                this.strandSettings.Add(new StrandSettings());
                this.strandSettings.Add(new StrandSettings());
            }
        }

        /// <summary>
        /// The integer range reaches Strand.Reset, where nodeMax itself can be chosen.
        /// </summary>
        private void ParseNodeCountRange(string value)
        {
            // Default: global min/max node count
            this.nodeCountMin = 40;
            this.nodeCountMax = 40;

            if (this.TryParseIntRange(value, out int nodeMin, out int nodeMax))
            {
                this.nodeCountMin = nodeMin;
                this.nodeCountMax = nodeMax;
            }
        }

        private void ParseXRange(string value)
        {
            // Default: global min/max X
            this.globalXMin = -40f;
            this.globalXMax = 60f;

            if (this.TryParseRange(value, out float xMin, out float xMax))
            {
                this.globalXMin = xMin;
                this.globalXMax = xMax;
            }
        }

        /// <summary>
        /// The fallback here is 40..180, while the constructor's attribute default is 40..90; the
        /// fallback is only used for text that does not parse.
        /// </summary>
        private void ParseYRange(string value)
        {
            // Default: global min/max Y
            this.globalYMin = 40f;
            this.globalYMax = 180f;

            if (this.TryParseRange(value, out float yMin, out float yMax))
            {
                this.globalYMin = yMin;
                this.globalYMax = yMax;
            }
        }

        private void ParseHeightRange(string value)
        {
            // Default: global min/max height
            this.globalHeightMin = 10f;
            this.globalHeightMax = 80f;

            if (this.TryParseRange(value, out float heightMin, out float heightMax))
            {
                this.globalHeightMin = heightMin;
                this.globalHeightMax = heightMax;
            }
        }

        private void ParseDuration(string value)
        {
            // Default: global min/max duration
            this.minDuration = 12f;
            this.maxDuration = 32f;

            if (this.TryParseRange(value, out float durationMin, out float durationMax))
            {
                this.minDuration = durationMin;
                this.maxDuration = durationMax;
            }
        }

        private void ParseNodeThinness(string value)
        {
            // Default: global min/max thinness
            this.nodeThinnessMin = 0.02f;
            this.nodeThinnessMax = 0.2f;

            if (this.TryParseRange(value, out float thinnessMin, out float thinnessMax))
            {
                this.nodeThinnessMin = thinnessMin / 100f;
                this.nodeThinnessMax = thinnessMax / 100f;
            }
        }

        private void ParseNodeXSpread(string value)
        {
            // Default: global min/max X spread
            this.nodeXSpreadMin = 4f;
            this.nodeXSpreadMax = 20f;

            if (this.TryParseRange(value, out float xSpreadMin, out float xSpreadMax))
            {
                this.nodeXSpreadMin = xSpreadMin;
                this.nodeXSpreadMax = xSpreadMax;
            }
        }

        private void ParseNodeYSpread(string value)
        {
            // Default: global min/max Y spread
            this.nodeYSpreadMin = -15f;
            this.nodeYSpreadMax = 15f;

            if (this.TryParseRange(value, out float ySpreadMin, out float ySpreadMax))
            {
                this.nodeYSpreadMin = ySpreadMin;
                this.nodeYSpreadMax = ySpreadMax;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update(Scene scene) {
            // Animation freezes while the backdrop is hidden, but base.Update still runs each
            // frame.
            if (this.Visible)
            {
                // Strand updates
                foreach (Strand strand in this.strands) {
                    // Percent reaches 1 after Duration seconds; with Duration 20 that happens 20
                    // seconds after a reset at 0.
                    strand.Percent += Engine.DeltaTime / strand.Duration;
                    // Alpha moves toward 1 at one unit per second while the strand is active and
                    // toward 0 once Percent passes 1, so fade-in and fade-out each take about one
                    // second.
                    strand.Alpha = Calc.Approach(strand.Alpha, (strand.Percent < 1f) ? 1f : 0f, Engine.DeltaTime);
                    // A strand restarts only once it is both past its duration and fully faded, so
                    // it never jumps while visible; Reset draws new random shape, colour and
                    // duration.
                    if (strand.Alpha <= 0f && strand.Percent >= 1f) {
                        strand.Reset(0f);
                    }
                    foreach (Node node in strand.Nodes) {
                        // Sway phase grows by elapsed seconds, so with sine the sway repeats about
                        // every 6.28 seconds.
                        node.SineOffset += Engine.DeltaTime;
                    }
                }

                // Particle updates
                for (int i = 0; i < this.particles.Length; i++)
                {
                    // Y grows without limit; BeforeRender wraps it into the 0-180 range when
                    // drawing.
                    this.particles[i].Position.Y += this.particles[i].Speed * Engine.DeltaTime;
                }
            }
			base.Update(scene);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BeforeRender(Scene scene) {
            // Update verts
            if (this.buffer == null) {
                // Built here, not in the constructor, and again after Ended set it to null.
                this.buffer = VirtualContent.CreateRenderTarget("northern-lights", 320, 180, false, true, 0);
            }
            // Counts vertices written this frame; only this many are drawn, since strands can have
            // fewer nodes than the buffer allows.
            int vertexCount = 0;
            foreach (Strand strand in this.strands) {
                // A node count range may allow zero nodes; such a strand draws nothing.
                if (strand.Nodes.Count == 0) continue;
                Node node = strand.Nodes[0];
                for (int i = 1; i < strand.Nodes.Count; i++) {
                    Node node2 = strand.Nodes[i];
                    // Fades in the first segments: i=1 gives 0.25, i=2 gives 0.5 and i of 4 or
                    // more gives 1.
                    float mul = Math.Min(1f, i / 4f) * this.NorthernLightsAlpha; // Multiplier for the first few nodes & NorthernLightsAlpha
                    // Fades out the last segments the same way: with 40 nodes, i=39 gives 0.25 and
                    // i=36 or lower gives 1.
                    float mul2 = Math.Min(1f, (strand.Nodes.Count - i) / 4f) * this.NorthernLightsAlpha; // Multiplier for the last few nodes & NorthernLightsAlpha
                    // Each node sways on its own phase, so the strand ripples instead of moving as
                    // one piece.
                    float yOffset = OffsetY + MathF.Sin(node.SineOffset) * strand.MaxYMovement; // The y movement of the first node
                    float yOffset2 = OffsetY + MathF.Sin(node2.SineOffset) * strand.MaxYMovement; // The y movement of the second node

                    // Bottom Tris
                    Set(ref vertexCount, node.Position.X, node.Position.Y + yOffset, node.TextureOffset, 1f, node.Color * (node.BottomAlpha * strand.Alpha * mul));
                    // Texture V runs from 1 at a node's base to 0.05 at its top, while U is the
                    // node's texture offset, so the texture runs along the strand.
                    Set(ref vertexCount, node.Position.X, node.Position.Y - node.Height + yOffset, node.TextureOffset, 0.05f, node.Color * (node.TopAlpha * strand.Alpha * mul));
                    Set(ref vertexCount, node2.Position.X, node2.Position.Y - node2.Height + yOffset2, node2.TextureOffset, 0.05f, node2.Color * (node2.TopAlpha * strand.Alpha * mul2));

                    // Top Tris
                    Set(ref vertexCount, node.Position.X, node.Position.Y + yOffset, node.TextureOffset, 1f, node.Color * (node.BottomAlpha * strand.Alpha * mul));
                    Set(ref vertexCount, node2.Position.X, node2.Position.Y - node2.Height + yOffset2, node2.TextureOffset, 0.05f, node2.Color * (node2.TopAlpha * strand.Alpha * mul2));
                    Set(ref vertexCount, node2.Position.X, node2.Position.Y + yOffset2, node2.TextureOffset, 1f, node2.Color * (node2.BottomAlpha * strand.Alpha * mul2));
                    // The second node of this segment becomes the first of the next, so segments
                    // share edges.
                    node = node2;
                }
            }

            // Render the body to the render target
            Engine.Graphics.GraphicsDevice.SetRenderTarget(this.buffer);
            // The gradient fills the whole target, so clearing is only needed when no gradient is
            // drawn.
            if (!this.displayBackground)
            {
                Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
            }
            else
            {
                GFX.DrawVertices<VertexPositionColor>(Matrix.Identity, this.gradient, this.gradient.Length, null, null);
            }
            // Wrap sampling lets texture offsets above 1 tile the texture along long strands.
            Engine.Graphics.GraphicsDevice.Textures[0] = GFX.Misc[this.spritePath].Texture.Texture_Safe;
            Engine.Graphics.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
            GFX.DrawVertices<VertexPositionColorTexture>(Matrix.Identity, this.verts, vertexCount, GFX.FxTexture, null);

            // Blur the render target
            bool applyBlur = !this.displayBackground;
            // Runs a vertical five-sample blur of the buffer back into itself, using
            // GameplayBuffers.TempA as scratch; the flag passed is true only when no gradient was
            // drawn.
            GaussianBlur.Blur(this.buffer, GameplayBuffers.TempA, this.buffer, 0.0f, applyBlur, GaussianBlur.Samples.Five, 0.25f, GaussianBlur.Direction.Vertical);

            // Render the particles to the render target
            Draw.SpriteBatch.Begin();
            // The scene is cast to Level for its camera, so this backdrop expects to run inside a
            // Level.
            Camera camera = ((Level)scene).Camera;
            for (int i = 0; i < this.particles.Length; i++)
            {
                // Particles scroll at one fifth of camera movement and wrap: x=10 with camera X
                // 100 gives 10 - 20 = -10, which mod turns into 310.
                Draw.Rect(new Vector2()
                {
                    X = this.mod(this.particles[i].Position.X - camera.X * 0.2f, 320f),
                    Y = this.mod(this.particles[i].Position.Y - camera.Y * 0.2f, 180f)
                }, 1f, 1f, this.particles[i].Color);
            }
            Draw.SpriteBatch.End();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Ended(Scene scene)
        {
            if(this.buffer != null)
            {
                this.buffer.Dispose();
            }
            // Nulling the field makes BeforeRender build a fresh target if the backdrop is used
            // again.
            this.buffer = null;
            base.Ended(scene);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Set(ref int vert, float px, float py, float tx, float ty, Color color)
        {
            this.verts[vert].Color = color;
            this.verts[vert].Position.X = px;
            this.verts[vert].Position.Y = py;
            this.verts[vert].TextureCoordinate.X = tx;
            this.verts[vert].TextureCoordinate.Y = ty;
            vert++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render(Scene scene)
        {
            // Draws the buffer at the screen origin; it relies on BeforeRender having filled the
            // buffer first.
            Draw.SpriteBatch.Draw(this.buffer, Vector2.Zero, Color.White);
        }

        // Helper Methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryParseRange(string value, out float min, out float max)
        {
            min = 0f;
            max = 0f;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Expects exactly one "a..b" pair; a single number, extra ".." or text parts make it
            // return false, and the caller keeps its fallback.
            string[] parts = value.Split(new string[] { ".." }, StringSplitOptions.None);
            if (parts.Length != 2)
            {
                return false;
            }

            if (!this.TryParseFloat(parts[0].Trim(), out min))
            {
                return false;
            }

            if (!this.TryParseFloat(parts[1].Trim(), out max))
            {
                return false;
            }

            // Reversed bounds are swapped, so "60..-40" reads as -40 to 60.
            if (min > max)
            {
                float temp = max;
                max = min;
                min = temp;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryParseFloat(string value, out float result) {
            // Invariant culture keeps '.' as the decimal sign whatever the system locale.
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Same rules as TryParseRange, for whole numbers such as node counts.
        /// </summary>
        private bool TryParseIntRange(string value, out int min, out int max)
        {
            min = 0;
            max = 0;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string[] parts = value.Split(new string[] { ".." }, StringSplitOptions.None);
            if (parts.Length != 2)
            {
                return false;
            }

            if (!this.TryParseInt(parts[0].Trim(), out min))
            {
                return false;
            }

            if (!this.TryParseInt(parts[1].Trim(), out max))
            {
                return false;
            }

            if (min > max)
            {
                int temp = max;
                max = min;
                min = temp;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryParseInt(string value, out int result) {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ParseColors(string value)
        {
            // If nothing valid parses, the four default colours are used, so the list is never
            // empty.
            this.colors.Clear();
            var parsedColors = this.ParseColorList(value);
            if (parsedColors.Count > 0)
            {
                this.colors.AddRange(parsedColors);
            }
            else
            {
                // Default colors if parsing fails
                this.colors.Add(Calc.HexToColor("2de079"));
                this.colors.Add(Calc.HexToColor("62f4f6"));
                this.colors.Add(Calc.HexToColor("45bc2e"));
                this.colors.Add(Calc.HexToColor("3856f0"));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<Color> ParseColorList(string value)
        {
            List<Color> parsedColors = new List<Color>();

            if (string.IsNullOrWhiteSpace(value))
            {
                return parsedColors;
            }

            string[] colorStrings = value.Split(',');
            foreach (string colorStr in colorStrings)
            {
                string trimmed = colorStr.Trim();
                if (trimmed.StartsWith("#")) trimmed = trimmed.Substring(1);

                if (trimmed.Length == 6)
                {
                    try
                    {
                        parsedColors.Add(Calc.HexToColor(trimmed));
                    }
                    catch { }
                }
            }

            return parsedColors;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ParseGradientColors(string value)
        {
            // Defaults
            this.gradientTop = Calc.HexToColor("020825");
            this.gradientBottom = Calc.HexToColor("170c2f");

            if (string.IsNullOrWhiteSpace(value))
                return;

            var colors = value.Split(',');
            if (colors.Length != 2)
                return;

            string topColor = colors[0].Trim();
            string bottomColor = colors[1].Trim();

            if (topColor.StartsWith("#")) topColor = topColor.Substring(1);
            if (bottomColor.StartsWith("#")) bottomColor = bottomColor.Substring(1);

            if (topColor.Length != 6 || bottomColor.Length != 6)
                return;

            try
            {
                this.gradientTop = Calc.HexToColor(topColor);
                this.gradientBottom = Calc.HexToColor(bottomColor);
            }
            catch { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private float mod(float x, float m) {
            return (x % m + m) % m;
        }

        /// <summary>
        /// One aurora strand: a random walk of nodes that fades in, lives for Duration seconds,
        /// fades out and is rebuilt from its settings entry.
        /// </summary>
        private class Strand
        {
            private readonly CustomNorthernLights parent;
            /// <summary>
            /// Index into the parent's strandSettings, so each restart uses the same overrides.
            /// </summary>
            private readonly int index;
            public List<Node> Nodes;
            public float Duration;
            /// <summary>
            /// Progress through the strand's lifetime, 0 at a reset and 1 when its duration has
            /// passed.
            /// </summary>
            public float Percent;
            public float Alpha;
            public float MaxYMovement;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public Strand(CustomNorthernLights parent, int index) {
                this.parent = parent;
                this.index = index;
                this.Nodes = new List<Node>();
                this.Reset(Calc.NextFloat(Calc.Random));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Reset(float startPercent)
            {
                // Every value below takes the strand override when present and the parent's global
                // value otherwise.
                var settings = this.parent.strandSettings[index];

                // Resolve node count with per-strand min/max
                int nodeMin = settings.NodeCountMin ?? this.parent.nodeCountMin;
                int nodeMax = settings.NodeCountMax ?? this.parent.nodeCountMax;

                // Resolve constraints with per-strand min/max
                float xMin = settings.XMin ?? this.parent.globalXMin;
                float xMax = settings.XMax ?? this.parent.globalXMax;
                float yMin = settings.YMin ?? this.parent.globalYMin;
                float yMax = settings.YMax ?? this.parent.globalYMax;
                float heightMin = settings.HeightMin ?? this.parent.globalHeightMin;
                float heightMax = settings.HeightMax ?? this.parent.globalHeightMax;

                // Resolve duration with per-strand min/max
                float durationMin = settings.DurationMin ?? this.parent.minDuration;
                float durationMax = settings.DurationMax ?? this.parent.maxDuration;

                // Resolve thinness with per-strand min/max
                float thinnessMin = settings.ThinnessMin ?? this.parent.nodeThinnessMin;
                float thinnessMax = settings.ThinnessMax ?? this.parent.nodeThinnessMax;

                // Resolve node spread with per-strand min/max
                float xSpreadMin = settings.XSpreadMin ?? this.parent.nodeXSpreadMin;
                float xSpreadMax = settings.XSpreadMax ?? this.parent.nodeXSpreadMax;
                float ySpreadMin = settings.YSpreadMin ?? this.parent.nodeYSpreadMin;
                float ySpreadMax = settings.YSpreadMax ?? this.parent.nodeYSpreadMax;

                this.MaxYMovement = settings.MaxYMovement ?? this.parent.maxYMovement;

                // Resolve colors (falling back to parent)
                var strandColors = settings.Colors ?? this.parent.colors;

                // Duration is drawn fresh on each reset, so repeated cycles vary in length.
                this.Duration = Calc.Range(Calc.Random, durationMin, durationMax);
                this.Percent = startPercent;
                // Alpha starts at 0 so each new strand fades in.
                this.Alpha = 0;
                this.Nodes.Clear();

                Vector2 position = new Vector2(Calc.Range(Calc.Random, xMin, xMax), Calc.Range(Calc.Random, yMin, yMax));
                float textureOffset = Calc.NextFloat(Calc.Random);
                Color baseColor = Calc.Choose(Calc.Random, strandColors);
                // The count is drawn once from nodeMin to nodeMax, so a strand never holds more
                // nodes than the vertex buffer allows for.
                int nodeCount = Calc.Range(Calc.Random, nodeMin, nodeMax + 1);
                for (int i = 0; i < nodeCount; i++)
                {
                    Node node = new Node
                    {
                        Position = position,
                        TextureOffset = textureOffset,
                        Height = Calc.Range(Calc.Random, heightMin, heightMax),
                        TopAlpha = Calc.Range(Calc.Random, 0.3f, 0.8f),
                        BottomAlpha = Calc.Range(Calc.Random, 0.5f, 1f),
                        SineOffset = Calc.NextFloat(Calc.Random) * MathHelper.TwoPi,
                        Color = Color.Lerp(baseColor, Calc.Choose(Calc.Random, strandColors), Calc.Range(Calc.Random, 0f, 0.3f))
                    };
                    
                    // Update for next node
                    textureOffset += Calc.Range(Calc.Random, thinnessMin, thinnessMax);
                    // The next node sits one random step away, so X spread moves the strand
                    // sideways and Y spread tilts or wiggles it.
                    position += new Vector2(Calc.Range(Calc.Random, xSpreadMin, xSpreadMax), Calc.Range(Calc.Random, ySpreadMin, ySpreadMax));
                    
                    this.Nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// A class, not a struct, so Update can change SineOffset through foreach.
        /// </summary>
        private class Node
        {
            public Vector2 Position;
            public float TextureOffset;
            public float Height;
            public float TopAlpha;
            public float BottomAlpha;
            public float SineOffset;
            public Color Color;
        }

        /// <summary>
        /// Drawn as a single pixel of its colour, moving down at Speed pixels per second.
        /// </summary>
        private struct Particle
        {
            public Vector2 Position;
            public float Speed;
            public Color Color;
        }
    }
}
