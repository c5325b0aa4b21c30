/*
 * Plays one looping clip at a time on this object's AudioSource: a planet track, the rumble or
 * space. Asking again for the clip already playing leaves it running. Awake sets the static
 * Instance and caches the source, so it must run before any call.
 */
using UnityEngine;

public class MusicManager : MonoBehaviour
{
	public AudioClip[] m_tracks;
	public AudioClip m_rumble;
	public AudioClip m_space;

	AudioSource m_source;

	public static MusicManager Instance { get; private set; }

	void Awake()
	{
		Instance = this;
		m_source = GetComponent<AudioSource>();
	}

	// One of the planet tracks, 0 to 5.
	public void Play( int track )
	{
		// An index outside m_tracks throws.
		PlayLooped( m_tracks[track] );
	}

	public void PlayRumble()
	{
		PlayLooped( m_rumble );
	}

	public void PlaySpace()
	{
		PlayLooped( m_space );
	}

	public void Stop()
	{
		m_source.Stop();
	}

	void PlayLooped( AudioClip clip )
	{
		if ( m_source.clip == clip && m_source.isPlaying ) {
			return;
		}
		m_source.clip = clip;
		m_source.loop = true;
		m_source.Play();
	}
}
