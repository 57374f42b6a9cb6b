/*
 * Integer 2D vector struct with string parsing, component-wise arithmetic and value equality.
 * Operators change their by-value copy of the left operand and return it, so the caller's
 * variables are untouched.
 */
using System;
using UnityEngine;

namespace Bellanor
{
  [Serializable] 
  public struct Vector2i
  {
    public int x;
    public int y;

    public Vector2i( int X, int Y )
    {
      x = X;
      y = Y;
    }

    public Vector2i( long X, long Y )
    {
      x = (int) X;
      y = (int) Y;
    }
    
    /// <summary>
    /// Null or empty input gives (0,0). Otherwise the first and last characters are dropped and the
    /// rest is split on commas, so "(3, -4)" gives x 3 and y -4.
    /// </summary>
    public Vector2i( string coord )
    {
      x = y = 0;
      if( coord == null || coord == System.String.Empty )
        return;
        
      string[] parts = coord.Substring(1, coord.Length - 2).Split(',');
      x = int.Parse(parts[0].Trim());
      y = int.Parse(parts[1].Trim());
    }

    public int SquareLenght()
    {
      return x*x +y*y;
    }

    /// <summary>
    /// Mutates this vector in place, keeping the larger of each component: (1,5) with (4,2) becomes
    /// (4,5).
    /// </summary>
    public void Max(Vector2i other)
    {
      x = Math.Max(x, other.x);
      y = Math.Max(y, other.y);
    }

    public override bool Equals(System.Object obj)
    {
      // If parameter is null return false.
      if (obj == null)
      {
        return false;
      }

      // If parameter cannot be cast to Point return false.
      if (!(obj is Vector2i))
      {
        return false;
      }
      Vector2i p = (Vector2i)obj;

      // Return true if the fields match:
      return (x == p.x) && (y == p.y);
    }

    public bool Equals(Vector2i p)
    {
      return (x == p.x) && (y == p.y);
    }

    public override int GetHashCode()
    {
      return x ^ y;
    }

    public static Vector2i operator*(Vector2i v, int mul)
    {
      v.x *= mul;
      v.y *= mul;
      return v;
    }

    /// <summary>
    /// Adds the scalar to both components: (2,3) + 1 gives (3,4).
    /// </summary>
    public static Vector2i operator+(Vector2i v, int add)
    {
      v.x += add;
      v.y += add;
      return v;
    }

    public static Vector2i operator+(Vector2i v, Vector2i add)
    {
      v.x += add.x;
      v.y += add.y;
      return v;
    }

    public static Vector2i operator-(Vector2i v, Vector2i sub)
    {
      v.x -= sub.x;
      v.y -= sub.y;
      return v;
    }

    public static bool operator==(Vector2i v, Vector2i w)
    {
      return v.x == w.x && v.y == w.y;
    }
    
    public static bool operator!=(Vector2i v, Vector2i w)
    {
      return !(v == w);
    }
  }
}//end of namespace
