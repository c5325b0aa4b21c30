// The stand-in for the Unity engine: the object model (Object, GameObject, components, the
// transform hierarchy), Instantiate and Destroy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Object
	{
		string m_name = "";
		internal bool m_destroyed;

		public virtual string name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.m_destroyed; }

		// A destroyed Object compares equal to null.
		public static bool operator ==(Object a, Object b)
		{
			if (!Alive(a) || !Alive(b))
			{
				return !Alive(a) && !Alive(b);
			}
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return Alive(o); }
		/// <summary>
		/// Unity's Equals goes through the same null-aware comparison as ==, so a destroyed object
		/// equals null there. This stub compares references only.
		/// </summary>
		public override bool Equals(object other) { return ReferenceEquals(this, other); }
		public override int GetHashCode() { return base.GetHashCode(); }
		/// <summary>
		/// Unity prints the name followed by the type in brackets. This stub returns the name
		/// alone.
		/// </summary>
		public override string ToString() { return name; }

		internal Object ShallowCopy() { return (Object)MemberwiseClone(); }

		public static T Instantiate<T>(T original) where T : Object
		{
			return Clone(original, null);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			return Clone(original, (position, rotation));
		}

		static T Clone<T>(T original, (Vector3 position, Quaternion rotation)? at) where T : Object
		{
			GameObject source = original as GameObject ?? (original as Component).gameObject;
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject copy = source.CloneHierarchy(map);
			foreach (Object clone in map.Values)
			{
				if (clone is Component c)
				{
					Engine.Remap(c, map);
				}
			}
			if (at.HasValue)
			{
				copy.transform.position = at.Value.position;
				copy.transform.rotation = at.Value.rotation;
			}
			copy.Register();
			return (T)map[original];
		}

		public static void Destroy(Object obj)
		{
			// Unity destroys the object after the current frame's update. This stub destroys it at
			// once, so it is already gone by the next line.
			DestroyImmediate(obj);
		}

		public static void DestroyImmediate(Object obj)
		{
			if (!obj)
			{
				return;
			}
			if (obj is GameObject go)
			{
				go.transform.parent = null;
				go.MarkDestroyed();
			}
			else if (obj is Component c)
			{
				c.m_destroyed = true;
				c.gameObject.m_components.Remove(c);
			}
			else
			{
				obj.m_destroyed = true;
			}
		}

		public static T FindObjectOfType<T>() where T : Object
		{
			foreach (GameObject go in Engine.Objects)
			{
				if (go && go.activeInHierarchy)
				{
					foreach (Component c in go.m_components)
					{
						if (c is T t)
						{
							return t;
						}
					}
				}
			}
			return null;
		}
	}

	public sealed class GameObject : Object
	{
		internal List<Component> m_components = new List<Component>();
		bool m_active = true;
		internal bool m_inScene;

		public int layer;
		public bool isStatic;

		/// <summary>
		/// Unity names such an object New Game Object. In this stub the name stays empty.
		/// </summary>
		public GameObject()
		{
			AddComponent<Transform>();
			Register();
		}

		public GameObject(string name) : this()
		{
			this.name = name;
		}

		// A copy for Instantiate: its components come from the original, and it joins the scene
		// once the whole copy is made.
		GameObject(bool copy)
		{
		}

		public Transform transform { get { return (Transform)m_components[0]; } }
		public bool activeSelf { get { return m_active; } }

		public bool activeInHierarchy
		{
			get
			{
				for (Transform t = transform; t != null; t = t.parent)
				{
					if (!t.gameObject.m_active)
					{
						return false;
					}
				}
				return m_inScene;
			}
		}

		public void SetActive(bool value)
		{
			m_active = value;
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T c = new T();
			c.m_gameObject = this;
			m_components.Add(c);
			if (m_inScene)
			{
				Engine.Add(c);
			}
			return c;
		}

		public T GetComponent<T>() where T : class
		{
			foreach (Component c in m_components)
			{
				if (c is T t)
				{
					return t;
				}
			}
			return null;
		}

		public static GameObject Find(string name)
		{
			foreach (GameObject go in Engine.Objects)
			{
				// Unity also accepts a path with slashes to reach a child. This stub matches the
				// whole name only.
				if (go && go.activeInHierarchy && go.name == name)
				{
					return go;
				}
			}
			return null;
		}

		internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
		{
			GameObject copy = new GameObject(false);
			// Unity gives the root clone the original name plus a (Clone) suffix. This stub copies
			// the name unchanged.
			copy.name = name;
			copy.layer = layer;
			copy.isStatic = isStatic;
			copy.m_active = m_active;
			map[this] = copy;
			foreach (Component c in m_components)
			{
				Component cc = (Component)c.ShallowCopy();
				cc.m_gameObject = copy;
				cc.OnCloned();
				copy.m_components.Add(cc);
				map[c] = cc;
			}
			foreach (Transform child in transform.m_children)
			{
				child.gameObject.CloneHierarchy(map).transform.SetParentLocal(copy.transform);
			}
			return copy;
		}

		/// <summary>Puts this object, its children and their components into the running scene.</summary>
		internal void Register()
		{
			m_inScene = true;
			Engine.Objects.Add(this);
			foreach (Component c in m_components.ToArray())
			{
				Engine.Add(c);
			}
			foreach (Transform child in transform.m_children.ToArray())
			{
				child.gameObject.Register();
			}
		}

		/// <summary>Takes this object and its children out of the scene: an asset, such as a prefab.</summary>
		internal void Unregister()
		{
			m_inScene = false;
			Engine.Objects.Remove(this);
			foreach (Component c in m_components)
			{
				Engine.Remove(c);
			}
			foreach (Transform child in transform.m_children)
			{
				child.gameObject.Unregister();
			}
		}

		internal void MarkDestroyed()
		{
			m_destroyed = true;
			foreach (Component c in m_components)
			{
				c.m_destroyed = true;
			}
			foreach (Transform child in transform.m_children)
			{
				child.gameObject.MarkDestroyed();
			}
		}
	}

	public class Component : Object
	{
		internal GameObject m_gameObject;

		public GameObject gameObject { get { return m_gameObject; } }
		public Transform transform { get { return m_gameObject.transform; } }

		public override string name
		{
			get { return m_gameObject.name; }
			set { m_gameObject.name = value; }
		}

		public T GetComponent<T>() where T : class
		{
			return m_gameObject.GetComponent<T>();
		}

		/// <summary>Called on a fresh copy made by Instantiate.</summary>
		internal virtual void OnCloned()
		{
		}
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class Coroutine
	{
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool m_awake;
		internal bool m_started;
		internal Action<MonoBehaviour>[] m_messages;

		public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
		{
			Engine.StartCoroutine(this, routine);
			return new Coroutine();
		}
	}

	public class HeaderAttribute : Attribute
	{
		/// <summary>
		/// This stub drops the header text. Unity keeps it in a public header field.
		/// </summary>
		public HeaderAttribute(string header)
		{
		}
	}

	public class Transform : Component
	{
		Vector3 m_localPosition = Vector3.zero;
		Quaternion m_localRotation = Quaternion.identity;
		Vector3 m_localScale = Vector3.one;
		Transform m_parent;
		internal List<Transform> m_children = new List<Transform>();

		// World values, worked out again after this transform or a parent changes.
		bool m_dirty = true;
		Vector3 m_position;
		Quaternion m_rotation;
		Vector3 m_lossyScale;

		internal override void OnCloned()
		{
			m_children = new List<Transform>();
			m_parent = null;
			m_dirty = true;
		}

		void MarkDirty()
		{
			if (m_dirty)
			{
				return;
			}
			m_dirty = true;
			foreach (Transform child in m_children)
			{
				child.MarkDirty();
			}
		}

		void Refresh()
		{
			if (!m_dirty)
			{
				return;
			}
			if (m_parent == null)
			{
				m_position = m_localPosition;
				m_rotation = m_localRotation;
				m_lossyScale = m_localScale;
			}
			else
			{
				m_position = m_parent.position + m_parent.rotation * Vector3.Scale(m_parent.lossyScale, m_localPosition);
				m_rotation = m_parent.rotation * m_localRotation;
				m_lossyScale = Vector3.Scale(m_parent.lossyScale, m_localScale);
			}
			m_dirty = false;
		}

		public Vector3 localPosition
		{
			get { return m_localPosition; }
			set
			{
				m_localPosition = value;
				MarkDirty();
			}
		}

		public Quaternion localRotation
		{
			get { return m_localRotation; }
			set
			{
				m_localRotation = value;
				MarkDirty();
			}
		}

		public Vector3 localScale
		{
			get { return m_localScale; }
			set
			{
				m_localScale = value;
				MarkDirty();
			}
		}

		public Vector3 lossyScale
		{
			get
			{
				Refresh();
				return m_lossyScale;
			}
		}

		public Vector3 position
		{
			get
			{
				Refresh();
				return m_position;
			}
			set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get
			{
				Refresh();
				return m_rotation;
			}
			set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
		}

		public Vector3 up { get { return rotation * Vector3.up; } }

		Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 local = Quaternion.Inverse(rotation) * (p - position);
			Vector3 s = lossyScale;
			return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
		}

		/// <summary>Setting parent keeps the world position, rotation and scale.</summary>
		public Transform parent
		{
			get { return m_parent; }
			set
			{
				Vector3 p = position;
				Quaternion r = rotation;
				Vector3 s = lossyScale;
				SetParentLocal(value);
				position = p;
				rotation = r;
				Vector3 ps = value == null ? Vector3.one : value.lossyScale;
				localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
			}
		}

		internal void SetParentLocal(Transform value)
		{
			if (m_parent != null)
			{
				m_parent.m_children.Remove(this);
			}
			m_parent = value;
			if (value != null)
			{
				value.m_children.Add(this);
			}
			m_dirty = false;
			MarkDirty();
		}

		public int childCount { get { return m_children.Count; } }

		public Transform GetChild(int index)
		{
			return m_children[index];
		}

		public void Rotate(float x, float y, float z)
		{
			localRotation = localRotation * Quaternion.Euler(x, y, z);
		}
	}
}
