// The stand-in for the Unity engine: 2-D physics queries, for axis-aligned BoxCollider2D only.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Collider2D : Behaviour
	{
	}

	public class BoxCollider2D : Collider2D
	{
		public Vector2 size = new Vector2(1, 1);

		/// <summary>This collider's box, when it is on the mask and within reach of the area given.</summary>
		internal bool Box(int layerMask, Vector2 areaMin, Vector2 areaMax, out Vector2 centre, out Vector2 half)
		{
			centre = Vector2.zero;
			half = Vector2.zero;
			if ((layerMask & (1 << gameObject.layer)) == 0 || m_destroyed)
			{
				return false;
			}
			Vector3 s = transform.lossyScale;
			centre = transform.position;
			half = new Vector2(Math.Abs(size.x * s.x) / 2, Math.Abs(size.y * s.y) / 2);
			return centre.x + half.x >= areaMin.x && centre.x - half.x <= areaMax.x &&
				centre.y + half.y >= areaMin.y && centre.y - half.y <= areaMax.y &&
				enabled && gameObject.activeInHierarchy;
		}
	}

	public struct RaycastHit2D
	{
		public Collider2D collider;
		public Vector2 normal;
		/// <summary>The cast box's centre at the moment of contact.</summary>
		public Vector2 centroid;
		public float distance;
	}

	public static class Physics2D
	{
		public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask)
		{
			List<Collider2D> found = new List<Collider2D>();
			foreach (BoxCollider2D c in Engine.Colliders)
			{
				if (c.Box(layerMask, point - size / 2, point + size / 2, out Vector2 centre, out Vector2 half) &&
					Math.Abs(centre.x - point.x) < half.x + size.x / 2 &&
					Math.Abs(centre.y - point.y) < half.y + size.y / 2)
				{
					found.Add(c);
				}
			}
			return found.ToArray();
		}

		/// <summary>Every collider the box meets as it moves along direction for distance, nearest first.</summary>
		public static RaycastHit2D[] BoxCastAll(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, int layerMask)
		{
			List<RaycastHit2D> hits = new List<RaycastHit2D>();
			Vector2 dir = direction.normalized;
			Vector2 end = origin + dir * distance;
			Vector2 areaMin = new Vector2(Math.Min(origin.x, end.x), Math.Min(origin.y, end.y)) - size / 2;
			Vector2 areaMax = new Vector2(Math.Max(origin.x, end.x), Math.Max(origin.y, end.y)) + size / 2;
			foreach (BoxCollider2D c in Engine.Colliders)
			{
				if (c.Box(layerMask, areaMin, areaMax, out Vector2 centre, out Vector2 half) &&
					Sweep(origin, size / 2 + half, dir, distance, centre, out RaycastHit2D hit))
				{
					hit.collider = c;
					int at = hits.Count;
					while (at > 0 && hits[at - 1].distance > hit.distance)
					{
						at--;
					}
					hits.Insert(at, hit);
				}
			}
			return hits.ToArray();
		}

		/// <summary>The nearest hit, or one whose collider is null.</summary>
		public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, int layerMask)
		{
			RaycastHit2D[] hits = BoxCastAll(origin, size, angle, direction, distance, layerMask);
			return hits.Length > 0 ? hits[0] : new RaycastHit2D();
		}

		// The moving box shrunk to a point against the other box grown by its half size.
		static bool Sweep(Vector2 o, Vector2 half, Vector2 dir, float distance, Vector2 centre, out RaycastHit2D hit)
		{
			hit = new RaycastHit2D();
			Vector2 min = centre - half;
			Vector2 max = centre + half;
			if (o.x > min.x && o.x < max.x && o.y > min.y && o.y < max.y)
			{
				// already overlapping at the start
				hit.normal = -dir;
				hit.centroid = o;
				return true;
			}
			float enter = float.NegativeInfinity;
			float exit = float.PositiveInfinity;
			Vector2 normal = Vector2.zero;
			if (!Slab(o.x, dir.x, min.x, max.x, new Vector2(-Math.Sign(dir.x), 0), ref enter, ref exit, ref normal) ||
				!Slab(o.y, dir.y, min.y, max.y, new Vector2(0, -Math.Sign(dir.y)), ref enter, ref exit, ref normal))
			{
				return false;
			}
			// A box that only touches along an edge, or moves away from it, is no hit.
			if (enter >= exit || enter < 0 || enter > distance)
			{
				return false;
			}
			hit.normal = normal;
			hit.distance = enter;
			hit.centroid = o + dir * enter;
			return true;
		}

		static bool Slab(float o, float d, float min, float max, Vector2 axisNormal, ref float enter, ref float exit, ref Vector2 normal)
		{
			if (d == 0)
			{
				return o > min && o < max;
			}
			float t1 = (min - o) / d;
			float t2 = (max - o) / d;
			float near = Math.Min(t1, t2);
			if (near > enter)
			{
				enter = near;
				normal = axisNormal;
			}
			exit = Math.Min(exit, Math.Max(t1, t2));
			return true;
		}
	}
}
