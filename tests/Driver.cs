using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the game as the start does: builds its scene, feeds the keys frame by frame and keeps
/// what the game writes. Reads the managers' private state where a test needs it.
/// </summary>
public sealed class Driver : IDisposable
{
	const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
	readonly StringWriter m_log = new StringWriter();
	readonly TextWriter m_console = Console.Out;

	public GameManagerUniverse Universe;
	public GameManagerWorld Manager;

	Driver(bool foundToad)
	{
		Console.SetOut(m_log);
		PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid() + ".txt");
		if (foundToad)
		{
			PlayerPrefs.SetInt("FoundToad", 1);
		}
	}

	/// <summary>The game's scene, waited out to the title screen.</summary>
	public static Driver Title(bool foundToad = false)
	{
		Driver d = new Driver(foundToad);
		d.Universe = SceneBuilder.BuildUniverse();
		d.Manager = UnityEngine.Object.FindObjectOfType<GameManagerWorld>();
		d.Run(200);
		return d;
	}

	/// <summary>A new game, started from the title screen with Fire1.</summary>
	public static Driver Game(bool foundToad = false)
	{
		Driver d = Title(foundToad);
		d.Run(5, "fire1");
		d.Run(15);
		return d;
	}

	public static Driver Standalone(bool play = false, bool canDie = false, bool cycle = false, bool forceBG = false, int seed = 0, int area = -1)
	{
		Driver d = new Driver(false);
		d.Manager = SceneBuilder.BuildWorld(play, canDie, cycle, forceBG, seed, area);
		d.Run(1);
		return d;
	}

	public void Run(int frames, string keys = "")
	{
		Input.SetAxis("Horizontal", keys.Contains("left") ? -1 : keys.Contains("right") ? 1 : 0);
		Input.SetAxis("Fire1", keys.Contains("fire1") ? 1 : 0);
		Input.SetAxis("Fire2", keys.Contains("fire2") ? 1 : 0);
		Input.SetKey("escape", keys.Contains("escape"));
		for (int i = 0; i < frames && !Engine.QuitRequested; i++)
		{
			Engine.RunFrame();
		}
	}

	/// <summary>Runs until the condition holds, at most the frames given.</summary>
	public bool RunUntil(Func<bool> condition, int frames, string keys = "")
	{
		for (int i = 0; i < frames && !condition(); i++)
		{
			Run(1, keys);
		}
		return condition();
	}

	/// <summary>What the game wrote since the last call.</summary>
	public string Log()
	{
		string s = m_log.ToString();
		m_log.GetStringBuilder().Clear();
		return s;
	}

	public static object Get(object o, string name)
	{
		FieldInfo f = o.GetType().GetField(name, Any);
		return f != null ? f.GetValue(o) : o.GetType().GetProperty(name, Any).GetValue(o);
	}

	public static void Set(object o, string name, object value)
	{
		o.GetType().GetField(name, Any).SetValue(o, value);
	}

	public object Call(string method, params object[] args)
	{
		return typeof(GameManagerWorld).GetMethod(method, Any).Invoke(Manager, args);
	}

	public object Player { get { return Get(Manager, "player"); } }
	public Vector2 PlayerAt { get { return (Vector2)Get(Player, "p"); } }
	public string Mode { get { return Get(Manager, "mode").ToString(); } }
	public World Terrain { get { return (World)Get(Manager, "world"); } }
	public IList Entities { get { return (IList)Get(Manager, "goombas"); } }

	public int Count(string type)
	{
		int n = 0;
		foreach (object e in Entities)
		{
			n += Get(e, "type").ToString().StartsWith(type) && !(bool)Get(e, "dead") ? 1 : 0;
		}
		return n;
	}

	/// <summary>The first live entity whose type starts with the name given.</summary>
	public object Find(string type)
	{
		foreach (object e in Entities)
		{
			if (Get(e, "type").ToString().StartsWith(type) && !(bool)Get(e, "dead"))
			{
				return e;
			}
		}
		return null;
	}

	/// <summary>Puts the player at a spot of the planet, at rest.</summary>
	public void Teleport(float x, float y)
	{
		Set(Player, "p", new Vector2(x, y));
		Set(Player, "op", new Vector2(x, y));
		Set(Player, "v", Vector2.zero);
	}

	/// <summary>Takes the goombas off the planet, so that a walk meets none.</summary>
	public void ClearGoombas()
	{
		foreach (object e in Entities)
		{
			if (Get(e, "type").ToString().StartsWith("Goomba"))
			{
				Set(e, "p", new Vector2(0, -100));
			}
		}
		Run(1);
	}

	public static string Typed(TextTyper t) { return t.GetComponent<CanvasGroup>().alpha > 0 ? t.GetComponent<Text>().text : ""; }

	public void Dispose()
	{
		Console.SetOut(m_console);
		File.Delete(PlayerPrefs.FilePath);
	}
}
