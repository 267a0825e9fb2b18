/*
 * Owns the Direct3D 11 device, swap chain and fixed pipeline state for the game form. Construction
 * first reads the primary screen's refresh rate and the adapter details. It then creates the
 * device and a double-buffered swap chain, binds a render target with a matching depth-stencil
 * buffer, and prebuilds paired depth and blend states that the Turn methods swap in. Each frame,
 * BeginScene clears the targets and EndScene presents, waiting for vertical blank when vsync is
 * on. When the user resizes the form, Resize releases and rebuilds every size-dependent resource
 * and the viewport.
 */
using System;
using System.Windows.Forms;
using Empires.Core;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Windows;
using Color4 = SharpDX.Color4;
using Device = SharpDX.Direct3D11.Device;
using Rectangle = System.Drawing.Rectangle;
using Resource = SharpDX.Direct3D11.Resource;
using Screen = System.Windows.Forms.Screen;

namespace Empires.Gui.DirectX.Engine
{
    public sealed class D3D : IDisposable
    {
        /// <summary>
        /// Set once in the constructor; it decides both the swap chain refresh rate and whether
        /// EndScene waits for vertical blank.
        /// </summary>
        private bool vsync;

        private Device device;
        private SwapChain swapChain;
        private RenderTargetView renderTarget;

        private Texture2D depthStencilBuffer;
        private DepthStencilView depthStencilView;
        /// <summary>
        /// Prebuilt pairs that differ only in depth testing (and, for the blend pair, in blending),
        /// so switching modes at draw time is a single assignment rather than the creation of new
        /// state objects.
        /// </summary>
        private DepthStencilState depthEnableStencilState, depthDisableStencilState;

        private RasterizerState rasterState;
        private BlendState alphaEnableBlendingState, alphaDisableBlendingState;

        private Viewport viewport;

        /// <summary>
        /// InitialiseInformation must run first, because it supplies the refresh rate numerator and
        /// denominator that Initialise puts in the swap chain description.
        /// </summary>
        public D3D(bool vsync = true)
        {
            this.vsync = vsync;

            int numerator, denominator;
            this.InitialiseInformation(out numerator, out denominator);
            this.Initialise(numerator, denominator);
            // Resize is wired to UserResized, so the back buffers, depth buffer and viewport
            // follow the form's client area after the user resizes it.
            GameEngine.Form.UserResized += (o, e) => this.Resize();
        }

        #region Disposable

        /// <summary>
        /// Releases objects in reverse of their creation, with the device last, since every other
        /// object here was created from it.
        /// </summary>
        public void Dispose()
        {
            this.alphaDisableBlendingState.Dispose();
            this.alphaEnableBlendingState.Dispose();
            this.rasterState.Dispose();
            this.depthDisableStencilState.Dispose();
            this.depthEnableStencilState.Dispose();
            this.depthStencilView.Dispose();
            this.depthStencilBuffer.Dispose();
            this.renderTarget.Dispose();
            this.swapChain.Dispose();
            this.device.Dispose();
        }

        #endregion

        #region Initialisation

        /// <summary>
        /// Falls back to 60/1 when no display mode matches the primary screen's size, so vsync
        /// still has a rate. Only the first adapter and its first output are queried, and each DXGI
        /// object here is disposed by its using block.
        /// </summary>
        private void InitialiseInformation(out int numerator, out int denominator)
        {
            numerator = 60;
            denominator = 1;

            using (var factory = new Factory())
            {
                using (Adapter adapter = factory.GetAdapter(0))
                {
                    using (Output output = adapter.Outputs[0])
                    {
                        //Find the refresh rate of the primary screen's resolution
                        foreach (var mode in output.GetDisplayModeList(Format.R8G8B8A8_UNorm, DisplayModeEnumerationFlags.Interlaced))
                        {
                            // Takes the first mode whose width and height both equal the primary
                            // screen's bounds; modes of any other size are skipped.
                            if (mode.Width == Screen.PrimaryScreen.Bounds.Width)
                            {
                                if (mode.Height == Screen.PrimaryScreen.Bounds.Height)
                                {
                                    numerator = mode.RefreshRate.Numerator;
                                    denominator = mode.RefreshRate.Denominator;

                                    Debug.Info("Found refresh rate of {0}/{1}", numerator, denominator);
                                    break;
                                }
                            }
                        }

                        //Find and display the amount of video memory
                        long sharedSystemMemory = adapter.Description.SharedSystemMemory / 1024 / 1024;
                        // Dividing by 1024 twice turns bytes into whole megabytes, truncating; for
                        // example, 2,147,483,648 bytes gives 2048.
                        long dedicatedSystemMemory = adapter.Description.DedicatedSystemMemory / 1024 / 1024;
                        long dedicatedVideoMemory = adapter.Description.DedicatedVideoMemory / 1024 / 1024;
                        string description = adapter.Description.Description;

                        Debug.Info("Graphics Card description: {0}", description);
                        Debug.Info("Graphics Card memory: {0}MB", dedicatedVideoMemory);
                        Debug.Info("Unshared memory: {0}MB", dedicatedSystemMemory);
                        Debug.Info("Shared memory: {0}MB", sharedSystemMemory);
                    }
                }
            }
        }

