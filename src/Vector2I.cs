/*
 * An integer 2D vector with value equality and a hash mixed from both coordinates.
 */
using System;

public struct Vector2I : IEquatable<Vector2I>
{
	public int x;
	public int y;

	public static readonly Vector2I zero = new Vector2I( 0, 0 );

	public Vector2I( int x, int y )
	{
		this.x = x;
		this.y = y;
	}

	public static Vector2I operator +( Vector2I a, Vector2I b )
	{
		return new Vector2I( a.x + b.x, a.y + b.y );
	}

	public static Vector2I operator -( Vector2I a, Vector2I b )
	{
		return new Vector2I( a.x - b.x, a.y - b.y );
	}

	public bool Equals( Vector2I other )
	{
		return x == other.x && y == other.y;
	}

	public override bool Equals( object other )
	{
		// Null or any non-Vector2I object compares unequal.
		return other is Vector2I && Equals( (Vector2I)other );
	}

	// The same on every run, and spread so that neighbouring cells get unrelated values: it names
	// the planets.
	public override int GetHashCode()
	{
		unchecked {
			// Negative coordinates are reinterpreted as uint, and the multiplications wrap inside
			// the unchecked block. The shifts and multiplies that follow mix high bits into low
			// ones.
			uint h = (uint)x * 0x9E3779B1u ^ (uint)y * 0x85EBCA77u;
			h ^= h >> 16;
			h *= 0x7FEB352Du;
			h ^= h >> 15;
			h *= 0x846CA68Bu;
			h ^= h >> 16;
			return (int)h;
		}
	}

	public override string ToString()
	{
		return "(" + x + ", " + y + ")";
	}
}
