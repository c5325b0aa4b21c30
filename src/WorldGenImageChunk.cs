using UnityEngine;
using System.Collections.Generic;

public class WorldGenImageChunk : WorldGenChunk
{
	public class ImageChunkParams
	{
		public string name;
		public Texture2D t;
		public int area_type;
		public Vector2 difficulty;
	}

	public const int CHUNK_WIDTH = 32;

	/// <summary>
	/// One palette entry: t is the tile type (or -1 for an entity), bg marks a background tile, obj
	/// names the entity.
	/// </summary>
	private struct _LUTEntry
	{
		public Color c;
		public int t;
		public bool bg;
		public string obj;

		public _LUTEntry(Color _c, int _t, bool _bg, string _o)
		{
			c = _c;
			t = _t;
			obj = _o;
			bg = _bg;
		}
	}

	private List<ImageChunkParams> _override_possibilities;

	public WorldGenImageChunk(World w, WorldGen p, int start, int end, List<ImageChunkParams> override_possibilities = null) : base (w, p, start, end)
	{
		_override_possibilities = override_possibilities;
	}

	// COLOR PALETTE
	private static Color C_AIR = UtilityDump.ARGBToColor(0xFF000000);
	private static Color C_DIRT = UtilityDump.ARGBToColor(0xFF9D6643);
	private static Color C_BLOCK = UtilityDump.ARGBToColor(0xFFBF9375);
	private static Color C_BRICK = UtilityDump.ARGBToColor(0xFF4F2B19);
	private static Color C_QBLOCK = UtilityDump.ARGBToColor(0xFFF0E292);
	private static Color C_BR_COIN = UtilityDump.ARGBToColor(0xFF9F8655); // coin brick look
	
	private static Color C_BG_DIRT = UtilityDump.ARGBToColor(0xFF4F3322);
	private static Color C_BG_BLOCK = UtilityDump.ARGBToColor(0xFF604A3B);
	private static Color C_BG_BRICK = UtilityDump.ARGBToColor(0xFF28160D);
	private static Color C_BG_QBLOCK = UtilityDump.ARGBToColor(0xFF787149);

	private static Color C_COIN = UtilityDump.ARGBToColor(0xFFFFAA00);
	private static Color C_GOOMBA = UtilityDump.ARGBToColor(0xFFFF0000);
	private static Color C_SPAWN = UtilityDump.ARGBToColor(0xFFFF00FF);

	private static Color C_DECOR1 = UtilityDump.ARGBToColor(0xff0000FF);
	private static Color C_DECOR2 = UtilityDump.ARGBToColor(0xff0040FF);
	private static Color C_DECOR3 = UtilityDump.ARGBToColor(0xff0080FF);
	private static Color C_DECOR4 = UtilityDump.ARGBToColor(0xff00C0FF);
	private static Color C_DECOR5 = UtilityDump.ARGBToColor(0xff00FFFF);
	private static Color C_DECOR6 = UtilityDump.ARGBToColor(0xff00FF80);

	// the order is IMPORTANT - must correspond to BlockTypes in World.cs
	// this will also be the order of how palete will be scanned
	private static _LUTEntry[] BlockLUT = new _LUTEntry[]{
		new _LUTEntry(C_AIR, 0, false, string.Empty),
		new _LUTEntry(C_DIRT, 1, false, string.Empty),
		new _LUTEntry(C_BLOCK, 2, false, string.Empty),
		new _LUTEntry(C_BRICK, 3, false, string.Empty),
		new _LUTEntry(C_QBLOCK, 4, false, string.Empty),
		new _LUTEntry(C_BR_COIN, 5, false, string.Empty),
		new _LUTEntry(C_BG_DIRT, 1, true, string.Empty),
		new _LUTEntry(C_BG_BLOCK, 2, true, string.Empty),
		new _LUTEntry(C_BG_BRICK, 3, true, string.Empty),
		new _LUTEntry(C_BG_QBLOCK, 4, true, string.Empty),
		new _LUTEntry(C_COIN, -1, false, "coin"),
		new _LUTEntry(C_GOOMBA, -1, false, "goomba"),
		new _LUTEntry(C_SPAWN, -1, false, "spawn"),
		new _LUTEntry(C_DECOR1, 64, false, string.Empty),
		new _LUTEntry(C_DECOR2, 65, false, string.Empty),
		new _LUTEntry(C_DECOR3, 66, false, string.Empty),
		new _LUTEntry(C_DECOR4, 67, false, string.Empty),
		new _LUTEntry(C_DECOR5, 68, false, string.Empty),
		new _LUTEntry(C_DECOR6, 69, false, string.Empty),
	};

	private static List<ImageChunkParams> possibilities = new List<ImageChunkParams>();
	private static bool _has_setup = false;

