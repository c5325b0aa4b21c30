/*
 * Bends a tile mesh onto a ring around a world of the given radius, then can play a short bounce
 * away from the centre. TransformToUniverse must run before TriggerBounce, since it sets origin
 * and upVector, which FixedUpdate reads.
 */
using UnityEngine;

public class Tile : MonoBehaviour
{
	Mesh mesh;
	public bool isBouncing;
	float bounceTimer;
	Vector3 upVector;
	Vector3 origin;
	Vector3[] verts;

	// Use this for initialization
	void Start()
	{
		isBouncing = false;
		bounceTimer = 0.0f;
	}

	// Update is called once per frame
	void FixedUpdate()
	{
		if (isBouncing)
		{
			bounceTimer += Time.fixedDeltaTime;
			const float BOUNCE_DURATION = 0.2f;
			if (bounceTimer > BOUNCE_DURATION)
			{
				bounceTimer = BOUNCE_DURATION;
				isBouncing = false;
			}
			// The value runs from 0 to 1 over 0.2 seconds, so the sine rises to a 0.4 unit peak at
			// 0.1 seconds and falls back; clamping the timer makes the last step land on origin.
			float pos = bounceTimer / BOUNCE_DURATION;
			transform.localPosition = origin + new Vector3(upVector.x, upVector.y, upVector.z) * Mathf.Sin(pos * Mathf.PI) * 0.4f;
		}
	}

	public void TriggerBounce()
	{
		bounceTimer = 0.0f;
		isBouncing = true;
	}

	static Vector2 RotatePoint(Vector2 pointToRotate, Vector2 centerPoint, float angleInRadians)
	{
		float cosTheta = Mathf.Cos(angleInRadians);
		float sinTheta = Mathf.Sin(angleInRadians);
		return new Vector2(
			(
				cosTheta * (pointToRotate.x - centerPoint.x) -
				sinTheta * (pointToRotate.y - centerPoint.y) +
				centerPoint.y
			),
			(
				sinTheta * (pointToRotate.x - centerPoint.x) +
				cosTheta * (pointToRotate.y - centerPoint.y) +
				centerPoint.y
			));
	}

	public void TransformToUniverse(float worldRadius, float cx, float cy, float theta)
	{
		mesh = GetComponent<MeshFilter>().mesh;
		verts = mesh.vertices;
		// Half-width grows with height so the tile's sides follow radial lines: a radius of 10 and
		// a height of 12 give 0.6.
		float halfWidthPerHeight = 0.5f / worldRadius;
		float scale = 1.025f;
		for (int i = 0; i < verts.Length; ++i)
		{
			float height = worldRadius + cy + verts[i].y * transform.localScale.y * scale;
			// Only the sign of x is used, so each vertex is pushed out to the left or right edge.
			float sign = verts[i].x;
			float width = halfWidthPerHeight * height;
			if (sign < 0)
			{
				verts[i] = new Vector3(-width * transform.localScale.x * scale, height, verts[i].z);
			}
			else if (sign >= 0)
			{
				verts[i] = new Vector3(width * transform.localScale.x * scale, height, verts[i].z);
			}

			var rot = RotatePoint(verts[i], Vector2.zero, -theta);
			verts[i].x = rot.x;
			verts[i].y = rot.y;
		}
		mesh.vertices = verts;
		mesh.RecalculateBounds();
		mesh.RecalculateNormals();
		// The old scale is now baked into the vertices.
		transform.localScale = new Vector3(1, 1, 1);
		upVector = new Vector3(0, 1, 0);
		upVector = Quaternion.Euler(0, 0, -Mathf.Rad2Deg * theta) * upVector;
		origin = transform.localPosition;
	}
}
