/*
 * Base for shader wrappers. It holds the compiled shaders, input layout and sampler that
 * subclasses create, binds them on the immediate context, and issues either an indexed or an
 * instanced draw. Disposal follows the standard pattern and releases those objects only on an
 * explicit Dispose.
 */
using SharpDX.Direct3D11;

namespace Empires.Gui.DirectX.Engine
{
    public class Shader : System.IDisposable
    {
        private bool disposed;
        protected VertexShader vertexShader;
        protected PixelShader pixelShader;
        protected InputLayout layout;

        protected SamplerState samplerState;

        #region Disposable

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                this.disposed = true;

                if (disposing)
                {
                    this.vertexShader.Dispose();
                    this.pixelShader.Dispose();
                    this.layout.Dispose();
                    this.samplerState.Dispose();
                }
            }
        }

        /// <summary>
        /// The finalizer passes false, and that path releases nothing, because the wrapped objects
        /// may already have been finalized.
        /// </summary>
        ~Shader()
        {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Draws indexCount indices from index 0 with no base vertex offset. Only the layout,
        /// shaders and sampler are set here, so the caller must already have bound the vertex and
        /// index buffers.
        /// </summary>
        protected void RenderShader(D3D d3d, int indexCount)
        {
            DeviceContext dc = d3d.Device.ImmediateContext;

            // Set the vertex input layout.
            dc.InputAssembler.InputLayout = layout;

            // Set the vertex and pixel shaders that will be used to render this triangle.
            dc.VertexShader.Set(vertexShader);
            dc.PixelShader.Set(pixelShader);
            dc.PixelShader.SetSampler(0, samplerState);
            // Render the triangle.
            dc.DrawIndexed(indexCount, 0, 0);
        }

        /// <summary>
        /// Same bindings as above, but draws vertexCount vertices for each of instanceCount
        /// instances without an index buffer.
        /// </summary>
        protected void RenderShader(D3D d3d, int vertexCount, int instanceCount)
        {
            DeviceContext dc = d3d.Device.ImmediateContext;

            dc.InputAssembler.InputLayout = layout;

            dc.VertexShader.Set(vertexShader);
            dc.PixelShader.Set(pixelShader);
            dc.PixelShader.SetSampler(0, samplerState);

            dc.DrawInstanced(vertexCount, instanceCount, 0, 0);
        }
    }
}
