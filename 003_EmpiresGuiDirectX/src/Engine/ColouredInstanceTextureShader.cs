/*
 * Draws instanced, textured geometry tinted by a single colour. The constructor compiles the
 * vertex and pixel shaders from asset files and creates the input layout, two dynamic constant
 * buffers and a sampler, which the base Shader class binds at draw time. For each draw, a caller
 * first uses SetConstantBuffer to upload the transposed world, view and projection matrices to the
 * vertex stage. It then calls Render to bind the texture and colour to the pixel stage and issue
 * an instanced draw. Both steps map their buffer with WriteDiscard, so each call replaces the
 * buffer's whole previous contents.
 */
using System;
using System.Windows.Forms;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Empires.Gui.DirectX.Engine
{
    public sealed class ColouredInstanceTextureShader : Shader, IDisposable
    {
        private bool disposed;

        /// <summary>
        /// Dynamic constant buffers sized from TypeProvider types, created in InitializeShader and
        /// released in Dispose; matrixBuffer feeds the vertex stage and pixelBuffer carries the
        /// colour for the pixel stage.
        /// </summary>
        private Buffer matrixBuffer;
        private Buffer pixelBuffer;

        public ColouredInstanceTextureShader(D3D d3d)
        {
            this.InitializeShader(d3d, @".\Assets\Shaders\InstancedTexture.vs", @".\Assets\Shaders\ColouredTexture.ps");
        }

        /// <summary>
        /// Draws vertexCount vertices for each of instanceCount instances. Only the texture and
        /// colour are bound here, so the matrices must already have been uploaded through
        /// SetConstantBuffer.
        /// </summary>
        public void Render(D3D d3d, int vertexCount, int instanceCount, ShaderResourceView texture, Color4 colour)
        {
            var dc = GameEngine.Graphics.D3D.Device.ImmediateContext;

            dc.PixelShader.SetShaderResource(0, texture);

            var colourBuffer = new TypeProvider.PixelBufferType(colour);
            // WriteDiscard hands back fresh memory, so the whole colour struct is written before
            // UnmapSubresource; the map works because the buffer was created Dynamic with CPU
            // write access.
            IntPtr mappedResource = dc.MapSubresource(this.pixelBuffer, 0, MapMode.WriteDiscard, MapFlags.None).DataPointer;
            Utilities.Write(mappedResource, ref colourBuffer);
            dc.UnmapSubresource(this.pixelBuffer, 0);

            // Pixel-stage constant buffer slot 0; the matrix buffer also uses slot 0, but on the
            // vertex stage, so the two don't collide.
            dc.PixelShader.SetConstantBuffer(0, this.pixelBuffer);

            this.RenderShader(d3d, vertexCount, instanceCount);
        }

        /// <summary>
        /// The flag is set before anything is released, so a second call does nothing; the base
        /// call then frees the shaders, layout and sampler.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;

                if (disposing)
                {
                    this.matrixBuffer.Dispose();
                    this.pixelBuffer.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        private void InitializeShader(D3D d3d, string vsFilename, string psFilename)
        {
            Device device = d3d.Device;

            // Strictness plus warnings-as-errors turns any HLSL warning into a compile failure, so
            // a shader file with warnings stops construction.
            var flags = ShaderFlags.EnableStrictness | ShaderFlags.WarningsAreErrors;
            // The vertex layout created below is checked against the compiled vertex shader's
            // signature. Slot 0 supplies per-vertex POSITION (three floats at offset 0) and
            // TEXCOORD0 (two floats appended at offset 12). Slot 1 supplies TEXCOORD1 as three
            // floats per instance with step rate 1, so it advances once per instance rather than
            // once per vertex.
            flags |= ShaderFlags.OptimizationLevel3;
            //Compute the vertex shader
            using (CompilationResult vertexResult = ShaderBytecode.CompileFromFile(vsFilename, "TextureVertexShader", "vs_4_0", flags))
            {
                //Initialise the vertex shader
                this.vertexShader = new VertexShader(device, vertexResult);

                //New vertex input layout definition
                var inputElements = new[]
                                    {
                                        new InputElement(@"POSITION", 0, SharpDX.DXGI.Format.R32G32B32_Float, 0, 0)
                                        , new InputElement(@"TEXCOORD", 0, SharpDX.DXGI.Format.R32G32_Float, InputElement.AppendAligned, 0)
                                        , new InputElement(@"TEXCOORD", 1, SharpDX.DXGI.Format.R32G32B32_Float,
                                                           0, 1, InputClassification.PerInstanceData, 1)
                                    };

                //Create the vertex input layout
                this.layout = new InputLayout(d3d.Device, vertexResult, inputElements);
            }

            //Compute the pixel shader
            using (CompilationResult pixelResult = ShaderBytecode.CompileFromFile(psFilename, "TexturePixelShader", "ps_4_0", flags))
            {
                this.pixelShader = new PixelShader(device, pixelResult);
            }

            // Dynamic usage with CPU write access lets SetConstantBuffer map this buffer with
            // WriteDiscard on every call.
            var matrixBufferDescription = new BufferDescription
                                          {
                                              SizeInBytes = TypeProvider.MatrixBufferType.SizeInBytes,
                                              Usage = ResourceUsage.Dynamic,
                                              BindFlags = BindFlags.ConstantBuffer,
                                              CpuAccessFlags = CpuAccessFlags.Write,
                                              StructureByteStride = 0,
                                              OptionFlags = ResourceOptionFlags.None
                                          };
            this.matrixBuffer = new Buffer(device, matrixBufferDescription);

            // Linear filtering for minification, magnification and mip selection. U and V clamp,
            // so sampling past an edge repeats the edge texel instead of wrapping to the opposite
            // side. A MaximumLod of float.MaxValue leaves every mip level usable.
            var samplerDescription = new SamplerStateDescription
                                     {
                                         Filter = Filter.MinMagMipLinear,
                                         AddressU = TextureAddressMode.Clamp,
                                         AddressV = TextureAddressMode.Clamp,
                                         AddressW = TextureAddressMode.Wrap,
                                         MipLodBias = 0,
                                         MaximumAnisotropy = 1,
                                         ComparisonFunction = Comparison.Always,
                                         BorderColor = new Color4(0),
                                         MinimumLod = 0,
                                         MaximumLod = float.MaxValue
                                     };
            this.samplerState = new SamplerState(device, samplerDescription);

            // Same dynamic, CPU-writable layout as the matrix buffer, sized for the colour struct
            // that Render writes.
            var bufferDescription = new BufferDescription
                                    {
                                        SizeInBytes = TypeProvider.PixelBufferType.SizeInBytes,
                                        Usage = ResourceUsage.Dynamic,
                                        BindFlags = BindFlags.ConstantBuffer,
                                        CpuAccessFlags = CpuAccessFlags.Write,
                                        StructureByteStride = 0,
                                        OptionFlags = ResourceOptionFlags.None
                                    };
            this.pixelBuffer = new Buffer(device, bufferDescription);
        }

        /// <summary>
        /// Must run before Render for each draw, since it binds the matrix buffer to vertex slot 0,
        /// which the draw reads.
        /// </summary>
        public void SetConstantBuffer(D3D d3d, Matrix worldMatrix, Matrix viewMatrix, Matrix projectionMatrix)
        {
            DeviceContext dc = d3d.Device.ImmediateContext;

            // Each matrix is transposed because HLSL packs constant-buffer matrices column-major
            // by default, while SharpDX matrices are row-major; without the transpose the shader
            // would apply transposed transforms.
            var matrixBuffer = new TypeProvider.MatrixBufferType
                               {
                                   world = Matrix.Transpose(worldMatrix),
                                   view = Matrix.Transpose(viewMatrix),
                                   projection = Matrix.Transpose(projectionMatrix)
                               };

            DataBox mappedResource = dc.MapSubresource(this.matrixBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
            Utilities.Write(mappedResource.DataPointer, ref matrixBuffer);
            dc.UnmapSubresource(this.matrixBuffer, 0);

            dc.VertexShader.SetConstantBuffer(0, this.matrixBuffer);
        }
    }
}
