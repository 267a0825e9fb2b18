/*
 * Holds the geometry for drawing one textured rectangle many times: a fixed six-vertex quad sized
 * to a bitmap, plus a second buffer of per-instance positions that can be replaced at any time.
 * UpdateInstancePositions rebuilds the instance buffer and its count. Render binds the quad to
 * input slot 0 and the instances to slot 1 with a triangle-list topology, and the caller then
 * draws using VertexCount and InstanceCount. Dispose releases both buffers once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Empires.Gui.DirectX.Engine
{
  public class InstancingModel : IDisposable
  {
    private bool disposed;
    private Buffer vertexBuffer;
    private Buffer instanceBuffer;
    private int instanceCount;

    public InstancingModel(D3D d3d, int bitmapWidth, int bitmapHeight)
    {
      Contract.Requires<ArgumentNullException>(d3d != null, "d3d != null");
      Contract.Requires<ArgumentOutOfRangeException>(bitmapWidth >= 0, "bitmapWidth >= 0");
      Contract.Requires<ArgumentOutOfRangeException>(bitmapHeight >= 0, "bitmapHeight >= 0");

      vertexBuffer = CreateVertexBuffer(d3d, bitmapWidth, bitmapHeight);
    }

    /// <summary>
    /// The quad's top-left corner sits at the origin and the quad extends right and downward into
    /// negative y. It is built from the triangles (top-left, bottom-right, bottom-left) and
    /// (top-left, top-right, bottom-right), with texture coordinates running from (0,0) at top-left
    /// to (1,1) at bottom-right. For a 32 by 16 bitmap, x spans 0 to 32 and y spans 0 to -16.
    /// </summary>
    private Buffer CreateVertexBuffer(D3D d3d, int bitmapWidth, int bitmapHeight)
    {
      var left = 0.0f;
      var right = left + bitmapWidth;
      var top = 0.0f;
      var bottom = top - bitmapHeight;
      var vertices = new TypeProvider.VertexType[]
      {
        new TypeProvider.VertexType(new Vector3(left, top, 0.0f), new Vector2(0.0f, 0.0f)),
        new TypeProvider.VertexType(new Vector3(right, bottom, 0.0f), new Vector2(1.0f, 1.0f)),
	      new TypeProvider.VertexType(new Vector3(left, bottom, 0.0f), new Vector2(0.0f, 1.0f)),
	      new TypeProvider.VertexType(new Vector3(left, top, 0.0f), new Vector2(0.0f, 0.0f)),
	      new TypeProvider.VertexType(new Vector3(right, top, 0.0f), new Vector2(1.0f, 0.0f)),
	      new TypeProvider.VertexType(new Vector3(right, bottom, 0.0f), new Vector2(1.0f, 1.0f))
      };
      var desc = new BufferDescription
      {
        Usage = ResourceUsage.Immutable,
        SizeInBytes = TypeProvider.VertexType.SizeInBytes * vertices.Length,
        BindFlags = BindFlags.VertexBuffer
      };
      return Buffer.Create(d3d.Device, vertices, desc);
    }

    [Pure]
    public int VertexCount
    {
      get
      {
        // Matches the six vertices written in CreateVertexBuffer, so the two must change together.
        return 6;
      }
    }

    [Pure]
    public int InstanceCount
    {
      get
      {
        return instanceCount;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer path only sets the flag and leaves the buffers alone, since other managed
    /// objects may already have been finalized by then.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (!disposed)
      {
        disposed = true;
        if (disposing)
        {
          if (instanceBuffer != null)
          {
            instanceBuffer.Dispose();
          }
          vertexBuffer.Dispose();
        }
      }
    }

    ~InstancingModel()
    {
      Dispose(false);
    }

    public void Render(D3D d3d)
    {
      var context = d3d.Device.ImmediateContext;
      context.InputAssembler.SetVertexBuffers(0,
        new VertexBufferBinding(vertexBuffer, TypeProvider.VertexType.SizeInBytes, 0),
        new VertexBufferBinding(instanceBuffer, InstanceType.SizeInBytes, 0)
      );
      context.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
    }

    /// <summary>
    /// Each call discards the previous buffer and builds a new immutable one holding exactly the
    /// given positions, so InstanceCount always matches the buffer's contents.
    /// </summary>
    public void UpdateInstancePositions(D3D d3d, IEnumerable<Vector3> positions)
    {
      if (instanceBuffer != null)
      {
        instanceBuffer.Dispose();
        instanceBuffer = null;
      }
      var instances = positions.Select(vec => new InstanceType(vec)).ToArray();
      instanceCount = instances.Length;
      var desc = new BufferDescription
      {
        Usage = ResourceUsage.Immutable,
        SizeInBytes = InstanceType.SizeInBytes * instances.Length,
        BindFlags = BindFlags.VertexBuffer
      };
      instanceBuffer = Buffer.Create(d3d.Device, instances, desc);
    }

    public struct InstanceType
    {
      public Vector3 Position;

      public InstanceType(Vector3 position)
      {
        Position = position;
      }

      public static readonly int SizeInBytes = Marshal.SizeOf(typeof (InstanceType));
    }
  }
}
