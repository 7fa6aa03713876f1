// Stand-in for the engine's drawing (Monocle.Draw, MTexture, Atlas, PixelFont, render targets). There
// is no renderer: every draw is recorded (text with its position, textures by name, shapes counted)
// so the `screen` action can print what a frame drew. Written from what the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle
{
    public static class Draw
    {
        private static readonly List<(string What, Vector2 At)> frame = new List<(string, Vector2)>();
        private static List<(string What, Vector2 At)> lastFrame = new List<(string, Vector2)>();
        public static int Shapes { get; private set; }
        public static int LastShapes { get; private set; }
        public static SpriteBatch SpriteBatch { get; } = new SpriteBatch();

        // While the level's world is drawn, its positions are in world pixels: they are recorded as
        // where they land on the 1920x1080 screen, six screen pixels to a world pixel.
        public static Camera World;

        private static Vector2 OnScreen(Vector2 position) => World == null ? position : (position - World.Position) * 6f;

        // What the frame drawn last holds, in drawing order.
        public static IReadOnlyList<(string What, Vector2 At)> LastFrame => lastFrame;

        internal static void BeginFrame()
        {
            frame.Clear();
            Shapes = 0;
            Target = null;
            Offset = Vector2.Zero;
        }

        internal static void EndFrame()
        {
            lastFrame = frame.ToList();
            LastShapes = Shapes;
        }

        // The render target drawn into (null for the screen), and the sprite batch's translation.
        internal static VirtualRenderTarget Target;
        internal static Vector2 Offset;

        internal static void RecordText(string text, Vector2 position, Color color)
        {
            if (!string.IsNullOrEmpty(text) && color.A > 0)
                Record("text  " + text.Replace("\n", "\\n") + Tint(color), position + Offset);
        }

        internal static void RecordTexture(MTexture texture, Vector2 position, Color color)
        {
            if (color.A > 0)
                Record("image " + texture?.AtlasPath + Tint(color), position + Offset);
        }

        // Into the bound render target, or onto the screen.
        internal static void Record(string what, Vector2 at)
        {
            if (Target != null)
                Target.Records.Add((what, at));
            else
                frame.Add((what, OnScreen(at)));
        }

        // A colour other than full white is printed after what was drawn, as #rrggbb (alpha premultiplied).
        private static string Tint(Color color) => color == Color.White ? "" : $"  #{color.R:x2}{color.G:x2}{color.B:x2}";

        private static void Shape() => Shapes++;

        /// <summary>
        /// Each shape only adds one to Shapes. Nothing is drawn, and the position, size and colour
        /// are ignored, where the engine's Draw fills or outlines the shape through its sprite
        /// batch.
        /// </summary>
        public static void Rect(float x, float y, float width, float height, Color color) => Shape();

        public static void Rect(Vector2 position, float width, float height, Color color) => Shape();

        public static void Rect(Rectangle rect, Color color) => Shape();

        public static void HollowRect(float x, float y, float width, float height, Color color) => Shape();

        public static void HollowRect(Vector2 position, float width, float height, Color color) => Shape();

        public static void HollowRect(Rectangle rect, Color color) => Shape();

        public static void Line(Vector2 start, Vector2 end, Color color) => Shape();

        public static void Line(Vector2 start, Vector2 end, Color color, float thickness) => Shape();

        public static void Circle(Vector2 position, float radius, Color color, int resolution) => Shape();

        public static void Circle(Vector2 position, float radius, Color color, float thickness, int resolution) => Shape();

        public static void Point(Vector2 at, Color color) => Shape();

        /// <summary>
        /// Records the text without using the font, where the engine draws it with that font's
        /// glyphs.
        /// </summary>
        public static void Text(PixelFont font, string text, Vector2 position, Color color) =>
            RecordText(text, position, color);
    }

    // Nothing is rasterised: a sprite batch keeps its translation for what is drawn through it, and
    // drawing a render target draws again what was recorded into it.
    public class SpriteBatch
    {
        public void Begin()
        {
        }

        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState = null,
            DepthStencilState depthStencilState = null, RasterizerState rasterizerState = null, Effect effect = null,
            Matrix? transformMatrix = null)
        {
            // Only the matrix's translation is kept, so a scale or rotation in the transform is
            // ignored, whereas XNA's SpriteBatch applies the whole matrix to what it draws; the
            // sort mode, states and effect are ignored too.
            Monocle.Draw.Offset = transformMatrix is Matrix matrix ? new Vector2(matrix.Translation.X, matrix.Translation.Y) : Vector2.Zero;
        }

        public void End()
        {
            Monocle.Draw.Offset = Vector2.Zero;
        }

        public void Draw(VirtualRenderTarget target, Vector2 position, Color color)
        {
            if (color.A == 0)
                return;
            foreach ((string what, Vector2 at) in target.Records.ToList())
                Monocle.Draw.Record(what, at + position + Monocle.Draw.Offset);
        }

        /// <summary>
        /// The source rectangle is ignored and everything recorded into the target is replayed,
        /// where a real sprite batch draws only that region of the texture.
        /// </summary>
        public void Draw(VirtualRenderTarget target, Vector2 position, Rectangle? source, Color color) => Draw(target, position, color);
    }

    public class MTexture
    {
        public string AtlasPath { get; }
        public int Width { get; }
        public int Height { get; }
        public Vector2 Center => new Vector2(Width / 2f, Height / 2f);
        public Rectangle ClipRect => new Rectangle(0, 0, Width, Height);

        public MTexture(string atlasPath, int width, int height)
        {
            AtlasPath = atlasPath;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Keeps only the new size: x and y are dropped and the path stays the parent's, unlike the
        /// engine, whose subtexture covers that region of the parent.
        /// </summary>
        public MTexture GetSubtexture(int x, int y, int width, int height) =>
            new MTexture(AtlasPath, width, height);

        /// <summary>
        /// Every Draw overload records only the position and colour. Origin, scale, rotation and
        /// flip are ignored, where the engine applies them when drawing.
        /// </summary>
        public void Draw(Vector2 position) => Monocle.Draw.RecordTexture(this, position, Color.White);

        public void Draw(Vector2 position, Vector2 origin) => Monocle.Draw.RecordTexture(this, position, Color.White);

        public void Draw(Vector2 position, Vector2 origin, Color color) => Monocle.Draw.RecordTexture(this, position, color);

        public void Draw(Vector2 position, Vector2 origin, Color color, float scale) => Monocle.Draw.RecordTexture(this, position, color);

        public void Draw(Vector2 position, Vector2 origin, Color color, float scale, float rotation) =>
            Monocle.Draw.RecordTexture(this, position, color);

        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale) => Monocle.Draw.RecordTexture(this, position, color);

        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale, float rotation) =>
            Monocle.Draw.RecordTexture(this, position, color);

        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale, float rotation, SpriteEffects flip) =>
            Monocle.Draw.RecordTexture(this, position, color);

        /// <summary>
        /// Centred, justified and outlined drawing also record the plain position, with no shift by
        /// the texture's centre or justify and no outline, unlike the engine.
        /// </summary>
        public void DrawCentered(Vector2 position) => Monocle.Draw.RecordTexture(this, position, Color.White);

        public void DrawCentered(Vector2 position, Color color) => Monocle.Draw.RecordTexture(this, position, color);

        public void DrawCentered(Vector2 position, Color color, float scale) => Monocle.Draw.RecordTexture(this, position, color);

        public void DrawCentered(Vector2 position, Color color, float scale, float rotation) =>
            Monocle.Draw.RecordTexture(this, position, color);

        public void DrawCentered(Vector2 position, Color color, Vector2 scale) => Monocle.Draw.RecordTexture(this, position, color);

        public void DrawCentered(Vector2 position, Color color, Vector2 scale, float rotation) =>
            Monocle.Draw.RecordTexture(this, position, color);

        public void DrawJustified(Vector2 position, Vector2 justify) => Monocle.Draw.RecordTexture(this, position, Color.White);

        public void DrawJustified(Vector2 position, Vector2 justify, Color color) => Monocle.Draw.RecordTexture(this, position, color);

        public void DrawJustified(Vector2 position, Vector2 justify, Color color, float scale) =>
            Monocle.Draw.RecordTexture(this, position, color);

        public void DrawJustified(Vector2 position, Vector2 justify, Color color, Vector2 scale) =>
            Monocle.Draw.RecordTexture(this, position, color);

        public void DrawJustified(Vector2 position, Vector2 justify, Color color, float scale, float rotation) =>
            Monocle.Draw.RecordTexture(this, position, color);

        public void DrawOutline(Vector2 position) => Monocle.Draw.RecordTexture(this, position, Color.White);

        public void DrawOutline(Vector2 position, Vector2 origin, Color color, float scale) =>
            Monocle.Draw.RecordTexture(this, position, color);

        public void DrawOutlineCentered(Vector2 position, Color color) => Monocle.Draw.RecordTexture(this, position, color);

        public void DrawOutlineCentered(Vector2 position, Color color, float scale) => Monocle.Draw.RecordTexture(this, position, color);

        public void DrawOutlineCentered(Vector2 position, Color color, Vector2 scale) => Monocle.Draw.RecordTexture(this, position, color);

        public void DrawOutlineCentered(Vector2 position, Color color, float scale, float rotation) =>
            Monocle.Draw.RecordTexture(this, position, color);

        public override string ToString() => AtlasPath;
    }

    // Textures by path: a PNG found under a loaded mod's Graphics/Atlases/<name>/ folder, or a blank
    // texture for any other name.
    public class Atlas
    {
        private readonly string name;
        private readonly Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<string> ModRoots = new List<string>();

        public Atlas(string name)
        {
            this.name = name;
        }

        public MTexture this[string id]
        {
            get
            {
                if (!textures.TryGetValue(id, out MTexture texture))
                    textures[id] = texture = Find(id) ?? new MTexture(id, 32, 32);
                return texture;
            }
        }

        public bool Has(string id) => Find(id) != null;

        private MTexture Find(string id)
        {
            foreach (string root in ModRoots)
            {
                string file = Path.Combine(root, "Graphics", "Atlases", name, id + ".png");
                if (File.Exists(file))
                {
                    (int width, int height) = PngSize(file);
                    return new MTexture(id, width, height);
                }
            }
            return null;
        }

        private static (int, int) PngSize(string file)
        {
            byte[] header = new byte[24];
            using (FileStream stream = File.OpenRead(file))
                stream.ReadExactly(header, 0, 24);
            int width = header[16] << 24 | header[17] << 16 | header[18] << 8 | header[19];
            int height = header[20] << 24 | header[21] << 16 | header[22] << 8 | header[23];
            return (width, height);
        }

        // The numbered frames of a path: `path00`, `path01` ... as far as they exist, or one blank
        // frame for a path no mod holds.
        public List<MTexture> GetAtlasSubtextures(string key)
        {
            List<MTexture> frames = new List<MTexture>();
            for (int index = 0; ; index++)
            {
                string id = key + index.ToString("00");
                MTexture found = textures.TryGetValue(id, out MTexture known) ? known : Find(id);
                if (found == null)
                    break;
                textures[id] = found;
                frames.Add(found);
            }
            // Pads the list to ten frames with what this[...] returns, a blank 32x32 texture for a
            // missing id. With frames 00 to 02 found, indexes 3 to 9 each add one, so ten come
            // back; with none found, ten blanks come back. The engine's Atlas returns only the
            // frames that exist.
            for (int index = 0; frames.Count < 10 && index < 10; index++)
                if (frames.Count == index)
                    frames.Add(this[key + index.ToString("00")]);
            return frames;
        }
    }

    public class PixelFontCharacter
    {
        public int Character;
        public MTexture Texture;
        public int YOffset;
    }

    public class PixelFontSize
    {
        public float Size;
        public float LineHeight;
        public Dictionary<int, PixelFontCharacter> Characters = new Dictionary<int, PixelFontCharacter>();

        /// <summary>
        /// Every character counts as half the size wide, with no glyph widths or kerning: for ab, a
        /// line break, then cde, the size is 3*64*0.5 = 96 by 2*64 = 128. The engine's font sums
        /// each glyph's own width instead.
        /// </summary>
        public Vector2 Measure(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Vector2.Zero;
            string[] lines = text.Split('\n');
            return new Vector2(lines.Max(line => line.Length) * Size * 0.5f, lines.Length * LineHeight);
        }

        public float HeightOf(string text) => string.IsNullOrEmpty(text) ? 0f : text.Split('\n').Length * LineHeight;

        public float WidthToNextLine(string text, int start)
        {
            int end = text.IndexOf('\n', start);
            return Measure(end < 0 ? text.Substring(start) : text.Substring(start, end - start)).X;
        }
    }

    // A font with one size: text is measured as fixed-width glyphs, half as wide as the size.
    public class PixelFont
    {
        public string Face;
        public List<PixelFontSize> Sizes = new List<PixelFontSize>();

        public PixelFont(string face)
        {
            Face = face;
            PixelFontSize size = new PixelFontSize { Size = 64f, LineHeight = 64f };
            for (int character = 32; character < 127; character++)
                size.Characters[character] = new PixelFontCharacter
                {
                    Character = character,
                    Texture = new MTexture(((char)character).ToString(), 32, 48),
                    YOffset = 8,
                };
            Sizes.Add(size);
        }

        /// <summary>
        /// Ignores the size asked for and returns the one 64-pixel size, where the engine's font
        /// picks among several loaded sizes.
        /// </summary>
        public PixelFontSize Get(float size) => Sizes[0];

        /// <summary>
        /// Records the text at the raw position. Justify, scale and base size are ignored, and so
        /// is the stroke for DrawOutline, where the engine shifts the text by its justified size
        /// and draws it scaled.
        /// </summary>
        public void Draw(float baseSize, string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) =>
            Monocle.Draw.RecordText(text, position, color);

        public void DrawOutline(float baseSize, string text, Vector2 position, Vector2 justify, Vector2 scale, Color color,
            float stroke, Color strokeColor) =>
            Monocle.Draw.RecordText(text, position, color);
    }

    public class VirtualAsset
    {
        public string Name { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }

        public virtual void Dispose()
        {
        }
    }

    public class VirtualRenderTarget : VirtualAsset
    {
        public bool IsDisposed { get; private set; }
        internal readonly List<(string What, Vector2 At)> Records = new List<(string, Vector2)>();

        public Rectangle Bounds => new Rectangle(0, 0, Width, Height);

        /// <summary>
        /// Only marks the target disposed, and its Records stay, where the engine releases the GPU
        /// render target it wraps.
        /// </summary>
        public override void Dispose()
        {
            IsDisposed = true;
        }
    }

    public static class VirtualContent
    {
        /// <summary>
        /// Depth, preserve and multisample count are ignored and no GPU target is made, unlike the
        /// engine.
        /// </summary>
        public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height, bool depth = false,
            bool preserve = true, int multiSampleCount = 0) =>
            new VirtualRenderTarget { Name = name, Width = width, Height = height };
    }

    public class Camera
    {
        public Vector2 Position;
        public Vector2 Origin;
        public float Zoom = 1f;
        public float Angle;
        public int Width = 320;
        public int Height = 180;

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Left => Position.X;
        public float Right => Position.X + Width;
        public float Top => Position.Y;
        public float Bottom => Position.Y + Height;
        /// <summary>
        /// Only the position is used: Origin, Zoom and Angle never enter this matrix or the two
        /// conversions below, whereas the engine's camera builds its matrix from all four.
        /// </summary>
        public Matrix Matrix => Matrix.CreateTranslation(-Position.X, -Position.Y, 0f);

        public Vector2 ScreenToCamera(Vector2 position) => position + Position;

        public Vector2 CameraToScreen(Vector2 position) => position - Position;
    }
}
