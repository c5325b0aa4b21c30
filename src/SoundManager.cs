/*
 * Maps each Sound value to an inspector-assigned clip and plays it one-shot on the main camera's
 * AudioSource at a slightly random pitch. Start must run before Play, because the source is only
 * looked up there.
 */
using UnityEngine;

public class SoundManager : MonoBehaviour
{
	/// <summary>
	/// Play matches these values by hand; a new value needs its own clip field and case, or it
	/// plays nothing.
	/// </summary>
	public enum Sound
	{
		Coin,
		OneUp,
		Jump,
		GoombaSquish,
		GoombaSquish2,
		Dialogue,
		Select,
		ShipStartup,
		Die,
		Hitbox,
		EnteringAtmosphere,
		AmbientSky,
	}

	// add SOUND ENUM to sound manager
	public AudioClip coin;
	public AudioClip jump;
	public AudioClip goombaSquish1;
	public AudioClip goombaSquish2;
	public AudioClip dialogue;
	public AudioClip select;
	public AudioClip shipStartup;
	public AudioClip enterAtmosphere;
	public AudioClip ambientSky;
	public AudioClip die;
	public AudioClip hitbox;
	public AudioClip oneUp;

	AudioSource audioSource;

	// Use this for initialization
	void Start()
	{
		audioSource = Camera.main.gameObject.GetComponent<AudioSource>();
	}

	// Update is called once per frame
	void Update()
	{
	}

	public void Play(Sound sound)
	{
		AudioClip toPlay = null;
		switch (sound)
		{
			case Sound.Coin:
				toPlay = coin;
				break;
			case Sound.OneUp:
				toPlay = oneUp;
				break;
			case Sound.Jump:
				toPlay = jump;
				break;
			case Sound.GoombaSquish:
				toPlay = goombaSquish1;
				break;
			case Sound.GoombaSquish2:
				toPlay = goombaSquish2;
				break;
			case Sound.Dialogue:
				toPlay = dialogue;
				break;
			case Sound.Select:
				toPlay = select;
				break;
			case Sound.ShipStartup:
				toPlay = shipStartup;
				break;
			case Sound.Die:
				toPlay = die;
				break;
			case Sound.Hitbox:
				toPlay = hitbox;
				break;
			case Sound.EnteringAtmosphere:
				toPlay = enterAtmosphere;
				break;
			case Sound.AmbientSky:
				toPlay = ambientSky;
				break;
		}
		// The pitch is set before the clip check, so it changes even when nothing plays; its range
		// is 1 to 1.1.
		audioSource.pitch = 1 + 0.1f * Random.value;
		// An unassigned or destroyed clip converts to false and is skipped.
		if (toPlay)
		{
			audioSource.PlayOneShot(toPlay);
		}
	}
}
