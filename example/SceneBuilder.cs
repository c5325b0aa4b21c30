/*
 * Builds the object graphs the game's scripts expect, in code: objects, components, wired fields
 * and prefabs. BuildUniverse and BuildWorld each begin with Engine.Reset and end with
 * Engine.StartScene, so every object and field is in place before any Awake runs. Prefabs are
 * built as ordinary objects and then taken out of the scene by Engine.MakePrefab. Hud reads back
 * the texts and screens BuildUniverse wired, for Program's report.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;

/// <summary>
/// Builds the game's scenes as the Unity scene holds them: the objects, their scripts, the fields
/// wired to each other and the prefabs. Missing art and sound are blank placeholders.
/// </summary>
public static class SceneBuilder
{
	/// <summary>The universe scene: the game as it is played.</summary>
	public static GameManagerUniverse BuildUniverse()
	{
		// Empties whatever an earlier build left, so each build starts from a bare scene.
		Engine.Reset();
		// The parent of every HUD text and screen; the camera also gets it as m_hudShake.
		GameObject hud = new GameObject("HUD");
		GameObject ship = new GameObject("Ship");
		ship.AddComponent<MeshRenderer>();
		ship.AddComponent<Ship>();

		GameObject camera = BuildCamera();
		FollowCamera follow = camera.AddComponent<FollowCamera>();
		follow.m_hudShake = hud;
		follow.m_followObject = ship;
		camera.AddComponent<ColorCorrectionCurves>();

		GameObject background = new GameObject("Background");
		background.AddComponent<MeshRenderer>();
		// A blank 1x1 texture as the background's art.
		background.AddComponent<Background>().m_texture = new Texture2D(1, 1);

		GameObject music = new GameObject("Music");
		music.AddComponent<AudioSource>();
		MusicManager mm = music.AddComponent<MusicManager>();
		// Six tracks, matching the 0 to 5 range of MusicManager.Play.
		mm.m_tracks = new AudioClip[6];
		for (int i = 0; i < 6; i++)
		{
			// Each placeholder clip is named after its slot, so the console shows, for example,
			// "music: m_tracks[3]".
			mm.m_tracks[i] = new AudioClip("m_tracks[" + i + "]");
		}
		mm.m_rumble = new AudioClip("m_rumble");
		mm.m_space = new AudioClip("m_space");

		// The universe scene holds the world manager too; its return value is not needed here.
		BuildWorldManager();

		GameManagerUniverse gmu = new GameObject("GameManagerUniverse").AddComponent<GameManagerUniverse>();
		GameObject planet = new GameObject("Planet");
		planet.AddComponent<MeshRenderer>();
		gmu.m_worldPrefab = Engine.MakePrefab(planet);
		// The scene's thrust: the script's default of 1 never overcomes its friction of 10.
		gmu.m_speed = 20.0f;
		gmu.m_ship = ship;
		gmu.m_shipFx = Child(ship, "Engine FX").AddComponent<ParticleSystem>();
		gmu.m_bgFx = Child(ship, "Background FX").AddComponent<ParticleSystem>();
		gmu.m_worldsVisited = Child(hud, "Worlds Visited").AddComponent<Text>();
		gmu.m_lives = Child(hud, "Lives").AddComponent<Text>();
		gmu.m_coins = Child(hud, "Coins").AddComponent<Text>();
		gmu.m_world = Child(hud, "World").AddComponent<Text>();
		gmu.m_goombasSquished = Child(hud, "Goombas Squished").AddComponent<Text>();
		// Typer objects start with alpha 0, so Hud reports them as hidden until a script shows
		// them.
		gmu.m_approachMsg = Typer(hud, "Approach Message");
		gmu.m_textbox = Typer(hud, "Text Box");

		GameObject radar = Child(hud, "Radar");
		radar.AddComponent<CanvasGroup>();
		GameObject blip = new GameObject("Blip");
		blip.AddComponent<MeshRenderer>();
		radar.AddComponent<Radar>().m_blipPrefab = Engine.MakePrefab(blip);
		// Fetches the Radar added on the line above.
		gmu.m_radar = radar.GetComponent<Radar>();

		gmu.m_titleScreen = Child(hud, "Title Screen").AddComponent<CanvasGroup>();
		gmu.m_logoScreen = Child(hud, "Logo Screen").AddComponent<CanvasGroup>();
		// A plain GameObject; Hud reads its activeSelf to tell whether it is shown.
		gmu.m_deathScreen = Child(hud, "Death Screen");
		gmu.m_deathScreenLives = Child(gmu.m_deathScreen, "Lives").AddComponent<Text>();
		gmu.m_deathScreenWorld = Child(gmu.m_deathScreen, "World").AddComponent<Text>();
		gmu.m_gameOverScreen = Child(hud, "Game Over Screen");
		// Awake and OnEnable run only here, after every field above is set.
		Engine.StartScene();
		return gmu;
	}

	/// <summary>GameManagerWorld's own test scene: the camera and the world manager, no universe.</summary>
	public static GameManagerWorld BuildWorld(bool play, bool canDie, bool cycle, bool forceBG, int seed, int area)
	{
		Engine.Reset();
		BuildCamera();
		GameManagerWorld gm = BuildWorldManager();
		// The Standalone fields are set before StartScene, so they are in place when Awake runs.
		// Seed and area come from Program as -1 when their options are missing.
		gm.StandaloneMode = true;
		gm.StandalonePlay = play;
		gm.StandaloneCanDie = canDie;
		gm.StandaloneCycleWorlds = cycle;
		gm.StandaloneForceBGTiles = forceBG;
		gm.StandaloneSeed = seed;
		gm.StandaloneAreaType = area;
		Engine.StartScene();
		return gm;
	}

	/// <summary>
	/// In the stub engine, the first active Camera built is Camera.main.
	/// </summary>
	static GameObject BuildCamera()
	{
		GameObject camera = new GameObject("Main Camera");
		camera.AddComponent<Camera>();
		camera.AddComponent<AudioSource>();
		camera.AddComponent<MotionBlur>();
		return camera;
	}

	static GameManagerWorld BuildWorldManager()
	{
		GameObject go = new GameObject("GameManagerWorld");
		SoundManager sm = go.AddComponent<SoundManager>();
		// Every public AudioClip field gets a placeholder named after the field, so a played sound
		// prints that field's name.
		foreach (var field in typeof(SoundManager).GetFields())
		{
			if (field.FieldType == typeof(AudioClip))
			{
				field.SetValue(sm, new AudioClip(field.Name));
			}
		}

		GameManagerWorld gm = go.AddComponent<GameManagerWorld>();
		// A root with one animated sprite child.
		gm.playerPrefab = Sprites("Mario", 1, true);
		gm.goombaPrefab = Goomba();
		gm.mushroomPrefab = Sprites("1-up", 1, true);
		gm.coinPrefab = Sprites("Coin", 1, true);
		// Toad's one sprite child has no Animator.
		gm.toadyPrefab = Sprites("Toad", 1, false);

		GameObject planetMesh = new GameObject("PlanetMesh");
		planetMesh.AddComponent<MeshFilter>();
		planetMesh.AddComponent<MeshRenderer>();
		gm.planetMeshPrefab = Engine.MakePrefab(planetMesh.AddComponent<PlanetMesh>());

		// A unit square centred on the origin, shared by all six tile prefabs. The triangles are
		// 0,2,1 and 2,3,1.
		Mesh quad = new Mesh();
		quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
		quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
		gm.Tiles = new Transform[6];
		for (int i = 0; i < gm.Tiles.Length; i++)
		{
			GameObject tile = new GameObject("Tile " + i);
			tile.AddComponent<MeshFilter>().sharedMesh = quad;
			// Each tile gets its own material, named after its index.
			tile.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "Tile " + i };
			tile.AddComponent<Tile>();
			gm.Tiles[i] = Engine.MakePrefab(tile.transform);
		}

		// Thirty plain background pieces, each a prefab with only a MeshRenderer.
		gm.BgPartPrefabs = new Transform[30];
		for (int i = 0; i < gm.BgPartPrefabs.Length; i++)
		{
			GameObject piece = new GameObject("BG " + i);
			piece.AddComponent<MeshRenderer>();
			gm.BgPartPrefabs[i] = Engine.MakePrefab(piece.transform);
		}

		gm.tileCollider = Collider<TileIndex>("Tile Collider", "World");
		gm.goombaCollider = Collider<EntityRef>("Goomba Collider", "GoombaWorld");
		gm.entityCollider = Collider<EntityRef>("Player Collider", "Default");
		// The scene's entity boxes are 0.9 high: at the default of 1 a landed box touches the tile's
		// top, so a walk off a ledge meets the ledge at distance 0 and is put back every frame.
		gm.goombaCollider.size = new Vector2(1, 0.9f);
		gm.entityCollider.size = new Vector2(1, 0.9f);
		return gm;
	}

	/// <summary>
	/// An object on the named layer with a marker component T, returned as its BoxCollider2D
	/// prefab. In the stub LayerMask, "World" is layer 8, "GoombaWorld" is 9, and an unknown name
	/// gives -1.
	/// </summary>
	static BoxCollider2D Collider<T>(string name, string layer) where T : Component, new()
	{
		GameObject go = new GameObject(name);
		go.layer = LayerMask.NameToLayer(layer);
		go.AddComponent<T>();
		return Engine.MakePrefab(go.AddComponent<BoxCollider2D>());
	}

	// A root with sprite children; the first child animates when animated is set.
	static Transform Sprites(string name, int children, bool animated)
	{
		GameObject root = new GameObject(name);
		// Children are named after the root plus an index, such as "Coin 0".
		for (int i = 0; i < children; i++)
		{
			GameObject child = Child(root, name + " " + i);
			if (animated && i == 0)
			{
				child.AddComponent<Animator>();
			}
			child.AddComponent<SpriteRenderer>();
		}
		return Engine.MakePrefab(root.transform);
	}

	// Child 0 the body, child 1 the animated sprite, children 2 to 16 the decorations.
	static Transform Goomba()
	{
		GameObject root = new GameObject("Goomba");
		Child(root, "Body").AddComponent<SpriteRenderer>();
		GameObject anim = Child(root, "Anim");
		anim.AddComponent<Animator>();
		anim.AddComponent<SpriteRenderer>();
		// Fifteen decorations, "Decoration 1" to "Decoration 15", at child indices 2 to 16.
		for (int i = 2; i <= 16; i++)
		{
			Child(root, "Decoration " + (i - 1)).AddComponent<SpriteRenderer>();
		}
		return Engine.MakePrefab(root.transform);
	}

	static TextTyper Typer(GameObject hud, string name)
	{
		GameObject go = Child(hud, name);
		go.AddComponent<Text>();
		// Alpha 0 hides the text until its TextTyper is made visible.
		go.AddComponent<CanvasGroup>().alpha = 0;
		return go.AddComponent<TextTyper>();
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent.transform;
		return go;
	}

	/// <summary>The HUD texts and screens as lines, name first, for the start's output.</summary>
	public static List<string> Hud(GameManagerUniverse gmu)
	{
		// The order is fixed, because Program.Report compares lines by position.
		List<string> lines = new List<string>();
		lines.Add("title: " + Shown(gmu.m_titleScreen));
		lines.Add("logo: " + Shown(gmu.m_logoScreen));
		lines.Add("worlds visited: " + gmu.m_worldsVisited.text);
		lines.Add("lives: " + gmu.m_lives.text);
		lines.Add("coins: " + gmu.m_coins.text);
		lines.Add("world: " + gmu.m_world.text);
		lines.Add("goombas squished: " + gmu.m_goombasSquished.text);
		// When the death screen is active, its lives and world texts are shown as "lives / world".
		lines.Add("death screen: " + (gmu.m_deathScreen.activeSelf ? gmu.m_deathScreenLives.text + " / " + gmu.m_deathScreenWorld.text : "hidden"));
		lines.Add("game over: " + (gmu.m_gameOverScreen.activeSelf ? "shown" : "hidden"));
		lines.Add("approach message: " + Typed(gmu.m_approachMsg));
		lines.Add("text box: " + Typed(gmu.m_textbox));
		return lines;
	}

	static string Shown(CanvasGroup group)
	{
		// A group counts as shown only when its object is active and its alpha is above 0.
		return group.gameObject.activeSelf && group.alpha > 0 ? "shown" : "hidden";
	}

	static string Typed(TextTyper typer)
	{
		// Newlines become " / " so each entry stays on one output line.
		return typer.GetComponent<CanvasGroup>().alpha > 0 ? typer.GetComponent<Text>().text.Replace("\n", " / ") : "hidden";
	}
}
