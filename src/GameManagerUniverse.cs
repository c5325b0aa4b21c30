/*
 * Runs the top level of a space-exploration game. It steers a ship through an endless grid of
 * cells and creates a planet in each cell whose Perlin noise is at or below a threshold. The
 * nearest planet is handed to GameManagerWorld to build, populate, reload or destroy. Update
 * dispatches on a screen state, while the logo, title, death and game-over screens are timed
 * coroutines that end by calling SetState or Reset. Planets in the visible window are kept in
 * m_worlds, and each planet entered is stored in m_visitedWorlds by cell, so returning to it
 * reloads its WorldInfo instead of creating and counting it again.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityStandardAssets.ImageEffects;

public partial class GameManagerUniverse : MonoBehaviour
{
	public GameObject m_worldPrefab;

	[Header("Universe parameters")]
	public int m_visibleSize = 2;
	/// <summary>
	/// Side length in world units of one grid cell. Each cell holds at most one planet, and the
	/// ship position divided by this gives CellPosition.
	/// </summary>
	public float m_cellSize = 64.0f;
	/// <summary>
	/// Distance within which a planet can become the current nearest one. When no planet is within
	/// it, the held world is destroyed.
	/// </summary>
	public float m_worldMaxRadius = 150.0f;
	public float m_worldNoiseScale = 1.2f;
	/// <summary>
	/// A cell has a planet when its noise from GetNoise is at or below this value, so raising it
	/// makes planets more common.
	/// </summary>
	public float m_worldProbability = 0.2f;
	public Vector2 m_worldPerturbNoiseScale = new Vector2( 0.5f, 0.5f );
	public Vector2 m_worldNoiseOffset = new Vector2( 0.5f, 0.5f );
	/// <summary>
	/// Indexed by the integer World.Type value, so entry 0 matches World_1_1 and entries 1 to 4
	/// match Grassy to Lava.
	/// </summary>
	public Color[] m_worldTypeColours = new Color[] {Color.white, Color.green, Color.yellow, Color.blue, Color.red};
	public float m_redNoiseScale = 0.3f;
	public float m_greenNoiseScale = 0.6f;
	public float m_blueNoiseScale = 0.2f;
	public float m_colourShiftStrength = 0.1f;

	/// <summary>
	/// Rotation speeds are degrees per second around the z axis. m_rotSpeed is the acceleration per
	/// second while steering, and m_rotFriction is the decay per second once the ship turns.
	/// </summary>
	public float m_maxRotSpeed = 10.0f;
	public float m_rotSpeed = 100.0f;
	public float m_rotFriction = 1.0f;
	/// <summary>
	/// These mirror the rotation settings for forward speed. m_warpMultiplier scales both the
	/// acceleration and the cap while boosting.
	/// </summary>
	public float m_maxSpeed = 10.0f;
	public float m_speed = 1.0f;
	public float m_friction = 10.0f;
	public float m_warpMultiplier = 10.0f;

	public float m_planetGravityScale = 0.01f;

	/// <summary>
	/// Seconds that Fire1 must be held before boosting begins.
	/// </summary>
	public float m_inputDownBoostTime = 3.0f;

	public float m_showDeathScreenTime = 5.0f;

	public float m_showGameOverScreenTime = 5.0f;

	public float m_showLogoScreenTime = 3.0f;

	[Header("Ship parameters")]
	public GameObject m_ship;

	[Header("FX")]
	public ParticleSystem m_shipFx;
	public ParticleSystem m_bgFx;

	[Header("UI")]
	public Text m_worldsVisited;
	public Text m_lives;
	public Text m_coins;
    public Text m_world;
    public Text m_goombasSquished;
    public TextTyper m_approachMsg;
	public TextTyper m_textbox;
	public Radar m_radar;
	public CanvasGroup m_titleScreen;
	public CanvasGroup m_logoScreen;
	public GameObject m_deathScreen;
    public GameObject m_gameOverScreen;
    public Text m_deathScreenLives;
    public Text m_deathScreenWorld;

	/// <summary>
	/// Planet slots for the visible window. Evicted entries become null and are refilled later, so
	/// every reader skips nulls.
	/// </summary>
	List<World> m_worlds;
	/// <summary>
	/// Keyed by cell, this outlives planets leaving the window, so a planet met again reloads its
	/// stored WorldInfo. Reset clears it.
	/// </summary>
	Dictionary<Vector2I, GameManagerWorld.WorldInfo> m_visitedWorlds;

	float m_currentSpeed = 0.0f;
	float m_currentRotSpeed = 0.0f;
	GameObject m_worldsParent;
	/// <summary>
	/// Set while GameManagerWorld holds a built world for m_currentNearestWorld.
	/// UpdateNearestPlanet uses it to choose between adopting a new planet and populating the
	/// current one.
	/// </summary>
	GameManagerWorld.WorldInfo m_currentNearestWorldInfo = null;
	World m_currentNearestWorld = null;
	/// <summary>
	/// False while Mario is on a planet or a game screen is shown. UpdateInGame does nothing while
	/// it is false.
	/// </summary>
	bool m_systemsEnabled = false;
	FollowCamera m_followCamera;

	enum State
	{
		LogoScreen,
		TitleScreen,
		InGame,
		DeathScreen,
		GameOverScreen
	};

	bool m_spawnKeyDown = false;
	/// <summary>
	/// Set when Mario returns to the ship, so a Fire2 press still held from the planet is ignored
	/// until it is released.
	/// </summary>
	bool m_spawnKeyDownNeedsRetrigger = false;
	bool m_fire1KeyDown = false;
	
	Vector2I m_spawnCell = Vector2I.zero;
	GameManagerWorld m_gm = null;
	float m_boostTimer = 0.0f;
	State m_currentState = State.TitleScreen;
	/// <summary>
	/// True while a title fade or game transition runs. It blocks both title input and ship input.
	/// </summary>
	bool m_transitioning = false;
	int m_numLives = 3;
	int m_numCoinsCollected = 0;
	int m_numWorldsVisited = 0;
    int m_numGoombasSquished = 0;

	ColorCorrectionCurves m_colourCurves;

	public static GameManagerUniverse Instance { get; private set; }

	public float CurrentSpeed { get { return m_currentSpeed; } }
	public float CurrentRotSpeed { get { return m_currentRotSpeed; } }

	/// <summary>
	/// Floors the division so negative coordinates map to the right cell. For example, x = -10 with
	/// a 64-unit cell gives cell -1, not 0.
	/// </summary>
	public Vector2I CellPosition { get { 
			Vector3 pos = m_ship.transform.position;
			return new Vector2I( 
				Mathf.FloorToInt(pos.x / m_cellSize), 
				Mathf.FloorToInt(pos.y / m_cellSize) );
		}
	}
	public Vector2 WorldPosition { get { return m_ship.transform.position; } }
	
	public List<World> Worlds { get { return m_worlds; } }

    /// <summary>
    /// The counter setters also refresh the HUD with zero padding. For example, 3 lives shows as
    /// "003" and 7 coins as "00007".
    /// </summary>
    int NumLives
	{
		get { return m_numLives; }
		set
		{
			m_numLives = value;
			m_lives.text = value.ToString( "D3" );
		}
	}

	int NumCoinsCollected
	{
		get { return m_numCoinsCollected; }
		set
		{
			m_numCoinsCollected = value;
			m_coins.text = value.ToString( "D5" );
		}
	}

	int NumWorldsVisited
	{
		get { return m_numWorldsVisited; }
		set
		{
			m_numWorldsVisited = value;
			m_worldsVisited.text = value.ToString( "D6" );
		}
	}

	int NumGoombasSquished
	{
		get { return m_numGoombasSquished; }
		set
		{
			m_numGoombasSquished = value;
			m_goombasSquished.text = value.ToString( "D6" );
		}
	}

	/// <summary>
	/// Starts a fresh run. It picks a spawn cell, forgets visited worlds, resets the ship, camera
	/// and counters, and shows the title or logo screen.
	/// </summary>
	public void Reset( bool anims = true, bool showLogo = false )
	{
		Vector2 spawnPos = Vector2.zero;

		// Random.Range with ints excludes the upper bound, so cells run from -100 to 99. A cell
		// with a planet is rejected so the ship does not start inside one; TransitionToGame later
		// forces a world into this cell.
		while ( true ) {
			int spawnCellX = UnityEngine.Random.Range( -100, 100 );
			int spawnCellY = UnityEngine.Random.Range( -100, 100 );
			if ( HasWorld( spawnCellX, spawnCellY ) ) {
				continue;
			}
			
			// Places the ship at 0.6 of the cell, while GenerateWorld centres planets at 0.5
			// before perturbing. For example, cell (2,3) with 64-unit cells puts the ship at
			// (166.4, 230.4).
			spawnPos = new Vector2( spawnCellX * m_cellSize + m_cellSize * 0.6f, spawnCellY * m_cellSize + m_cellSize * 0.6f );
			m_spawnCell = new Vector2I( spawnCellX, spawnCellY );
			break;
		}
		
		m_visitedWorlds = new Dictionary<Vector2I, GameManagerWorld.WorldInfo>();
		m_gm.ForgetWorlds();

		m_deathScreen.SetActive( false );
        m_gameOverScreen.SetActive( false );
        SetState( showLogo ? State.LogoScreen : State.TitleScreen, anims );

		m_spawnKeyDown = false;
		m_currentNearestWorld = null;
		if ( m_currentNearestWorldInfo != null ) {
			m_currentNearestWorldInfo = null;
		}

		// Tears down whatever world GameManagerWorld was holding before the ship is moved.
		m_gm.Destroy();
		m_currentRotSpeed = 0.0f;
		m_currentSpeed = 0.0f;

		m_ship.transform.position = new Vector3( spawnPos.x, spawnPos.y, m_ship.transform.position.z );
		m_ship.transform.rotation = Quaternion.identity;
		EnableSystems( true, anims );

		Transform camera = Camera.main.transform;
		// The camera starts rolled 90 degrees and centred on the ship.
		camera.rotation = Quaternion.Euler( 0, 0, 90 );
		camera.position = m_ship.transform.position;

		NumLives = 3;
		NumWorldsVisited = 0;
		NumCoinsCollected = 0;
		NumGoombasSquished = 0;
		m_radar.SetVisible( false );
		m_world.text = "?-?";
		SetColourCurves( false );
		// Runs last, so the planets of the previous run are removed and m_worlds becomes a new
		// empty list.
		DestroyAllWorlds();
	}

	public void ShowMessage( string message )
	{
		m_textbox.SetVisible( true, false );
		m_textbox.SetText( message );
	}
	
	/// <summary>
	/// Scans the slots in order and returns the first non-null world at cell p, or null if there is
	/// none.
	/// </summary>
	public World FindWorld( Vector2I p )
	{
		for (int i = 0; i < m_worlds.Count; i++) {
			World world = m_worlds[i];
			if (world == null) {
				continue;
			}

			if (world.m_position.Equals( p ) ) {
				return world;
			}
		}
		
		return null;
	}

	/// <summary>
	/// Switches ship control on or off. The radar only toggles when anims is true, and turning off
	/// also hides the approach message.
	/// </summary>
	public void EnableSystems( bool enabled, bool anims = true )
	{
		m_systemsEnabled = enabled;

		if ( !enabled ) {
			m_approachMsg.SetVisible( false, false );
		}

		m_followCamera.enabled = enabled;
		if ( anims ) {
			m_radar.SetVisible( enabled );
		}
	}

	public void OnGoombaSquished()
	{
		NumGoombasSquished += 1;
	}

	public void OnCoinCollected()
	{
		NumCoinsCollected += 1;
	}

	public void OnLivesIncreased()
	{
		NumLives += 1;
	}

	/// <summary>
	/// The decrement happens before the check, so the death that takes lives from 1 to 0 shows the
	/// game-over screen instead of the death screen.
	/// </summary>
	public void OnMarioDied()
	{
		NumLives -= 1;
		if ( NumLives == 0 ) {
			SetState( GameManagerUniverse.State.GameOverScreen );
		} else {
			SetState( GameManagerUniverse.State.DeathScreen );
		}
	}

    /// <summary>
    /// Called when Mario is back in the ship. The ship starts from rest and control returns.
    /// Leaving a World_1_1 planet sets the FoundToad preference, so later runs no longer force that
    /// type.
    /// </summary>
    public void OnMarioInShip()
    {
        if (m_currentNearestWorld.m_type == World.Type.World_1_1)
        {
            PlayerPrefs.SetInt("FoundToad", 1);
        }

        MusicManager mm = MusicManager.Instance;
        mm.PlayRumble();
        m_textbox.SetVisible(false, false);
        m_currentSpeed = 0.0f;
        m_currentRotSpeed = 0.0f;
        // Keeps the Fire2 press that boarded the ship from immediately counting as a new landing
        // request in UpdateInput.
        m_spawnKeyDownNeedsRetrigger = true;
        EnableSystems(true, true);

        m_bgFx.Play();
    }

	void Awake()
	{	
		// Passing -resetPrefs on the command line clears all PlayerPrefs, including FoundToad.
		foreach ( string arg in Environment.GetCommandLineArgs() ) {
			if ( arg.Equals( "-resetPrefs" ) ) {
				PlayerPrefs.DeleteAll();
			}
		}

		// GameManagerWorld must be set up before Reset, which calls ForgetWorlds and Destroy on
		// it.
		m_gm = FindObjectOfType<GameManagerWorld>();
		m_gm.Setup( this, m_ship.transform );
		m_followCamera = Camera.main.GetComponent<FollowCamera>();

		m_worldsParent = new GameObject("Worlds");
		m_worldsParent.transform.parent = transform;

		// The first run shows the logo screen without the radar animation.
		Reset( false, true );
	}

	void OnEnable()
	{
		Instance = this;
		// Ensures m_worlds exists as a fresh list whenever the component is enabled.
		DestroyAllWorlds();
	}

	void Update()
	{
		if ( Input.GetKey( "escape" ) ) {
			Application.Quit();
		}

		// Only the title and in-game states need per-frame work here. The logo, death and
		// game-over screens are driven by their coroutines.
		switch ( m_currentState ) {
			case State.TitleScreen:
				UpdateTitleScreen();
				break;
			case State.InGame:
				UpdateInGame();
				break;
		}
	}

	void UpdateTitleScreen()
	{
		if ( m_transitioning ) {
			return;

		}
		// The game starts on release rather than press. A press sets the flag, and the first frame
		// with both axes released switches to InGame.
		if ( Input.GetAxis( "Fire1" ) > 0 || Input.GetAxis( "Fire2" ) > 0 ) {
			m_fire1KeyDown = true;
		} else if ( m_fire1KeyDown ) {
			m_fire1KeyDown = false;
			SetState( GameManagerUniverse.State.InGame );
		}
	}

	void UpdateInGame()
	{
		if ( !m_systemsEnabled ) {
			return;
		}

		UpdateShip();
		// UpdateShip can call SpawnMario, which disables systems, so the rest of the frame is
		// skipped once Mario has landed.
		if ( !m_systemsEnabled ) {
			return;
		}
		UpdateVisibleWorlds();
		if (!m_transitioning) {
			UpdateInput();
		}
		UpdateNearestPlanet();
    }
	
	void UpdateShip()
	{
		// Update rot speed
		if (m_currentRotSpeed != 0.0f) {
			Quaternion transformedRot = m_ship.transform.rotation;

			transformedRot = transformedRot * Quaternion.Euler(0.0f, 0.0f, m_currentRotSpeed * Time.deltaTime);
			m_ship.transform.rotation = transformedRot;
			
			float crsAbs = Mathf.Abs(m_currentRotSpeed);
			// Friction brings the speed toward zero without crossing it, and the sign is kept. For
			// example, 10 degrees per second with friction 1 stops after 10 seconds.
			crsAbs = Mathf.Max(0.0f, crsAbs - Time.deltaTime * m_rotFriction);
			m_currentRotSpeed = crsAbs * Mathf.Sign(m_currentRotSpeed);
		}
		
		// Update move speed
		if (m_currentSpeed != 0.0f) {
			Vector3 moveBy = m_ship.transform.up * m_currentSpeed * Time.deltaTime;
			m_ship.transform.position += moveBy;
			
			float csAbs = Mathf.Abs(m_currentSpeed);
			// Uses the same decay as rotation. With m_friction at 10, a speed of 10 stops in one
			// second.
			csAbs = Mathf.Max(0.0f, csAbs - Time.deltaTime * m_friction);
			m_currentSpeed = csAbs * Mathf.Sign(m_currentSpeed);
		}

		// Gravity and automatic landing apply only while a nearest world is held.
		if (m_currentNearestWorld != null) {
			Vector3 gravityCentrePos = m_currentNearestWorld.m_gob.transform.position;
			Vector3 currentPos = m_ship.transform.position;
			// Each frame pulls the ship deltaTime × m_planetGravityScale of the way to the planet
			// centre. For example, 0.016 × 0.01 is 0.016% per frame at 60 fps.
			currentPos = Vector3.Lerp(currentPos, gravityCentrePos, Time.deltaTime * m_planetGravityScale);
			m_ship.transform.position = currentPos;

			// Auto-spawn
			Vector3 toGC = gravityCentrePos - currentPos;
			// Acos of the dot product is the angle between the facing and the direction to the
			// planet. Landing happens when the ship faces within 90 degrees of the centre and is
			// within 2.5 units of the world radius.
			float illuminatedAngle = Mathf.Abs(Mathf.Acos(Vector3.Dot(toGC.normalized, m_ship.transform.up)));
			if (illuminatedAngle < Mathf.PI/2.0f && toGC.magnitude < m_currentNearestWorldInfo.worldRadius + 2.5f) {
				SpawnMario();
			}
		}
	}

	/// <summary>
	/// Turns Fire1, Horizontal and Fire2 into speed, turning and landing. It also drives the camera
	/// boost flags, music and exhaust particles to match.
	/// </summary>
	void UpdateInput()
	{
		bool hasInput = false;
		
		// Forward/backward
		bool fire1Down = Input.GetAxis( "Fire1" ) > 0;
		bool boosting = false;

		if ( fire1Down ) {
			m_boostTimer += Time.deltaTime;
			// m_boostTimer grows while Fire1 is held and resets on release, so boosting needs
			// m_inputDownBoostTime of continuous holding, 3 seconds by default.
			if ( m_boostTimer > m_inputDownBoostTime ) {
				boosting = true;
			}

			float mul = boosting ? m_warpMultiplier : 1.0f;
			// Acceleration and cap are both multiplied while boosting. With the defaults, the ship
			// gains 10 per second up to 100 instead of 1 per second up to 10.
			m_currentSpeed = Mathf.Min(m_currentSpeed + Time.deltaTime * m_speed * mul, m_maxSpeed * mul);
			hasInput = true;

			bool boostingPrev = m_followCamera.Boosting;
			bool hasInputPrev = m_followCamera.HasInput;

			m_followCamera.Boosting = boosting;
			m_followCamera.HasInput = true;

			// Music changes only on edges: space music when boosting starts, and rumble when
			// boosting ends or thrust has just begun.
			if ( !boostingPrev && boosting ) {
				MusicManager.Instance.PlaySpace();
			} else if ( (boostingPrev && !boosting) || !hasInputPrev ) {
				MusicManager.Instance.PlayRumble();
			}
		} else {
			m_boostTimer = 0.0f;
			// Releasing Fire1 drops any boosted speed back to the normal cap at once.
			m_currentSpeed = Mathf.Min(m_currentSpeed, m_maxSpeed);
			m_followCamera.Boosting = false;
			m_followCamera.HasInput = false;

			MusicManager.Instance.Stop();
		}
		
		// Left/right
		float horz = Input.GetAxis( "Horizontal" );
		// Left input raises the rotation speed toward +m_maxRotSpeed, and right input lowers it
		// toward -m_maxRotSpeed.
		if (horz < 0) {
			m_currentRotSpeed = Mathf.Min(m_currentRotSpeed + Time.deltaTime * m_rotSpeed, m_maxRotSpeed);
		}
		if (horz > 0) {
			m_currentRotSpeed = Mathf.Max(m_currentRotSpeed - Time.deltaTime * m_rotSpeed, -m_maxRotSpeed);
		}

		bool fire2Down = Input.GetAxis("Fire2") > 0;
		if ( m_spawnKeyDownNeedsRetrigger && !fire2Down ) {
			// Swallow input until we don't receive a 'key down'
			m_spawnKeyDownNeedsRetrigger = false;
		} else if ( !m_spawnKeyDownNeedsRetrigger ) {
			// A landing request fires on the release of Fire2, after at least one frame held.
			if (fire2Down) {
				m_spawnKeyDown = true;
			} else if ( m_spawnKeyDown ) {
				m_spawnKeyDown = false;

				// Landing by button works only within the held world's atmospheric radius,
				// whichever way the ship faces.
				if ( m_currentNearestWorldInfo != null ) {
					float d = (m_currentNearestWorld.m_gob.transform.position - m_ship.transform.position).magnitude;
					if ( d < m_currentNearestWorldInfo.atmosphericRadius ) {
						SpawnMario();
					}
				}
			}
		}


		// Exhaust plays only while thrusting, and emits ten times faster while boosting.
		if ( hasInput ) {
			if ( !m_shipFx.isPlaying ) {
				m_shipFx.Play();
			}

			if ( boosting ) {
				m_shipFx.emissionRate = 200;
			} else {
				m_shipFx.emissionRate = 20;
			}
		} else {
			if ( m_shipFx.isPlaying ) {
				m_shipFx.Stop();
			}
		}
	}
	
	// Universe Stuff
	
	void DestroyAllWorlds()
	{
		// Destroys the GameObjects of all held planets, then replaces the list with an empty one;
		// the capacity given is only a starting size.
		if ( m_worlds != null ) {
			for (int i = 0; i < m_worlds.Count; i++) {
				World world = m_worlds[i];
				if (world != null) {
					Destroy(world.m_gob);
					m_worlds[i] = null;
				}
			}
		}

		m_worlds = new List<World>(m_visibleSize * m_visibleSize);
	}

	/// <summary>
	/// Keeps m_worlds matching a window of 2 × m_visibleSize cells on each axis around the ship's
	/// cell. Planets outside it are destroyed, and empty cells inside are filled by GenerateWorld.
	/// </summary>
	void UpdateVisibleWorlds()
	{
		// Evict
		Vector2I pos = CellPosition;
		// The upper bound is exclusive, so the window is off centre. With m_visibleSize at 2 and
		// the ship in cell (0,0), cells -2 to 1 on each axis are kept, 16 cells in all.
		Vector2I minExtant = pos - new Vector2I(m_visibleSize, m_visibleSize);
		Vector2I maxExtant = pos + new Vector2I(m_visibleSize, m_visibleSize);
		for (int i = 0; i < m_worlds.Count; i++) {
			World world = m_worlds[i];
			// The current planet stays until UpdateNearestPlanet lets it go, as its world hangs on it.
			if (world == null || world == m_currentNearestWorld) {
				continue;
			}
			if (world.m_position.x >= minExtant.x && world.m_position.x < maxExtant.x && 
				world.m_position.y >= minExtant.y && world.m_position.y < maxExtant.y) {
				continue;
			}

			Destroy(world.m_gob);
			m_worlds[i] = null;
		}

		// Generate new ones
		int minX = minExtant.x;
		int minY = minExtant.y;
		int maxX = maxExtant.x;
		int maxY = maxExtant.y;

		for (int x = minX; x < maxX; x++) {
			for (int y = minY; y < maxY; y++) {
				Vector2I p = new Vector2I( x, y );
				World w = FindWorld(p);
				if (w != null) {
					continue;
				}

				w = GenerateWorld(x, y);
				
				if (w == null) {
					continue;
				}
				
				bool inserted = false;
				// Reuses the first null slot so the list does not grow as planets come and go.
				for (int i = 0; i < m_worlds.Count; i++) {
					if (m_worlds[i] == null) {
						m_worlds[i] = w;
						inserted = true;
						break;
					}
				}

				if (!inserted) {
					m_worlds.Add(w);
				}
			}
		}
	}

	/// <summary>
	/// Finds the nearest planet within m_worldMaxRadius and keeps GameManagerWorld in step. It
	/// builds or reloads that planet when none is held, populates it on entering the atmosphere,
	/// and destroys it when no planet is in range. It then updates the approach message.
	/// </summary>
	void UpdateNearestPlanet()
	{
		Vector2 pos = WorldPosition;
		World closest = null;
		float closestDistance = 0;
		for (int i = 0; i < m_worlds.Count; i++) {
			World world = m_worlds[i];
			if (world == null) {
				continue;
			}

			Vector2 worldVec = (Vector2)world.m_gob.transform.position - pos;
			float dist = worldVec.magnitude;
			// Ties keep the earlier slot, because the test is strictly less than.
			if (dist < m_worldMaxRadius) {
				if (closest == null || dist < closestDistance) {
					closest = world;
					closestDistance = dist;
				}
			}
		}

		if (closest != null) {
			// While a world is held, a different planet coming closer is not adopted. The held one
			// is released only when no planet is within range.
			if (m_currentNearestWorldInfo == null) {
				m_currentNearestWorld = closest;

				// A reload does not count as a new visit and does not call SetColourCurves.
				if ( m_visitedWorlds.ContainsKey( closest.m_position ) ) {
					// World is known, reload it
					m_currentNearestWorldInfo = m_visitedWorlds[closest.m_position];
					m_gm.LoadWorld( closest.m_gob.transform, m_currentNearestWorldInfo );

					Debug.Log("World already visited, re-loading");
				} else {
					// Create the world, add it to register
					NumWorldsVisited += 1;
					m_currentNearestWorldInfo = m_gm.CreateWorld( closest.m_gob.transform, closest.m_position.x, closest.m_position.y, closest.m_type );
					m_visitedWorlds.Add( closest.m_position, m_currentNearestWorldInfo );
					SetColourCurves();
					
					Debug.Log("Created world " + closest.m_position + ", radius is " + m_currentNearestWorldInfo.atmosphericRadius);
					Debug.Log(string.Format("World name is {0}, hash is {1:X}", closest.GetName(), closest.m_position.GetHashCode()));
				}

				m_world.text = closest.GetName();
			} else {
				// The populated flag guards the call, so Populate runs once per held world.
				if ( closestDistance < m_currentNearestWorldInfo.atmosphericRadius && !m_currentNearestWorldInfo.populated ) {
					// We're in the atmosphere! Populate it.
					Debug.Log("Populating world " + m_currentNearestWorld.m_position);
					m_gm.Populate( m_currentNearestWorldInfo );
				}
			}
		} else if ( closest == null && m_currentNearestWorldInfo != null ) {
			Debug.Log("Destroying world " + m_currentNearestWorld.m_position);
			m_gm.Destroy();
			SetColourCurves( false );
			m_world.text = "?-?";

			m_currentNearestWorldInfo = null;
			m_currentNearestWorld = null;
		}

		// Approach message

		if (closest != null && m_currentSpeed != 0.0f) {
			if (m_currentNearestWorldInfo == null ||
			    closestDistance > m_currentNearestWorldInfo.atmosphericRadius) {
				Vector2 toClosest = (Vector2)closest.m_gob.transform.position - pos;
				float illuminatedAngle = Mathf.Abs(Mathf.Acos(Vector3.Dot (toClosest.normalized, m_ship.transform.up)));
				
				bool show = illuminatedAngle < Mathf.PI/4.0f;
				m_approachMsg.SetVisible(show, true);
				
				if (show) {
					// Time to arrival assumes constant speed. For example, 60 units at speed 10
					// gives 6 s, shown as "6" by the #.## format.
					float arrivesIn = closestDistance / m_currentSpeed;
					string msg = string.Format( "APPROACHING PLANET {0}\nARRIVE IN: {1:#.##} s", closest.GetName(), arrivesIn );
					m_approachMsg.SetText(msg);
				}

				// Returning here skips the hide call below.
				return;
			}
		}

		m_approachMsg.SetVisible(false, true);
	}

	/// <summary>
	/// Uses the same noise and threshold as GenerateWorld, so it tells whether a cell will hold a
	/// planet.
	/// </summary>
	bool HasWorld(int x, int y)
	{

		float noise = GetNoise(x, y);
		return noise <= m_worldProbability;
	}
	
	/// <summary>
	/// The same cell always gives the same value, so planet placement is fixed for a given set of
	/// parameters.
	/// </summary>
	float GetNoise(int x, int y)
	{
		return Mathf.PerlinNoise(x * m_worldNoiseScale + m_worldNoiseOffset.x, y * m_worldNoiseScale + m_worldNoiseOffset.y);
	}

	/// <summary>
	/// Builds the planet for cell (x, y), or returns null when the cell's noise is above
	/// m_worldProbability. startWorld bypasses that test, so the spawn cell always gets a planet.
	/// </summary>
	World GenerateWorld(int x, int y, bool startWorld = false)
	{
		float noise = GetNoise(x, y);
		if (noise > m_worldProbability && !startWorld) {
			return null;
		}
		
		// Starts at the cell centre before perturbation. For example, cell (1,2) with 64-unit
		// cells gives (96, 160).
		Vector2 pos = new Vector2(x * m_cellSize + m_cellSize * 0.5f, y * m_cellSize + m_cellSize * 0.5f);
		
		// Three octaves of Perlin noise at halving frequencies, each shifted by -0.5, give an
		// offset that varies smoothly from cell to cell.
		float noiseX = Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.x, y * m_worldPerturbNoiseScale.x) - 0.5f;
		noiseX += Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.x * 0.5f, y * m_worldPerturbNoiseScale.x * 0.5f) - 0.5f;
		noiseX += Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.x * 0.25f, y * m_worldPerturbNoiseScale.x * 0.25f) - 0.5f;
		
		float noiseY = Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.y, y * m_worldPerturbNoiseScale.y) - 0.5f;
		noiseY += Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.y * 0.5f, y * m_worldPerturbNoiseScale.y * 0.5f) - 0.5f;
		noiseY += Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.y * 0.25f, y * m_worldPerturbNoiseScale.y * 0.25f) - 0.5f;
		
		// The summed noise is scaled by half a cell before being added to the centre.
		Vector2 perturbVec = new Vector2(noiseX, noiseY) * m_cellSize * 0.5f;
		pos += perturbVec;
		
		GameObject newWorld = Instantiate( m_worldPrefab, pos, Quaternion.identity );
		newWorld.name = "Planet" + x + "x" + y;
		newWorld.transform.parent = m_worldsParent.transform;

		World world = new World();
		// For planets that pass the threshold this lies in 0 to 1. The start world can exceed 1,
		// since its noise is above the threshold.
		world.m_seed = noise / m_worldProbability;
		world.m_gob = newWorld;
		world.m_position = new Vector2I( x, y );

		// Maps sin(x·y) to 0..1 and then to bands of four. For example, cell (1,1) gives sin 1 ≈
		// 0.841, so 0.92 × 4 = 3.68 and type 4 (Lava). Any cell with x or y of 0 gives 0.5 and
		// type 3 (Flower). World_1_1 is never chosen here.
		float worldType = Mathf.Sin( x * y ) * 0.5f + 0.5f;
		int type = (int)(worldType * 4) + 1;
		world.m_type = (World.Type)type;

		Renderer renderer = newWorld.GetComponent<Renderer>();
		// Sets the colour on the renderer's material instance, so only this planet is tinted.
		renderer.material.SetColor( "_TintColor", m_worldTypeColours[type] );

		return world;
	}


	// Title Screen and Transitions Down Into Browsing
	
	void SetState( State state, bool anims = true )
	{
		// Records the new state before starting its coroutine. The previous state is passed on, so
		// TransitionToGame knows whether it is leaving the title screen.
		State prevState = m_currentState;
		m_currentState = state;

		switch (state) {
			case State.LogoScreen:
				StartCoroutine( ShowLogoScreen() );
				break;
			case State.TitleScreen:
				StartCoroutine( TransitionToTitle( anims ) );
				break;
			case State.InGame:
				StartCoroutine( TransitionToGame( prevState, anims ) );
				break;
            case State.DeathScreen:
                StartCoroutine(ShowDeathScreen());
                break;
            case State.GameOverScreen:
                StartCoroutine(ShowGameOverScreen());
                break;
		}
	}

	/// <summary>
	/// Holds the logo fully visible for m_showLogoScreenTime, fades it out over half a second, then
	/// moves to the title screen.
	/// </summary>
	IEnumerator ShowLogoScreen()
	{
		float timer = 0.0f;
		
		m_logoScreen.gameObject.SetActive( true );
		m_logoScreen.alpha = 1.0f;

		timer = 0.0f;
		while (timer < m_showLogoScreenTime) {
			timer += Time.deltaTime;
			yield return null;
		}

		m_logoScreen.alpha = 1;
		timer = 0.0f;
		while ( timer < 0.5f ) {
			timer += Time.deltaTime;
			m_logoScreen.alpha = Mathf.Lerp(1, 0, timer / 0.5f);
			yield return null;
		}

		m_logoScreen.gameObject.SetActive( false );

		SetState( State.TitleScreen );
	}

    /// <summary>
    /// Shows the game-over screen for m_showGameOverScreenTime with the music stopped, then
    /// Reset(true) starts a new run at the title screen.
    /// </summary>
    IEnumerator ShowGameOverScreen()
    {
        float timer = 0.0f;

		MusicManager mm = MusicManager.Instance;
		mm.Stop();

        m_gameOverScreen.SetActive(true);

        while (timer < m_showGameOverScreenTime)
        {
            timer += Time.deltaTime;
            yield return null;
        }

        m_gameOverScreen.SetActive(false);

        Reset(true);
    }

	/// <summary>
	/// Shows the remaining lives and the world name for m_showDeathScreenTime. It then respawns
	/// Mario on the held world and resumes that world's track.
	/// </summary>
	IEnumerator ShowDeathScreen()
	{
		float timer = 0.0f;

		MusicManager mm = MusicManager.Instance;
		mm.Stop();

		m_deathScreen.SetActive(true);
		m_deathScreenLives.text = string.Format( "X {0}", m_numLives );

		if ( m_currentNearestWorld != null ) {
			m_deathScreenWorld.text = "WORLD " + m_currentNearestWorld.GetName();
		} else {
			m_deathScreenWorld.text = "WORLD ?-?";
		}

		while (timer < m_showDeathScreenTime) {
			timer += Time.deltaTime;
			yield return null;
		}
		
		m_deathScreen.SetActive(false);

		m_gm.RespawnMarioAndTakeControl();

		// The track index is the world's seed modulo 6, the same choice made in SpawnMario and
		// TransitionToGame.
		mm.Play( m_currentNearestWorldInfo.seed % 6 );


		// The previous state is DeathScreen, so TransitionToGame skips the spawn-world setup. With
		// anims false, it only clears the transition flag.
		SetState( State.InGame, false );
	}
	
	/// <summary>
	/// Fades the title in over about 0.1 s, since the timer advances ten times faster than real
	/// time, and blocks input meanwhile. Without anims it appears at once.
	/// </summary>
	IEnumerator TransitionToTitle( bool anims )
	{
		float timer = 0.0f;
		m_transitioning = true;

		m_titleScreen.gameObject.SetActive( true );

		if ( anims ) {
			while ( timer < 1.0f ) {
				m_titleScreen.alpha = Mathf.Lerp( 0.0f, 1.0f, timer );
				timer += Time.deltaTime * 10;
				yield return null;
			}
		}

		m_transitioning = false;
		m_titleScreen.alpha = 1.0f;
	}
	
	/// <summary>
	/// Leaving the title screen creates, builds and populates the spawn planet and spawns Mario on
	/// it, yielding a frame between steps. The title then fades out over about 0.2 s.
	/// </summary>
	IEnumerator TransitionToGame( State prevState, bool anims )
	{
		float timer = 0.0f;
		m_transitioning = true;
		m_titleScreen.gameObject.SetActive( true );

		if ( prevState == State.TitleScreen ) {

			SoundManager sm = FindObjectOfType<SoundManager>();
			sm.Play(SoundManager.Sound.Select);

			EnableSystems( false );
			yield return null;
			
			// Reset chose the spawn cell to have no planet by noise, so startWorld is needed to
			// force one.
			World spawnWorld = GenerateWorld( m_spawnCell.x, m_spawnCell.y, startWorld:true );
			m_currentNearestWorld = spawnWorld;
			// Until OnMarioInShip sets FoundToad, the starting planet is World_1_1, named "1-1".
			if ( PlayerPrefs.GetInt( "FoundToad", 0 ) == 0 ) {
				spawnWorld.m_type = GameManagerUniverse.World.Type.World_1_1;
			}
			m_worlds.Add( spawnWorld );
			yield return null;
			
			m_currentNearestWorldInfo = m_gm.CreateWorld( spawnWorld.m_gob.transform, spawnWorld.m_position.x, spawnWorld.m_position.y, spawnWorld.m_type );
			yield return null;
			
			m_gm.Populate( m_currentNearestWorldInfo );
			yield return null;
			
			m_gm.SpawnMarioAndTakeControl( Vector2.zero, useWorldSpawn:true );
			m_world.text = spawnWorld.GetName();

			MusicManager.Instance.Play( m_currentNearestWorldInfo.seed % 6 );

			m_bgFx.Stop();
			yield return null;
		}
	
		if ( anims ) {
			while ( timer < 1.0f ) {
				m_titleScreen.alpha = Mathf.Lerp( 1.0f, 0.0f, timer );
				timer += Time.deltaTime * 5;
				yield return null;
			}
		}
		
		m_transitioning = false;
		m_titleScreen.alpha = 0.0f;
	}

	/// <summary>
	/// Lands Mario at the ship's position on the held world, hands control to GameManagerWorld and
	/// starts that world's music.
	/// </summary>
	void SpawnMario()
	{
		m_bgFx.Stop();

		EnableSystems(false);
		m_gm.SpawnMarioAndTakeControl(m_ship.transform.position);
		
		MusicManager mm = MusicManager.Instance;
		mm.Stop();
		mm.Play( m_currentNearestWorldInfo.seed % 6 );
	}

	// Tints the camera for the current world: each of red, green and blue is shifted by Perlin
	// noise of the world's cell.
	void SetColourCurves( bool enable = true )
	{
		// Looks up the component once on the main camera and caches it.
		if ( m_colourCurves == null ) {
			m_colourCurves = Camera.main.GetComponent<ColorCorrectionCurves>();
		}

		m_colourCurves.enabled = enable;
		if ( !enable ) {
			return;
		}

		// Called with enable true only right after m_currentNearestWorld is assigned in
		// UpdateNearestPlanet.
		Vector2I cell = m_currentNearestWorld.m_position;
		m_colourCurves.redChannel = ShiftedCurve( cell, m_redNoiseScale );
		m_colourCurves.greenChannel = ShiftedCurve( cell, m_greenNoiseScale );
		m_colourCurves.blueChannel = ShiftedCurve( cell, m_blueNoiseScale );
		m_colourCurves.UpdateParameters();
	}

	AnimationCurve ShiftedCurve( Vector2I cell, float noiseScale )
	{
		// The noise is centred on zero and scaled, so with strength 0.1 the shift is about ±0.05.
		// For example, noise 0.7 gives 0.02 and a curve from (0, 0.02) to (1, 1.02), a small
		// offset of that channel.
		float shift = ( Mathf.PerlinNoise( cell.x * noiseScale, cell.y * noiseScale ) - 0.5f ) * m_colourShiftStrength;
		return AnimationCurve.Linear( 0.0f, shift, 1.0f, 1.0f + shift );
	}

	/// <summary>
	/// One generated planet: its GameObject, grid cell, type and noise-derived seed.
	/// </summary>
	public class World
	{
		public GameObject m_gob;
		public Vector2I m_position;
		public Type m_type;
		public float m_seed;

		public enum Type
		{
			World_1_1 = 0,
			Grassy,
			Desert,
			Flower,
			Lava,
			Max
		}

		/// <summary>
		/// World_1_1 is always named "1-1". Other planets are named from the hash of their cell as
		/// two four-digit hex halves, so a hash of 0x12345678 gives "1234-5678".
		/// </summary>
		public string GetName() {
			if ( m_type == Type.World_1_1 ) {
				return "1-1";
			} else {
				int hash = m_position.GetHashCode();
				
				// The int hash widens to long before masking, so a negative hash still yields its
				// upper and lower 16 bits. For example, -1 gives "FFFF-FFFF".
				return string.Format("{0:X4}-{1:X4}", ( hash & 0xffff0000L ) >> 16, hash & 0xffffL);
			}
		}
	}
}