        /// <summary>
        /// Sizes the swap chain and depth buffer to the form's current client area, so the form
        /// must already exist with its size set.
        /// </summary>
        private void Initialise(int numerator, int denominator)
        {
            //Obtain the size of the client
            Rectangle clientRect = GameEngine.Form.ClientRectangle;
            int width = clientRect.Width, height = clientRect.Height;

            // With vsync on, the rate is the one found in InitialiseInformation; without vsync it
            // is 0/1, which leaves the refresh rate unspecified to DXGI.
            Rational rationalRate = this.vsync ? new Rational(numerator, denominator) : new Rational(0, 1);

            var scDescription = new SwapChainDescription
                                {
                                    BufferCount = 2, //Create a double buffered swap chain
                                    Usage = Usage.RenderTargetOutput, //How the buffer is to be used
                                    OutputHandle = GameEngine.Form.Handle, //The render form
                                    IsWindowed = true, //Render in windowed mode

                                    ModeDescription = new ModeDescription(width, height, rationalRate, Format.R8G8B8A8_UNorm), //Mode descriptions
                                    SampleDescription = new SampleDescription(1, 0), //Sample counts
                                    Flags = SwapChainFlags.AllowModeSwitch, //Allow the display resolution to be switched
                                    SwapEffect = SwapEffect.Discard //How to handle and present the back-buffer
                                };

            // Uses the hardware driver with no creation flags; the device and swap chain come back
            // together through the out parameters.
            Device.CreateWithSwapChain(DriverType.Hardware,
                                       DeviceCreationFlags.None,
                                       scDescription, out device, out swapChain);

            Debug.Info("Feature level: {0}", device.FeatureLevel);

            // Below feature level 10.0, construction stops here with an exception, which keeps the
            // level within the range ShaderProfile can map.
            if (device.FeatureLevel < FeatureLevel.Level_10_0)
            {
                throw new Exception("Unsupported hardware that only supports " + device.FeatureLevel);
            }

            // The render target must exist before the depth buffer step, because
            // CreateDepthBufferAndView binds both together in one SetTargets call.
            this.CreateRenderTargetView();

            this.CreateDepthBufferAndView(width, height);

            // Neither depth state is bound here, so the device's default depth-stencil state stays
            // in effect until TurnZBufferOn or TurnZBufferOff runs.
            this.depthEnableStencilState = this.CreateDepthStencilState(true);
            this.depthDisableStencilState = this.CreateDepthStencilState(false);

            this.CreateRasterizerState();

            this.ResetViewport(width, height);

            // Likewise, no blend state is bound here, so the default applies until
            // TurnOnAlphaBlending or TurnOffAlphaBlending is called.
            this.alphaEnableBlendingState = this.CreateAlphaBlendState(true);
            this.alphaDisableBlendingState = this.CreateAlphaBlendState(false);
        }

        private void CreateRenderTargetView()
        {
            // The back buffer texture is released right after the view is made. The view keeps its
            // own reference to the buffer, which is why Resize disposes the view before
            // ResizeBuffers.
            using (Texture2D backBuffer = Resource.FromSwapChain<Texture2D>(this.swapChain, 0))
            {
                this.renderTarget = new RenderTargetView(this.device, backBuffer);
            }

            // Binds the colour target alone; CreateDepthBufferAndView rebinds it together with the
            // depth view straight after.
            this.device.ImmediateContext.OutputMerger.SetTargets(this.renderTarget);
        }

