/*
 * Loads a bitmap font, a texture plus a text file of per-character metrics, and lays out strings
 * as textured quads. Characters map to metric slots by subtracting 32 from their code.
 * SentenceWidth and BuildVertexArray share the same spacing rules, so a width measured by one
 * matches the quads the other produces.
 */
using System;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Empires.Gui.DirectX.Engine;
using SharpDX.Direct3D11;

namespace Empires.Gui.DirectX.FontEngine {
    public sealed class Font : IDisposable {
        private bool disposed;
        private ShaderResourceView texture;
        /// <summary>
        /// One slot per character code from 32 to 126, 95 in all.
        /// </summary>
        private readonly FontType[] font;
        public ShaderResourceView Texture => texture;

        /// <summary>
        /// The texture is loaded before the metrics file, so if the metrics fail to load the
        /// texture is released before the exception leaves.
        /// </summary>
        public Font(D3D d3d, string fontFilename, string textureFilename) {
            Device device = d3d.Device;
            // Slots the metrics file does not fill stay zeroed.
            font = new FontType[95];
            texture = ShaderResourceView.FromFile(device, textureFilename);
            try {
                LoadFontData(fontFilename);
            }
            catch {
                texture.Dispose();
                throw;
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing) {
            if (!disposed) {
                disposed = true;
                if (disposing) {
                    texture.Dispose();
                }
            }
        }

        ~Font() {
            Dispose(false);
        }

        /// <summary>
        /// Each line supplies one slot in order. The last three space-separated fields are the left
        /// and right texture coordinates and the pixel width, so leading fields are ignored.
        /// </summary>
        private void LoadFontData(string filename) {
            int count = 0;
            using (StreamReader reader = new StreamReader(filename)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    // Runs of spaces count as a single separator.
                    string[] values = Regex.Split(line, " +");
                    font[count].Left = float.Parse(values[values.Length - 3], CultureInfo.InvariantCulture);
                    font[count].Right = float.Parse(values[values.Length - 2], CultureInfo.InvariantCulture);
                    // The width is parsed without an explicit culture, unlike the two coordinates
                    // above.
                    font[count].Size = int.Parse(values[values.Length - 1]);
                    count++;
                    // Reading stops after 95 lines; any further lines are never read.
                    if (count == font.Length)
                        break;
                }
            }
        }

        /// <summary>
        /// A space adds 3, and every other character adds its width plus 1 for the gap. Example:
        /// two characters of width 7 around a space give 8 + 3 + 8 = 19.
        /// </summary>
        [Pure] public float SentenceWidth(string sentence) {
            Contract.Requires<ArgumentNullException>(sentence != null);
            float totalWidth = 0;
            foreach (char c in sentence) {
                int letter = c - 32;
                // Space
                if (letter == 0) {
                    totalWidth += 3.0f;
                }
                else {
                    // Codes outside the table fall back to slot 31, the slot for code 63 ('?').
                    if (letter < 0 || letter >= font.Length)
                        letter = 31;
                    totalWidth += (font[letter].Size + 1);
                }
            }
            return totalWidth;
        }

        /// <summary>
        /// Writes six vertices per non-space character and none for spaces, so vertices must hold
        /// at least six times the count of non-space characters. drawY is the top edge and each
        /// quad reaches 16 units below it; U comes from the slot's left and right values and V runs
        /// from 0 at the top to 1 at the bottom.
        /// </summary>
        [Pure] public void BuildVertexArray(TypeProvider.VertexType[] vertices,
                                            string sentence, float drawX,
                                            float drawY, float z = 0) {
            Contract.Requires<ArgumentNullException>(vertices != null);
            Contract.Requires<ArgumentNullException>(sentence != null);
            int numLetters = 0;
            foreach (char c in sentence) {
                int letter = c - 32;
                // Spaces only advance the pen, matching the 3 used in SentenceWidth.
                if (letter == 0) {
                    drawX += 3;
                }
                else {
                    if (letter < 0 || letter >= font.Length)
                        letter = 31;
                    // First triangle in quad.
                    vertices[numLetters].Position = new SharpDX.Vector3(drawX, drawY, z);
                    // Top left.
                    vertices[numLetters++].Texture = new SharpDX.Vector2(font[letter].Left, 0.0f);
                    vertices[numLetters].Position = new SharpDX.Vector3(drawX + font[letter].Size, drawY - 16 /* size */,
                                                                        z);
                    // Bottom right.
                    vertices[numLetters++].Texture = new SharpDX.Vector2(font[letter].Right, 1.0f);
                    vertices[numLetters].Position = new SharpDX.Vector3(drawX, drawY - 16 /* size */, z);
                    // Bottom left.
                    vertices[numLetters++].Texture = new SharpDX.Vector2(font[letter].Left, 1.0f);

                    // Second triangle in quad.
                    vertices[numLetters].Position = new SharpDX.Vector3(drawX, drawY, z);
                    // Top left.
                    vertices[numLetters++].Texture = new SharpDX.Vector2(font[letter].Left, 0.0f);
                    vertices[numLetters].Position = new SharpDX.Vector3(drawX + font[letter].Size, drawY, z);
                    // Top right
                    vertices[numLetters++].Texture = new SharpDX.Vector2(font[letter].Right, 0.0f);
                    vertices[numLetters].Position = new SharpDX.Vector3(drawX + font[letter].Size, drawY - 16 /* size */,
                                                                        z);
                    // Bottom right.
                    vertices[numLetters++].Texture = new SharpDX.Vector2(font[letter].Right, 1.0f);

                    // Advances by the width plus a one-unit gap, the same amount SentenceWidth
                    // adds.
                    drawX = drawX + font[letter].Size + 1;
                }
            }
        }

        /// <summary>
        /// Left and Right are horizontal texture coordinates; Size is the drawn width in pixels.
        /// </summary>
        private struct FontType {
            public float Left;
            public float Right;
            public int Size;
        }
    }
}
