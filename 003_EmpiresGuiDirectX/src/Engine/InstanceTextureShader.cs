/*
 * Compiles and holds a textured shader pair that draws instanced geometry: per-vertex position and
 * texture coordinates come from buffer slot 0, and one extra per-instance vector comes from slot
 * 1. The constructor compiles both shaders and creates the input layout, a CPU-writable matrix
 * constant buffer and a sampler. Each draw needs SetConstantBuffer to upload the world, view and
 * projection matrices, then Render to bind a texture and issue the instanced draw.
 */
using System;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using ShaderFlags = SharpDX.D3DCompiler.ShaderFlags;

namespace Empires.Gui.DirectX.Engine {
    public sealed class InstanceTextureShader : Shader, IDisposable {
        private bool disposed;
        private Buffer matrixBuffer;

        /// <summary>
        /// Shader paths are relative to the working directory.
        /// </summary>
        public InstanceTextureShader(D3D d3d) {
            InitializeShader(d3d, ".\\Assets\\Shaders\\InstancedTexture.vs", ".\\Assets\\Shaders\\Texture.ps");
        }

        /// <summary>
        /// The texture goes into pixel shader slot 0, which the texture pixel shader samples from.
        /// </summary>
        public void Render(D3D d3d, int vertexCount, int instanceCount, ShaderResourceView texture) {
            DeviceContext deviceContext = GameEngine.Graphics.D3D.Device.ImmediateContext;
            deviceContext.PixelShader.SetShaderResource(0, texture);
            RenderShader(d3d, vertexCount, instanceCount);
        }

        protected override void Dispose(bool disposing) {
            if (!disposed) {
                disposed = true;
                if (disposing) {
                    // Only the matrix buffer belongs to this class; the base releases the shaders,
                    // layout and sampler.
                    matrixBuffer.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        private void InitializeShader(D3D d3d, string vsFilename, string psFilename) {
            Device device = d3d.Device;

            // Warnings are treated as errors, so any compiler warning in either source file makes
            // construction throw.
            ShaderFlags flags = ShaderFlags.WarningsAreErrors | ShaderFlags.EnableStrictness;
            flags |= ShaderFlags.OptimizationLevel3;
            using (CompilationResult vertexShaderByteCode = ShaderBytecode.CompileFromFile(vsFilename,
                                                                                           "TextureVertexShader",
                                                                                           "vs_4_0", flags)) {
                // The layout is built inside the using block because it needs the vertex shader
                // bytecode to check its input signature. Slot 0 carries POSITION and TEXCOORD0
                // packed back to back; TEXCOORD1 on slot 1 advances once per instance.
                vertexShader = new VertexShader(device, vertexShaderByteCode);
                // Create the vertex input layout.
                InputElement[] inputElements = {
                    new InputElement("POSITION", 0, SharpDX.DXGI.Format.R32G32B32_Float, 0, 0),
                    new InputElement("TEXCOORD", 0, SharpDX.DXGI.Format.R32G32_Float,
                                     InputElement.AppendAligned, 0),
                    new InputElement("TEXCOORD", 1, SharpDX.DXGI.Format.R32G32B32_Float, 0, 1,
                                     InputClassification.PerInstanceData, 1)
                };

                layout = new InputLayout(d3d.Device, vertexShaderByteCode, inputElements);
            }
            using (var pixelShaderByteCode = ShaderBytecode.CompileFromFile(psFilename, "TexturePixelShader",
                                                                            "ps_4_0", flags))
                pixelShader = new PixelShader(device, pixelShaderByteCode);
            // Constant buffer description.
            BufferDescription matrixBufferDescription = new BufferDescription {
                SizeInBytes = TypeProvider.MatrixBufferType.SizeInBytes,
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ConstantBuffer,
                CpuAccessFlags = CpuAccessFlags.Write
            };
            // The buffer is dynamic with CPU write access so SetConstantBuffer can map it with
            // WriteDiscard each frame; its size must match MatrixBufferType.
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
            // Linear filtering with clamped U and V keeps sampling at the texture edges from
            // wrapping to the opposite side.
            samplerState = new SamplerState(device, samplerStateDescription);
        }

        /// <summary>
        /// All three matrices are transposed because HLSL constant buffers default to column-major
        /// packing while SharpDX matrices are row-major.
        /// </summary>
        public void SetConstantBuffer(D3D d3d, Matrix worldMatrix, Matrix viewMatrix, Matrix projectionMatrix) {
            DeviceContext deviceContext = d3d.Device.ImmediateContext;
            // Transpose matricies to prepare function for shader.
            TypeProvider.MatrixBufferType matrixBuffer = new TypeProvider.MatrixBufferType {
                world = Matrix.Transpose(worldMatrix), // Transpose matricies...
                view = Matrix.Transpose(viewMatrix),
                projection = Matrix.Transpose(projectionMatrix)
            };
            // WriteDiscard hands back fresh memory with the old contents dropped, so the whole
            // struct is written every time.
            DataBox buffer = deviceContext.MapSubresource(this.matrixBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
            Utilities.Write(buffer.DataPointer, ref matrixBuffer); // Copy matricies to constant buffer...
            deviceContext.UnmapSubresource(this.matrixBuffer, 0);
            // Set constant buffer for VertexShader...
            deviceContext.VertexShader.SetConstantBuffer(0, this.matrixBuffer);
        }
    }
}