	public override void Generate()
	{
		// An override list, when given, replaces random selection by area type and difficulty
		// entirely.
		List<ImageChunkParams> cands = _override_possibilities ?? SelectCandidates(_p.area_type, _p.difficulty);
		// No matching chunk leaves the columns untouched and generated stays false.
		if (cands.Count == 0)
			return;

		ImageChunkParams p = cands[Random.Range(0, cands.Count)];
		// Half the time the image is used unmirrored (flip true), otherwise mirrored.
		bool flip = Random.Range(0, 100) < 50;

		Texture2D t2d = p.t;
		Color32[] pixels = t2d.GetPixels32();
		int pw = t2d.width;

		int width = end_x - start_x;

		// The columns stop at the smaller of image and chunk width, and the rows take the world's
		// lowest rows that the image covers, so oversized images are cropped rather than
		// overflowing and a lower image leaves the world's top rows untouched.
		for (int h = Mathf.Max(0, _w.height - t2d.height); h < _w.height; h++)
		{
			for (int c = 0; c < t2d.width && c < width; c++)
			{
				// Rows are read bottom-up as h counts up: tile row h takes image row
				// _w.height-1-h, so an image taller than the world skips its top rows. Columns run
				// right to left unless flip is set.
				int pi = ((flip ? c : t2d.width - c - 1) + ((_w.height - 1 - h) * pw));
				Color pc = pixels[pi];

				// this crazy piece of code attempts to find a color in BlockLUT
				// that's the closest to the color thats been read from an image
				// - this is important, because most programs save image with
				//   compression that can slightly blurr the color specified
				//   in C_* defines when this blurr occurs, 'pc' != 'C_*', even
				//   though it might be pretty close
				// - an easy way out is to do 'BlockLUT[pi].c == pc', but that is fragile
				// - so we will perform, sort of, a nearest neighbour search to find a suitable block
				int lut = 0;
				// Starting value larger than any colour distance, so the first LUT entry always
				// becomes the initial match.
				float cdist = 1e+11F;
				for (int i = 0; i < BlockLUT.Length; i++)
				{
					Color l = BlockLUT[i].c;
					// Colour is compared as a 4-component vector, so alpha counts too; a fully
					// transparent pixel lands nearer C_AIR than an opaque one would. Ties keep the
					// earlier LUT entry because the test is strict.
					float d = Vector4.Distance(l, pc);
					if (d < cdist)
					{
						cdist = d;
						lut = i;
					}
				}

				int x_pos = start_x + c;
				// Chunks may run past the right edge of the world; x wraps back to column 0, e.g.
				// width 200 and start_x 190 puts c = 15 at column 5.
				if (x_pos >= _w.width)
					x_pos -= _w.width;

				int t = BlockLUT[lut].t;
				// A type of -1 marks an entity entry: the tile is cleared to -1 and the object is
				// recorded at its tile coordinates instead.
				if (t != -1)
				{
					_w.tiles[x_pos, h].type = t;
					_w.tiles[x_pos, h].bg = BlockLUT[lut].bg;
				}
				else
				{
					// entity placement
					//   - it should be in the form of (tile_x, tile_y),
					//		because there's no actual mapping from tile to world position
					//		i.e. tile_x = 7 is equal to 0.0, tile_x = 8 is eqiv. to 0.5, etc.

					_w.tiles[x_pos, h] = (World.Tile)(-1);
					string o = BlockLUT[lut].obj;
					Vector2 v = new Vector2(x_pos, h);
					if (o == "coin")
						_w.coins.Add(v);
					else if (o == "goomba")
						_w.goombas.Add(v);
					else if (o == "spawn")
						_w.spawn_pos = v;
				}
			}
		}

		// Set only after every pixel has been written.
		generated = true;
	}

	public static List<ImageChunkParams> SelectCandidates(int area_type, float difficulty)
	{
		List<ImageChunkParams> cands = new List<ImageChunkParams>();
		foreach (ImageChunkParams p in possibilities)
		{
			// Difficulty bounds are inclusive at both ends.
			if (area_type == p.area_type && difficulty >= p.difficulty.x && difficulty <= p.difficulty.y)
				cands.Add(p);
		}
		return cands;
	}

	public static void AddPossibility(string resource_name, int area_type, float difficulty_min, float difficulty_max)
	{
		ImageChunkParams ice = new ImageChunkParams();
		ice.name = resource_name;
		// A missing resource yields a null texture, which Generate would later dereference.
		ice.t = Resources.Load(ice.name) as Texture2D;
		ice.area_type = area_type;
		ice.difficulty.x = difficulty_min;
		ice.difficulty.y = difficulty_max;

		possibilities.Add(ice);
	}

	public static void SetupAllPossibilities()
	{
		// Guard so repeated calls do not register every chunk twice.
		if (_has_setup)
			return;
		_has_setup = true;

		// 0 - normal type
		for (int i = 0; i < 11; i++)
			AddPossibility("normal/chunk_" + i, 0, 0f, 1f);
		
		// 1 - shattered type
		for (int i = 0; i < 6; i++)
			AddPossibility("shattered/chunk_" + i, 1, 0f, 1f);

		// 2 - flat type
		for (int i = 0; i < 5; i++)
			AddPossibility("flat/chunk_" + i, 2, 0f, 1f);

		// 4 - hilly type
		for (int i = 0; i < 5; i++)
			AddPossibility("hilly/chunk_" + i, 4, 0f, 1f);

		// 3 - tunnel type
		for (int i = 0; i < 5; i++)
			AddPossibility("tunnel/chunk_" + i, 3, 0f, 1f);

		// full levels
		AddPossibility("level_1_1", -1, 0f, 1f);
	}
}
