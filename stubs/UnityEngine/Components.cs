// The stand-in for the Unity engine: cameras, renderers, meshes, materials, textures, audio,
// particles and animators. Nothing is drawn or played: they hold their state, and audio writes a
// line to the console.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Camera : Behaviour
	{
		public Camera()
		{
			Engine.Cameras.Add(this);
		}

		/// <summary>The scene's camera.</summary>
		public static Camera main
		{
			// Returns the first camera whose object is active, with no tag check. Unity's
			// Camera.main returns the first enabled camera tagged "MainCamera".
			get
			{
				foreach (Camera c in Engine.Cameras)
				{
					if (c && c.gameObject.activeInHierarchy)
					{
						return c;
					}
				}
				return null;
			}
		}

		public float fieldOfView = 60;

		public int pixelWidth { get { return Screen.width; } }
		public int pixelHeight { get { return Screen.height; } }

		/// <summary>A screen point at the given depth in front of the camera, in world space.</summary>
		public Vector3 ScreenToWorldPoint(Vector3 p)
		{
			float halfHeight = p.z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			float halfWidth = halfHeight * pixelWidth / pixelHeight;
			Vector3 local = new Vector3((p.x / pixelWidth * 2 - 1) * halfWidth, (p.y / pixelHeight * 2 - 1) * halfHeight, p.z);
			return transform.position + transform.rotation * local;
		}
	}

	public class Renderer : Component
	{
		Material m_sharedMaterial = new Material();
		Material m_material;

		public bool enabled = true;

		internal override void OnCloned()
		{
			m_sharedMaterial = m_material ?? m_sharedMaterial;
			m_material = null;
		}

		/// <summary>This renderer's own copy of the shared material, made on first use.</summary>
		public Material material
		{
			get { return m_material ?? (m_material = new Material(m_sharedMaterial)); }
			set { m_material = value; }
		}

		public Material sharedMaterial
		{
			get { return m_sharedMaterial; }
			set { m_sharedMaterial = value; }
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SpriteRenderer : Renderer
	{
		public bool flipX;
	}

	public class MeshFilter : Component
	{
		Mesh m_sharedMesh;
		Mesh m_mesh;

		internal override void OnCloned()
		{
			m_sharedMesh = m_mesh ?? m_sharedMesh;
			m_mesh = null;
		}

		/// <summary>This filter's own copy of the shared mesh, made on first use.</summary>
		public Mesh mesh
		{
			get { return m_mesh ?? (m_mesh = m_sharedMesh == null ? new Mesh() : new Mesh(m_sharedMesh)); }
			set { m_mesh = value; }
		}

		public Mesh sharedMesh
		{
			get { return m_sharedMesh; }
			set { m_sharedMesh = value; }
		}
	}

	public class Mesh : Object
	{
		Vector3[] m_vertices = new Vector3[0];

		public Mesh()
		{
		}

		internal Mesh(Mesh source)
		{
			name = source.name;
			m_vertices = source.vertices;
			triangles = (int[])source.triangles.Clone();
		}

		public Vector3[] vertices
		{
			get { return (Vector3[])m_vertices.Clone(); }
			set { m_vertices = (Vector3[])value.Clone(); }
		}

		public int[] triangles = new int[0];

		/// <summary>
		/// Empty in this stub, where Unity recomputes the mesh's bounds from its vertices.
		/// </summary>
		public void RecalculateBounds()
		{
		}

		/// <summary>
		/// Empty in this stub, where Unity recomputes the normals from the triangles.
		/// </summary>
		public void RecalculateNormals()
		{
		}
	}

	public class Material : Object
	{
		Dictionary<string, object> m_values = new Dictionary<string, object>();

		public Material()
		{
		}

		public Material(Material source)
		{
			name = source.name;
			m_values = new Dictionary<string, object>(source.m_values);
		}

		public Color color
		{
			get { return m_values.TryGetValue("_Color", out object c) ? (Color)c : Color.white; }
			set { m_values["_Color"] = value; }
		}

		public void SetColor(string name, Color value) { m_values[name] = value; }
		public void SetFloat(string name, float value) { m_values[name] = value; }
		public void SetVector(string name, Vector4 value) { m_values[name] = value; }
		public void SetTexture(string name, Texture2D value) { m_values[name] = value; }
		public void SetTextureOffset(string name, Vector2 value) { m_values[name + "_Offset"] = value; }
		public void SetTextureScale(string name, Vector2 value) { m_values[name + "_Scale"] = value; }
	}

	public class Texture2D : Object
	{
		Color32[] m_pixels;

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
			m_pixels = new Color32[width * height];
		}

		internal Texture2D(int width, int height, Color32[] pixels)
		{
			this.width = width;
			this.height = height;
			m_pixels = pixels;
		}

		public int width { get; }
		public int height { get; }

		/// <summary>Rows bottom-up: element 0 is the image's bottom-left pixel.</summary>
		public Color32[] GetPixels32()
		{
			return (Color32[])m_pixels.Clone();
		}
	}

	public class AudioClip : Object
	{
		public AudioClip(string name)
		{
			this.name = name;
		}
	}

	/// <summary>The speakers' stand-in: it writes what it plays to the console.</summary>
	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public bool loop;
		public float pitch = 1;

		public bool isPlaying { get; private set; }

		/// <summary>
		/// Writes the clip's name to the console instead of playing audio, as Unity would.
		/// </summary>
		public void Play()
		{
			isPlaying = clip != null;
			Console.WriteLine("music: " + (clip != null ? clip.name : "none"));
		}

		public void Stop()
		{
			if (isPlaying)
			{
				isPlaying = false;
				Console.WriteLine("music: stop");
			}
		}

		public void PlayOneShot(AudioClip clip)
		{
			Console.WriteLine("sound: " + clip.name);
		}
	}

	public class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }
		public float emissionRate { get; set; }

		public void Play()
		{
			isPlaying = true;
		}

		public void Stop()
		{
			isPlaying = false;
		}
	}

	public class Animator : Behaviour
	{
		HashSet<string> m_triggers = new HashSet<string>();
		Dictionary<string, float> m_floats = new Dictionary<string, float>();

		internal override void OnCloned()
		{
			m_triggers = new HashSet<string>(m_triggers);
			m_floats = new Dictionary<string, float>(m_floats);
		}

		public void SetTrigger(string name) { m_triggers.Add(name); }
		public void ResetTrigger(string name) { m_triggers.Remove(name); }
		public void SetFloat(string name, float value) { m_floats[name] = value; }
	}

	public class AnimationCurve
	{
		float m_time0, m_value0, m_time1, m_value1;

		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			return new AnimationCurve { m_time0 = timeStart, m_value0 = valueStart, m_time1 = timeEnd, m_value1 = valueEnd };
		}

		public float Evaluate(float time)
		{
			return Mathf.Lerp(m_value0, m_value1, (time - m_time0) / (m_time1 - m_time0));
		}
	}
}
