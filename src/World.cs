using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// A planet's terrain: tiles[x, y] with rows stored top-down (row 0 is the top of the sky, row
/// height-1 the surface), and the entities placed on it in tile coordinates.
/// </summary>
public class World
{
    public struct Tile
    {
        public int type;
        public bool bg;

        // An entity's cell: a negative type leaves it empty.
        public static explicit operator Tile(int type)
        {
            Tile t = new Tile();
            t.type = Mathf.Max(type, 0);
            return t;
        }
    }

    public int width;
    public int height;
    public int seed;
    public Tile[,] tiles;

    public List<Vector2> coins = new List<Vector2>();
    public List<Vector2> goombas = new List<Vector2>();
    public Vector2 spawn_pos;

    public World(int width, int height)
    {
        this.width = width;
        this.height = height;
        tiles = new Tile[width, height];
    }

    /// <summary>
    /// Foreground tiles of type 1 to 63 are solid; air, background tiles and the decor markers
    /// from 64 are not.
    /// </summary>
    public static bool TileSolid(Tile t)
    {
        return !t.bg && t.type >= 1 && t.type < 64;
    }
}
