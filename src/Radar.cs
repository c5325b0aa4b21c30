/*
 * Shows each non-null world in GameManagerUniverse.Worlds as a blip parented to this object. A
 * blip sits at the world's offset from the universe's WorldPosition, scaled by m_radius / m_range.
 * Hiding the radar sets its CanvasGroup alpha to 0 and destroys every blip; while it is visible,
 * Update matches the blip count to the worlds each frame.
 */
using UnityEngine;
using System.Collections.Generic;

public class Radar : MonoBehaviour
{
	public GameObject m_blipPrefab;
	public float m_range = 150.0f;
	public float m_radius = 50.0f;

	List<GameObject> m_blips = new List<GameObject>();
	bool m_visible = false;

	public void SetVisible( bool visible )
	{
		m_visible = visible;
		GetComponent<CanvasGroup>().alpha = visible ? 1.0f : 0.0f;
		if ( !visible ) {
			SetBlipCount( 0 );
		}
	}

	// One blip per planet, placed by the planet's offset from the ship and scaled into the radar.
	void Update()
	{
		if ( !m_visible ) {
			return;
		}

		var gm = GameManagerUniverse.Instance;
		List<Vector2> offsets = new List<Vector2>();
		foreach ( GameManagerUniverse.World world in gm.Worlds ) {
			if ( world != null ) {
				offsets.Add( (Vector2)world.m_gob.transform.position - gm.WorldPosition );
			}
		}

		SetBlipCount( offsets.Count );
		for ( int i = 0; i < offsets.Count; i++ ) {
			// With a range of 150 and a radius of 50, an offset of (90, -30) puts the blip at (30,
			// -10).
			m_blips[i].transform.localPosition = offsets[i] * ( m_radius / m_range );
		}
	}

	void SetBlipCount( int count )
	{
		// Grows by instantiating new blips and shrinks by destroying from the end of the list.
		while ( m_blips.Count < count ) {
			GameObject blip = Instantiate( m_blipPrefab );
			blip.transform.parent = transform;
			m_blips.Add( blip );
		}
		while ( m_blips.Count > count ) {
			Destroy( m_blips[m_blips.Count - 1] );
			m_blips.RemoveAt( m_blips.Count - 1 );
		}
	}
}
