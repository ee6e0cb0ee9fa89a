/*
 * Gives double-precision 3D vectors and axis-aligned boxes for collision tests. Both are structs
 * whose operations return new values rather than changing the receiver, except DVec.Set. A DBox
 * may carry a detailed shape that refines its own bounds test.
 */
using System;
using System.Runtime.CompilerServices;

namespace SchoolMinecraft
{
	[Serializable]
	public struct DVec
	{
		public DVec(double x, double y, double z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		/// <summary>
		/// Ignores y, so (3,5,4) gives 9+16=25.
		/// </summary>
		public double HorizontalSquared
		{
			get { return x * x + z * z; }
		}

		public double LengthSquared
		{
			get { return HorizontalSquared + y * y; }
		}

		public static DVec operator +(DVec a, DVec b)
		{
			return new DVec(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static DVec operator -(DVec a, DVec b)
		{
			return new DVec(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		public static DVec operator *(DVec a, double b)
		{
			return new DVec(a.x * b, a.y * b, a.z * b);
		}

		public DVec Multiply(double a, double b, double c)
		{
			return new DVec(x * a, y * b, z * c);
		}

		/// <summary>
		/// 0 selects x and 1 selects y; any other value, including negatives, selects z.
		/// </summary>
		public double Get(int axis)
		{
			if (axis == 1)
			{
				return y;
			}
			if(axis == 0)
			{
				return x;
			}
			return z;
		}

		public void Set(int axis, double value)
		{
			if (axis == 0)
			{
				x = value;
				return;
			}
			if (axis == 1)
			{
				y = value;
				return;
			}
			z = value;
		}

		public double x;

		public double y;

		public double z;
	}

	public struct DBox
	{
		/// <summary>
		/// Sets detail to null, so Move, Expand and Deflate all return boxes without the original's
		/// detail.
		/// </summary>
		public DBox(DVec min, DVec max)
		{
			this.min = min;
			this.max = max;
			this.detail = null;
		}

		public DBox Move(DVec d)
		{
			return new DBox(min + d, max + d);
		}

		/// <summary>
		/// Grows only the side a component points toward: box (0,0,0)-(1,1,1) expanded by
		/// (-0.5,2,0) becomes (-0.5,0,0)-(1,3,1).
		/// </summary>
		public DBox Expand(DVec d)
		{
			return new DBox(new DVec(min.x + Math.Min(0.0, d.x), min.y + Math.Min(0.0, d.y), min.z + Math.Min(0.0, d.z)), new DVec(max.x + Math.Max(0.0, d.x), max.y + Math.Max(0.0, d.y), max.z + Math.Max(0.0, d.z)));
		}

		public DBox Deflate(double n)
		{
			return new DBox(min + new DVec(n, n, n), max - new DVec(n, n, n));
		}

		/// <summary>
		/// Strict comparisons mean boxes that only share a face do not intersect. Only the
		/// argument's detail is consulted, so a.Intersects(b) and b.Intersects(a) can differ.
		/// </summary>
		public bool Intersects(DBox b)
		{
			return min.x < b.max.x && max.x > b.min.x && (min.y < b.max.y && max.y > b.min.y) && min.z < b.max.z && max.z > b.min.z && (b.detail == null || b.detail.Intersects(this));
		}

		public DVec min;
		public DVec max;
		public IMinecraftDetailedShape detail;
	}
}
