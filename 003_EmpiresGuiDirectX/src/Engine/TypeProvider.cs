/*
 * Sequential-layout structs mirror the data copied into GPU buffers: a vertex of position and
 * texture coordinate, a world/view/projection matrix block, and a pixel color. Each one computes
 * SizeInBytes once with Marshal.SizeOf, so callers can size buffers and strides from the managed
 * layout.
 */
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

namespace Empires.Gui.DirectX.Engine
{
    public static class TypeProvider
    {
        /// <summary>
        /// Sequential layout keeps the fields in declaration order, so the copied bytes follow that
        /// order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct VertexType
        {
            /// <summary>
            /// A three-float position plus a two-float texture coordinate gives 12 + 8 = 20 bytes
            /// per vertex.
            /// </summary>
            public static readonly int SizeInBytes = Marshal.SizeOf(typeof (VertexType));
            public Vector3 Position;
            public Vector2 Texture;

            public VertexType(Vector3 position, Vector2 texture)
            {
                this.Position = position;
                this.Texture = texture;
            }

        }
        [StructLayout(LayoutKind.Sequential)]
        public struct MatrixBufferType
        {
            /// <summary>
            /// Three 4x4 float matrices at 64 bytes each give 192 bytes.
            /// </summary>
            public static readonly int SizeInBytes = Marshal.SizeOf(typeof(MatrixBufferType));

            public Matrix world;
            public Matrix view;
            public Matrix projection;

        }
        [StructLayout(LayoutKind.Sequential)]
        public struct PixelBufferType
        {
            /// <summary>
            /// One Color4 of four floats gives 16 bytes.
            /// </summary>
            public static readonly int SizeInBytes = Marshal.SizeOf(typeof(PixelBufferType));
            public Color4 PixelColor;

            public PixelBufferType(Color4 color)
            {
                this.PixelColor = color;
            }

        }
    }
}
