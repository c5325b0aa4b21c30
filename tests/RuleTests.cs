using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
	// A chunk 32 wide and 16 high unless given: off-colour dirt along the bottom row, an exact
	// block at the left of the row above and an off-colour goomba at column 20 of that row.
	static void WriteChunk(string name, int height = 16)
	{
		BigGustave.PngBuilder png = BigGustave.PngBuilder.Create(32, height, false);
		for (int x = 0; x < 32; x++)
		{
			png.SetPixel(0x9E, 0x66, 0x42, x, height - 1);
		}
		png.SetPixel(0xBF, 0x93, 0x75, 0, height - 2);
		png.SetPixel(0xF0, 0x10, 0x08, 20, height - 2);
		Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Resources", "rules"));
		using (FileStream f = File.Create(Path.Combine(AppContext.BaseDirectory, "Resources", "rules", name + ".png")))
		{
			png.Save(f);
		}
	}

	static World Generate(int seed, int areaType)
	{
		WorldGen gen = new GameObject("gen").AddComponent<WorldGen>();
		gen.BenWantsThisInit();
		gen.seed = seed;
		gen.area_type = areaType;
		gen.GenerateAll();
		return gen.output;
	}

	[Fact]
	public void ChunksMatchTheNearestColourMirrorAtRandomAndStopAtTheWorldsEdge()
	{
		Engine.Reset();
		WriteChunk("chunk");
		WorldGenImageChunk.AddPossibility("rules/chunk", 7, 0, 1);
		World w = Generate(42, 7);

		Assert.Equal(400, w.width);
		Assert.Equal(16, w.height);
		for (int x = 0; x < w.width; x++)
		{
			Assert.Equal(1, w.tiles[x, 15].type);
			Assert.False(w.tiles[x, 15].bg);
		}
		int mirrored = 0;
		for (int chunk = 0; chunk < 12; chunk++)
		{
			bool left = w.tiles[chunk * 32, 14].type == 2;
			bool right = w.tiles[chunk * 32 + 31, 14].type == 2;
			Assert.True(left != right);
			mirrored += right ? 1 : 0;
			Assert.Contains(new Vector2(chunk * 32 + (right ? 11 : 20), 14), w.goombas);
		}
		Assert.InRange(mirrored, 1, 11);

		// the last chunk is cropped at the world's edge to columns 384 to 399: the block or the goomba
		bool blockKept = w.tiles[384, 14].type == 2;
		Assert.Equal(!blockKept, w.goombas.Contains(new Vector2(395, 14)));
		Assert.Equal(blockKept ? 12 : 13, w.goombas.Count);
		int blocks = 0;
		for (int x = 0; x < w.width; x++)
		{
			blocks += w.tiles[x, 14].type == 2 ? 1 : 0;
		}
		Assert.Equal(blockKept ? 13 : 12, blocks);

		// an image lower than the world stands on the world's bottom rows
		WriteChunk("low", 8);
		WorldGenImageChunk.AddPossibility("rules/low", 8, 0, 1);
		World low = Generate(42, 8);
		Assert.Equal(1, low.tiles[5, 15].type);
		Assert.Equal(0, low.tiles[5, 7].type);
	}

	[Fact]
	public void TheSameSeedGivesTheSameTerrainAndLeavesTheCallersRandomAlone()
	{
		Engine.Reset();
		UnityEngine.Random.InitState(5);
		float expected = UnityEngine.Random.value;
		UnityEngine.Random.InitState(5);
		World a = Generate(1234, 3);
		Assert.Equal(expected, UnityEngine.Random.value);
		Engine.Reset();
		World b = Generate(1234, 3);
		Assert.NotSame(a, b);
		Assert.Equal(a.tiles, b.tiles);
		Assert.Equal(a.coins, b.coins);
		Assert.NotEqual(a.tiles, Generate(1235, 3).tiles);

		// no coin or goomba stands in a solid cell or twice
		for (int seed = 1; seed <= 50; seed++)
		{
			World w = Generate(seed, seed % 5);
			System.Collections.Generic.HashSet<Vector2> cells = new System.Collections.Generic.HashSet<Vector2>();
			foreach (Vector2 v in System.Linq.Enumerable.Concat(w.coins, w.goombas))
			{
				Assert.True(cells.Add(v));
				Assert.False(World.TileSolid(w.tiles[(int)v.x, (int)v.y]));
			}
		}
	}

	[Fact]
	public void OnlyForegroundTilesBelow64AreSolidAndAnEntityCellIsEmpty()
	{
		World.Tile t = new World.Tile();
		Assert.False(World.TileSolid(t));
		foreach (int type in new[] { 1, 4, 6, 63 })
		{
			t.type = type;
			t.bg = false;
			Assert.True(World.TileSolid(t));
			t.bg = true;
			Assert.False(World.TileSolid(t));
		}
		t.bg = false;
		t.type = 64;
		Assert.False(World.TileSolid(t));
		World.Tile entity = (World.Tile)(-1);
		Assert.Equal(0, entity.type);
		Assert.False(World.TileSolid(entity));
	}

	[Fact]
	public void WallsStopThePlayerAndWalkingLeftWrapsRoundThePlanet()
	{
		using (Driver d = Driver.Game())
		{
			d.ClearGoombas();
			d.Teleport(36, 6);
			d.Run(80, "right");
			Assert.InRange(d.PlayerAt.x, 37.5f, 39.1f);
			Assert.Equal(6, d.PlayerAt.y);
			d.Teleport(2, 6);
			d.Run(80, "left");
			Assert.True(d.PlayerAt.x > 390);
			Assert.Equal(6, d.PlayerAt.y);
		}
	}

	[Fact]
	public void AHeldJumpGoesHigherThanATap()
	{
		float[] tops = new float[2];
		for (int held = 0; held < 2; held++)
		{
			using (Driver d = Driver.Game())
			{
				d.ClearGoombas();
				d.Teleport(300, 6);
				d.Run(5);
				for (int i = 0; i < 60; i++)
				{
					d.Run(1, i < (held == 1 ? 30 : 2) ? "fire1" : "");
					tops[held] = Math.Max(tops[held], d.PlayerAt.y);
				}
			}
		}
		Assert.True(tops[1] > tops[0] + 0.5f);
	}

	[Fact]
	public void QuestionBlockCanPayAGoombaAndACoinBrickBecomesAPlainBlock()
	{
		using (Driver d = Driver.Game())
		{
			d.ClearGoombas();
			int goombas = d.Count("Goomba");
			d.Teleport(19, 6);
			d.Run(5);
			JobTests.Bump(d, JobTests.SeedFor(0.9f, 1.01f));
			Assert.Equal(goombas + 1, d.Count("Goomba"));
			Assert.Contains("sound: jump", d.Log());
			Assert.Equal(6, d.Terrain.tiles[19, 6].type);

			d.ClearGoombas();
			d.Teleport(17, 6);
			d.Run(5);
			JobTests.Bump(d, JobTests.SeedFor(0, 0.75f));
			Assert.Equal(2, d.Terrain.tiles[17, 6].type);
			Assert.Equal("00001", d.Universe.m_coins.text);
		}
	}

	[Fact]
	public void ABumpedBrickKillsTheGoombaOnIt()
	{
		using (Driver d = Driver.Game())
		{
			d.Run(100);
			d.ClearGoombas();
			d.Teleport(16, 6);
			object g = d.Call("SpawnGoomba", new Vector2(16, 10), GameManagerWorld.EntityType.GoombaStandard);
			d.Run(1);
			JobTests.Bump(d, 0);
			Assert.True((bool)Driver.Get(g, "dead"));
			Assert.Contains("sound: goombaSquish1", d.Log());
			Assert.Equal(3, d.Terrain.tiles[16, 6].type);
			Assert.Equal("Playing", d.Mode);
		}
	}

	[Fact]
	public void GoombasKillFromTheSideButAreSmashedJustAfterARespawnAndFallOff()
	{
		using (Driver d = Driver.Game())
		{
			object g = d.Find("Goomba");
			Vector2 at = (Vector2)Driver.Get(g, "p");
			d.Teleport(at.x - 0.6f, at.y);
			d.Run(2);
			Assert.True((bool)Driver.Get(g, "dead"));
			Assert.Contains("sound: goombaSquish2", d.Log());
			Assert.Equal("Playing", d.Mode);
			Assert.Equal("000000", d.Universe.m_goombasSquished.text);

			d.Run(100);
			d.ClearGoombas();
			Assert.True(d.RunUntil(() => d.Count("Goomba") == 0 && d.Entities.Count == d.Count("CoinStatic") + 1, 100));

			object pitGoomba = d.Call("SpawnGoomba", new Vector2(59.5f, 8), GameManagerWorld.EntityType.GoombaStandard);
			Driver.Set(pitGoomba, "f", new Vector2(1, 0));
			d.Run(200);
			Assert.False(d.Entities.Contains(pitGoomba));

			object side = d.Call("SpawnGoomba", new Vector2(40, 10), GameManagerWorld.EntityType.GoombaStandard);
			d.Teleport(38.7f, 6);
			d.Run(60);
			Assert.False((bool)Driver.Get(side, "dead"));
			Driver.Set(side, "p", new Vector2(39.5f, 6));
			Driver.Set(side, "op", new Vector2(39.5f, 6));
			d.Run(3);
			Assert.Contains("sound: die", d.Log());
			Assert.Equal("Dying", d.Mode);
		}
	}

	[Fact]
	public void AStandardGoombaTurnsAtAWall()
	{
		using (Driver d = Driver.Game())
		{
			d.ClearGoombas();
			object g = d.Call("SpawnGoomba", new Vector2(37, 6), GameManagerWorld.EntityType.GoombaStandard);
			Driver.Set(g, "f", new Vector2(1, 0));
			Driver.Set(g, "randomGoombaJumpHackTimer", 100f);
			d.Run(100);
			Assert.Equal(-1, ((Vector2)Driver.Get(g, "f")).x);
			Assert.True(((Vector2)Driver.Get(g, "p")).x < 39);
		}
	}

	[Fact]
	public void TheLastLifeEndsTheGameAndTheTitleComesBackReset_ThenANewGameHasAllItsCoins()
	{
		using (Driver d = Driver.Game())
		{
			d.ClearGoombas();
			int coins = d.Count("CoinStatic");
			d.Teleport(21, 6);
			d.Run(60, "right");
			Assert.Equal(coins - 3, d.Count("CoinStatic"));
			Driver.Set(d.Universe, "m_numLives", 1);
			d.Teleport(60, 6);
			Assert.True(d.RunUntil(() => d.Universe.m_gameOverScreen.activeSelf, 300, "right"));
			Assert.False(d.Universe.m_deathScreen.activeSelf);
			Assert.Contains("music: stop", d.Log());
			d.Run(240);
			Assert.True(d.Universe.m_gameOverScreen.activeSelf);
			Assert.True(d.RunUntil(() => !d.Universe.m_gameOverScreen.activeSelf, 30));
			d.Run(20);
			Assert.Equal(1.0f, d.Universe.m_titleScreen.alpha);
			Assert.Equal("003", d.Universe.m_lives.text);
			Assert.Equal("?-?", d.Universe.m_world.text);
			Assert.Equal("Uninitialised", d.Mode);
			d.Run(5, "fire1");
			d.Run(15);
			Assert.Equal("1-1", d.Universe.m_world.text);
			Assert.Equal(coins, d.Count("CoinStatic"));
		}
	}

	[Fact]
	public void Fire2HeldFromTheSurfaceWaitsForARelease_ThenReleasingInTheAtmosphereLands()
	{
		using (Driver d = Driver.Game(foundToad: true))
		{
			d.ClearGoombas();
			d.Run(100);
			Assert.True(d.RunUntil(() => d.Player == null, 80, "fire2"));
			d.Run(60, "fire2");
			Assert.Equal("UniverseFull", d.Mode);
			d.Run(2);
			Assert.Equal("UniverseFull", d.Mode);
			d.Run(5, "fire2");
			Assert.Equal("UniverseFull", d.Mode);
			d.Run(2);
			Assert.Equal("Playing", d.Mode);
			Assert.False(d.Universe.m_ship.GetComponent<Renderer>().enabled);
		}
	}

	[Fact]
	public void ALandingByCoastingKeepsThePlanetsTrackPlaying()
	{
		using (Driver d = Driver.Game(foundToad: true))
		{
			JobTests.Board(d);
			Transform planet = JobTests.Approach(d, 120).m_gob.transform;
			d.Run(1);
			var info = (GameManagerWorld.WorldInfo)Driver.Get(d.Universe, "m_currentNearestWorldInfo");
			Assert.True(d.RunUntil(() => (planet.position - d.Universe.m_ship.transform.position).magnitude < info.worldRadius + 6, 600, "fire1"));
			Assert.True(d.RunUntil(() => d.Mode == "Playing", 100));
			d.Run(5);
			AudioSource music = UnityEngine.Object.FindObjectOfType<MusicManager>().GetComponent<AudioSource>();
			Assert.Equal("m_tracks[" + info.seed % 6 + "]", music.clip.name);
			Assert.True(music.isPlaying);
		}
	}

	[Fact]
	public void FarPlanetsAreRemovedAndTheApproachMessageNeedsAHeading()
	{
		using (Driver d = Driver.Game(foundToad: true))
		{
			JobTests.Board(d);
			Vector2I home = d.Universe.CellPosition;
			GameManagerUniverse.World target = JobTests.Approach(d, 130);
			Assert.Null(d.Universe.FindWorld(home));
			d.Universe.m_ship.transform.rotation = d.Universe.m_ship.transform.rotation * Quaternion.Euler(0, 0, 90);
			d.Run(30, "fire1");
			Assert.Equal(target.GetName(), d.Universe.m_world.text);
			Assert.Equal("", Driver.Typed(d.Universe.m_approachMsg));
		}
	}

	[Fact]
	public void StandaloneFallsBounceBackUnlessTheyCanKill()
	{
		for (int canDie = 0; canDie < 2; canDie++)
		{
			using (Driver d = Driver.Standalone(play: true, canDie: canDie == 1, seed: 0))
			{
				d.ClearGoombas();
				d.Teleport(60, 6);
				d.Run(60, "right");
				Assert.Equal(canDie == 1 ? "Dying" : "Playing", d.Mode);
				Assert.Contains(canDie == 1 ? "sound: die" : "sound: jump", d.Log());
			}
		}
	}

	[Fact]
	public void StandaloneCyclesWorldsAndForcesBackgroundBands()
	{
		using (Driver d = Driver.Standalone(cycle: true, forceBG: true, seed: 9, area: 2))
		{
			d.Run(25);
			string log = d.Log();
			Assert.Contains("Creating World at 1,0", log);
			Assert.Contains("Creating World at 2,0", log);
			World w = d.Terrain;
			Assert.True(w.tiles[0, 12].bg);
			Assert.False(w.tiles[6, 12].bg);
			Assert.False(w.tiles[0, 15].bg);
		}
	}

	static string RunExample(string args, string input)
	{
		ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" " + args);
		start.RedirectStandardInput = true;
		start.RedirectStandardOutput = true;
		using (Process p = Process.Start(start))
		{
			p.StandardInput.Write(input);
			p.StandardInput.Close();
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output;
		}
	}

	static readonly string Prefs = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");

	[Fact]
	public void ResetPrefsOnTheCommandLineClearsFoundToad()
	{
		foreach (string arg in new[] { "", "-resetPrefs" })
		{
			File.WriteAllText(Prefs, "FoundToad=1\n");
			RunExample(arg, "1\n");
			Assert.Equal(arg == "", File.Exists(Prefs));
		}
	}

	[Fact]
	public void AnotherRunBuildsTheSamePlanetAtTheSameCell()
	{
		string[] created = new string[2];
		for (int run = 0; run < 2; run++)
		{
			File.WriteAllText(Prefs, "FoundToad=1\n");
			string output = RunExample("", "200\n5 fire1\n20\n");
			int at = output.IndexOf("Creating World at");
			created[run] = output.Substring(at, output.IndexOf('\n', at) - at);
		}
		File.Delete(Prefs);
		Assert.Equal(created[0], created[1]);
		Assert.DoesNotContain("seed=0", created[0]);
	}
}
