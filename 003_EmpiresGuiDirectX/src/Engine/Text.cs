/*
 * Draws named strings with a bitmap font. The font and its shader are loaded once, and each named
 * Sentence keeps its own GPU vertex and index buffers. Render binds each sentence's buffers and
 * draws it through the font shader. A Sentence rewrites its vertex buffer whenever its text,
 * alignment or location changes, growing its buffers first if the text no longer fits. Static
 * sentences are placed in window pixel coordinates and drawn with the camera's base view matrix.
 * Game sentences go through the shader overload that takes no explicit view matrix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using Empires.Gui.DirectX.Engine;
using Empires.Gui.DirectX.FontEngine;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Empires.Gui.DirectX.Engine
{
  public sealed class Text : IDisposable
  {
    private bool disposed;
    private readonly Font font;
    private readonly FontShader fontShader;
    private readonly Dictionary<string, Sentence> sentences = new Dictionary<string, Sentence>();

    public Text(D3D d3d)
    {
      font = new Font(d3d, @"Assets\Font\fontdata.txt", @"Assets\Font\font.dds");
      fontShader = new FontShader(d3d);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      if (!disposed)
      {
        disposed = true;
        if (disposing)
        {
          font.Dispose();
          fontShader.Dispose();
          DisposableUtils.DisposeAll(sentences.Values);
        }
      }
    }

    ~Text()
    {
      Dispose(false);
    }

    public void Render(D3D d3d, Camera camera)
    {
      Contract.Requires<ArgumentNullException>(d3d != null, "d3d != null");
      Contract.Requires<ArgumentNullException>(camera != null, "camera != null");

      foreach (var sentence in sentences.Values)
      {
        RenderSentence(d3d, camera, sentence);
      }
    }

    private void RenderSentence(D3D d3d, Camera camera, Sentence sentence)
    {
      DeviceContext context = d3d.Device.ImmediateContext;
      context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(sentence.VertexBuffer, TypeProvider.VertexType.SizeInBytes, 0));
      // R32_UInt matches the uint indices that Resize writes.
      context.InputAssembler.SetIndexBuffer(sentence.IndexBuffer, SharpDX.DXGI.Format.R32_UInt, 0);
      context.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleList;

      if (sentence.Position == Sentence.ScreenPosition.Static)
      {
        fontShader.Render(d3d, camera, sentence.VertexIndexCount, camera.BaseViewMatrix, font.Texture, sentence.Color);
      }
      else
      {
        fontShader.Render(d3d, camera, sentence.VertexIndexCount, font.Texture, sentence.Color);
      }
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown name.
    /// </summary>
    [Pure]
    public Sentence GetSentence(string name)
    {
      return sentences[name];
    }

    /// <summary>
    /// Throws ArgumentException if the name is already in use. length sets the initial character
    /// capacity, and the new sentence's vertices stay all default until its text or location is
    /// set.
    /// </summary>
    public Sentence CreateSentence(D3D d3d, string name, Sentence.ScreenPosition position, int length=32)
    {
      var sentence = new Sentence(d3d, font, position, length);
      sentences.Add(name, sentence);
      return sentence;
    }

    /// <summary>
    /// Does nothing for an unknown name; otherwise releases the sentence's buffers before dropping
    /// it from the dictionary.
    /// </summary>
    public void RemoveSentence(string name)
    {
      Sentence sentence;
      if (sentences.TryGetValue(name, out sentence))
      {
        sentence.Dispose();
        sentences.Remove(name);
      }
    }

    public sealed class Sentence : IDisposable
    {
      internal Buffer VertexBuffer;
      internal Buffer IndexBuffer;
      /// <summary>
      /// Character capacity of the buffers. VertexIndexCount is six times this value, one quad of
      /// two triangles per character.
      /// </summary>
      internal int MaxLength;
      internal int VertexIndexCount;

      private readonly Font font;
      private readonly ScreenPosition position;
      private Vector2 location;
      private TextAlign align;
      private string text = string.Empty;
      private float pixelWidth;
      private readonly D3D d3d;
      private bool disposed;

      public SharpDX.Color4 Color
      {
        get;
        set;
      }

      public ScreenPosition Position
      {
        get
        {
          return position;
        }
      }

      public TextAlign Align
      {
        get
        {
          return align;
        }
        set
        {
          // Only a changed alignment rebuilds the vertices, whereas setting Location always
          // rebuilds them.
          if (align != value)
          {
            align = value;
            Update();
          }
        }
      }

      public Vector2 Location
      {
        get
        {
          return location;
        }
        set
        {
          location = value;
          Update();
        }
      }

      public float PixelWidth
      {
        get
        {  
          return pixelWidth;
        }
      }

      public string Text
      {
        get
        {
          return text;
        }
        set
        {
          if (text != value)
          {
            text = value;
            // Keeps one spare slot beyond the text length. With the default capacity of 32, a
            // 31-character text fits, but a 32-character text gives 33 > 32 and resizes to 33
            // characters, which is 198 vertices.
            if (text.Length + 1 > MaxLength)
            {
              Resize(text.Length + 1);
            }
            // The width must be computed before Update, which uses it for Centre and Right
            // alignment.
            pixelWidth = font.SentenceWidth(text);
            Update();
          }
        }
      }

      public Sentence(D3D d3d, Font font, ScreenPosition position, int length)
      {
        this.d3d = d3d;
        this.font = font;
        this.position = position;
        Resize(length);
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }

      private void Dispose(bool disposing)
      {
        if (!disposed)
        {
          disposed = true;
          if (disposing)
          {
            VertexBuffer.Dispose();
            IndexBuffer.Dispose();
          }
        }
      }

      ~Sentence()
      {
        Dispose(false);
      }

      /// <summary>
      /// Discards both buffers and creates new ones sized for maxLength characters. The vertex
      /// buffer is dynamic and CPU-writable so that Update can overwrite it. The index buffer is
      /// immutable and simply counts 0, 1, 2 up to VertexIndexCount - 1, so vertices are drawn in
      /// stored order.
      /// </summary>
      private void Resize(int maxLength)
      {
        if (VertexBuffer != null)
        {
          VertexBuffer.Dispose();
          VertexBuffer = null;
        }
        if (IndexBuffer != null)
        {
          IndexBuffer.Dispose();
          IndexBuffer = null;
        }

        Device device = d3d.Device;
        MaxLength = maxLength;
        VertexIndexCount = MaxLength * 6;

        // Initialize the vertex array
        var vertices = new TypeProvider.VertexType[VertexIndexCount];
        // Set up the description of the dynamic vertex buffer.
        var vertexBufferDesc = new BufferDescription
        {
          SizeInBytes = TypeProvider.VertexType.SizeInBytes * VertexIndexCount,
          Usage = ResourceUsage.Dynamic,
          BindFlags = BindFlags.VertexBuffer,
          CpuAccessFlags = CpuAccessFlags.Write,
          StructureByteStride = 0,
          OptionFlags = ResourceOptionFlags.None
        };
        VertexBuffer = Buffer.Create(device, vertices, vertexBufferDesc);

        var indices = new uint[VertexIndexCount];
        for (int i = 0; i != indices.Length; i++)
        {
          indices[i] = (uint)i;
        }
        // Initialize the index array
        var indexBufferDesc = new BufferDescription() 
        {
          SizeInBytes = sizeof(uint) * VertexIndexCount,
          Usage = ResourceUsage.Immutable,
          BindFlags = BindFlags.IndexBuffer,
          CpuAccessFlags = CpuAccessFlags.None,
          StructureByteStride = 0,
          OptionFlags = ResourceOptionFlags.None
        };
        IndexBuffer = Buffer.Create(device, indices, indexBufferDesc);
      }

      /// <summary>
      /// Rebuilds every vertex from scratch and overwrites the whole buffer with WriteDiscard. The
      /// array always has VertexIndexCount entries, so the write matches the buffer size, and any
      /// entries not filled by BuildVertexArray keep default values.
      /// </summary>
      private void Update()
      {
        var context = d3d.Device.ImmediateContext;

        var vertices = new TypeProvider.VertexType[VertexIndexCount];
        var x = location.X;
        // Y is negated so that locations further down the screen become more negative y.
        var y = -location.Y;
        // Static locations are measured from the top-left of the client area. With a 1440 by 900
        // client area, location (10, 20) becomes x = 10 - 720 = -710 and y = -20 + 450 = 430.
        if (Position == ScreenPosition.Static)
        {
          x -= GameEngine.Form.ClientRectangle.Width / 2.0f;
          y += GameEngine.Form.ClientRectangle.Height / 2.0f;
        }
        switch (Align)
        {
          case TextAlign.Left:
            break;
          // For example, a 100-pixel-wide text at x = -710 starts at -760, so its middle falls on
          // the location.
          case TextAlign.Centre:
            x -= pixelWidth / 2.0f;
            break;
          case TextAlign.Right:
            x -= pixelWidth;
            break;
        }
        font.BuildVertexArray(vertices, text, x, y, 0);
        DataBox box = context.MapSubresource(VertexBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
        Utilities.Write(box.DataPointer, vertices, 0, vertices.Length);
        context.UnmapSubresource(VertexBuffer, 0);
      }

      public enum ScreenPosition
      {
        Static,
        Game
      }

      public enum TextAlign
      {
        Left,
        Centre,
        Right
      }
    }
  }
}
