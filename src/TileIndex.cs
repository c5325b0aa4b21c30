using UnityEngine;

public class TileIndex : MonoBehaviour
{
	public int x;
	public int y;
	public GameObject go;
	/// <summary>
	/// Stored only; nothing here reads it.
	/// </summary>
	public int type;

	// Use this for initialization
	void Start()
	{
	}

	// Update is called once per frame
	void Update()
	{
	}
}