        private void CreateDepthBufferAndView(int width, int height)
        {
            // Both fields are null on the first call; on Resize, the old buffer and view are
            // released first so the new ones replace them at the new size.
            if (this.depthStencilBuffer != null)
            {
                this.depthStencilBuffer.Dispose();
                this.depthStencilBuffer = null;
            }

            if (this.depthStencilView != null)
            {
                this.depthStencilView.Dispose();
                this.depthStencilView = null;
            }

            // D24_UNorm_S8_UInt packs 24 bits of depth and 8 of stencil per pixel. The sample
            // description is copied from the swap chain because a depth buffer bound with a render
            // target has to match its sample count.
            var depthBufferDescription = new Texture2DDescription
                                         {
                                             Width = width,
                                             Height = height,
                                             MipLevels = 1,
                                             ArraySize = 1,
                                             Format = Format.D24_UNorm_S8_UInt,
                                             SampleDescription = this.swapChain.Description.SampleDescription,
                                             Usage = ResourceUsage.Default,
                                             BindFlags = BindFlags.DepthStencil,
                                             CpuAccessFlags = CpuAccessFlags.None,
                                             OptionFlags = ResourceOptionFlags.None
                                         };

            this.depthStencilBuffer = new Texture2D(this.device, depthBufferDescription);

            var depthStencilViewDescription = new DepthStencilViewDescription
                                              {
                                                  Format = depthBufferDescription.Format,
                                                  Dimension = DepthStencilViewDimension.Texture2D
                                              };

            this.depthStencilView = new DepthStencilView(this.device, this.depthStencilBuffer, depthStencilViewDescription);
            // Rebinds depth and colour together; binding the depth view alone would drop the
            // render target.
            this.device.ImmediateContext.OutputMerger.SetTargets(this.depthStencilView, this.renderTarget);
        }

        /// <summary>
        /// The two states built from this differ only in IsDepthEnabled. With depth off, the depth
        /// test and depth writes are skipped, but the stencil settings stay active.
        /// </summary>
        private DepthStencilState CreateDepthStencilState(bool depthEnabled)
        {
            // Less keeps a pixel only when it is nearer than the stored depth. BeginScene clears
            // depth to 1.0, the far end, so the first surface drawn at a pixel always passes. The
            // stencil test always passes, with all eight mask bits used; a depth failure
            // increments the stencil value on front faces and decrements it on back faces.
            var depthStencilStateDescription = new DepthStencilStateDescription
                                               {
                                                   IsDepthEnabled = depthEnabled,
                                                   DepthWriteMask = DepthWriteMask.All,
                                                   DepthComparison = Comparison.Less,
                                                   IsStencilEnabled = true,
                                                   StencilReadMask = 0xFF,
                                                   StencilWriteMask = 0xFF,
                                                   //Stencil operation for pixels facing the camera
                                                   FrontFace =
                                                       new DepthStencilOperationDescription
                                                       {
                                                           FailOperation = StencilOperation.Keep,
                                                           DepthFailOperation = StencilOperation.Increment,
                                                           PassOperation = StencilOperation.Keep,
                                                           Comparison = Comparison.Always
                                                       },
                                                   //Stencil operation for pixels facing away from the camera
                                                   BackFace =
                                                       new DepthStencilOperationDescription
                                                       {
                                                           FailOperation = StencilOperation.Keep,
                                                           DepthFailOperation = StencilOperation.Decrement,
                                                           PassOperation = StencilOperation.Keep,
                                                           Comparison = Comparison.Always
                                                       }
                                               };

            return new DepthStencilState(this.device, depthStencilStateDescription);
        }

        /// <summary>
        /// With IsFrontCounterClockwise false, clockwise triangles are front faces, so
        /// CullMode.Back drops the counter-clockwise ones. The state is bound once here and stays
        /// until something replaces it.
        /// </summary>
        private void CreateRasterizerState()
        {
            //Culls back of models, disables anti-aliasing, allows depth clipping and only renders triangles
            var rasterDescription = new RasterizerStateDescription
                                    {
                                        IsAntialiasedLineEnabled = false,
                                        CullMode = CullMode.Back,
                                        DepthBias = 0,
                                        DepthBiasClamp = 0,
                                        IsDepthClipEnabled = true,
                                        FillMode = FillMode.Solid,
                                        IsFrontCounterClockwise = false,
                                        IsMultisampleEnabled = false,
                                        IsScissorEnabled = false,
                                        SlopeScaledDepthBias = 0
                                    };
            this.rasterState = new RasterizerState(this.device, rasterDescription);
            this.device.ImmediateContext.Rasterizer.State = this.rasterState;
        }

