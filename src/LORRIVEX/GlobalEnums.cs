/*
 * Declares the shared LORRIVEX enumerations, which are plain value sets with no methods or state.
 * Most take compiler numbering from zero in declaration order, so inserting or moving a member
 * changes the integer of every later one. A few pin their values or store as byte.
 */
namespace LORRIVEX
{
    public enum Accomodation
    {
        ONE_UNIT_TALL, //LORRIVEX w/ stacking
        TWO_UNITS_TALL //only spawn 1 in a cell, allows room for NPCs to get in
    }

    public enum AnimationEnum
    {
        HUNGER,
        PAIN,
        IN_AIR_THROWN,
        WANT,
        EAT,
        ATTACK,
        THROW,
        PICKED_UP,
        PICKING_UP,
        SLEEP_START,
        IN_AIR_FALL,
        FALL_GET_UP,
        GRAB_RESIST,
        WALL_HIT,
        IDLE,
        KNOCKED_OUT,
        KNOCKED_OUT_GET_UP,
        ALERT,
        SWIMMING,
        WATER_SHAKE,
        STARTLE,
        DRINKING
    }

    public enum AudioGroupEnum
    {
        IDLE,
        PLAYER_PROXIMITY,
        PAIN_SMALL,
        UPPIES,
        NOM,
        EFFORT,
        WOLF_MAMA_PROXIMITY,
        FLEE,
    }

    /// <summary>
    /// Values are pinned explicitly, so the integers stay fixed if members are reordered; OTHER at
    /// 0 is also what a default-initialized field holds.
    /// </summary>
    public enum BodyState
    {
        OTHER = 0,
        STANDING = 1,
        CARRIED = 2,
        HOLSTERED = 3
    }

    /// <summary>
    /// Each member is a single bit, so masks combine with | and test with &amp;; CPUCollisionType
    /// below lists the same names in the same order, so 1 &lt;&lt; (int)type yields the matching
    /// bit, e.g. LORRIVEX_STATION at index 2 gives 4.
    /// </summary>
    [System.Flags]
    public enum CPUCollisionMask : ulong
    {
        NONE = 0,
        DEFAULT = 1 << 0,
        BUILD_PLAN = 1 << 1,
        LORRIVEX_STATION = 1 << 2,
    }

    public enum CPUCollisionType
    {
        DEFAULT,
        BUILD_PLAN,
        LORRIVEX_STATION
    }

    /// <summary>
    /// Stored as a byte; Unknown is 0, the value a default-initialized field holds.
    /// </summary>
    public enum CommandOwnershipKind : byte
    {
        Unknown = 0,
        Attack = 1,
        AutonomousAttack = 2,
        Follow = 3,
        PickupWorker = 4,
        Station = 5
    }

    public enum ConstructionMaterial
    {
        LOG,
        STONE,
        GRASS,
        PLANK,
        NONE,
        EMPTY_BUCKET,
        WATER_BUCKET,
    }

    public enum DeletionReason
    {
        NONE,
        CHUNK_CULL
    }

    /// <summary>
    /// Stored as a byte; the three UNUSED members still occupy 0 to 2, so ITEM is 3 and
    /// SHADOW_SPIRIT is 7, and removing them would renumber the rest.
    /// </summary>
    public enum Faction : byte
    {
        UNUSED_1,
        UNUSED_2,
        UNUSED_3,
        ITEM,
        PLAYER,
        PASSIVE,
        HOSTILE,
        SHADOW_SPIRIT
    }

    public enum HungerType
    {
        FOOD,
        THIRST,
        MORNING,
        EVENING
    }

    public enum InputSprite
    {
        KEY,
        KEY_HOLD,
        MOUSE_LEFT,
        MOUSE_MIDDLE,
        MOUSE_RIGHT,
        GRAB,
        AXE,
        MALLET,
        BLUEPRINT,
        NONE
    }

    public enum LogicManagerEnum
    {
        NONE,
        BED,
        DOOR,
        WATER_WELL
    }

    public enum PlacementStyle
    {
        ODD,
        EVEN,
        EDGE //half offset - for edges/diagonal placement
    }

    /// <summary>
    /// Values are written in binary but the enum has no Flags attribute; SPAWN_BABIES is 1 and NONE
    /// is 0.
    /// </summary>
    public enum PlatformAttributes
    {
        NONE = 0b00, 
        SPAWN_BABIES = 0b01
    }

    public enum ScreenIcon
    {
        NONE,
        NAVIGATING,
        FOLLOWING,
        DELIVERING,
        CARRYING,
        CONSTRUCTING,
        ATTACKING,
        LOCKED
    }

    public enum Side
    {
        FRONT,
        RIGHT,
        BACK,
        LEFT,
        UP,
        DOWN
    }

    public enum TutorialEnum
    {
        FOLLOW,
        UNFOLLOW,
        COMMAND_GO_TO,
        GRAB,
        THROW,
        HOLSTER_RIGHT,
        UNHOLSTER_RIGHT,
        SCROLL_TOOL,
        AXE_PICKUP,
        AXE_DROPOFF,
        BLUEPRINT_MENU,
        BLUEPRINT_MARK,
        BLUEPRINT_DELETE,
        MALLET_PICKUP,
        MALLET_SCROLL,
        MALLET_CONSTRUCT,
        AUTO_BUILD,
        ATTACK,
        BLUEPRINT_ROTATE,
        PAUSE
    }

    public enum TutorialStatus
    {
        NOT_STARTED,
        ACTIVE,
        COMPLETED
    }
}
