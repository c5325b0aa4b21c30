/*
 * Builds one wrap-around planet from generated tile data and runs its side-scrolling play in fixed
 * steps. CreateWorld seeds Random from the planet coordinates and generates the tiles, palette and
 * sky rings; Populate then adds tile meshes, colliders, background pieces and entities. Each fixed
 * step clears animator triggers and, in Playing mode, reads input for the player. Every entity
 * then goes through UpdateEntityControl, which turns input, jumps and gravity into velocity, and
 * UpdateEntity, which resolves overlaps and box casts, before flat coordinates are bent onto the
 * circle. World x is a column that wraps at world.width and y grows upward, while world.tiles
 * keeps row 0 at the top, so lookups flip y as height - 1 - y.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class GameManagerWorld : MonoBehaviour
{
    /// <summary>
    /// Speeds such as maxSpeed are world units per fixed step, because UpdateEntity adds v to p
    /// once per step; acceleration values are multiplied by fixedDeltaTime before they change v.
    /// With a 0.02 s step, acceleration adds 0.008 per step, so reaching maxSpeed 0.15 from rest
    /// takes about 19 steps.
    /// </summary>
    float acceleration = 0.4f;
    /// <summary>
    /// Used instead of acceleration while airborne; there is no air drag, so in the air v.x changes
    /// only through input, the speed cap and collisions.
    /// </summary>
    float airAcceleration = 0.2f;
    float decceleration = 0.4f;
    /// <summary>
    /// Braking rate used on the ground when input points against the current horizontal velocity
    /// and the speed is above 0.1.
    /// </summary>
    float turnAroundDec = 0.8f;
    /// <summary>
    /// Ground speed at or below this snaps to zero after a braking step, so slowing down ends in a
    /// clean stop.
    /// </summary>
    float speedAtStop = 0.05f;
    float maxSpeed = 0.15f;
    /// <summary>
    /// Counterparts that UpdateEntityControl uses for every non-player entity; goombaMaxSpeed is
    /// further scaled by worldInfo.goombaSpeed, e.g. 0.025 × 4 = 0.1 after the mega roll in
    /// GenerateBasicWorld.
    /// </summary>
    float goombaAcceleration = 0.8f;
    float goombaDecceleration = 0.56f;
    float goombaSpeedAtStop = 0.1f;
    float goombaMaxSpeed = 0.025f;

    /// <summary>
    /// Per-second change of v.y while no jump impulse is holding it, scaled by
    /// worldInfo.gravityModifier; with a 0.02 s step and modifier 1, v.y drops by 0.026 per step.
    /// </summary>
    float gravity = -1.3f;
    /// <summary>
    /// Lower limit applied to v.y each step; there is no matching upper limit.
    /// </summary>
    float maxFallSpeed = 0.8f;
    /// <summary>
    /// A jump holds v.y at this value times the entity's jump input while jumpImpulse stays
    /// positive: 0.25 for a full press, 0.025 for the 0.1 goomba hop.
    /// </summary>
    float startJumpImpulse = 0.25f;
    /// <summary>
    /// Longest time a jump impulse can last; highJumpImpulseTimer is the window after which a
    /// still-held button marks the jump as high and a released one ends it at once.
    /// </summary>
    float jumpImpulseTimer = 0.3f;
    float highJumpImpulseTimer = 0.1f;

    /// <summary>
    /// Seconds between worlds when StandaloneCycleWorlds is set; UpdatePlayer also uses it as the
    /// interval for re-firing the onGround trigger.
    /// </summary>
    private const float cycleWorldDuration = 0.2f;
    public int StandaloneSeed = -1; // -1 = seed from coordinates, otherwise the seed to be used.
    /// <summary>
    /// -1 keeps the area type chosen in CreateWorld; any other value is passed to the generator in
    /// StandaloneMode.
    /// </summary>
    public int StandaloneAreaType = -1;

    #region internal types

    /// <summary>
    /// Per-planet summary returned by CreateWorld: placement data plus the randomly rolled enemy
    /// settings, which SpawnEntities, SpawnGoomba and UpdateEntityControl read back through the
    /// worldInfo field.
    /// </summary>
    public class WorldInfo
    {
        public int seed;
        public int x;
        public int y;
        public GameManagerUniverse.World.Type type;

        /// <summary>
        /// Set from skyRadius, which is 1.5 times worldRadius.
        /// </summary>
        public float atmosphericRadius;
        public float worldRadius;

        /// <summary>
        /// Only Populate sets this to true; CreateWorld always returns it false and leaves world
        /// null.
        /// </summary>
        public bool populated;
        public World world;

        /// <summary>
        /// Target number of goombas for SpawnEntities; KillEntity lowers it by one for each goomba
        /// killed while this object is the current worldInfo.
        /// </summary>
        public int goombaCount;
        public EntityType goombaTypeNormal;
        public EntityType goombaTypeRare;
        /// <summary>
        /// Decoration numbers 1 to 15 show child decoration + 1 of the goomba object in
        /// SpawnGoomba; 0 shows none.
        /// </summary>
        public int goombaNormalDecoration;
        public int goombaRareDecoration;
        public float goombaScale = 1f;
        public float goombaSpeed = 1f;
        /// <summary>
        /// Multiplies gravity in UpdateEntityControl; GenerateBasicWorld sets 0.15 on about one
        /// planet in fifty.
        /// </summary>
        public float gravityModifier = 1f;
    }

    /// <summary>
    /// All non-player kinds share the goombas list and its update loop; coins and Toad are skipped
    /// by most of the movement and AI code.
    /// </summary>
    public enum EntityType
    {
        Player,
        GoombaStandard,
        GoombaCanJump,
        GoombaAlwaysJump,
        Mushroom,
        CoinStatic,
        CoinDynamic,
        Toad,
    }

    /// <summary>
    /// Mutable state for anything that moves, shared by physics, input and animation. p and op are
    /// flat world coordinates, v is the displacement applied per step, and f.x holds the facing
    /// sign.
    /// </summary>
    public class Entity
    {
        public EntityType type;
        public Vector2 op; // old position
        public Vector2 p; // position
        public Vector2 v; // velocity
        public Vector2 f; // facing
        public Transform go; // game object into which the mesh will be instantiated
        public Vector2 collisionSize;  // size of world collider
        public Vector2 collisionOffset;  // position of worldcollider

        /// <summary>
        /// Also carries an EntityRef back to this object so overlap queries can find the Entity;
        /// KillEntity destroys it and sets it to null.
        /// </summary>
        public BoxCollider2D worldCollider; // world collision object

        public bool dead;
        /// <summary>
        /// Seconds left before UpdateEntities destroys the object of a dead entity; KillEntity sets
        /// it according to the reason.
        /// </summary>
        public float dyingTimer;

        // ------------------------------------------------------------------------
        // input
        public float move; // -1 to +1
        /// <summary>
        /// UpdateEntityControl uses only the sign of move, so the 0.5 written for walking enemies
        /// accelerates as fast as a full press; any non-zero jump starts a jump on the ground and
        /// scales startJumpImpulse.
        /// </summary>
        public float jump; // -1 to +1

        // ------------------------------------------------------------------------
        // jump constraint variables
        public bool onGround;

        // ------------------------------------------------------------------------
        // trigger jump
        public bool triggerJump;
        /// <summary>
        /// Set once a jump is still held after highJumpImpulseTimer; for the player it lowers the
        /// held v.y to 0.75 of the impulse for the rest of triggerJumpTimer.
        /// </summary>
        public bool triggeredHighJump;
        /// <summary>
        /// Counts down from jumpImpulseTimer; when it drops below zero the impulse ends and gravity
        /// takes over.
        /// </summary>
        public float triggerJumpTimer;
        public float triggerHighJumpTimer;
        /// <summary>
        /// While positive and airborne, v.y is pinned to it each step instead of gravity being
        /// applied.
        /// </summary>
        public float jumpImpulse;

        public bool manualTriggerJump; // used to trigger a manual jump for goombas.
        /// <summary>
        /// Countdown between AI choices in UpdateEntities: 0.1 s for walkers and mushrooms, 0.5 s
        /// or 2 to 4 s for jumpers.
        /// </summary>
        public float decisionTimer;
        /// <summary>
        /// Starts at 0 to 2 s and resets to 4 to 6 s; each time it runs out a goomba makes a 0.1
        /// hop and starts moving if it had stopped.
        /// </summary>
        public float randomGoombaJumpHackTimer;

        // ------------------------------------------------------------------------
        // ref for universe script to collect it
        public int coinIndex;
    }

    /// <summary>
    /// FixedUpdate steps the player only in Playing and Dying; UpdateEntities and
    /// TransformToUniverse run in any initialised mode apart from the steps that return early. In
    /// Waiting the player is not stepped until something such as RespawnMarioAndTakeControl sets
    /// Playing.
    /// </summary>
    enum Mode
    {
        Uninitialised,
        UniverseSky,
        UniverseFull,
        SpawningOutOfShip,
        Playing,
        JumpingIntoShip,
        Dying,
        Waiting,
    }

    /// <summary>
    /// Chooses the dying time and side effects in KillEntity; KillPlayer treats only Goombaed
    /// differently, by playing the die animation.
    /// </summary>
    enum Reason
    {
        OutOfBounds,
        Squished,
        Goombaed,
        Smashed,
        Eaten,
        Pinged,
    }
    #endregion

    #region variables

    /// <summary>
    /// StandaloneMode makes Start build and populate a world by itself, StandalonePlay spawns the
    /// player there, StandaloneCycleWorlds rebuilds a new world every cycleWorldDuration,
    /// StandaloneCanDie lets the player die during standalone play, and StandaloneForceBGTiles
    /// turns half the columns into background tiles.
    /// </summary>
    public bool StandaloneMode;
    public bool StandalonePlay;
    public bool StandaloneCycleWorlds;
    public bool StandaloneCanDie;
    public bool StandaloneForceBGTiles;

    /// <summary>
    /// Stays null when Setup is not called; every use is guarded, and a death then leads straight
    /// to a respawn instead of Waiting.
    /// </summary>
    private GameManagerUniverse gmu;
    WorldGen worldGen;

    /// <summary>
    /// When null the player still spawns, and boarding still ends play on foot, just without
    /// placing a ship.
    /// </summary>
    private Transform ship;

    SoundManager soundManager;

    /// <summary>
    /// Not reset by world creation, so after one Toad meeting the ship can also be called on the
    /// start planet.
    /// </summary>
    public bool hasFoundFirstToad;

    Mode mode = Mode.Uninitialised;
    /// <summary>
    /// Info made by the latest CreateWorld, null after Destroy; generation, spawning and KillEntity
    /// all read or change this object.
    /// </summary>
    WorldInfo worldInfo;

    // Prefabs
    Transform worldRoot;
    Transform bgRoot;
    Transform tilesRoot;
    Transform bgTilesRoot;
    /// <summary>
    /// Separate root, not under worldRoot, that holds every collider at flat world coordinates, so
    /// physics runs in the flat frame while visuals are bent onto the planet.
    /// </summary>
    Transform worldCollidersRoot;

    public Transform playerPrefab;
    public Transform goombaPrefab;
    public Transform mushroomPrefab;
    public Transform coinPrefab;
    public Transform toadyPrefab;

    // View representation
    public PlanetMesh planetMeshPrefab;
    PlanetMesh planetCore;

    World world;
    /// <summary>
    /// width / 2π, so the surface circumference equals the column count and each column spans one
    /// unit of arc.
    /// </summary>
    float worldRadius;
    float skyRadius;

    /// <summary>
    /// Five sky colours, with index 4 on the innermost ring; paletteSky[4] is also the fade colour
    /// for background tiles.
    /// </summary>
    Color[] paletteSky;
    Color paletteDirt;
    Color paletteBrick;
    Color paletteCore;
    /// <summary>
    /// Background set 0 to 4 passed to BackgroundIndex.
    /// </summary>
    int backgroundSet;


    /// <summary>
    /// Flat world coordinates; TransformToUniverse maps it onto the planet like any entity.
    /// </summary>
    Vector2 cameraPosition;

    // Entities
    Entity player;
    /// <summary>
    /// Flat coordinates of the default player spawn, one row above a surface tile.
    /// </summary>
    Vector2 playerSpawnPosition;
    /// <summary>
    /// Recorded by KillPlayer and used by RespawnMarioAndTakeControl as the centre of the search
    /// for a free spot.
    /// </summary>
    private Vector2 playerDiePosition;

    Vector2 toadSpawnPosition;

    /// <summary>
    /// Set when the ship is called on the ground; the player boards at the top of the forced jump
    /// or on a head hit.
    /// </summary>
    bool enteringShip;
    /// <summary>
    /// One-shot: the next UpdatePlayer turns it into a full jump press and clears it.
    /// </summary>
    bool manualJumpTrigger;
    bool requireMoveRetrigger; // prevent bouncing, force player to release stick
    /// <summary>
    /// Upper limit of 1 s on the move lock; the lock also ends as soon as horizontal input drops
    /// below 0.01.
    /// </summary>
    float requireMoveRetriggerTimer;

    /// <summary>
    /// Set by every player jump and cleared when the Fire1 axis reads exactly 0, or by
    /// TriggerImpulse.
    /// </summary>
    bool requireJumpRetrigger; // prevent hover
    /// <summary>
    /// Counts up in Dying mode; after 2 s the death is handed on.
    /// </summary>
    float dyingModeTimer;
    /// <summary>
    /// While positive the sprite blinks and contacts smash goombas away instead of stomping them or
    /// killing the player; set to 2 s at every spawn.
    /// </summary>
    float respawnInvulnerabilityTimer;

    /// <summary>
    /// Counts down only while the player stands still; at zero the idle trigger fires and a new 3
    /// to 8 s delay is drawn.
    /// </summary>
    float idleTimer;
    bool inRangeOfToad;
    /// <summary>
    /// Starts at -1 so the first contact speaks at once; after a message it restarts at 0.1, and
    /// the next message comes once it passes 4 s while the player is still in range.
    /// </summary>
    float toadTalkTimer;
    bool hasCreatedShip;
    /// <summary>
    /// Seconds of camera blend left after leaving the ship; see UpdateCamera.
    /// </summary>
    float timeSinceLeftShip;
    /// <summary>
    /// Accumulates grounded time so the onGround trigger is re-sent every cycleWorldDuration.
    /// </summary>
    float onGroundHackTimer;

    /// <summary>
    /// Every non-player entity, dead ones included until their dying timer ends.
    /// </summary>
    List<Entity> goombas = new List<Entity>();
    /// <summary>
    /// Entities to drop from goombas; filled during UpdateEntities and applied after it, since
    /// removing inside that foreach would invalidate the enumerator.
    /// </summary>
    List<Entity> killList = new List<Entity>();

    /// <summary>
    /// Bit masks from LayerMask.GetMask, passed as layerMask arguments to the Physics2D queries.
    /// </summary>
    int WORLD_LAYER;
    int GOOMBA_LAYER;

    /// <summary>
    /// Templates cloned per tile and per entity; tileCollider must carry a TileIndex and the other
    /// two an EntityRef, since the code reads those components back.
    /// </summary>
    public BoxCollider2D tileCollider;
    public BoxCollider2D entityCollider;
    public BoxCollider2D goombaCollider;

    /// <summary>
    /// Indexed by PrefabFromTileType, which uses entries 0 to 5.
    /// </summary>
    public Transform[] Tiles;
    /// <summary>
    /// Indexed by BackgroundIndex results; out-of-range indices are skipped in
    /// SpawnBackgroundPiece.
    /// </summary>
    public Transform[] BgPartPrefabs;

    float cycleWorldTimer;
    /// <summary>
    /// X coordinate of the next cycled planet, raised by one each cycle.
    /// </summary>
    int cycleWorldCoord;
    #endregion

    #region public interface

    /// <summary>
    /// Stores the references used for callbacks and for placing the ship; both may stay null in
    /// standalone use, where every use is guarded.
    /// </summary>
    public void Setup(GameManagerUniverse gmu, Transform ship)
    {
        this.gmu = gmu;
        this.ship = ship;
    }

    // A new game forgets the planets the last one changed; the first Reset comes before Start.
    public void ForgetWorlds()
    {
        if (worldGen != null)
            worldGen.Forget();
    }

    // Called by UI class to request the world/goombas/etc. are loaded into the foreground scene
    public WorldInfo CreateWorld(Transform parent, int planetIndexX, int planetIndexY, GameManagerUniverse.World.Type type)
    {
        // A fresh info replaces the previous one; GenerateBasicWorld below writes the enemy rolls
        // into it, so it has to exist first.
        worldInfo = new WorldInfo();

        // Absolute hash plus one, so coordinates normally give a seed of at least 1 and 0 stays
        // free for the start planet.
        int seedFromPosition = 1 + Mathf.Abs(HashCoord(planetIndexX, planetIndexY));
        int seed = seedFromPosition;

        // The start planet uses generator seed 0, which later code treats specially (Toad, fixed
        // spawn, no extra background pieces), yet Random below is still seeded from the
        // coordinates.
        if (type == GameManagerUniverse.World.Type.World_1_1)
        {
            seed = 0; // start area
        }

        Debug.Log("Creating World at " + planetIndexX + "," + planetIndexY + " with seed=" + seed);

        var preRandomState = Random.state;

        // Reseeding Random from the coordinates makes the area roll below start from the same
        // state each time the same planet is created.
        Random.InitState(seedFromPosition);

        int areaTypeToGenerate = 0;

        if (type == GameManagerUniverse.World.Type.World_1_1)
        {
            // start world
            areaTypeToGenerate = 0;
        }
        else
        {
            // Area type odds: 0 for 30%, 1 for 6%, 2 for 14%, 3 for 25% and 4 for 25%; e.g. f =
            // 0.4 gives 2.
            var f = Random.value;
            if (f < 0.3f)
                areaTypeToGenerate = 0;
            else if (f < 0.36f)
                areaTypeToGenerate = 1;
            else if (f < 0.5f)
                areaTypeToGenerate = 2;
            else if (f < 0.75f)
                areaTypeToGenerate = 3;
            else
                areaTypeToGenerate = 4;
        }

        // New root for this planet's visuals; sky rings, core, tiles, background pieces and entity
        // objects are all parented under it, so Destroy removes them together.
        worldRoot = new GameObject().transform;
        worldRoot.parent = parent;
        worldRoot.localPosition = Vector3.zero;

        // Order matters: GenerateBasicWorld sets world and the radii, SetPalettes fills
        // paletteSky, and CreateSkyGeometry needs both.
        GenerateBasicWorld(seed, areaTypeToGenerate);
        SetPalettes(areaTypeToGenerate);
        CreateSkyGeometry();


        // Sky only: no tiles or entities exist until Populate.
        mode = Mode.UniverseSky;

        var info = worldInfo;

        info.atmosphericRadius = skyRadius;
        info.worldRadius = worldRadius;
        info.populated = false;

        // save coordinates
        info.seed = seed;
        info.x = planetIndexX;
        info.y = planetIndexY;
        info.type = type;

        // world stays null in the info even though the generated world is held in this component's
        // world field.
        info.world = null;

        return info;
    }

    /// <summary>
    /// Picks one of five fixed colour rows for the area type, then a background set, then tints
    /// each colour toward random hues. Each row holds five sky colours at 0 to 4, the core colour
    /// at 5 and the brick colour at 6.
    /// </summary>
    void SetPalettes(int areaType)
    {
        // sky, core, dirt/brick

        uint[] m0 = {
            4294078371u,
            4294278830u,
            4294546365u,
            4294814925u,
            4294953696u,
            4279124313u,
            4281499566u,
        };
        uint[] m1 = {
            4285525234u,
            4286509301u,
            4287887353u,
            4289526781u,
            4291493631u,
            4283385369u,
            4288516931u,
        };
        uint[] m2 = {
            4285526718u,
            4286510533u,
            4287887823u,
            4289527260u,
            4291493865u,
            4283378457u,
            4288505411u,
        };
        uint[] m3 = {
            4278200611u,
            4278201638u,
            4278465070u,
            4278597941u,
            4278730297u,
            4281676340u,
            4285689200u,
        };
        uint[] m4 = {
            4288803994u,
            4289590949u,
            4290377906u,
            4291427011u,
            4292541398u,
            4279848776u,
            4280260749u,
        };

        uint[][] allMinis = { m0, m1, m2, m3, m4 };

        // Names for the row indices of allMinis.
        int normalLand = 0;
        int desert = 1;
        int snow = 2;
        int hills = 3;
        int highlands = 4;

        int paletteSetIndex = 0;

        // One draw picks the row by area type, e.g. area 1 with rand 0.9 gives desert, since 0.9
        // lies between 0.85 and 0.95. An areaType outside 0 to 4 keeps row 0.
        var rand = Random.value;

        switch (areaType)
        {
            case 0:
                if (rand < 0.8) paletteSetIndex = snow;
                else paletteSetIndex = hills;
                break;

            case 1:
                if (rand < 0.6) paletteSetIndex = highlands;
                else if (rand < 0.85) paletteSetIndex = hills;
                else if (rand < 0.95) paletteSetIndex = desert;
                else paletteSetIndex = normalLand;
                break;

            case 2:
                if (rand < 0.7) paletteSetIndex = desert;
                else if (rand < 0.91) paletteSetIndex = snow;
                else paletteSetIndex = hills;
                break;
            case 3:
                if (rand < 0.8) paletteSetIndex = hills;
                else if (rand < 0.9) paletteSetIndex = snow;
                else if (rand < 0.96) paletteSetIndex = normalLand;
                else paletteSetIndex = highlands;
                break;
            case 4:
                if (rand < 0.6) paletteSetIndex = normalLand;
                else if (rand < 0.8) paletteSetIndex = snow;
                else paletteSetIndex = highlands;
                break;
        }

        // 3% of planets then take any row at random, ignoring the area type.
        if (Random.value < 0.03f)
        {
            paletteSetIndex = Random.Range(0, allMinis.Length);
        }

        // Each row has a default background set; 10% of planets then get a random set 0 to 4
        // instead.
        backgroundSet = 0;
        switch (paletteSetIndex)
        {
            case 0:
                backgroundSet = 3;
                break;
            case 1:
                backgroundSet = 4;
                break;
            case 2:
                backgroundSet = 0;
                break;
            case 3:
                backgroundSet = 1;
                break;
            case 4:
                backgroundSet = 2;
                break;
        }

        if (Random.value < 0.1f)
        {
            backgroundSet = Random.Range(0, 5);
        }


        uint[] minis = allMinis[paletteSetIndex];

        paletteSky = new Color[5];
        for (int i = 0; i < 5; i++)
        {
            // Each sky colour moves up to 15% toward its own random HSV colour, so rings vary from
            // planet to planet.
            float mix = UnityEngine.Random.Range(0f, 0.15f);

            paletteSky[i] = UtilityDump.ARGBToColor(minis[i]);
            paletteSky[i] = Color.Lerp(paletteSky[i], UnityEngine.Random.ColorHSV(), mix);
        }

        paletteCore = UtilityDump.ARGBToColor(minis[5]);
        paletteDirt = UtilityDump.ARGBToColor(minis[6]);
        paletteBrick = UtilityDump.ARGBToColor(minis[6]);

        float cmix = UnityEngine.Random.Range(0f, 0.15f);

        // Core and brick share one mix amount but blend toward different random colours; dirt
        // takes the tinted core colour, so dirt tiles match the core.
        paletteCore = Color.Lerp(paletteCore, UnityEngine.Random.ColorHSV(), cmix);
        paletteDirt = paletteCore;
        paletteBrick = Color.Lerp(paletteBrick, UnityEngine.Random.ColorHSV(), cmix);
    }

    // Called by UI class to request that the world hidden in the background scene be brought into the foreground sceen
    public void LoadWorld(Transform parent, WorldInfo info)
    {
        // we just recreate the world since the info / world class isn't heavy enough to save to disk.
        var i = CreateWorld(parent, info.x, info.y, info.type);
        // Copies every field into the caller's info, because CreateWorld made a new object that is
        // now held in worldInfo; values in info that changed since, such as goombaCount, are
        // replaced, and from here on KillEntity changes worldInfo, not info.
        info.atmosphericRadius = i.atmosphericRadius;
        info.worldRadius = i.worldRadius;
        info.populated = i.populated;
        info.seed = i.seed;
        info.x = i.x;
        info.y = i.y;
        info.type = i.type;
        info.world = i.world;
        info.goombaCount = i.goombaCount;
        info.goombaNormalDecoration = i.goombaNormalDecoration;
        info.goombaRareDecoration = i.goombaRareDecoration;
        info.goombaScale = i.goombaScale;
        info.goombaSpeed = i.goombaSpeed;
        info.goombaTypeNormal = i.goombaTypeNormal;
        info.goombaTypeRare = i.goombaTypeRare;
        info.gravityModifier = i.gravityModifier;
    }

    public void Populate(WorldInfo wi)
    {
        // Has to follow CreateWorld, which sets world, worldRoot and the palettes; the mode switch
        // lets FixedUpdate start stepping entities.
        mode = Mode.UniverseFull;
        GenerateWorldAndGoombas();
        // wi is only flagged; the entities go into this component's lists whichever info is
        // passed.
        wi.populated = true;
    }

    public void SpawnMarioAndTakeControl(Vector2 universeCoords, bool useWorldSpawn = false)
    {
        Vector2 spawnPosition;

        // Universe coordinates are converted to a column and height with TransformUniverseToWorld;
        // useWorldSpawn takes the generated spawn instead.
        if (!useWorldSpawn)
            spawnPosition = TransformUniverseToWorld(universeCoords);
        else
            spawnPosition = playerSpawnPosition;

        // CreatePlayerAndStartGame resets manualJumpTrigger and timeSinceLeftShip, so the values
        // below have to be set after it. Leaving the ship forces a jump out.
        CreatePlayerAndStartGame(spawnPosition);
        if (!useWorldSpawn)
            manualJumpTrigger = true;
        mode = Mode.Playing;
        // Hides the ship while on foot; GetBackInShip shows it again.
        if (ship)
            ship.GetComponent<Ship>().Disappear();

        // 1.5 s of camera blend after leaving the ship; a spawn at the world spawn point snaps the
        // camera at once.
        timeSinceLeftShip = useWorldSpawn ? 0 : 1.5f;
        cameraPosition = spawnPosition;
    }

    public void RespawnMarioAndTakeControl()
    {
        // Searches near the death spot and keeps the existing player entity, its object and its
        // collider.
        var spawnPosition = GetRandomSpawnPositionNear(player, playerDiePosition);
        RespawnPlayer(spawnPosition);
        mode = Mode.Playing;

    }

    /// <summary>
    /// Tears down the current planet synchronously with DestroyImmediate, so a new one can be
    /// created in the same step, as world cycling does. Entity objects go with worldRoot and their
    /// colliders with worldCollidersRoot, so only the lists and references need clearing here.
    /// </summary>
    public void Destroy()
    {
        worldInfo = null;
        world = null;

        if (worldRoot != null)
        {
            DestroyImmediate(worldRoot.gameObject);
            worldRoot = null;
        }

        if (worldCollidersRoot != null)
        {
            DestroyImmediate(worldCollidersRoot.gameObject);
            worldCollidersRoot = null;
        }

        player = null;
        goombas.Clear();
        mode = Mode.Uninitialised;
    }

    /// <summary>
    /// Ends play on foot: the ship is placed half a unit above the player in absolute coordinates,
    /// turned -90 degrees from the surface angle (a further -180 when facing left) and shown. The
    /// player's collider and object are destroyed and player becomes null, which FixedUpdate
    /// checks, and UniverseFull stops the player and camera placement.
    /// </summary>
    public void GetBackInShip()
    {
        soundManager.Play(SoundManager.Sound.ShipStartup);
        if (ship)
        {
            TransformWorldToUniverse(player.p + new Vector2(0, 0.5f), ship.transform, true, false, true);
            ship.transform.Rotate(0, 0, -90);
            if (player.f.x < 0)
            {
                ship.transform.Rotate(0, 0, -180);
            }
            ship.GetComponent<Ship>().Appear();
        }

        Destroy(player.worldCollider.gameObject);
        Destroy(player.go.gameObject);
        player = null;

        if (gmu)
            gmu.OnMarioInShip();

        mode = Mode.UniverseFull;
    }

    void Start()
    {
        // Bit masks, not layer numbers, as the Physics2D calls expect.
        WORLD_LAYER = LayerMask.GetMask("World");
        GOOMBA_LAYER = LayerMask.GetMask("GoombaWorld");

        soundManager = GetComponent<SoundManager>();

        mode = Mode.Uninitialised;

        // WorldGen lives on its own child object; ForgetWorlds and GenerateBasicWorld use it, so
        // both depend on Start having run.
        var go = new GameObject("WorldGenerator");
        worldGen = go.AddComponent<WorldGen>();
        worldGen.transform.parent = this.transform;

        if (StandaloneMode)
        {
            if (StandaloneCycleWorlds)
            {
                Camera.main.gameObject.GetComponent<UnityStandardAssets.ImageEffects.MotionBlur>().enabled = false;
                cycleWorldTimer = cycleWorldDuration;
            }

            var worldparentgo = new GameObject("Placeholder Root");
            Transform worldparent = worldparentgo.transform;
            worldparent.position = new Vector3(0, 0, 0);
            WorldInfo wi;
            // Seed 0 builds the start planet; any other setting builds a Desert planet at random
            // coordinates 1 to 998, whose seed GenerateBasicWorld may still override from
            // StandaloneSeed.
            if (StandaloneSeed == 0)
            {
                wi = CreateWorld(worldparent, 0, 0, GameManagerUniverse.World.Type.World_1_1);
            }
            else
            {
                wi = CreateWorld(worldparent, Random.Range(1, 999), Random.Range(1, 999), GameManagerUniverse.World.Type.Desert);
            }
            Populate(wi);
            if (StandalonePlay)
            {
                SpawnMarioAndTakeControl(new Vector2(0, 0), true);
            }
        }
    }

    void Update()
    {
    }

    /// <summary>
    /// Clears every animator trigger used here at the start of each fixed step, so a trigger set
    /// but not consumed by the Animator does not fire in a later step. Entities without an object
    /// are skipped.
    /// </summary>
    void ResetTriggers(Entity e)
    {
        if (e == null) return;
        if (e.go == null) return;
        Animator animator = GetAnimator(e);
        animator.ResetTrigger("onGround");
        animator.ResetTrigger("fall");
        animator.ResetTrigger("jump");
        animator.ResetTrigger("idle");
        animator.ResetTrigger("unidle");
        animator.ResetTrigger("die");
        animator.ResetTrigger("live");
    }

    /// <summary>
    /// Step order: clear triggers, optionally cycle worlds, step the player in Playing or Dying,
    /// step the other entities, move the camera, apply the kill list, then place everything on the
    /// planet. The kill list has to be applied before TransformToUniverse, because removed entities
    /// have had their objects destroyed and set to null.
    /// </summary>
    void FixedUpdate()
    {
        ResetTriggers(player);
        foreach (var goomba in goombas)
        {
            if (goomba.dead) continue;
            if (goomba.type == EntityType.CoinDynamic ||
                goomba.type == EntityType.CoinStatic ||
                goomba.type == EntityType.Toad)
            {
                continue;
            }
            ResetTriggers(goomba);
        }

        if (StandaloneCycleWorlds)
        {
            // A cycle replaces the planet and returns, so nothing else runs in that step.
            cycleWorldTimer -= Time.fixedDeltaTime;
            if (cycleWorldTimer < 0)
            {
                cycleWorldTimer = cycleWorldDuration;
                Destroy();
                mode = Mode.UniverseSky;
                cycleWorldCoord++;
                // Relies on the root object named Placeholder Root created in Start.
                var wi = CreateWorld(GameObject.Find("Placeholder Root").transform, cycleWorldCoord, 0, GameManagerUniverse.World.Type.Desert);
                Populate(wi);
                return;
            }
        }

        if (mode == Mode.Uninitialised) return;

        if (mode == Mode.Playing)
        {
            UpdatePlayer();
            if (player == null) return; // wants to get in ship
            UpdateEntity(player);
        }

        if (mode == Mode.Dying) // wait a second, respawn
        {
            dyingModeTimer += Time.fixedDeltaTime;
            // After 2 s the death goes to gmu and play waits in Waiting; without gmu the player
            // respawns at once near the death spot.
            if (dyingModeTimer > 2.0f)
            {
                dyingModeTimer = 0;
                if (gmu)
                {
                    gmu.OnMarioDied();
                    mode = Mode.Waiting;
                }
                else
                {
                    RespawnMarioAndTakeControl();
                }
                return;
            }
            else
            {
                // Input is zeroed so the body moves only under its velocity and gravity; dead
                // entities skip world collision in UpdateEntity, so the player falls through
                // tiles.
                player.move = 0;
                player.jump = 0;
                UpdateEntityControl(player);
                UpdateEntity(player);
            }
        }

        // Runs whatever the player is doing, so enemies keep moving while the player is dying,
        // waiting or back in the ship.
        UpdateEntities();
        if (mode == Mode.Playing || (StandaloneMode && !StandalonePlay))
        {
            UpdateCamera();
        }

        foreach (var goomba in killList)
        {
            goombas.Remove(goomba);
        }
        killList.Clear();

        TransformToUniverse();
    }

    #endregion

    /// <summary>
    /// Runs the generator, rolls the per-planet enemy settings into worldInfo, then derives the
    /// spawn point and radii. All draws here continue the Random state seeded in CreateWorld.
    /// </summary>
    void GenerateBasicWorld(int seed, int areaType)
    {
        worldGen.BenWantsThisInit();
        // In StandaloneMode the inspector fields StandaloneSeed and StandaloneAreaType replace the
        // computed values unless they are -1.
        if (StandaloneMode)
        {
            if (StandaloneSeed == -1)
            {
                worldGen.seed = seed;
            }
            else
            {
                worldGen.seed = StandaloneSeed;
            }
            if (StandaloneAreaType == -1)
            {
                worldGen.area_type = areaType;
            }
            else
            {
                worldGen.area_type = StandaloneAreaType;
            }
        }
        else
        {
            worldGen.seed = seed;
            worldGen.area_type = areaType;
        }

        // GenerateAll fills worldGen.output, which this class then reads as world.
        worldGen.GenerateAll();
        world = worldGen.output;

        // force tiles to be bg in testing mode
        if (StandaloneForceBGTiles)
        {
            // In six of every twelve columns (x % 12 from 0 to 5), marks as background every tile
            // whose upward row is 3 to height - 2, leaving the bottom three rows and the top row
            // unchanged; height - 1 - y converts to array order.
            var w = world;
            for (int x = 0; x < w.width; x++)
            {
                if (x % 12 >= 6) continue;

                for (int y = 3; y < w.height - 1; y++)
                {
                    w.tiles[x, w.height - 1 - y].bg = true;
                }
            }
        }


        // Count roll: 10 to 29 normally, 50 with 5% chance, and 0 for a further 1% of the rest;
        // the mega and beepBeep rolls below can still replace it.
        worldInfo.goombaCount = Random.Range(10, 30);
        if (Random.value > 0.95f)
        {
            worldInfo.goombaCount = 50;
        }
        else if (Random.value > 0.99f)
        {
            worldInfo.goombaCount = 0;
        }

        // The normal type jumps with 25% chance; the rare type is AlwaysJump with 67% chance, else
        // Standard.
        if (Random.value > 0.75f)
        {
            worldInfo.goombaTypeNormal = EntityType.GoombaCanJump;
        }
        else
        {
            worldInfo.goombaTypeNormal = EntityType.GoombaStandard;
        }
        if (Random.value > 0.33f)
        {
            worldInfo.goombaTypeRare = EntityType.GoombaAlwaysJump;
        }
        else
        {
            worldInfo.goombaTypeRare = EntityType.GoombaStandard;
        }
        // Range(1, 16) excludes 16, giving decorations 1 to 15; a quarter of planets get
        // undecorated normal goombas, while rare ones always carry one.
        if (Random.value > 0.25f)
        {
            // normal
            worldInfo.goombaNormalDecoration = Random.Range(1, 16);
        }
        else
        {
            worldInfo.goombaNormalDecoration = 0;
        }
        worldInfo.goombaRareDecoration = Random.Range(1, 16);

        // Half the planets vary size and speed within ±5%, e.g. 0.95 + 0.6 × 0.1 = 1.01.
        if (Random.value < 0.5f)
        {
            worldInfo.goombaScale = 0.95f + Random.value * 0.1f;
            worldInfo.goombaSpeed = 0.95f + Random.value * 0.1f;
        }

        // Mega (2%): 50 to 149 half-size goombas at four times the speed. beepBeep (4%) is rolled
        // after and wins if both hit: 20 to 59 double-size goombas at 0.7 speed.
        bool megaMode = Random.value < 0.02f;
        if (megaMode)
        {
            worldInfo.goombaCount = Random.Range(50, 150);
            worldInfo.goombaScale = 0.5f;
            worldInfo.goombaSpeed = 4f;
        }

        bool beepBeep = Random.value < 0.04f;
        if (beepBeep)
        {
            worldInfo.goombaCount = Random.Range(20, 60);
            worldInfo.goombaScale = 2.0f;
            worldInfo.goombaSpeed = 0.7f;
        }

        // Flips the generator's y with height - y, one more than the height - 1 - y used for tile
        // rows, e.g. height 20 and y 14 give 6, one above the tile at upward row 5.
        playerSpawnPosition = world.spawn_pos;
        playerSpawnPosition.y = world.height - playerSpawnPosition.y;

        // Start planet only: Toad stands 10 columns right of the spawn in standalone play,
        // otherwise at a fixed spot.
        if (world.seed == 0)
        {
            if (StandalonePlay)
            {
                toadSpawnPosition = playerSpawnPosition + new Vector2(10, 0);
            }
            else
            {
                toadSpawnPosition = new Vector2(323, 6);
            }
        }

        // Example: width 400 gives worldRadius ≈ 63.66 and skyRadius ≈ 95.49.
        worldRadius = world.width / (2f * Mathf.PI);
        skyRadius = 1.5f * worldRadius;

        // About one planet in fifty gets low gravity, 0.15 of normal.
        if (Random.value < 0.02)
        {
            worldInfo.gravityModifier = 0.15f;
        }

    }

    void GenerateWorldAndGoombas()
    {
        // Fresh lists replace the old ones; objects of earlier entities are removed only by
        // Destroy.
        goombas = new List<Entity>();
        killList = new List<Entity>();

        // CreateWorldGeometry also spawns coins and Toad and picks the player spawn on non-start
        // planets, before any goomba is placed.
        CreateWorldGeometry();
        SpawnEntities();
    }

    /// <summary>
    /// Resets all per-life player state and builds a new player entity. With a ship present the
    /// spawn search may return a point in the air, which then forces a jump.
    /// </summary>
    void CreatePlayerAndStartGame(Vector2 position)
    {
        enteringShip = false;
        timeSinceLeftShip = 0.0f;
        inRangeOfToad = false;
        hasCreatedShip = false;
        toadTalkTimer = -1;
        manualJumpTrigger = false;
        requireJumpRetrigger = false;
        requireMoveRetrigger = false;
        requireMoveRetriggerTimer = 0;
        idleTimer = Random.Range(3.0f, 8.0f);
        dyingModeTimer = 0;
        // Two seconds of blinking invulnerability after every spawn.
        respawnInvulnerabilityTimer = 2f;

        player = new Entity();
        player.dead = false;
        player.type = EntityType.Player;
        position = GetRandomSpawnPositionNear(player, position, ship != null);
        // Collision box of 1 × 1.75 times the template collider's size, raised by 0.375 in
        // InitialiseEntity.
        InitialiseEntity("player", player, playerPrefab, position, new Vector2(1, 0), new Vector2(1f, 1.75f));
    }

    /// <summary>
    /// Revives the existing player entity instead of building one, so its object and collider stay;
    /// the live trigger restarts the animation.
    /// </summary>
    void RespawnPlayer(Vector2 position)
    {
        enteringShip = false;
        timeSinceLeftShip = 0.0f;
        inRangeOfToad = false;
        hasCreatedShip = false;
        toadTalkTimer = -1;
        manualJumpTrigger = false;
        requireJumpRetrigger = false;
        requireMoveRetrigger = false;
        requireMoveRetriggerTimer = 0;
        idleTimer = Random.Range(3.0f, 8.0f);
        player.dead = false;
        dyingModeTimer = 0;
        respawnInvulnerabilityTimer = 2f;

        var a = GetAnimator(player);
        a.SetTrigger("live");
        InitialiseEntity("player", player, playerPrefab, position, new Vector2(1, 0), new Vector2(1.4f, 1.75f));
    }

    /// <summary>
    /// Places an entity at pos, at rest and on the ground, creating its object and collider only
    /// when missing, so it serves both first spawn and respawn. When a collider already exists only
    /// its position is refreshed and the collisionSize argument is not used.
    /// </summary>
    void InitialiseEntity(string name, Entity e, Transform prefab, Vector2 pos, Vector2 face, Vector2 collisionSize)
    {
        // op takes the previous p, which is (0, 0) for a new entity.
        e.op = e.p;
        e.p = pos;
        e.v = new Vector2(0, 0);
        e.f = face;

        // Created at the origin; TransformToUniverse moves it onto the planet every step.
        if (e.go == null)
            e.go = Transform.Instantiate(prefab, new Vector3(0.0f, 0.0f, 0.0f), Quaternion.identity);

        e.go.parent = worldRoot;
        e.go.name = name;
        // Entities start grounded, so a pending manual jump fires on their first update even in
        // mid-air.
        e.onGround = true;
        e.triggerJump = false;
        e.triggeredHighJump = false;
        e.triggerJumpTimer = 0;
        e.triggerHighJumpTimer = 0;
        e.jumpImpulse = 0;

        if (e.worldCollider == null)
        {
            // create world collider and attach it
            var src = (e == player ? entityCollider : goombaCollider);
            // The player clones entityCollider and every other entity goombaCollider.
            e.worldCollider = Transform.Instantiate(src, e.p, Quaternion.identity);
            e.worldCollider.name = name + " (world)";
            e.worldCollider.transform.parent = worldCollidersRoot;
            // Back-reference used by EntityFromGameObject when overlaps return this collider.
            e.worldCollider.GetComponent<EntityRef>().e = e;
            Vector2 baseSize = e.worldCollider.size;
            // size and position
            e.collisionOffset = new Vector2(0, -(1 - collisionSize.y) / 2f);
            // Size is the template size scaled per axis, so the template sets the unit.
            e.collisionSize = new Vector2(collisionSize.x * baseSize.x, collisionSize.y * baseSize.y);
            e.worldCollider.size = e.collisionSize;
            e.worldCollider.transform.localPosition += new Vector3(e.collisionOffset.x, e.collisionOffset.y, 0);
        }
        else
        {
            // Collider z is kept; x and y follow p plus the stored offset.
            e.worldCollider.transform.localPosition = new Vector3(e.p.x, e.p.y, e.worldCollider.transform.localPosition.z) + new Vector3(e.collisionOffset.x, e.collisionOffset.y, 0);
        }

    }

    /// <summary>
    /// Five ring meshes between the surface and skyRadius at fractions 0.18, 0.2, 0.23, 0.9 and
    /// 1.0; the innermost gets paletteSky[4] and the outermost paletteSky[0]. With radii 63.66 and
    /// 95.49, ring 0 has radius 63.66 + 0.18 × 31.83 ≈ 69.39.
    /// </summary>
    void CreateSkyGeometry()
    {
        float[] cfs = { 0.18f, 0.2f, 0.23f, 0.9f, 1.0f };

        for (int i = 0; i < 5; i++)
        {
            PlanetMesh planetMesh = Transform.Instantiate(planetMeshPrefab);
            planetMesh.Create(Mathf.Lerp(worldRadius, skyRadius, cfs[i]), world.width, paletteSky[4 - i]);
            planetMesh.transform.parent = worldRoot;
            Vector3 localPosition = Vector3.zero;
            // Each ring sits 0.1 further along z than the one before, starting at 0.1.
            localPosition.z += 0.1f + i * 0.1f;
            planetMesh.transform.localPosition = localPosition;
        }
    }

    /// <summary>
    /// Maps generator tile types to the six Tiles entries; any unlisted type falls back to entry 0.
    /// </summary>
    GameObject PrefabFromTileType(int type)
    {
        int idx = 0;
        switch (type)
        {
            case 1: // dirt
                idx = 0;
                break;
            case 2: // brick big
            case 6: // brick big
                idx = 1;
                break;
            case 3: // brick small
            case 5: // brick small
                idx = 2;
                break;
            case 17: // dirt half
                idx = 3;
                break;
            case 16: // dirt pillar
            case 18: // dirt pillar
                idx = 4;
                break;
            case 4: // question block
                idx = 5;
                break;
            default:
                idx = 0;
                break;
        }
        return Tiles[idx].gameObject;
    }

    /// <summary>
    /// Maps a background set and a piece index 0 to 5 to a BgPartPrefabs index. Examples: set 2
    /// with index 3 gives 8 + 4 + 1 = 13; set 1 with index 5 gives 16 + 2 + 1 = 19; set 5 gives 24
    /// + index. Anything out of range returns 0.
    /// </summary>
    int BackgroundIndex(int set, int index)
    {
        if (set >= 0 && set <= 4)
        {
            if (index >= 0 && index < 2)
                return set * 2 + index;
            if (index >= 2 && index < 4)
                return 8 + set * 2 + index - 2;
            if (index >= 4 && index < 6)
                return 16 + set * 2 + index - 4;
        }
        else if (set == 5)
        {
            return 24 + index;
        }
        return 0;
    }

    /// <summary>
    /// Builds the planet's visuals and colliders from world.tiles in two passes: the first places
    /// background markers and random scenery, the second places tile meshes and, for exposed solid
    /// tiles, box colliders in the flat collider space. Coins and Toad are spawned between the
    /// passes, and non-start planets pick a random player spawn at the end.
    /// </summary>
    void CreateWorldGeometry()
    {
        // Collider root for all tiles
        worldCollidersRoot = new GameObject("WorldCollidersRoot").transform;

        // Tile colliders sit at flat coordinates (wx, wy) under this root, one unit per tile.
        var tileColliderRoot = new GameObject("TilesRoot").transform;
        tileColliderRoot.parent = worldCollidersRoot;

        // The core disc fills the planet up to worldRadius.
        planetCore = Transform.Instantiate(planetMeshPrefab);
        planetCore.Create(worldRadius, world.width, paletteCore);
        planetCore.transform.parent = worldRoot;
        planetCore.transform.localPosition = Vector3.zero;

        bgRoot = new GameObject("BG").transform;
        bgRoot.parent = worldRoot;
        bgRoot.localPosition = Vector3.zero;

        for (int x = 0; x < world.width; ++x)
        {
            for (int y = 0; y < world.height; ++y)
            {
                World.Tile t = world.tiles[x, y];

                int type = t.type;
                int wx = x;
                int wy = world.height - y - 1;

                // Types 64 to 69 are background markers that place piece 0 to 5 of the current
                // background set instead of a tile.
                if (type >= 64 && (type - 64) <= 5)
                {
                    int bgindex = type - 64;
                    SpawnBackgroundPiece(this.BackgroundIndex(backgroundSet, bgindex), new Vector2(wx, wy));
                }
            }
        }

        // Intentionally do this after all the actual world stuff above
        if (world.seed != 0)
        {
            // Non-start planets also scatter 10 to 49 random pieces on spots that have a second
            // solid tile underneath.
            int numberOfBackgroundPieces = Random.Range(10, 50);
            for (int i = 0; i < numberOfBackgroundPieces; i++)
            {
                var position = GetRandomSpawnPosition(true);
                int backgroundPieceIndex = Random.Range(0, 6);
                SpawnBackgroundPiece(this.BackgroundIndex(backgroundSet, backgroundPieceIndex), position);
            }
        }

        tilesRoot = new GameObject("Tiles").transform;
        tilesRoot.parent = worldRoot;
        tilesRoot.localPosition = new Vector3(0, 0, -11.25f);

        bgTilesRoot = new GameObject("TilesBG").transform;
        bgTilesRoot.parent = worldRoot;
        bgTilesRoot.localPosition = new Vector3(0, 0, 0.05f);





        int coin_index = 0;
        // Entries with x < 0 are coins collected earlier (KillEntity writes (-1, 0)) and are
        // skipped, but coin_index still advances, so coinIndex always matches the entry's position
        // in world.coins.
        foreach (var c in world.coins)
        {
            var cc = c;
            if (cc.x >= 0)
            {
                // Coins use the tile-row flip height - 1 - y.
                cc.y = world.height - 1 - cc.y;
                var staticcoin = SpawnStaticCoin(cc);
                staticcoin.coinIndex = coin_index;
            }
            coin_index++;
        }



        // toadSpawnPosition is set by GenerateBasicWorld only on the start planet, which is the
        // only place Toad appears.
        if (world.seed == 0)
        {
            // let's add the toad
            SpawnToad(toadSpawnPosition);
        }

        for (int x = 0; x < world.width; ++x)
        {
            for (int y = 0; y < world.height; ++y)
            {
                World.Tile t = world.tiles[x, y];

                int type = t.type;
                int wx = x;
                int wy = world.height - y - 1;

                // Types 1 to 63 are tiles; 0 is empty, and 64 and up were handled in the first
                // pass.
                if (type != 0)
                {
                    if (type < 64)
                    {
                        // Column angle in radians, e.g. wx = 100 on width 400 gives π/2.
                        float angle = (2f * Mathf.PI * wx / world.width) - 0 * Mathf.PI;
                        // Small bricks and question blocks (3, 4, 5) get colliders scaled to 0.9
                        // in y.
                        float scaleY = 1.0f;

                        switch (type)
                        {
                            case 3:
                            case 4:
                            case 5:
                                scaleY = 0.9f;
                                break;
                            default:
                                break;
                        }

                        Transform go = PrefabFromTileType(type).transform;
                        Transform tile = Transform.Instantiate(go, Vector3.zero, Quaternion.identity);

                        tile.GetComponent<Tile>().TransformToUniverse(worldRadius, wx, wy, angle);

                        Color c = Color.white;
                        Color c2 = Color.white;
                        float cs = 0;
                        float cs2 = 0;
                        // Dirt types take paletteDirt and bricks paletteBrick at full strength;
                        // the question block and any other type keep white at strength 0.
                        switch (type)
                        {
                            case 1: //DIRT:
                            case 16: //DIRTPILLAR:
                            case 17: //DIRTHALF:
                            case 18: //DIRTPILLAR2:
                                c = paletteDirt;
                                cs = 1;
                                break;
                            case 2: // LARGE:
                            case 3: // SMALL:
                            case 5: // SMALLDOUBLE:
                            case 6: // LARGEDOUBLE:
                                c = paletteBrick;
                                cs = 1;
                                break;
                            case 4: //EMPTY:
                                c = Color.white;
                                cs = 0;
                                break;
                            default:
                                c = Color.white;
                                cs = 0;
                                break;
                        }

                        // Background tiles fade 70% toward the innermost sky colour.
                        if (t.bg)
                        {
                            c2 = paletteSky[4];
                            cs2 = 0.7f;
                        }
                        var mr = tile.GetComponent<MeshRenderer>();

                        // Reading Renderer.material gives this tile its own material instance, so
                        // the colours set here leave the prefab's shared material unchanged.
                        var newMat = mr.material;
                        newMat.SetColor("_Colour", c);
                        newMat.SetFloat("_Strength", cs);
                        newMat.SetColor("_FadeColour", c2);
                        newMat.SetFloat("_FadeStrength", cs2);

                        // Assigning parent keeps the world position, so the local position from
                        // Tile.TransformToUniverse is saved and restored, placing the tile
                        // relative to its new root and that root's z offset (-11.25 for tiles,
                        // 0.05 for background tiles).
                        Vector3 ic = tile.localPosition;

                        if (t.bg)
                        {
                            tile.parent = bgTilesRoot;
                        }
                        else
                        {
                            tile.parent = tilesRoot;
                        }
                        tile.localPosition = ic;

                        // Dirt and large brick tiles and all background tiles are marked static;
                        // types 3, 4 and 5, which the head-hit code bounces and changes, are not.
                        // Background tiles never get colliders.
                        bool isStatic = false;
                        switch (t.type)
                        {
                            case 1:
                            case 2:
                            case 6:
                            case 16:
                            case 17:
                            case 18:
                                isStatic = true;
                                break;
                        }
                        if (t.bg)
                        {
                            isStatic = true;
                        }
                        tile.gameObject.isStatic = isStatic;

                        if (!t.bg)
                        {
                            // A tile is skipped only when the tile above is solid, no gap exists
                            // below it in the column, and both horizontal neighbours are solid.
                            // Skipping these cuts the collider count. Neighbours wrap around the
                            // seam.
                            if (y < world.height - 1)
                            {
                                // The check is skipped for the bottom array row, height - 1, which
                                // always gets a collider; row 0 counts as having nothing above.
                                bool hasBlockAbove = false;
                                if (y > 0)
                                {
                                    hasBlockAbove = World.TileSolid(world.tiles[x, y - 1]);
                                }
                                if (hasBlockAbove)
                                {
                                    // look for a block below that's free to check for edges
                                    bool foundNonSolidBelow = false;
                                    // Scans from the bottom row up to the row just below this
                                    // tile, so foundNonSolidBelow reports any open cell beneath
                                    // it.
                                    for (int i = world.height - 1; i > y; i--)
                                    {
                                        foundNonSolidBelow = !World.TileSolid(world.tiles[x, i]);
                                        if (foundNonSolidBelow)
                                            break;
                                    }

                                    bool hasBlockLeft = World.TileSolid(world.tiles[(x - 1 + world.width) % world.width, y]);
                                    bool hasBlockRight = World.TileSolid(world.tiles[(x + 1 + world.width) % world.width, y]);

                                    // if there's not a space below us in the column
                                    // and we have neighbours on both sides, we aren't an edge tile
                                    // so skip 
                                    if (!foundNonSolidBelow && hasBlockLeft && hasBlockRight)
                                    {
                                        continue;
                                    }
                                }
                            }

                            // Collider at the tile's flat position; its TileIndex links back to
                            // the tile object, the upward coordinates and the type for head hits
                            // and landing checks.
                            BoxCollider2D col = Transform.Instantiate(tileCollider, new Vector2(wx, wy), Quaternion.identity);
                            col.transform.parent = tileColliderRoot;
                            col.transform.localScale = new Vector3(col.transform.localScale.x, scaleY, col.transform.localScale.z);
                            // link up to clean tile
                            var idx = col.GetComponent<TileIndex>();
                            idx.x = wx;
                            idx.y = wy;
                            idx.go = tile.gameObject;
                            idx.type = type;
                            // add clones for wrap-around
                            if (wx == 0)
                            {
                                // fake one
                                BoxCollider2D ncol = Transform.Instantiate(tileCollider, new Vector2(world.width, wy), Quaternion.identity);
                                // Column 0 gets a copy at x = width and the last column one at x =
                                // -1, so casts across the seam hit the wrapped neighbour; each
                                // copy's TileIndex still names the real column.
                                ncol.transform.parent = tileColliderRoot;
                                ncol.transform.localScale = new Vector3(col.transform.localScale.x, col.transform.localScale.y, scaleY);
                                idx = ncol.GetComponent<TileIndex>();
                                idx.x = wx;
                                idx.y = wy;
                                idx.go = tile.gameObject;
                                idx.type = type;
                            }
                            else if (wx == (world.width - 1))
                            {
                                // fake one
                                BoxCollider2D ncol = Transform.Instantiate(tileCollider, new Vector2(-1, wy), Quaternion.identity);
                                ncol.transform.parent = tileColliderRoot;
                                ncol.transform.localScale = new Vector3(col.transform.localScale.x, col.transform.localScale.y, scaleY);
                                idx = ncol.GetComponent<TileIndex>();
                                idx.x = wx;
                                idx.y = wy;
                                idx.go = tile.gameObject;
                                idx.type = type;
                            }

                        }
                    }
                }
            }
        }

        // Non-start planets replace the generator's spawn: the random result, already one row
        // above a surface tile, is raised one row more.
        if (world.seed != 0)
        {
            playerSpawnPosition = GetRandomSpawnPosition();
            playerSpawnPosition = playerSpawnPosition + new Vector2(0, 1);
        }
    }

    /// <summary>
    /// Starting at a random column and wrapping, finds the first column with a solid tile and
    /// returns the row just above its top solid tile. With thick, a solid tile only counts when the
    /// tile under it is solid too, otherwise the scan goes further down that column; the bottom row
    /// always counts. Example: height 20, top solid tile at array row 5 with row 6 solid gives y
    /// 15. No solid tile anywhere gives (0, 0).
    /// </summary>
    Vector2 GetRandomSpawnPosition(bool thick = false)
    {
        int wx = 0;
        int wy = 0;
        int range = Random.Range(0, world.width);
        for (int x = 0; x < world.width; ++x)
        {
            wx = (x + range) % world.width;
            for (int y = 0; y < world.height; y++)
            {
                World.Tile block = world.tiles[wx, y];

                if (World.TileSolid(block))
                {
                    if (thick && y < world.height - 1)
                    {
                        // Array row y + 1 is one step lower on the planet.
                        var tileAbove = world.tiles[wx, y + 1];
                        if (World.TileSolid(tileAbove))
                        {
                            wy = world.height - y;
                            return new Vector2(wx, wy);
                        }
                    }
                    else
                    {
                        wy = world.height - y;
                        return new Vector2(wx, wy);
                    }
                }
            }
        }
        return new Vector2(0, 0);
    }
    /// <summary>
    /// Looks for a free spot near p: a solid tile under the feet and two clear cells above it. It
    /// scans squares of half-size 0, 3, 6 and so on below width / 2, each covering every cell in
    /// the square, with x wrapping, and returns the first match, or a random surface spot if none.
    /// With inAirIsFine a spot over an empty tile, or above the map top, is accepted and
    /// manualJumpTrigger is set. Example: p (10.7, 5.2) first tries (10, 5).
    /// </summary>
    Vector2 GetRandomSpawnPositionNear(Entity e, Vector2 p, bool inAirIsFine = false)
    {
        var origin_x = (int)p.x;
        var origin_y = (int)p.y;
        bool found = false;

        for (int i = 0; i < world.width / 2 && !found; i += 3)
        {
            for (int dx = -i; dx <= i && !found; dx += 1)
            {
                for (int dy = -i; dy <= i && !found; dy += 1)
                {
                    // get tile
                    int x = (origin_x + dx + world.width * 2) % world.width;
                    int yy = origin_y + dy;

                    // yy is the upward feet row, kept at 1 or above so the tile under it, array
                    // row height - yy, stays inside the grid.
                    yy = Mathf.Max(yy, 1);
                    if (!inAirIsFine)
                    {
                        yy = Mathf.Min(yy, world.height - 1);
                    }

                    if (inAirIsFine && yy > world.height - 1)
                    {
                        found = true;
                        // have custom behaviour:
                        // spawn player at (x,yy)
                        // start him in the air (or allow him to enter deadly fall mode ASAP)
                        manualJumpTrigger = true;
                        return new Vector2(x, yy);
                    }

                    // Array row of the tile under the feet, which sits at upward row yy - 1.
                    int y = world.height - yy;

                    var tile = world.tiles[x, y];

                    if (World.TileSolid(tile) || inAirIsFine)
                    {
                        // check for tile above and above that
                        bool blocked = false;
                        bool blocked2 = false;

                        if (yy < world.height - 1)
                        {
                            // Array rows y - 1 and y - 2 are the two cells the body occupies,
                            // upward rows yy and yy + 1.
                            blocked = World.TileSolid(world.tiles[x, y - 1]);
                        }
                        if (yy < world.height - 2)
                        {
                            blocked2 = World.TileSolid(world.tiles[x, y - 2]);
                        }

                        // check this is a valid position
                        if (!blocked && !blocked2)
                        {
                            // A spot over an empty tile is reached only in air mode; the forced
                            // jump then starts the spawn airborne.
                            if (!World.TileSolid(tile))
                            {
                                manualJumpTrigger = true;
                            }
                            found = true;
                            return new Vector2(x, yy);
                        }
                    }
                }
            }
        }

        return GetRandomSpawnPosition();
    }

    /// <summary>
    /// Spawns a goomba of the given type, scaling both its collider and its object by
    /// worldInfo.goombaScale. Child 1 carries the Animator used while alive and child 0 is hidden;
    /// from child 2 on only child decoration + 1 is shown, e.g. decoration 3 shows child 4 and
    /// decoration 0 shows none. A type equal to goombaTypeNormal takes the normal decoration, so
    /// when both types match every goomba takes it.
    /// </summary>
    Entity SpawnGoomba(Vector2 position, EntityType type)
    {
        Entity e = new Entity();
        e.dead = false;
        e.type = type;
        e.manualTriggerJump = false;
        // Random first hop delay of 0 to 2 s, staggering hops across goombas.
        e.randomGoombaJumpHackTimer = Random.value * 2.0f;
        var scale = worldInfo.goombaScale;
        InitialiseEntity("goomba", e, goombaPrefab, position, new Vector2((Random.value > 0.5) ? -1 : 1, 0), new Vector2(0.9f, 1.3f) * scale);
        e.go.localScale *= scale;
        e.go.GetChild(0).gameObject.SetActive(false);
        e.go.GetChild(1).gameObject.SetActive(true);

        var index = 1 + ((e.type == worldInfo.goombaTypeNormal) ? worldInfo.goombaNormalDecoration : worldInfo.goombaRareDecoration);

        for (int i = 2; i < e.go.childCount; i++)
        {
            bool active = (i == index);
            e.go.GetChild(i).gameObject.SetActive(active);
        }

        e.decisionTimer = 0;
        goombas.Add(e);
        return e;
    }

    /// <summary>
    /// Mushrooms, coins and Toad go into the same goombas list and update loop; their colliders are
    /// cloned from goombaCollider, so the player's overlap check finds them.
    /// </summary>
    Entity SpawnMushroom(Vector2 position)
    {
        Entity e = new Entity();
        e.dead = false;
        e.manualTriggerJump = false;
        e.type = EntityType.Mushroom;
        InitialiseEntity("1-up", e, mushroomPrefab, position, new Vector2((Random.value > 0.5) ? -1 : 1, 0), new Vector2(0.9f, 0.9f));
        e.decisionTimer = 0;
        goombas.Add(e);
        return e;
    }
    Entity SpawnStaticCoin(Vector2 position)
    {
        Entity e = new Entity();
        e.dead = false;
        e.manualTriggerJump = false;
        e.type = EntityType.CoinStatic;
        InitialiseEntity("coin", e, coinPrefab, position, new Vector2((Random.value > 0.5) ? -1 : 1, 0), new Vector2(0.9f, 0.9f));
        goombas.Add(e);
        return e;
    }
    /// <summary>
    /// The 8 × 8 box sets how far away the player's overlap, and so inRangeOfToad, reaches, in
    /// units of the template collider's size.
    /// </summary>
    Entity SpawnToad(Vector2 position)
    {
        Entity e = new Entity();
        e.dead = false;
        e.manualTriggerJump = false;
        e.type = EntityType.Toad;
        InitialiseEntity("toad", e, toadyPrefab, position, new Vector2((Random.value > 0.5) ? -1 : 1, 0), new Vector2(8, 8));
        goombas.Add(e);
        return e;
    }
    /// <summary>
    /// Used for coins knocked out of blocks, where KillEntity with Pinged follows at once, so it
    /// lasts 0.75 s.
    /// </summary>
    Entity SpawnDynamicCoin(Vector2 position)
    {
        Entity e = new Entity();
        e.dead = false;
        e.manualTriggerJump = false;
        e.type = EntityType.CoinDynamic;
        InitialiseEntity("coin", e, coinPrefab, position, new Vector2((Random.value > 0.5) ? -1 : 1, 0), new Vector2(0.9f, 0.9f));
        goombas.Add(e);
        return e;
    }

    /// <summary>
    /// Indices past the prefab array, including BackgroundIndex results, place nothing.
    /// </summary>
    void SpawnBackgroundPiece(int index, Vector2 position)
    {
        if (index >= 0 && index < BgPartPrefabs.Length)
        {
            Transform t = Transform.Instantiate(BgPartPrefabs[index], new Vector3(0, 0, -11), Quaternion.identity);
            t.gameObject.isStatic = true;
            t.parent = bgRoot;
            t.name = "bg";
            // Lowered half a unit like entities in TransformToUniverse; the placement rewrites x,
            // y and rotation but keeps the local z set here.
            TransformWorldToUniverse(position + new Vector2(0, -0.5f), t, true);
        }
    }

    /// <summary>
    /// 80% of goombas take the normal type and 20% the rare one, on preset positions first and then
    /// on random surface spots.
    /// </summary>
    void SpawnEntities()
    {
        int index = 0;
        foreach (var c in world.goombas)
        {
            // Preset positions are used up to goombaCount. The loop below tops up the count with
            // random spots.
            if (index >= worldInfo.goombaCount)
            {
                break;
            }
            var cc = c;
            var type = EntityType.GoombaStandard;
            if (Random.value > 0.2)
            {
                type = worldInfo.goombaTypeNormal;
            }
            else
            {
                type = worldInfo.goombaTypeRare;
            }
            // Preset positions use the tile-row flip, while spots from GetRandomSpawnPosition are
            // already one row higher.
            cc.y = world.height - 1 - cc.y;
            SpawnGoomba(cc, type);
            index++;
        }
        for (int i = index; i < worldInfo.goombaCount; i++)
        {
            var c = GetRandomSpawnPosition();
            var type = EntityType.GoombaStandard;
            if (Random.value > 0.2)
            {
                type = worldInfo.goombaTypeNormal;
            }
            else
            {
                type = worldInfo.goombaTypeRare;
            }
            SpawnGoomba(c, type);
        }
    }

    /// <summary>
    /// Takes an upward row and flips it to the array row; any non-zero type counts, background
    /// markers included.
    /// </summary>
    bool HasTile(int x, int y)
    {
        int type = world.tiles[x, world.height - y - 1].type;
        return (type != 0);
    }

    /// <summary>
    /// Wraps by a single width, enough for moves shorter than a width per step; with width 400,
    /// -0.3 gives 399.7 and 400.2 gives 0.2.
    /// </summary>
    float WrapX(float x)
    {
        if (x < 0)
            return x + world.width;
        if (x >= world.width)
            return x - world.width;
        return x;
    }

    TileIndex GetTileIndexFromCollider(Collider2D collider)
    {
        return collider.GetComponent<TileIndex>();
    }

    /// <summary>
    /// Player, mushroom and dynamic coin animate on child 0; everything else uses child 1, the
    /// child SpawnGoomba activates.
    /// </summary>
    Animator GetAnimator(Entity e)
    {
        if (e == player || e.type == EntityType.Mushroom || e.type == EntityType.CoinDynamic)
            return e.go.GetChild(0).GetComponent<Animator>();
        else return e.go.GetChild(1).GetComponent<Animator>();
    }
    /// <summary>
    /// Always child 0, which for the player is the sprite that blinks.
    /// </summary>
    SpriteRenderer GetSpriteRenderer(Entity e)
    {
        return e.go.GetChild(0).GetComponent<SpriteRenderer>();
    }

    /// <summary>
    /// Turns input into player.move and player.jump, handling invulnerability blinking, Toad
    /// dialogue, calling the ship and forced jumps, then runs UpdateEntityControl. It can end play
    /// on foot through GetBackInShip and then returns with player null.
    /// </summary>
    void UpdatePlayer()
    {
        Entity player = this.player;

        float dt = Time.fixedDeltaTime;

        // freeze player if respawning
        if (respawnInvulnerabilityTimer > 0)
        {
            respawnInvulnerabilityTimer -= dt;
            // The sine of 20πt changes sign 20 times a second, so the sprite blinks 10 times a
            // second.
            var blinking = Mathf.Sin(respawnInvulnerabilityTimer * Mathf.PI * 2 * 10) > 0;
            var spr = GetSpriteRenderer(player);
            if (blinking && !spr.enabled) spr.enabled = true;
            else if (!blinking && spr.enabled) spr.enabled = false;
            if (respawnInvulnerabilityTimer < 0)
            {
                respawnInvulnerabilityTimer = 0;
                spr.enabled = true;
            }
        }

        // read input
        float move = Input.GetAxis("Horizontal");
        float jump = Input.GetAxis("Fire1");

        if (inRangeOfToad)
        {
            // we produce a special message for when he first gives 
            const string mess = "THANK YOU MARIO! BUT OUR PRINCESS IS ON ANOTHER PLANET!";
            const string mess2 = "OH YEAH... PRESS \"X\" TO USE YOUR SPACESHIP.";
            // The timer runs only while in range and not at its -1 start value.
            if (toadTalkTimer >= 0)
            {
                toadTalkTimer += Time.fixedDeltaTime;
            }
            // First contact (timer -1) or more than 4 s in range speaks; the first message shows
            // while hasFoundFirstToad is false, later ones repeat the ship hint.
            if (toadTalkTimer < 0 || toadTalkTimer > 4.0)
            {
                if (!hasFoundFirstToad)
                {
                    hasFoundFirstToad = true;
                    Debug.Log(mess);
                    if (gmu)
                    {
                        gmu.ShowMessage(mess);
                    }
                    soundManager.Play(SoundManager.Sound.Dialogue);
                    toadTalkTimer = 0.1f;
                }
                else
                {
                    Debug.Log(mess2);
                    if (gmu)
                    {
                        gmu.ShowMessage(mess2);
                    }
                    soundManager.Play(SoundManager.Sound.Dialogue);
                    toadTalkTimer = 0.1f;
                    hasFoundFirstToad = true;
                }
            }
        }
        const bool shipCanSpawnOnToadPlanet = false;
        // Fire2 calls the ship unless already boarding; on the start planet only after Toad has
        // spoken, since shipCanSpawnOnToadPlanet is false.
        bool spawnShip = !enteringShip && (world.seed != 0 || hasFoundFirstToad || shipCanSpawnOnToadPlanet) && Input.GetAxis("Fire2") > 0;
        if (spawnShip) hasCreatedShip = true;
        if (spawnShip && StandalonePlay)
        {
            Debug.Log("Here I'd call the ship.");
        }
        else if (spawnShip && player.onGround)
        {
            // On the ground the player first jumps; boarding happens at the top of that jump in
            // UpdateEntityControl or on a head hit in UpdateEntity. In the air boarding is
            // immediate.
            enteringShip = true;
            manualJumpTrigger = true;
        }
        else if (spawnShip && !player.onGround)
        {
            // player is null afterwards, so nothing below may run.
            GetBackInShip();
            return;
        }

        if (manualJumpTrigger)
        {
            jump = 1;
            manualJumpTrigger = false;
        }

        // While locked after a wall hit, player.move is not read from input; the lock ends when
        // its timer runs out or the stick is released, and input is used again from the next step.
        if (requireMoveRetrigger)
        {
            requireMoveRetriggerTimer -= Time.fixedDeltaTime;
        }
        if (requireMoveRetrigger && (requireMoveRetriggerTimer <= 0 || Mathf.Abs(move) < 0.01f))
        {
            requireMoveRetrigger = false;
        }
        else if (!requireMoveRetrigger)
        {
            player.move = move;
        }
        player.jump = jump;

        // Once they've let go of the jump trigger, it can be pressed again
        if (jump == 0)
        {
            requireJumpRetrigger = false;
        }

        // While grounded, the onGround trigger is re-sent each time this timer passes
        // cycleWorldDuration; the timer keeps its value while airborne.
        if (player.onGround)
        {
            onGroundHackTimer += Time.fixedDeltaTime;
            if (onGroundHackTimer > cycleWorldDuration)
            {
                var a = GetAnimator(player);
                a.SetTrigger("onGround");
                onGroundHackTimer = 0;
            }
        }

        UpdateEntityControl(player);
    }

    void InterruptIdle(Entity e)
    {
        if (e == player && !e.dead) GetAnimator(e).SetTrigger("unidle");
    }
    /// <summary>
    /// Turns move and jump into velocity for any entity: idle timing, jump impulse timing, gravity,
    /// ground braking and turning, air control and speed limits, then facing and sprite flips.
    /// Player and others differ only in their constants and a few player-only checks. It may board
    /// the ship and return early, after which player is null.
    /// </summary>
    void UpdateEntityControl(Entity e)
    {
        float dt = Time.fixedDeltaTime;

        float acc = (e == player) ? acceleration : goombaAcceleration;
        float dec = (e == player) ? decceleration : goombaDecceleration;
        float speedAtStop = (e == player) ? this.speedAtStop : this.goombaSpeedAtStop;
        float maxSpeed = (e == player) ? this.maxSpeed : this.goombaMaxSpeed * worldInfo.goombaSpeed;

        // HACK - set idle
        if (e == player && !e.dead && e.onGround && e.move == 0 && e.jump == 0)
        {
            idleTimer -= dt;
            if (idleTimer < 0)
            {
                var a = GetAnimator(e);
                a.SetTrigger("idle");
                idleTimer = Random.Range(3.0f, 8.0f);
            }
        }

        // Jump time checking
        if (e.triggerJump)
        {

            // A tap ends the impulse early: once the 0.1 s window passes with the button up,
            // subtracting 3 pushes triggerJumpTimer below zero in that step. Held past the window,
            // the jump becomes high and lasts the full 0.3 s. Most AI entities set jump back to 0
            // on the next step, so their jumps end after the window.
            e.triggerHighJumpTimer -= dt;
            if (e.jump != 0 && e.triggerHighJumpTimer < 0 && !e.triggeredHighJump)
            {
                e.triggeredHighJump = true;
            }
            else if (e.triggerHighJumpTimer < 0 && !e.triggeredHighJump)
            {
                e.triggerJumpTimer -= 3;
            }

            e.triggerJumpTimer -= dt;
            if (e.triggerJumpTimer < 0)
            {
                e.triggerJump = false;
                e.jumpImpulse = 0;
            }
        }

        // start a jump if player allows and is on ground
        if (e.jump != 0 && e.onGround)
        {
            // Other entities can jump on any grounded step with jump set; the player only after
            // releasing the button since the last jump.
            if (e != player || !requireJumpRetrigger)
            {
                TriggerJump(e, startJumpImpulse * e.jump);
                if (e == player) soundManager.Play(SoundManager.Sound.Jump);
            }
        }

        // NEW: After checking input, sub-update physics etc.
        if (!e.onGround)
        {
            // Example: a player tap holds v.y at 0.25 for about 0.1 s; a held jump holds 0.25,
            // then 0.1875 once flagged high, until 0.3 s.
            if (e.jumpImpulse > 0)
            {
                var highImpulse = e == player && e.triggeredHighJump;
                e.v.y = e.jumpImpulse * (highImpulse ? 0.75f : 1);
            }
            else
            {
                // The sign of v.y before gravity catches the step where the rise turns into a
                // fall; Mathf.Sign(0) is 1, so starting from 0 also counts.
                float sign = e.v.y;
                e.v.y += gravity * worldInfo.gravityModifier * dt;
                // hack
                if (Mathf.Sign(sign) >= 0 && Mathf.Sign(e.v.y) < 0)
                {
                    InterruptIdle(e);
                    if (!e.dead && e.type != EntityType.CoinDynamic)
                    {
                        // Boarding happens at the top of the jump started when the ship was
                        // called.
                        if (e == player && enteringShip)
                        {
                            GetBackInShip();
                            return;
                        }
                        else
                        {
                            GetAnimator(e).SetTrigger("fall");
                        }
                    }
                }
            }

        }

        // On the ground, no input brakes by dec per second down to speedAtStop, opposing input
        // brakes by turnAroundDec or stops outright at 0.1 or below, and matching input
        // accelerates. Example: v.x 0.12 with move -1 brakes; v.x 0.08 with move -1 stops at once.
        if (e.onGround)
        {
            if (e.move == 0)
            {
                if (e.v.x != 0)
                {
                    e.v.x -= Mathf.Sign(e.v.x) * dec * dt;
                    if (Mathf.Abs(e.v.x) <= speedAtStop)
                    {
                        e.v.x = 0;
                    }
                }
            }
            else if (e.move < 0 && e.v.x > 0)
            {
                // break
                if (e.v.x > 0.1f)
                {
                    e.v.x -= Mathf.Sign(e.v.x) * turnAroundDec * dt;
                    if (Mathf.Abs(e.v.x) <= speedAtStop)
                    {
                        e.v.x = 0;
                    }
                }
                else
                {
                    e.v.x = 0;
                }
            }
            else if (e.move > 0 && e.v.x < 0)
            {
                // break
                if (e.v.x < -0.1f)
                {
                    e.v.x -= Mathf.Sign(e.v.x) * turnAroundDec * dt;
                    if (Mathf.Abs(e.v.x) <= speedAtStop)
                    {
                        e.v.x = 0;
                    }
                }
                else
                {
                    e.v.x = 0;
                }
            }
            else
            {
                e.v.x += Mathf.Sign(e.move) * acc * dt;
            }
        }
        else
        {
            // In the air only input changes v.x; there is no drag.
            if (e.move != 0)
            {
                e.v.x += Mathf.Sign(e.move) * airAcceleration * dt;
            }
        }

        // Caps are per step: 0.15 for the player and 0.025 × goombaSpeed for others; falling caps
        // at 0.8.
        if (Mathf.Abs(e.v.x) > maxSpeed)
        {
            e.v.x = maxSpeed * Mathf.Sign(e.v.x);
        }
        if (e.v.y < -maxFallSpeed) e.v.y = -maxFallSpeed;

        // Zero input keeps the last facing.
        if (e.move > 0)
            e.f.x = 1;
        else if (e.move < 0)
            e.f.x = -1;

        // Dynamic coins skip sprite flipping, idle interrupts and the speed parameter.
        if (e.type == EntityType.CoinDynamic)
        {
            return;
        }

        if (e.go != null && e.type != EntityType.Mushroom)
        {
            // handle sprite change
            for (int i = 0; i < e.go.childCount; i++)
            {
                // Children 0 and 1 flip toward the facing; every other child flips the opposite
                // way.
                bool flip = e.f.x < 0;
                if (i != 0 && i != 1) flip = !flip;
                e.go.GetChild(i).GetComponent<SpriteRenderer>().flipX = flip;
            }
        }

        if (e.v.x != 0)
        {
            InterruptIdle(e);
        }

        if (!e.dead)
            GetAnimator(e).SetFloat("speed", Mathf.Abs(e.v.x));

    }

    /// <summary>
    /// Starts a jump: resets both jump timers, sets the impulse that UpdateEntityControl holds, and
    /// leaves the ground at once so the air branch runs in the same step. For the player it also
    /// requires a button release before the next jump.
    /// </summary>
    void TriggerJump(Entity e, float impulse)
    {
        if (e == player)
            requireJumpRetrigger = true;

        e.triggerJump = true;
        e.triggeredHighJump = false;
        e.triggerJumpTimer = jumpImpulseTimer;
        e.jumpImpulse = impulse;
        e.triggerHighJumpTimer = highJumpImpulseTimer;
        e.onGround = false;
        InterruptIdle(e);
        if (GetAnimator(e) != null)
            GetAnimator(e).SetTrigger("jump");
    }
    /// <summary>
    /// Launches an entity with the given velocity, which then evolves under gravity unless a jump
    /// impulse is still running; for the player it clears the jump-release lock. Used for knockback
    /// and for entities popped by a bumped block.
    /// </summary>
    void TriggerImpulse(Entity e, Vector2 vel)
    {
        if (e == player)
            requireJumpRetrigger = false;

        e.onGround = false;
        e.v = vel;
    }

    Entity EntityFromGameObject(GameObject go)
    {
        return go.GetComponent<EntityRef>().e;
    }

    /// <summary>
    /// Moves an entity by one step of velocity and resolves the result. The player first checks
    /// overlaps with other entities (pickups, Toad, stomps and deaths); then a box cast along the
    /// move handles walls, ceilings with block bumps, and landings, a down cast rechecks the
    /// ground, and falling below row 0 kills. The final x is wrapped and the collider follows;
    /// boarding or death can return early.
    /// </summary>
    void UpdateEntity(Entity e)
    {
        Vector2 op = e.p;
        // Proposed position; the checks below may pull it back before it is committed.
        Vector2 p = e.p + e.v;
        // Dead entities have no collider and use a zero size; they also skip world collision.
        Vector2 size = e.worldCollider != null ? e.worldCollider.size : Vector2.zero; // use collider size

        if (e == player)
        {
            inRangeOfToad = false;
        }

        bool checkEntities = e == player;
        if (checkEntities && !e.dead)
        {
            // The box sits at the proposed position, so contacts are judged where the player is
            // about to be.
            Collider2D[] cols = Physics2D.OverlapBoxAll(p + e.collisionOffset, size, 0, GOOMBA_LAYER);
            foreach (var col in cols)
            {
                var g = EntityFromGameObject(col.gameObject);
                Vector3 ps = col.transform.position;
                // Roughly the other entity's position relative to the player; negative y means it
                // is below.
                Vector2 off = new Vector2(ps.x, ps.y) - e.collisionOffset - p;

                if (g.type == EntityType.CoinDynamic)
                    continue;

                if (g.type == EntityType.Mushroom)
                {
                    soundManager.Play(SoundManager.Sound.OneUp);
                    KillEntity(g, Reason.Eaten);
                }
                else if (g.type == EntityType.CoinStatic)
                {
                    soundManager.Play(SoundManager.Sound.Coin);
                    KillEntity(g, Reason.Eaten);
                }
                else if (g.type == EntityType.Toad)
                {
                    inRangeOfToad = true;
                }
                else if ((e.onGround && off.y < -0.5f || !e.onGround && e.v.y < 0.01f && off.y < 0.5f))
                {
                    // A contact is a stomp when the player is grounded and the other is more than
                    // 0.5 below, or the player is airborne, not rising (v.y under 0.01) and the
                    // other is less than 0.5 above; anything else is a side hit. During
                    // invulnerability both kinds smash the enemy away instead.
                    if (respawnInvulnerabilityTimer <= 0)
                    {
                        // Squish it if we are already falling or are sitting on the ground
                        TriggerJump(e, startJumpImpulse); // BOUNCE
                        KillEntity(g, Reason.Squished);

                        if (UnityEngine.Random.value > 0.5f)
                        {
                            soundManager.Play(SoundManager.Sound.GoombaSquish);
                        }
                        else
                        {
                            soundManager.Play(SoundManager.Sound.GoombaSquish2);
                        }
                    }
                    else
                    {
                        // Collision with Goomba, but just spawned in on top of them so just smash it
                        TriggerImpulse(g, new Vector2(off.x * 2, 0.3f));
                        KillEntity(g, Reason.Smashed);
                        soundManager.Play(SoundManager.Sound.GoombaSquish2);
                    }
                }
                else
                {
                    if (respawnInvulnerabilityTimer <= 0)
                    {
                        // hit sideways goomba!
                        TriggerImpulse(e, new Vector2(-off.x * 2, 0.3f));
                        soundManager.Play(SoundManager.Sound.Die);
                        KillPlayer(e, Reason.Goombaed);
                        // Stops further overlap handling once the player is dead.
                        return;
                    }
                    else
                    {
                        // Collision with Goomba, but just spawned in on top of them so just smash it
                        TriggerImpulse(g, new Vector2(off.x * 2, 0.3f));
                        KillEntity(g, Reason.Smashed);
                        soundManager.Play(SoundManager.Sound.GoombaSquish2);
                    }
                }
            }
        }

        // Dead entities and dynamic coins pass through tiles.
        bool checkWorld = !e.dead && e.type != EntityType.CoinDynamic;
        // Player only, and only with no horizontal motion this step: a short 0.2 cast toward the
        // input catches a wall right beside the player.
        if (checkWorld && (e == player) && p.x == op.x)
        {
            // this can hit walls multiple times which will mean we move more than we want to
            // fairly rare though
            if (e.move != 0 || e.v.x != 0)
            {
                const float wallCheckDistance = 0.2f;
                float sign = Mathf.Sign(e.move);
                Vector2 movement = new Vector2(sign * wallCheckDistance, 0);
                RaycastHit2D[] hits = Physics2D.BoxCastAll(op + e.collisionOffset, size, 0f, movement.normalized, movement.magnitude, WORLD_LAYER);
                foreach (var hit in hits)
                {
                    // A normal opposing the input means a wall: input and speed are zeroed, x is
                    // pulled back 0.2 from the contact centre, and input is locked for up to 1 s.
                    if (Mathf.Sign(hit.normal.x) != Mathf.Sign(e.move))
                    {
                        e.move = 0f;
                        e.v.x = 0;
                        p.x = hit.centroid.x - movement.x;

                        requireMoveRetrigger = true;
                        requireMoveRetriggerTimer = 1.0f;
                    }
                }
            }
        }

        if (checkWorld)
        {
            // An entity that did not move keeps its state; collision, the ground recheck and the
            // out-of-bounds check are all skipped.
            if (p == op) return;

            // Sweeps the collider from the old to the proposed position against tile colliders
            // only.
            RaycastHit2D[] hits = Physics2D.BoxCastAll(op + e.collisionOffset, size, 0f,
                (p - op).normalized, (p - op).magnitude, WORLD_LAYER);
            Vector2 vel = e.v;

            // For non-players only the first hit is used: first is set after each hit, and the
            // next one breaks the loop.
            bool first = false;
            foreach (var hit in hits)
            {
                if (first && e != player)
                {
                    break;
                }
                bool movingRight = vel.x > 0;

                // On the ground only horizontal motion is corrected: with no input it is undone,
                // with input only when the hit normal opposes it.
                if (e.onGround)
                {
                    if (e.move == 0)
                    {
                        // reset horizontal
                        p.x = op.x;
                    }
                    else
                    {
                        if (Mathf.Sign(hit.normal.x) != Mathf.Sign(e.move))
                        {
                            p.x = op.x;
                            if (Mathf.Abs(e.move) < 0.01f) // I don't think we want this?
                            {
                                e.v.x = 0;

                                requireMoveRetrigger = true;
                                requireMoveRetriggerTimer = 1.0f;
                            }
                        }
                    }
                }
                else
                {
                    if (vel.y > 0) // going up
                    {
                        // A head hit counts only when the entity is within 0.3 of the tile centre
                        // horizontally and the tile below the hit block is not solid; a solid one
                        // there buries the face that was hit, as in the landing check.
                        bool aligned = Mathf.Abs(hit.centroid.x - (p.x + e.collisionOffset.x)) < 0.3f;
                        var pidx = GetTileIndexFromCollider(hit.collider);
                        // pidx.y is up-positive. Row height-1-(y-1) is the tile one step lower,
                        // and y = 0 has nothing below it.
                        var tileBelow = (pidx.y > 0) ? world.tiles[pidx.x, world.height - 1 - (pidx.y - 1)] : new World.Tile();
                        if (hit.normal.y < -0.1 && aligned && !World.TileSolid(tileBelow))
                        {
                            // The cell on top of the hit block, where anything standing on it
                            // sits.
                            Vector2 tilePosition = new Vector2(pidx.x, pidx.y + 1);
                            // bounce!
                            bool anyUnderHit = false; // need to re-align entity to block? if standing on goomba's head for example
                            bool isPlayerUnderHit = false; // does it count as a kill, special power-up, enemy, coin, etc.

                            // Type 3 only bounces; types 4 and 5 also give a reward when the
                            // player hits them; other types just stop the head.
                            switch (pidx.type)
                            {
                                case 3://SMALLDOUBLE:
                                    anyUnderHit = true;
                                    break;
                                case 4://QUESTION:
                                case 5://LARGEDOUBLE:
                                    anyUnderHit = true;
                                    isPlayerUnderHit = e == player;
                                    break;
                                default:
                                    break;
                            }
                            if (anyUnderHit)
                            {
                                Tile t = pidx.go.GetComponent<Tile>();
                                t.TriggerBounce();
                                // Anything but coins and Toad within 0.5 across and 0.3 vertically
                                // of the top cell is popped up; all but mushrooms are killed as
                                // Smashed, other goombas included.
                                foreach (var g in goombas)
                                {
                                    if (g.type == EntityType.Toad) continue;
                                    if (g.type == EntityType.CoinStatic) continue;
                                    if (g.type == EntityType.CoinDynamic) continue;

                                    Vector2 goff = g.p - tilePosition;

                                    if (Mathf.Abs(goff.y) <= 0.3f && Mathf.Abs(goff.x) <= 0.5f)
                                    {
                                        TriggerImpulse(g, new Vector2(goff.x * 2, 0.3f));
                                        if (g.type != EntityType.Mushroom)
                                        {
                                            if (e == player)
                                            {
                                                soundManager.Play(SoundManager.Sound.GoombaSquish);
                                            }
                                            KillEntity(g, Reason.Smashed);
                                        }
                                    }
                                }

                                // Rewards spawn only for the player, whose update runs outside the
                                // UpdateEntities loop over goombas, so adding to that list here
                                // does not disturb an enumeration.
                                if (isPlayerUnderHit)
                                {
                                    float r = UnityEngine.Random.value;

                                    // Reward odds: 75% coin, 15% mushroom, 10% goomba of the
                                    // planet's types. Mushroom and goomba pop up through
                                    // manualTriggerJump, the coin through the jump of 0.5 set by
                                    // Pinged.
                                    if (r < 0.75)
                                    {
                                        var coin = SpawnDynamicCoin(tilePosition);
                                        coin.manualTriggerJump = true;
                                        KillEntity(coin, Reason.Pinged);
                                        soundManager.Play(SoundManager.Sound.Coin);
                                    }
                                    else if (r < 0.9)
                                    {
                                        var mushroom = SpawnMushroom(tilePosition);
                                        mushroom.manualTriggerJump = true;
                                        soundManager.Play(SoundManager.Sound.GoombaSquish);
                                    }
                                    else
                                    {
                                        var type = EntityType.GoombaStandard;
                                        if (Random.value > 0.2)
                                        {
                                            type = worldInfo.goombaTypeNormal;
                                        }
                                        else
                                        {
                                            type = worldInfo.goombaTypeRare;
                                        }
                                        var goomba = SpawnGoomba(tilePosition, type);
                                        goomba.manualTriggerJump = true;
                                        soundManager.Play(SoundManager.Sound.Jump);
                                    }

                                    // A rewarded block changes type, 4 to 6 and 5 to 2, in the
                                    // tile grid and in this TileIndex, and takes the shared
                                    // material of the new type's prefab.
                                    if (pidx.type == 4)
                                    {
                                        world.tiles[pidx.x, world.height - 1 - pidx.y].type = 6;
                                        pidx.type = 6;
                                        pidx.go.GetComponent<MeshRenderer>().material = PrefabFromTileType(6).GetComponent<MeshRenderer>().sharedMaterial;
                                    }
                                    else if (pidx.type == 5)
                                    {
                                        world.tiles[pidx.x, world.height - 1 - pidx.y].type = 2;
                                        pidx.type = 2;
                                        pidx.go.GetComponent<MeshRenderer>().material = PrefabFromTileType(2).GetComponent<MeshRenderer>().sharedMaterial;
                                    }
                                }

                                else if (e == player)
                                {
                                    soundManager.Play(SoundManager.Sound.GoombaSquish);
                                }
                            }
                            else if (e == player)
                            {
                                soundManager.Play(SoundManager.Sound.Hitbox);
                            }

                            // bounce messes up the tile state
                            if (anyUnderHit)
                                e.v.y = -0.1f;
                            else
                                e.v.y = -0.15f;

                            // Colliding with ceiling tile, stop pushing upwards
                            e.triggerJump = false;
                            e.jumpImpulse = 0;
                            // Placed just below the contact; v.y was set downward above, -0.1
                            // after a bounce and -0.15 otherwise.
                            p = hit.centroid - e.collisionOffset + new Vector2(0, -0.1f);
                            if (e == player && enteringShip)
                            {
                                GetBackInShip();
                                return;
                            }
                        }
                        else if (hit.normal.x < -0.1 && e.v.x > 0)
                        {
                            p.x = op.x;
                            e.v.x = 0;
                        }
                        else if (hit.normal.x > 0.1 && e.v.x < 0)
                        {
                            p.x = op.x;
                            e.v.x = 0;
                        }
                    }
                    else
                    {
                        // going down
                        if (hit.normal.x < -0.1)
                        {
                            p.x = op.x;
                            e.v.x = 0;
                        }
                        else if (hit.normal.x > 0.1)
                        {
                            p.x = op.x;
                            e.v.x = 0;
                        }
                        // Online check
                        // can cause enemies to teleport when jumping out of ship neard edge of platform
                        if (hit.normal.y > 0.1)
                        {
                            // This check fixes the teleporting enemy issue near edges 
                            // but it also means enemies can't walk off tall blocks
                            if (Mathf.Abs(hit.centroid.x - (p.x + e.collisionOffset.x)) < 0.3f)
                            {
                                // Landing checks the tile above the hit one, array row height - 2
                                // - y; e.g. height 20 and y 5 give row 13, upward row 6. A solid
                                // tile there buries the hit face, so the hit is skipped.
                                var idx = GetTileIndexFromCollider(hit.collider);
                                var tileAbove = idx.y < world.height - 1 ? world.tiles[idx.x, world.height - 2 - idx.y] : new World.Tile();
                                if (World.TileSolid(tileAbove))
                                {
                                    // should never happen since we do a boxcast in that direction a few frames before this cast
                                    // if I'm wrong if will teleport slightly but we've fixed enough here, the results aren't critical!
                                    first = true;
                                    continue;
                                }

                                e.triggerJump = false;
                                e.onGround = true;
                                e.v.y = 0;
                                // Snaps to the top of the tile row, taking the cast's x.
                                p = new Vector2(hit.centroid.x, idx.y + 1);
                                InterruptIdle(e);
                                GetAnimator(e).SetTrigger("onGround");
                            }
                        }
                    }
                }
                first = true;
            }

            // The ground recheck uses 80% of the width, so an entity drops once less than a tenth
            // of its width is over ground; the cast reaches 0.8 below the box.
            if (e.onGround)
            {
                // need to double-check on-ground state
                Vector2 groundCastDir = new Vector2(0, -1);
                Vector2 side = size;
                side.x *= 0.8f;
                RaycastHit2D groundHit = Physics2D.BoxCast(p + e.collisionOffset, side, 0f, groundCastDir, 0.8f, WORLD_LAYER);
                if (groundHit.collider == null)
                {
                    e.onGround = false;
                    e.jumpImpulse = 0;
                    InterruptIdle(e);
                    GetAnimator(e).SetTrigger("fall");
                }
            }
        }

        // Below row 0 is inside the core: other entities die, and the player dies or, in
        // standalone play without StandaloneCanDie, is launched back up with impulse 2.
        if (!e.dead && e.type != EntityType.CoinDynamic && p.y < 0)
        {
            if (e != player)
            {
                // Kill it and cleanup
                KillEntity(e, Reason.OutOfBounds);
            }
            else
            {
                if (StandalonePlay && !StandaloneCanDie)
                {
                    TriggerJump(e, 2);
                    soundManager.Play(SoundManager.Sound.Jump);
                }
                else
                {
                    KillPlayer(e, Reason.OutOfBounds);
                    soundManager.Play(SoundManager.Sound.Die);
                }
            }
        }

        // op becomes the position before this step, which the AI compares with p to detect being
        // blocked.
        e.op = e.p;
        // x wraps; y is not clamped.
        e.p.x = WrapX(p.x);
        e.p.y = p.y;
        if (e.worldCollider != null)
            e.worldCollider.transform.localPosition = (e.p + e.collisionOffset);
    }

    /// <summary>
    /// Does nothing in standalone play unless StandaloneCanDie is set. Otherwise records the death
    /// spot for respawn and enters Dying; only a goomba death plays the die animation. The collider
    /// stays, and the player's overlap check skips a dead player through e.dead.
    /// </summary>
    void KillPlayer(Entity e, Reason reason)
    {
        if (!StandalonePlay || (StandalonePlay && StandaloneCanDie))
        {
            e.dead = true;
            playerDiePosition = player.p;
            if (reason == Reason.Goombaed)
            {
                // Play death animation
                GetAnimator(e).SetTrigger("die");
            }
            else if (reason == Reason.OutOfBounds)
            {
                // No special behaviour, will just fall off screen
            }
            mode = Mode.Dying;
        }
    }

    /// <summary>
    /// Marks an entity dead once; repeated kills are ignored. Its collider is destroyed and the
    /// reference cleared, while the object stays for dyingTimer seconds: 1 out of bounds, 4
    /// squished, 2 smashed, 0.05 eaten, 0.75 pinged. Goomba kills lower worldInfo.goombaCount.
    /// </summary>
    void KillEntity(Entity e, Reason reason)
    {
        if (e.dead) return;

        e.dead = true;

        // Kill collider, objrot will still be available so we
        // can animate / handle physics / whatever
        Destroy(e.worldCollider.gameObject);
        e.worldCollider = null;

        if (e.type == EntityType.GoombaAlwaysJump ||
            e.type == EntityType.GoombaCanJump ||
            e.type == EntityType.GoombaStandard)
        {
            if (worldInfo != null)
            {
                worldInfo.goombaCount -= 1;
            }
        }

        if (reason == Reason.OutOfBounds)
        {
            e.dyingTimer = 1.0f;
            e.move = 0;
            e.jump = 0;
        }
        else if (reason == Reason.Squished)
        {
            if (gmu)
            {
                gmu.OnGoombaSquished();
            }

            e.dyingTimer = 4.0f;
            e.move = 0;
            e.jump = 0;

            // Hijack this goomba and simply turn his sprite
            // upside down then make him slowly fly up then sink back down to the world
            // until he's off screen
            if (e.onGround)
            {
                // An airborne squished goomba keeps its velocity; a grounded one stops.
                e.v = Vector2.zero;
            }

            // Squishing swaps the children: child 0 shown, child 1 hidden, and every decoration
            // hidden.
            e.go.GetChild(0).gameObject.SetActive(true); // enable body
            e.go.GetChild(1).gameObject.SetActive(false); // disable collision

            // reset decorations
            for (int i = 2; i < e.go.childCount; i++)
            {
                e.go.GetChild(i).gameObject.SetActive(false);
            }
        }
        else if (reason == Reason.Smashed)
        {
            // Make goomba go flying up
            e.dyingTimer = 2.0f;
            e.move = 0;
            e.jump = 0;
        }
        else if (reason == Reason.Eaten)
        {
            if (gmu != null)
            {
                if (e.type == EntityType.Mushroom)
                {
                    gmu.OnLivesIncreased();
                }
                if (e.type == EntityType.CoinStatic)
                {
                    gmu.OnCoinCollected();
                    // Marks the coin collected in the coin list so CreateWorldGeometry skips it if
                    // this list is used again; this happens only when gmu is set.
                    world.coins[e.coinIndex] = new Vector2(-1, 0); // delete it.
                }
            }
            e.dyingTimer = 0.05f;
            e.move = 0;
            e.jump = 0;
        }
        else if (reason == Reason.Pinged)
        {
            if (gmu)
            {
                gmu.OnCoinCollected();
            }
            e.dyingTimer = 0.75f;
            // Dead entities still run control and movement until their timer ends, so this jump of
            // 0.5 pops the coin up with an impulse of 0.125.
            e.jump = 0.5f;
        }
        else
        {
            Debug.LogError("Unknown kill mode");
        }
    }

    /// <summary>
    /// Runs AI and physics for every entity in goombas. Dead ones count down dyingTimer; when it
    /// passes zero their object is destroyed and they are queued in killList, and until then they
    /// keep moving without world collision. Live ones choose move and jump by type before
    /// UpdateEntityControl and UpdateEntity run.
    /// </summary>
    void UpdateEntities()
    {
        float dt = Time.fixedDeltaTime;
        foreach (var e in goombas)
        {
            bool localKill = false;
            if (e.dead)
            {
                if (e.dyingTimer > 0)
                {
                    e.dyingTimer -= dt;
                    if (e.dyingTimer < 0)
                    {
                        localKill = true;
                        e.dyingTimer = 0;
                        killList.Add(e);

                        Destroy(e.go.gameObject);
                        e.go = null;
                    }
                }
            }
            else
            {
                if (e.type == EntityType.CoinStatic)
                {
                    // nothing to see here, this is a static coin.
                    continue;
                }
                else if (e.type == EntityType.Toad)
                {
                    // nothing to see
                    continue;
                }
                else if (e.manualTriggerJump)
                {
                    // One full jump for an entity popped out of a block.
                    e.jump = 1;
                    e.manualTriggerJump = false;
                }
                else if (e.type == EntityType.Mushroom)
                {
                    // Every 0.1 s a mushroom turns round if it has not moved since the previous
                    // step.
                    e.decisionTimer -= dt;
                    if (e.decisionTimer < 0)
                    {
                        if (e.p == e.op)
                        {
                            e.f.x = -e.f.x;
                        }

                        e.decisionTimer = 0.1f;
                    }
                    e.move = e.f.x * 0.5f; // Maintain walking
                    e.jump = 0;
                }
                else if (e.type == EntityType.CoinDynamic)
                {
                    e.jump = 0;
                }
                else
                {
                    e.jump = 0;
                    e.decisionTimer -= dt;


                    // Periodic small hop every 4 to 6 s; jump 0.1 gives an impulse of 0.025. A
                    // stopped goomba also picks a direction; Mathf.Sign of the random value is
                    // never zero.
                    e.randomGoombaJumpHackTimer -= dt;
                    if (e.randomGoombaJumpHackTimer <= 0)
                    {
                        e.randomGoombaJumpHackTimer = 4f + 2f * Random.value;
                        e.jump = 0.1f;
                        if (e.move == 0)
                        {
                            e.move = Mathf.Sign(UnityEngine.Random.Range(-1f, 1f));
                        }
                    }
                    else
                    {
                        switch (e.type)
                        {
                            case EntityType.GoombaStandard:
                                if (e.decisionTimer < 0)
                                {
                                    if (e.p == e.op)
                                    {
                                        e.f.x = -e.f.x;
                                    }

                                    e.decisionTimer = 0.1f;
                                }
                                e.move = e.f.x * 0.5f; // Maintain walking
                                break;
                            case EntityType.GoombaAlwaysJump:
                            case EntityType.GoombaCanJump:
                                bool alwaysJump = e.type == EntityType.GoombaAlwaysJump;

                                // Jumpers decide only on the ground when their timer ends: reverse
                                // with 20% (always-jump) or 70% (can-jump) chance, else face a
                                // random way, then jump always or with 15% chance.
                                if (e.decisionTimer < 0 && e.onGround)
                                {
                                    if (Random.value > (alwaysJump ? 0.8f : 0.3f))
                                    {
                                        if (e.f.x > 0) e.f.x = -1;
                                        else e.f.x = 1;
                                    }
                                    else
                                    {
                                        e.f.x = (Random.value > 0.5) ? -1 : 1;
                                    }

                                    e.decisionTimer = alwaysJump ? 0.5f : Random.Range(2.0f, 4.0f);
                                    if (alwaysJump || Random.value > 0.85f)
                                        e.jump = 1;
                                    else e.jump = 0;
                                }
                                else
                                {
                                    e.jump = 0;
                                }
                                e.move = e.f.x * 0.5f; // Maintain walking
                                break;
                        }
                    }
                }
            }
            if (e.type == EntityType.CoinStatic)
            {
                // nothing to update, we're a static coin
                continue;
            }
            else if (e.type == EntityType.Toad)
            {
                // nothing to update, toad lives forever
                continue;
            }
            else
            {
                // Skipped on the step the entity was queued for removal, since its object is gone.
                if (!localKill)
                {
                    UpdateEntityControl(e);
                    UpdateEntity(e);
                }
            }
        }
    }

    /// <summary>
    /// Computes cameraPosition in flat coordinates at a fixed height of 8 rows; TransformToUniverse
    /// places the camera.
    /// </summary>
    void UpdateCamera()
    {
        const float vertPos = 8;
        // For now just change x to track player

        if (StandaloneMode && !StandalonePlay)
        {
            // Standalone mode - try to use a goomba position if any are around
            foreach (Entity e in goombas)
            {
                if (e.type == EntityType.GoombaAlwaysJump ||
                    e.type == EntityType.GoombaCanJump ||
                    e.type == EntityType.GoombaStandard)
                {
                    if (!e.dead)
                    {
                        cameraPosition = e.p;
                        cameraPosition.y = vertPos;
                        break;
                    }
                }
            }
        }
        else
        {

            if (timeSinceLeftShip > 0)
            {
                timeSinceLeftShip -= Time.fixedDeltaTime;
                if (timeSinceLeftShip < 0) timeSinceLeftShip = 0;
                // Mathf.Lerp clamps t to 0..1: from the 1.5 s start, the first 0.5 s keep x and
                // follow the player's height, then the last second blends to the player's x and
                // height 8.
                float t = 1 - timeSinceLeftShip;
                cameraPosition.x = Mathf.Lerp(cameraPosition.x, player.p.x, t);
                cameraPosition.y = Mathf.Lerp(player.p.y, vertPos, t);
            }
            else
            {
                cameraPosition.x = player.p.x;
                cameraPosition.y = vertPos;
            }
        }

        // Camera is transformed in universe update
    }


    /// <summary>
    /// Places the player, every entity in goombas and the camera onto the planet each step; entity
    /// positions are lowered by half a unit.
    /// </summary>
    void TransformToUniverse()
    {

        float offsety = -0.5f;
        // player
        float z = 0;
        if (mode == Mode.Playing || mode == Mode.Dying)
        {
            TransformWorldToUniverse(player.p + new Vector2(0, offsety + z), player.go, true);
        }

        // goombas
        foreach (Entity e in goombas)
        {
            TransformWorldToUniverse(e.p + new Vector2(0, offsety + z), e.go, true);
        }

        // camera
        if (mode == Mode.Playing || mode == Mode.Dying || (StandaloneMode && !StandalonePlay))
        {
            // The camera moves in absolute space and turns gradually unless in standalone play.
            TransformWorldToUniverse(cameraPosition, Camera.main.transform,
                true, !StandalonePlay, true);
        }
    }

    /// <summary>
    /// Places tr on the planet from world coordinates. With rotate set it also rotates tr to match
    /// the surface angle.
    /// </summary>
    void TransformWorldToUniverse(Vector2 p, Transform tr, bool rotate, bool smooth = false, bool absolute = false)
    {
        Vector2 c;
        float angle;
        TransformWorldToUniverse(p, out c, out angle);

        Vector3 offset = new Vector3(c.x, c.y, tr.localPosition.z);

        if (absolute)
        {
            tr.position = worldRoot.position + offset;
        }
        else
        {
            tr.localPosition = offset;
        }
        if (rotate)
        {
            Quaternion quat = Quaternion.Euler(0, 0, angle);
            float slerp_speed = 45;

            // RotateTowards turns at most 45 degrees per second of fixed time.
            if (smooth)
            {
                quat = Quaternion.RotateTowards(absolute ? tr.rotation : tr.localRotation, quat, Time.fixedDeltaTime * slerp_speed);
            }
            if (absolute)
                tr.rotation = quat;
            else
            {
                tr.localRotation = quat;
            }
        }
    }

    /// <summary>
    /// Column x sits at the angle a = 2*PI*x/width clockwise from straight up, at radius
    /// worldRadius + p.y; c is relative to worldRoot, and angle (degrees) turns an object's up away
    /// from the planet's centre.
    /// </summary>
    void TransformWorldToUniverse(Vector2 p, out Vector2 c, out float angle)
    {
        // Example: width 400 and x 100 give a = π/2, so c = (r, 0) to the right of the centre and
        // angle = -90°.
        float a = 2f * Mathf.PI * p.x / world.width;
        float r = worldRadius + p.y;
        c = new Vector2(r * Mathf.Sin(a), r * Mathf.Cos(a));
        angle = -a * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Inverse of the mapping above for a point relative to worldRoot's position; the root's
    /// rotation is not taken into account. Atan2 measures counterclockwise from +x, and 0.25 -
    /// angle / 2π turns that into the clockwise fraction from straight up. Example: a point
    /// straight left has angle π, f = -0.25 wrapped to 0.75, so x = 0.75 × width; r is the height
    /// above the surface.
    /// </summary>
    Vector2 TransformUniverseToWorld(Vector2 p)
    {
        var sp = worldRoot.transform.position;

        Vector2 p2 = p - new Vector2(sp.x, sp.y);
        float angle = Mathf.Atan2(p2.y, p2.x);
        float r = p2.magnitude - worldRadius;
        float f = 0.25f - (angle / (2f * Mathf.PI));
        if (f < 0) f += 1;
        if (f >= 1) f -= 1;
        return new Vector2(f * world.width, r);
    }

    public int HashCoord(int x, int y)
    {
        return new Pair<int, int>(x, y).GetHashCode();
    }
}
