using UnityEngine;
using System.Collections.Generic;

public class PlanetMesh : MonoBehaviour
{

	// Use this for initialization
	void Start()
	{
	}

	// Update is called once per frame
	void Update()
	{
	}

	// should only be called from parent planet, used to create mesh
	public void Create(float radius, int numSegs, Color color)
	{
		// One more segment than asked for; with numSegs 7 this gives 8 wedges of 45 degrees.
		int tempSegs = numSegs + 1;
		float deltaAngle = 360.0f / tempSegs;
		List<Vector3> m_vertices = new List<Vector3>();
		List<int> m_triangles = new List<int>();

		// determine rotation
		Quaternion rotator = Quaternion.Euler(0, 0, -deltaAngle);

		// add initial triangle
		m_vertices.Add(new Vector3(0, 0, 0));
		// The rim sits half a unit inside radius.
		m_vertices.Add(new Vector3(0, radius - 0.5f, 0));
		m_vertices.Add(rotator * m_vertices[1]);

		m_triangles.Add(0);
		m_triangles.Add(1);
		m_triangles.Add(2);

		// add the others
		for (int i = 0; i < tempSegs - 1; ++i)
		{
			m_triangles.Add(0);
			// Fan triangle from centre to the last rim vertex and the one about to be added; the
			// final rim vertex lands on vertex 1's position but is a separate copy.
			m_triangles.Add(m_vertices.Count - 1);
			m_triangles.Add(m_vertices.Count);
			m_vertices.Add(rotator * m_vertices[m_vertices.Count - 1]);
		}

		// add mesh info
		Mesh m = new Mesh();
		m.vertices = m_vertices.ToArray();
		m.triangles = m_triangles.ToArray();
		m.RecalculateBounds();
		m.RecalculateNormals();

		// add color
		GetComponent<MeshFilter>().mesh = m;
		GetComponent<MeshRenderer>().material.color = color;
	}
}
