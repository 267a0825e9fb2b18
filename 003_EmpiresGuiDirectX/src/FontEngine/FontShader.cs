/*
 * Compiles and holds the shader pair used to draw text, with two dynamic constant buffers: one for
 * the world, view and projection matrices and one for the text colour. The constructor compiles
 * both shaders from files and creates the layout, buffers and sampler. Each Render call first
 * uploads matrices, binds the font texture and uploads the colour through SetShaderParameters,
 * then issues the draw through the base class. One Render overload takes a view matrix and uses
 * the camera's orthographic projection; the other uses the camera's own view and perspective
 * projection.
 */
using System;
using Empires.Gui.DirectX.Engine;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using ShaderFlags = SharpDX.D3DCompiler.ShaderFlags;

namespace Empires.Gui.DirectX.FontEngine {
    public sealed class FontShader : Shader {
        private bool disposed;
        /// <summary>
        /// Bound to vertex shader constant slot 0.
        /// </summary>
        private Buffer matrixBuffer;
        /// <summary>
        /// Bound to pixel shader constant slot 0 and holds the colour applied to the font texture.
        /// </summary>
        private Buffer pixelBuffer;

        /// <summary>
        /// Paths are relative to the working directory; a missing or failing shader file makes the
        /// constructor throw.
        /// </summary>
        public FontShader(D3D d3d) {
            InitializeShader(d3d, ".\\Assets\\Shaders\\Font.vs", ".\\Assets\\Shaders\\Font.ps");
        }

