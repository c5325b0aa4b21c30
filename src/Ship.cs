/*
 * Shows or hides the ship by toggling its Renderer.
 */
using UnityEngine;

public class Ship : MonoBehaviour
{
	public void Appear()
	{
		GetComponent<Renderer>().enabled = true;
	}

	public void Disappear()
	{
		GetComponent<Renderer>().enabled = false;
	}
}
