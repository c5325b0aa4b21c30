/// <summary>
/// Fills the columns from start_x up to end_x of a World; end_x is at most the world's width.
/// </summary>
public abstract class WorldGenChunk
{
    protected World _w;
    protected WorldGen _p;
    protected int start_x;
    protected int end_x;
    public bool generated;

    public WorldGenChunk(World w, WorldGen p, int start, int end)
    {
        _w = w;
        _p = p;
        start_x = start;
        end_x = end;
    }

    public abstract void Generate();
}
