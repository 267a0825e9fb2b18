namespace Empires.Utils.Geometry
{
	public struct PointF
	{
		public PointF(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; }

		public double Y { get; }
	}

	public struct CircleF
	{
		private readonly PointF centre;
		private readonly double radius;

		public CircleF(PointF centre, double radius)
		{
			this.centre = centre;
			this.radius = radius;
		}

		/// <summary>True when the point lies inside the circle or on its edge.</summary>
		public bool Contains(PointF point)
		{
			double dx = point.X - centre.X, dy = point.Y - centre.Y;
			return dx * dx + dy * dy <= radius * radius;
		}
	}
}