        /// <summary>
        /// The flag is set before anything is released, so a second call returns at once. Both
        /// buffers belong to this class; the base class releases the rest.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (!disposed) {
                disposed = true;
                if (disposing) {
                    matrixBuffer.Dispose();
                    pixelBuffer.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        private void InitializeShader(D3D d3d, string vsFilename, string psFilename) {
            Device device = d3d.Device;
            // Warnings count as errors, so any warning in either font shader stops construction.
            ShaderFlags flags = ShaderFlags.WarningsAreErrors | ShaderFlags.EnableStrictness;
            flags |= ShaderFlags.OptimizationLevel3;
            using (CompilationResult vertexShaderByteCode = ShaderBytecode.CompileFromFile(vsFilename,
                                                                                           "FontVertexShader",
                                                                                           "vs_4_0", flags)) {
                vertexShader = new VertexShader(device, vertexShaderByteCode);
                // Create the vertex input layout.
                InputElement[] inputElements = {
                    new InputElement("POSITION", 0, SharpDX.DXGI.Format.R32G32B32_Float, 0, 0),
                    new InputElement("TEXCOORD", 0, SharpDX.DXGI.Format.R32G32_Float,
                                     InputElement.AppendAligned, 0)
                };

                // Unlike the instanced shader, only per-vertex data on slot 0 is declared:
                // position followed directly by texture coordinates, matching the vertices
                // Font.BuildVertexArray writes.
                layout = new InputLayout(device, vertexShaderByteCode, inputElements);
            }
            // The pixel shader entry point must be FontPixelShader in the given file.
            using (var pixelShaderByteCode = ShaderBytecode.CompileFromFile(psFilename, "FontPixelShader", "ps_4_0",
                                                                      flags))
                pixelShader = new PixelShader(device, pixelShaderByteCode);
            // Constant buffer description.
            BufferDescription matrixBufferDescription = new BufferDescription {
                SizeInBytes = TypeProvider.MatrixBufferType.SizeInBytes,
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ConstantBuffer,
                CpuAccessFlags = CpuAccessFlags.Write
            };
            // Dynamic usage with CPU write access lets SetShaderParameters replace the contents
            // every draw; the size must match MatrixBufferType.
            matrixBuffer = new Buffer(device, matrixBufferDescription);

            // Texture sampler state description.
            SamplerStateDescription samplerStateDescription = new SamplerStateDescription {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Wrap,
                MaximumAnisotropy = 1,
                ComparisonFunction = Comparison.Always,
                BorderColor = new Color4(0, 0, 0, 0),
                MinimumLod = 0,
                MaximumLod = float.MaxValue
            };
            // Clamped U and V stop glyphs from picking up pixels from the opposite edge of the
            // font texture.
            samplerState = new SamplerState(device, samplerStateDescription);

            // Pixel buffer description.
            BufferDescription pixelBufferDescription = new BufferDescription {
                SizeInBytes = TypeProvider.PixelBufferType.SizeInBytes,
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ConstantBuffer,
                CpuAccessFlags = CpuAccessFlags.Write
            };
            // Sized to PixelBufferType; its layout must match the colour buffer the pixel shader
            // declares.
            pixelBuffer = new Buffer(device, pixelBufferDescription);
        }

        /// <summary>
        /// Runs on every draw: matrices, then texture, then colour, each bound for the draw that
        /// follows.
        /// </summary>
        private void SetShaderParameters(D3D d3d, Matrix worldMatrix, Matrix viewMatrix, Matrix projectionMatrix,
                                         ShaderResourceView texture, Color4 pixelColor) {
            // Transpose matricies to prepare function for shader.
            DeviceContext deviceContext = d3d.Device.ImmediateContext;
            // Matrices are transposed because HLSL constant buffers default to column-major
            // packing.
            TypeProvider.MatrixBufferType matrixBuffer = new TypeProvider.MatrixBufferType {
                world = Matrix.Transpose(worldMatrix), // Transpose matricies...
                view = Matrix.Transpose(viewMatrix),
                projection = Matrix.Transpose(projectionMatrix)
            };
            // WriteDiscard drops the previous contents, so the full struct is written before
            // unmapping.
            DataBox buffer = deviceContext.MapSubresource(this.matrixBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
            Utilities.Write(buffer.DataPointer, ref matrixBuffer); // Copy matricies to constant buffer...
            deviceContext.UnmapSubresource(this.matrixBuffer, 0);
            // Set constant buffer for VertexShader...
            deviceContext.VertexShader.SetConstantBuffer(0, this.matrixBuffer);

            // Connect the single texture resource to the pixel shader.
            deviceContext.PixelShader.SetShaderResource(0, texture);

            // Write pixel buffer.
            TypeProvider.PixelBufferType pixelBuffer = new TypeProvider.PixelBufferType(pixelColor);
            // The same DataBox variable is reused for the second mapping; each unmap releases its
            // own buffer.
            buffer = deviceContext.MapSubresource(this.pixelBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
            Utilities.Write(buffer.DataPointer, ref pixelBuffer);
            deviceContext.UnmapSubresource(this.pixelBuffer, 0);
            deviceContext.PixelShader.SetConstantBuffer(0, this.pixelBuffer);
        }

        /// <summary>
        /// Uses the orthographic projection with the caller's view matrix, so text drawn this way
        /// stays fixed on the screen.
        /// </summary>
        public void Render(D3D d3d, Camera camera, int indexCount, Matrix viewMatrix, ShaderResourceView texture,
                           Color4 pixelColor) {
            // The world matrix is read from Camera as a static member, not from the passed
            // instance.
            SetShaderParameters(d3d, Camera.WorldMatrix, viewMatrix, camera.OrthoMatrix, texture, pixelColor);
            RenderShader(d3d, indexCount);
        }

        /// <summary>
        /// Uses the camera's current view and perspective projection, placing the text in the world
        /// so it moves with the camera.
        /// </summary>
        public void Render(D3D d3d, Camera camera, int indexCount, ShaderResourceView texture, Color4 pixelColor) {
            SetShaderParameters(d3d, Camera.WorldMatrix, camera.ViewMatrix, camera.ProjectionMatrix, texture, pixelColor);
            RenderShader(d3d, indexCount);
        }
    }
}
