using UnityEngine;
using System.Collections.Generic;

public class WorldGen : MonoBehaviour
{
    public const int WIDTH = 400;
    public const int HEIGHT = 16;

    public int seed;
    public int area_type;
    public float difficulty;
    public World output;

    // Each planet's World is kept, so a rebuilt planet shares its coin list and tiles with the
    // last build: taken coins and used blocks stay so.
    Dictionary<Pair<int, int>, World> built = new Dictionary<Pair<int, int>, World>();

    /// <summary>Forgets the kept Worlds, so that each planet is next built afresh.</summary>
    public void Forget()
    {
        built.Clear();
    }

    public void BenWantsThisInit()
    {
        WorldGenImageChunk.SetupAllPossibilities();
    }

    /// <summary>
    /// Seed 0 is the start planet, built from the whole level image; any other seed is filled with
    /// image chunks of area_type. The terrain follows the seed alone, and the caller's Random
    /// state is put back afterwards.
    /// </summary>
    public void GenerateAll()
    {
        var key = new Pair<int, int>(seed, area_type);
        if (built.TryGetValue(key, out output))
        {
            return;
        }

        var callerState = Random.state;
        Random.InitState(seed);

        output = new World(WIDTH, HEIGHT);
        output.seed = seed;

        if (seed == 0)
        {
            new WorldGenImageChunk(output, this, 0, WIDTH, WorldGenImageChunk.SelectCandidates(-1, difficulty)).Generate();
        }
        else
        {
            for (int x = 0; x < WIDTH; x += WorldGenImageChunk.CHUNK_WIDTH)
            {
                new WorldGenImageChunk(output, this, x, Mathf.Min(x + WorldGenImageChunk.CHUNK_WIDTH, WIDTH)).Generate();
            }
        }

        Random.state = callerState;
        built[key] = output;
    }
}
