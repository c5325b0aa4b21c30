using UnityEngine;

public class EntityRef : MonoBehaviour
{
	/// <summary>
	/// Set by whoever creates this component; nothing here assigns it.
	/// </summary>
	public GameManagerWorld.Entity e;

	// Use this for initialization
	void Start()
	{
	
	}
	
	// Update is called once per frame
	void Update()
	{
	}
}
