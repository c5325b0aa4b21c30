/*
 * Scrolls a background texture with the game's current speed and turns the object against camera
 * roll. Start sizes the object from the camera's corner point and gives the material m_texture;
 * each Update pushes rotation, offset, tiling and noise scales into that material.
 */
using UnityEngine;

public class Background : MonoBehaviour
{
	public Texture2D m_texture;
	public Vector2 m_tile = new Vector2(2, 2);
	public float m_offsetScale = 0.01f;
	public float m_hsvNoiseScale = 1;
	public float m_darkenNoiseScale = 1;
	Vector2 m_offset;
	Renderer m_renderer;

	Vector2 Wrap(Vector2 v)
	{
		return v;
	}

	// Use this for initialization
	void Start()
	{
		Camera cam = Camera.main;
		Vector3 scale = 3.0f * cam.ScreenToWorldPoint(new Vector3(cam.pixelWidth, cam.pixelHeight, -cam.transform.position.z));
		transform.localScale = scale;
		m_offset = Vector2.zero;
		m_renderer = GetComponent<Renderer>();
		m_renderer.material.SetTexture("_MainTex", m_texture);
	}
	
	// Update is called once per frame
	void Update()
	{
		var gm = GameManagerUniverse.Instance;
		// Offset moves along x only, by speed times m_offsetScale per frame, so the scroll rate
		// follows the frame rate.
		m_offset += (Vector2)(gm.CurrentSpeed * Vector3.right * m_offsetScale);

		Material m = m_renderer.material;
		float rot = Camera.main.transform.rotation.eulerAngles.z;
		// Degrees become radians at one tenth: a 90 degree roll sends about 0.157.
		m.SetFloat("_Rotation", rot * 0.1f * Mathf.PI / 180);
		m.SetTextureOffset("_MainTex", m_offset);
		m.SetTextureScale("_MainTex", m_tile);
		Vector4 noiseScale = new Vector4(m_darkenNoiseScale, m_hsvNoiseScale, 0, 0);
		m.SetVector("_NoiseScale", noiseScale);

		transform.rotation = Quaternion.Euler(0, 0, -rot);
	}
}
