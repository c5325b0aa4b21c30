// The stand-in for the Unity engine: the player's frame loop (the scene's messages and
// coroutines), Time, Input, Screen, Application, Debug, PlayerPrefs and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// What the Unity player does with a scene: it starts the scene's objects, then runs frames of
	/// 0.02 s: FixedUpdate for every behaviour, then Update, then one step of each coroutine.
	/// </summary>
	public static class Engine
	{
		internal static List<GameObject> Objects = new List<GameObject>();
		internal static List<Camera> Cameras = new List<Camera>();
		internal static List<BoxCollider2D> Colliders = new List<BoxCollider2D>();
		static List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
		static List<(MonoBehaviour owner, IEnumerator routine)> s_coroutines = new List<(MonoBehaviour, IEnumerator)>();
		static Dictionary<Type, Action<MonoBehaviour>[]> s_messages = new Dictionary<Type, Action<MonoBehaviour>[]>();
		static Dictionary<Type, FieldInfo[]> s_references = new Dictionary<Type, FieldInfo[]>();
		static bool s_running;

		/// <summary>Set by Application.Quit.</summary>
		public static bool QuitRequested { get; internal set; }

		public static int FrameCount { get; private set; }

		/// <summary>Empties the scene and puts time, input and Random back to their first state.</summary>
		public static void Reset()
		{
			Objects.Clear();
			Cameras.Clear();
			Colliders.Clear();
			s_behaviours.Clear();
			s_coroutines.Clear();
			s_running = false;
			QuitRequested = false;
			FrameCount = 0;
			Time.time = 0;
			Input.Clear();
			Random.InitState(0);
		}

		/// <summary>Takes a built object out of the scene, to serve as a prefab for Instantiate.</summary>
		public static T MakePrefab<T>(T original) where T : Object
		{
			(original as GameObject ?? (original as Component).gameObject).Unregister();
			return original;
		}

		/// <summary>Awake, then OnEnable, for every behaviour of the scene built so far.</summary>
		public static void StartScene()
		{
			s_running = true;
			foreach (MonoBehaviour b in s_behaviours.ToArray())
			{
				Wake(b);
			}
		}

		public static void RunFrame()
		{
			FrameCount++;
			Time.time += Time.deltaTime;
			Objects.RemoveAll(o => o.m_destroyed);
			s_behaviours.RemoveAll(b => b.m_destroyed);
			Colliders.RemoveAll(c => c.m_destroyed);

			MonoBehaviour[] frame = s_behaviours.ToArray();
			foreach (MonoBehaviour b in frame)
			{
				Send(b, Start);
			}
			foreach (MonoBehaviour b in frame)
			{
				Send(b, FixedUpdate);
			}
			foreach (MonoBehaviour b in frame)
			{
				Send(b, Update);
			}
			foreach (var c in s_coroutines.ToArray())
			{
				if (!c.owner || !c.owner.gameObject.activeInHierarchy || !c.routine.MoveNext())
				{
					s_coroutines.Remove(c);
				}
			}
		}

		static void Send(MonoBehaviour b, int message)
		{
			if ((b.m_started && b.m_messages[message] == null) || b.m_destroyed || !b.enabled || !b.gameObject.activeInHierarchy)
			{
				return;
			}
			if (!b.m_started)
			{
				b.m_started = true;
				b.m_messages[Start]?.Invoke(b);
			}
			else if (message != Start)
			{
				b.m_messages[message]?.Invoke(b);
			}
		}

		static void Wake(MonoBehaviour b)
		{
			if (b.m_awake)
			{
				return;
			}
			b.m_awake = true;
			b.m_messages[Awake]?.Invoke(b);
			if (b.enabled && b.gameObject.activeInHierarchy)
			{
				b.m_messages[OnEnable]?.Invoke(b);
			}
		}

		const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4;
		static readonly string[] s_messageNames = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update" };

		/// <summary>The messages a type has, found by name, private or public, once per type.</summary>
		static Action<MonoBehaviour>[] Messages(Type type)
		{
			if (!s_messages.TryGetValue(type, out var messages))
			{
				messages = new Action<MonoBehaviour>[s_messageNames.Length];
				for (int i = 0; i < messages.Length; i++)
				{
					for (Type t = type; t != typeof(MonoBehaviour); t = t.BaseType)
					{
						MethodInfo m = t.GetMethod(s_messageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
						if (m != null)
						{
							var p = Expression.Parameter(typeof(MonoBehaviour));
							Expression call = Expression.Call(Expression.Convert(p, t), m);
							messages[i] = Expression.Lambda<Action<MonoBehaviour>>(call, p).Compile();
							break;
						}
					}
				}
				s_messages[type] = messages;
			}
			return messages;
		}

		internal static void Add(Component c)
		{
			if (c is BoxCollider2D box)
			{
				Colliders.Add(box);
			}
			if (c is MonoBehaviour b)
			{
				b.m_messages = Messages(b.GetType());
				s_behaviours.Add(b);
				if (s_running)
				{
					Wake(b);
				}
			}
		}

		internal static void Remove(Component c)
		{
			if (c is BoxCollider2D box)
			{
				Colliders.Remove(box);
			}
			if (c is MonoBehaviour b)
			{
				s_behaviours.Remove(b);
			}
		}

		internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			if (routine.MoveNext())
			{
				s_coroutines.Add((owner, routine));
			}
		}

		/// <summary>Points a copy's references to objects inside the copied hierarchy at their copies.</summary>
		internal static void Remap(Component c, Dictionary<Object, Object> map)
		{
			Type type = c.GetType();
			if (type.Assembly == typeof(Object).Assembly)
			{
				return;
			}
			if (!s_references.TryGetValue(type, out FieldInfo[] fields))
			{
				List<FieldInfo> found = new List<FieldInfo>();
				for (Type t = type; t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
				{
					foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						if (typeof(Object).IsAssignableFrom(f.FieldType))
						{
							found.Add(f);
						}
					}
				}
				fields = s_references[type] = found.ToArray();
			}
			foreach (FieldInfo f in fields)
			{
				if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object copy))
				{
					f.SetValue(c, copy);
				}
			}
		}
	}

	public static class Time
	{
		public static float deltaTime { get { return 0.02f; } }
		public static float fixedDeltaTime { get { return 0.02f; } }
		public static float time { get; internal set; }
	}

	public static class Input
	{
		static Dictionary<string, float> s_axes = new Dictionary<string, float>();
		static HashSet<string> s_keys = new HashSet<string>();

		/// <summary>Set by the start for the frames that follow.</summary>
		public static void SetAxis(string axisName, float value)
		{
			s_axes[axisName] = value;
		}

		/// <summary>Set by the start for the frames that follow.</summary>
		public static void SetKey(string name, bool down)
		{
			if (down)
			{
				s_keys.Add(name);
			}
			else
			{
				s_keys.Remove(name);
			}
		}

		internal static void Clear()
		{
			s_axes.Clear();
			s_keys.Clear();
		}

		public static float GetAxis(string axisName)
		{
			return s_axes.TryGetValue(axisName, out float v) ? v : 0;
		}

		public static bool GetKey(string name)
		{
			return s_keys.Contains(name);
		}
	}

	public static class Screen
	{
		public static int width { get { return 1280; } }
		public static int height { get { return 720; } }
	}

	public static class Application
	{
		public static void Quit()
		{
			Engine.QuitRequested = true;
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogError(object message)
		{
			Console.WriteLine("error: " + message);
		}
	}

	/// <summary>Keeps its values in a file, so they survive between runs.</summary>
	public static class PlayerPrefs
	{
		/// <summary>The file; tests point it at one of their own.</summary>
		public static string FilePath = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");

		static Dictionary<string, int> Load()
		{
			Dictionary<string, int> values = new Dictionary<string, int>();
			if (File.Exists(FilePath))
			{
				foreach (string line in File.ReadAllLines(FilePath))
				{
					int eq = line.LastIndexOf('=');
					if (eq > 0 && int.TryParse(line.Substring(eq + 1), out int v))
					{
						values[line.Substring(0, eq)] = v;
					}
				}
			}
			return values;
		}

		public static int GetInt(string key, int defaultValue = 0)
		{
			return Load().TryGetValue(key, out int v) ? v : defaultValue;
		}

		public static void SetInt(string key, int value)
		{
			Dictionary<string, int> values = Load();
			values[key] = value;
			List<string> lines = new List<string>();
			foreach (var kv in values)
			{
				lines.Add(kv.Key + "=" + kv.Value);
			}
			File.WriteAllLines(FilePath, lines);
		}

		public static void DeleteAll()
		{
			File.Delete(FilePath);
		}
	}

	public static class Resources
	{
		/// <summary>Resources/name.png beside the program as a Texture2D, or null.</summary>
		public static Object Load(string path)
		{
			string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
			if (!File.Exists(file))
			{
				return null;
			}
			using (FileStream stream = File.OpenRead(file))
			{
				BigGustave.Png png = BigGustave.Png.Open(stream);
				Color32[] pixels = new Color32[png.Width * png.Height];
				for (int y = 0; y < png.Height; y++)
				{
					for (int x = 0; x < png.Width; x++)
					{
						BigGustave.Pixel p = png.GetPixel(x, png.Height - 1 - y);
						pixels[y * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
					}
				}
				return new Texture2D(png.Width, png.Height, pixels) { name = path };
			}
		}
	}

	public struct LayerMask
	{
		// The project's layers: Unity's built-in ones and the two the scene uses.
		static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "World", "GoombaWorld" };

		public static int NameToLayer(string layerName)
		{
			return Array.IndexOf(s_layers, layerName);
		}

		public static int GetMask(params string[] layerNames)
		{
			int mask = 0;
			foreach (string n in layerNames)
			{
				int layer = NameToLayer(n);
				if (layer >= 0)
				{
					mask |= 1 << layer;
				}
			}
			return mask;
		}
	}
}
