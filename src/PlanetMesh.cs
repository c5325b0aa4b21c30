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
		List<Vector3> vertices = new List<Vector3>();
		List<int> triangles = new List<int>();

		// determine rotation
		Quaternion rotator = Quaternion.Euler(0, 0, -deltaAngle);

		// add initial triangle
		vertices.Add(new Vector3(0, 0, 0));
		// The rim sits half a unit inside radius.
		vertices.Add(new Vector3(0, radius - 0.5f, 0));
		vertices.Add(rotator * vertices[1]);

		triangles.Add(0);
		triangles.Add(1);
		triangles.Add(2);

		// add the others
		for (int i = 0; i < tempSegs - 1; ++i)
		{
			triangles.Add(0);
			// Fan triangle from centre to the last rim vertex and the one about to be added; the
			// final rim vertex lands on vertex 1's position but is a separate copy.
			triangles.Add(vertices.Count - 1);
			triangles.Add(vertices.Count);
			vertices.Add(rotator * vertices[vertices.Count - 1]);
		}

		// add mesh info
		Mesh m = new Mesh();
		m.vertices = vertices.ToArray();
		m.triangles = triangles.ToArray();
		m.RecalculateBounds();
		m.RecalculateNormals();

		// add color
		GetComponent<MeshFilter>().mesh = m;
		GetComponent<MeshRenderer>().material.color = color;
	}
}