        /// <summary>
        /// Colour blends as source + destination × (1 − source alpha), the premultiplied-alpha
        /// form. For example, a source of 0.5 with alpha 0.5 over a destination of 1.0 gives 0.5 +
        /// 1.0 × 0.5 = 1.0. Alpha is source × 1 + destination × 0, so the written alpha equals the
        /// source alpha. When blend is false, these factors are ignored and the source is written
        /// unchanged.
        /// </summary>
        private BlendState CreateAlphaBlendState(bool blend)
        {
            var blendDescription = new BlendStateDescription();
            blendDescription.RenderTarget[0].IsBlendEnabled = blend;
            blendDescription.RenderTarget[0].SourceBlend = BlendOption.One;
            blendDescription.RenderTarget[0].DestinationBlend = BlendOption.InverseSourceAlpha;
            blendDescription.RenderTarget[0].BlendOperation = BlendOperation.Add;
            blendDescription.RenderTarget[0].SourceAlphaBlend = BlendOption.One;
            blendDescription.RenderTarget[0].DestinationAlphaBlend = BlendOption.Zero;
            blendDescription.RenderTarget[0].AlphaBlendOperation = BlendOperation.Add;
            blendDescription.RenderTarget[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;

            return new BlendState(this.device, blendDescription);
        }

        /// <summary>
        /// Covers the whole client area with the full 0-to-1 depth range; the stored viewport is a
        /// copy, so it is set again whenever the size changes.
        /// </summary>
        private void ResetViewport(int width, int height)
        {
            DeviceContext dc = this.device.ImmediateContext;

            this.viewport = new Viewport(0, 0, width, height, 0f, 1f);
            dc.Rasterizer.SetViewport(this.viewport);
        }

        #endregion

        /// <summary>
        /// Clears colour to the given value and only the depth part of the depth-stencil view, to
        /// 1.0; the stencil values are not touched.
        /// </summary>
        public void BeginScene(Color4 color)
        {
            DeviceContext dc = this.device.ImmediateContext;

            dc.ClearRenderTargetView(this.renderTarget, color);
            dc.ClearDepthStencilView(this.depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);
        }

        /// <summary>
        /// Present(1) waits for one vertical blank before showing the back buffer, which ties the
        /// frame rate to the display's; Present(0) shows it at once.
        /// </summary>
        public void EndScene()
        {
            if (this.vsync)
                {
                    this.swapChain.Present(1, PresentFlags.None);
                }
            else
                {
                    this.swapChain.Present(0, PresentFlags.None);
                }
        }

        /// <summary>
        /// The Turn methods swap prebuilt states onto the immediate context; each state stays in
        /// effect for all later draws until another Turn call.
        /// </summary>
        public void TurnOnAlphaBlending()
        {
            this.device.ImmediateContext.OutputMerger.BlendState = this.alphaEnableBlendingState;
        }

        public void TurnOffAlphaBlending()
        {
            this.device.ImmediateContext.OutputMerger.BlendState = this.alphaDisableBlendingState;
        }

        public void TurnZBufferOn()
        {
            this.device.ImmediateContext.OutputMerger.DepthStencilState = this.depthEnableStencilState;
        }

        public void TurnZBufferOff()
        {
            this.device.ImmediateContext.OutputMerger.DepthStencilState = this.depthDisableStencilState;
        }

        /// <summary>
        /// Reads the new client size and rebuilds, in order, the back buffers, render target, depth
        /// buffer and viewport, since each of these is tied to the old size.
        /// </summary>
        public void Resize()
        {
            //Obtain the size of the client
            Rectangle clientRect = GameEngine.Form.ClientRectangle;
            int width = clientRect.Width, height = clientRect.Height;

            // Every reference to the back buffer has to be released before ResizeBuffers, or the
            // resize fails: the view is unbound from the output merger, then disposed.
            this.device.ImmediateContext.OutputMerger.SetTargets((RenderTargetView)null);
            this.renderTarget.Dispose();

            //Resize the swap chain
            this.swapChain.ResizeBuffers(2, width, height, Format.R8G8B8A8_UNorm, SwapChainFlags.AllowModeSwitch);

            //Recreate the render target
            this.CreateRenderTargetView();

            //Recreate the depth/ stencil buffers
            this.CreateDepthBufferAndView(width, height);

            //Recreate the view port
            this.ResetViewport(width, height);
        }

        /// <summary>
        /// Maps the device feature level to a shader model suffix: 10.0 gives "4_0", 10.1 gives
        /// "4_1" and 11.0 gives "5_0"; any level not listed throws.
        /// </summary>
        public string ShaderProfile()
        {
            switch (this.device.FeatureLevel)
                {
                    case FeatureLevel.Level_10_0:
                        return "4_0";
                    case FeatureLevel.Level_10_1:
                        return "4_1";
                    case FeatureLevel.Level_11_0:
                        return "5_0";
                    default:
                        throw new Exception("No supported shader model");
                }
        }

        public Device Device
        {
            get { return device; }
        }

        public SwapChain SwapChain
        {
            get { return swapChain; }
        }

        /// <summary>
        /// Replaced on every Resize, so a reference a caller took before a resize points at a
        /// disposed view.
        /// </summary>
        public RenderTargetView RenderTarget
        {
            get { return renderTarget; }
        }

        /// <summary>
        /// Returned by value, so changes made to the copy don't reach the device.
        /// </summary>
        public Viewport Viewport
        {
            get { return viewport; }
        }
    }
}
