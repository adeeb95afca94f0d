/*
 * Keeps the state of one roof block and, on the server, works out which roof pieces it shows from
 * the roof blocks around it. A build resets the working Identity from the stored orientations and
 * reads the Identity of nearby roof blocks. It then fills the elements list and, for Standard
 * blocks, a secondary list taken from the block behind. An order-independent hash of the element
 * strings is compared before and after each build, and only a change notifies the neighbours and
 * marks the entity dirty, so a change spreads through a roof until the piece lists stop changing.
 * The element lists reach the client through the tree attributes and become collision boxes and a
 * mesh there, while players can fix the slope and corner by cycling an override index, add or saw
 * off plank trim, and have orientations rotated or mirrored when a schematic is placed.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace oneroof.src
{
    /// <summary>
    /// Two kinds share this class, chosen by _type: Standard blocks slope in one direction and can
    /// turn into corners, while Alternate blocks form ridges, hips, connectors and eave joins from
    /// the slopes that meet them. IRotatable is served by OnTransformed.
    /// </summary>
    public class OneRoofEntity : BlockEntity, IRotatable
    {

        /// <summary>
        /// Bit flags recording which neighbours matched during ConstructElementsStandard. Each
        /// value is a distinct power of two, so they combine with OR into one int (UP | FWD gives
        /// 5) and are tested with AND against a mask.
        /// </summary>
        readonly struct RoofMatch
        {
            public static readonly int UP = 1;
            public static readonly int DOWN = 2;
            public static readonly int FWD = 4;
            public static readonly int BACK = 8;
            /// <summary>
            /// Set when the neighbour in the facing direction runs crosswise and the block on the
            /// side opposite that neighbour's orientation is missing or faces another way; it turns
            /// this block into a corner piece.
            /// </summary>
            public static readonly int CORNER = 16;
            /// <summary>
            /// Only set together with DOWN, when the block below carries this block's orientation
            /// in its secondary list rather than its primary one; the steep slope then depends on
            /// the lower block's secondary placement.
            /// </summary>
            public static readonly int SECONDARY = 32;
        }
        /// <summary>
        /// Working description of the block, rebuilt on every build and read directly by
        /// neighbours. Being a struct, plain assignment copies only the list and array references,
        /// so two copies would share and mutate the same lists; DeepCopy exists so the rollback
        /// snapshot does not.
        /// </summary>
        public struct IdentityConfig
        {
            public List<int> Orientations; //primary Orientation
            public List<int> PerpendicularOrientations;//perpendicular to primary Orientation
            /// <summary>
            /// Orientation of the crosswise roof whose slope this block carries as its secondary
            /// piece; filled by ConstructSecondaryElements and read by the blocks above and ahead.
            /// </summary>
            public List<int> SecondaryOrientations;
            /// <summary>
            /// Alternate blocks only: sides on which an eave piece was placed; neighbouring
            /// Alternate blocks pair these up to build eave corners.
            /// </summary>
            public List<int> EaveOrientations;
            /// <summary>
            /// Alternate blocks only: sides that received a hip ridge piece.
            /// </summary>
            public List<int> RidgeOrientations;
            /// <summary>
            /// Indexed by INDEX_HOR, INDEX_VER and INDEX_SEC; middle is the neutral value that
            /// GetPrimaryPlacement skips over.
            /// </summary>
            public OneRoofElement.Placement[] Placement;
            /// <summary>
            /// Same three slots; 3 is the neutral slope, and standard builds keep values above 3 in
            /// the vertical slot and values below 3 in the horizontal slot.
            /// </summary>
            public int[] Slope;
            /// <summary>
            /// True when this block was built as a corner, which also adds the crosswise
            /// orientation to Orientations.
            /// </summary>
            public bool Corner;
            /// <summary>
            /// True when the block ahead is a corner (two orientations) or an Alternate block (four
            /// perpendicular orientations), and copied from the crosswise neighbour when this block
            /// is a corner; it lets a corner take its shallow slope from the block ahead.
            /// </summary>
            public bool CornerSegment;
            /// <summary>
            /// True once any secondary piece is present; the next block along the same row reads it
            /// before copying the secondary pieces.
            /// </summary>
            public bool secondary;

            /// <summary>
            /// Parameterless struct constructor, run by the Identity field initialiser;
            /// default(IdentityConfig) would skip it and leave every list and array null.
            /// </summary>
            public IdentityConfig()
            {
                Orientations = new List<int>();
                PerpendicularOrientations = new List<int>();
                SecondaryOrientations = new List<int>();
                EaveOrientations = new List<int>();
                RidgeOrientations = new List<int>();
                // All three slots start neutral, so GetPrimaryPlacement and GetPrimarySlope fall
                // through to the horizontal value until a build sets one.
                Placement = new OneRoofElement.Placement[] {
                    OneRoofElement.Placement.middle, 
                    OneRoofElement.Placement.middle, 
                    OneRoofElement.Placement.middle 
                };
                Slope = new int[]{ 3, 3, 3 };
                Corner = false;
                CornerSegment = false;
                secondary = false;
            }

            /// <summary>
            /// Resets the primary data and all three slope and placement slots, including the
            /// secondary slot, while leaving SecondaryOrientations, secondary and the alternate
            /// lists alone; after a primary build the secondary slot reads 3 and middle until the
            /// next secondary build sets it again.
            /// </summary>
            public void ClearStandard()
            {
                Orientations.Clear();
                PerpendicularOrientations.Clear();
                Placement[INDEX_HOR] = Placement[INDEX_VER] = Placement[INDEX_SEC] = OneRoofElement.Placement.middle;
                Slope[INDEX_HOR] = Slope[INDEX_VER] = Slope[INDEX_SEC] = 3;
                Corner = false;
                CornerSegment = false;
            }

            public void ClearSecondary()
            {
                SecondaryOrientations.Clear();
                secondary = false;
            }

            public void ClearAlternate()
            {
                EaveOrientations.Clear();
                RidgeOrientations.Clear();
            }

            /// <summary>
            /// Steep slopes are stored in the vertical slot and shallow ones in the horizontal
            /// slot, so whichever slot is not 3 is the real slope: Slope {2, 3, 3} gives 2, {3, 5,
            /// 3} gives 5, and {3, 3, 3} gives 3.
            /// </summary>
            public int GetPrimarySlope()
            {
                return Slope[INDEX_VER] != 3 ? Slope[INDEX_VER] : Slope[INDEX_HOR];
            }

            /// <summary>
            /// Same fall-through for placement: the vertical slot wins unless it is middle, so
            /// {lower, middle, middle} yields lower and {upper, lower, middle} yields lower.
            /// </summary>
            public OneRoofElement.Placement GetPrimaryPlacement()
            {
                return Placement[INDEX_VER] != OneRoofElement.Placement.middle ? Placement[INDEX_VER] : Placement[INDEX_HOR];
            }

            public IdentityConfig DeepCopy()
            {
                // MemberwiseClone boxes a copy of the struct and the cast unboxes it; every list
                // and array is then replaced with a fresh copy so later edits to Identity cannot
                // reach the snapshot.
                IdentityConfig other = (IdentityConfig)this.MemberwiseClone();
                other.Orientations = new List<int>(Orientations);
                other.PerpendicularOrientations = new List<int>(PerpendicularOrientations);
                other.SecondaryOrientations = new List<int>(SecondaryOrientations);
                other.EaveOrientations = new List<int>(EaveOrientations);
                other.RidgeOrientations = new List<int>(RidgeOrientations);
                // Only the three slot indices are copied, so both arrays are expected to hold
                // exactly three entries.
                other.Placement = new OneRoofElement.Placement[] { Placement[INDEX_HOR], Placement[INDEX_VER], Placement[INDEX_SEC] };
                other.Slope = new int[] { Slope[INDEX_HOR], Slope[INDEX_VER], Slope[INDEX_SEC] };
                return other;
            }

        }
        /// <summary>
        /// Slopes this block type may use, read from the block's slopes attribute in Initialize.
        /// With the default {3}, both Max() &gt; 3 and Min() &lt; 3 fail, so automatic builds only
        /// produce slope 3.
        /// </summary>
        struct SupportSettings
        {
            public List<int> Slopes;

            public SupportSettings()
            {
                Slopes = new List<int> { 3 };
            }
        }

        /// <summary>
        /// Written by ToTreeAttributes and compared with the loaded buildVersion in Initialize; a
        /// mismatch makes the server rebuild the block, so changing this value rebuilds every roof
        /// block once when it is next loaded.
        /// </summary>
        private const string BUILD_VERSION = "2";        
        /// <summary>
        /// Public so neighbouring entities can read each other's computed state during their own
        /// builds.
        /// </summary>
        public IdentityConfig Identity = new IdentityConfig();
        SupportSettings Support = new SupportSettings();
        public const int INDEX_UP = 0;
        public const int INDEX_DOWN = 1;

        /// <summary>
        /// Slot indices into IdentityConfig.Slope and Placement: horizontal run, vertical run and
        /// the secondary piece.
        /// </summary>
        public const int INDEX_HOR = 0;
        public const int INDEX_VER = 1;
        public const int INDEX_SEC = 2;

        /// <summary>
        /// Index into Overrides; 0 means automatic, and any other value fixes slope and placement
        /// and makes BuildStandard use ConstructElementsStandardOverride.
        /// </summary>
        private int Override;
        /// <summary>
        /// Forced corner direction used with an override; it is stepped through none and the next
        /// two enum values.
        /// </summary>
        private OneRoofElement.CornerOrientation OverrideCorner;
        private OneRoofBlock.Type _type;
        /// <summary>
        /// Persisted base orientations set by SetAttributes or loaded from the tree. Each standard
        /// build restarts Identity.Orientations from these, so a corner orientation added to
        /// Identity is never stored here.
        /// </summary>
        List<int> _orientations = new List<int>();//primary Orientations
        /// <summary>
        /// Persisted with _orientations: for a Standard block the clockwise and then the
        /// counter-clockwise neighbour of its orientation, for an Alternate block all four
        /// horizontal directions.
        /// </summary>
        List<int> _PerpendicularOrientations = new List<int>(); //perpendicular to primary orientation
        
        /// <summary>
        /// Main roof pieces; their ToString values feed both the mesh and the change hash, and they
        /// are protobuf-serialised into the tree.
        /// </summary>
        protected internal List<OneRoofElement> elements = new List<OneRoofElement>();
        /// <summary>
        /// Pieces borrowed from the block behind: a crosswise roof's slope, a secondary copied
        /// along the row, or an Alternate block's ridge or eave pieces.
        /// </summary>
        protected internal List<OneRoofElement> secondaryElements = new List<OneRoofElement>();
        /// <summary>
        /// Snapshots taken by SaveElements before each build and put back by RestoreElements when
        /// construction throws.
        /// </summary>
        protected internal List<OneRoofElement> savedElements = new List<OneRoofElement>();
        protected internal List<OneRoofElement> savedSecondaryElements = new List<OneRoofElement>();

        /// <summary>
        /// Set just before the build call and cleared as soon as the build starts.
        /// </summary>
        private volatile bool buildQueued = false;
        private volatile bool buildSecondaryQueued = false;

        /// <summary>
        /// Either "none" or, after Initialize's conversion, a numeric block id stored as a string;
        /// every trim piece is skipped while it is "none".
        /// </summary>
        protected string trim = "none";

        /// <summary>
        /// Client-only mesh produced by GenerateMeshData and handed to the tesselator.
        /// </summary>
        protected internal MeshData mesh = null;
        /// <summary>
        /// Collision boxes from both element lists; null until GenerateBoxes first runs.
        /// </summary>
        protected Cuboidf[] boxes;
        /// <summary>
        /// Consecutive failed builds, shared by the primary and secondary builds; any successful
        /// build resets it, and a failing build is retried at most twice.
        /// </summary>
        private int rebuildAttempts = 0;
        /// <summary>
        /// Build version read from the tree; empty when the stored data has none.
        /// </summary>
        private string buildVersion;
        
        /// <summary>
        /// Fill-override state read from the tree; the toggle and set-block handlers in this class
        /// return false without using it.
        /// </summary>
        protected bool overrideFillBlock = false;
        protected int overrideFillBlockID = -1;

        /// <summary>
        /// Packet id carrying the client's override choice to the server.
        /// </summary>
        public enum EnumOneRoofPacket
        {
            Attributes = 1000
        }
        /// <summary>
        /// Override choices as (slope, placement), stepped through by BuildNextOverride and
        /// OnOverrideStep. Entry 0 is automatic mode, entries 1 to 5 are the shallow slopes, entry
        /// 6 is the neutral slope 3 with middle placement, and entries 7 to 11 are the steep
        /// slopes. The stepping code falls back to 0 whenever the next entry's slope is above the
        /// largest supported slope.
        /// </summary>
        readonly (int, OneRoofElement.Placement)[] Overrides =
        {
            (0,OneRoofElement.Placement.none), (1,OneRoofElement.Placement.lower), (1,OneRoofElement.Placement.middle),
            (1,OneRoofElement.Placement.upper), (2,OneRoofElement.Placement.lower),(2,OneRoofElement.Placement.upper),
            (3,OneRoofElement.Placement.middle), (4,OneRoofElement.Placement.lower),(4,OneRoofElement.Placement.upper),
            (5,OneRoofElement.Placement.lower), (5,OneRoofElement.Placement.middle),(5,OneRoofElement.Placement.upper),
        };

        /// <summary>
        /// Display text indexed by slope number, so slope 3 shows as 1:1, slope 1 as 3:1 and slope
        /// 5 as 1:3.
        /// </summary>
        readonly static string[] SlopeLookup = { "", "3:1", "2:1", "1:1", "1:2", "1:3" };
        
        /// <summary>
        /// Counts BuildNextOverride calls since the last first event; only every second call
        /// advances the override.
        /// </summary>
        private int OverrideTicks = 0;
        /// <summary>
        /// Hold time at which OnOverrideStep last advanced the override, so steps are spaced half a
        /// second apart.
        /// </summary>
        private float OverrideSeconds = 0f;
        /// <summary>
        /// Counts builds of this entity; the standard build resets it when nothing changed, and the
        /// alternate build logs a warning on every tenth.
        /// </summary>
        private int buildIterations = 0;
        private int secondaryBuildIterations = 0;
        private const int PacketIdOverride = (int)EnumOneRoofPacket.Attributes;

        /// <summary>
        /// Starts in automatic mode with no forced corner; type and orientations arrive later
        /// through SetAttributes or FromTreeAttributes.
        /// </summary>
        public OneRoofEntity()
        {
            Override = 0;
            OverrideCorner = OneRoofElement.CornerOrientation.none;
        }
        /// <summary>
        /// Sets type and orientations in both the stored lists and Identity, then runs a primary
        /// and a secondary build; on the client both Enqueue calls do nothing.
        /// </summary>
        public void SetAttributes(OneRoofBlock.Type type, int orientation = 0, bool source = false)
        {
            _type = type;

            // Anything above the four horizontal directions falls back to 1.
            if (orientation > 3)
            {
                orientation = 1;
            }

            // An Alternate block lists the given orientation first and then the other three in
            // order, so orientation 2 gives {2, 0, 1, 3}, and it counts all four as perpendicular;
            // ConstructElementsStandard recognises Alternate neighbours by that count of four.
            if (type == OneRoofBlock.Type.Alternate)
            {
                _orientations.Add(orientation);
                Identity.Orientations.Add(orientation);
                for (int i = 0; i < 4; i++)
                {
                    if (i != orientation)
                    {
                        _orientations.Add(i);
                        Identity.Orientations.Add(i);
                    }
                }
                _PerpendicularOrientations.AddRange(new List<int>() { 0, 1, 2, 3 });
                Identity.PerpendicularOrientations.AddRange(new List<int>() { 0, 1, 2, 3 });
            }
            else
            {
                // A Standard block has one orientation and two perpendiculars, clockwise first and
                // counter-clockwise second; ConstructStandardTrimSides relies on that order to
                // choose right and left trim.
                _orientations.Add(orientation);
                Identity.Orientations.Add(orientation);
                _PerpendicularOrientations.Add(BlockFacing.ALLFACES[orientation].GetCW().Index);
                _PerpendicularOrientations.Add(BlockFacing.ALLFACES[orientation].GetCCW().Index);
                Identity.PerpendicularOrientations.Add(BlockFacing.ALLFACES[orientation].GetCW().Index);
                Identity.PerpendicularOrientations.Add(BlockFacing.ALLFACES[orientation].GetCCW().Index);
            }
            // Primary first: its ClearStandard resets the secondary slot, which the secondary
            // build then fills again.
            EnqueueRebuild();
            EnqueueSecondaryRebuild();
        }

        /// <summary>
        /// Returns the boxes from the last GenerateBoxes call, or an empty array before the first
        /// one, so callers never get null.
        /// </summary>
        public Cuboidf[] GetCollisionBoxes()
        {
            if (boxes != null)
            {
                return boxes;

            }

            return new Cuboidf[0];
        }
        /// <summary>
        /// Gathers collision boxes from main and secondary pieces; Distinct keeps one of each set
        /// of boxes that compare equal.
        /// </summary>
        protected virtual void GenerateBoxes()
        {
            List<Cuboidf> boxList = new List<Cuboidf>();
            foreach (var e in elements)
            {
                boxList.AddRange(e.CollisionBoxes(true));
            }
            foreach (var e in secondaryElements)
            {
                boxList.AddRange(e.CollisionBoxes(true));
            }
            boxes = boxList.Distinct().ToArray();
        }
        /// <summary>
        /// Turns every element, main then secondary, into its string form and has the block build a
        /// mesh from those strings. The cast to ICoreClientAPI means this only produces a usable
        /// texture source on the client, and both callers run it only on the client side.
        /// </summary>
        protected virtual void GenerateMeshData()
        {
            List<string> elementStrings = new();
            foreach (var e in elements)
            {
                elementStrings.Add(e.ToString());
            }
            foreach (var e in secondaryElements)
            {
                elementStrings.Add(e.ToString());
            }
            // When trim is "none" the string does not parse and ToInt falls back to 0.
            Block trimBlock = Api.World.BlockAccessor.GetBlock(trim.ToInt(0));
            BlockTextureSource textureSource = new BlockTextureSource(Api as ICoreClientAPI, Block, null, trimBlock, "oneroof", Pos);

            // If Block is not a OneRoofBlock the mesh is left null.
            mesh = (Block as OneRoofBlock)?.GenerateMesh(textureSource, elementStrings.ToArray());
        }
        /// <summary>
        /// Same strings as the mesh input; the builds hash this list before and after construction
        /// to see whether anything changed.
        /// </summary>
        private List<string> GetElementStrings()
        {
            List<string> elementStrings = new();
            foreach (var e in elements)
            {
                elementStrings.Add(e.ToString());
            }
            foreach (var e in secondaryElements)
            {
                elementStrings.Add(e.ToString());
            }
            return elementStrings;
        }

        /// <summary>
        /// First secondary piece or null; ConstructSecondaryElements copies it when the block
        /// behind has exactly one non-trim secondary piece.
        /// </summary>
        public OneRoofElement? SecondaryElement()
        {
            if (secondaryElements.Count > 0)
            {
                return secondaryElements.First();
            }
            return null;
        }
        public List<OneRoofElement> SecondaryElements()
        {
            return secondaryElements;
        }
        /// <summary>
        /// Non-trim secondary pieces; a count of exactly one lets the next block copy a single
        /// piece instead of the whole list.
        /// </summary>
        public List<OneRoofElement> SecondaryMainElements()
        {
            List<OneRoofElement> mainSecondaryElements = new();
            foreach (var e in secondaryElements)
            {
                if (e.variant != OneRoofElement.Variant.trim)
                {
                    mainSecondaryElements.Add(e);
                }
            }
            return mainSecondaryElements;
        }
        /// <summary>
        /// Ridge pieces a Standard neighbour may take over as its secondary: the main ridge pieces
        /// and any top trim, while hip, connect and side trim pieces are left out.
        /// </summary>
        public List<OneRoofElement> MainRidgeElements()
        {
            List<OneRoofElement> mainRidgeElements = new();
            foreach (var e in elements)
            {
                if (e.type == OneRoofElement.Type.ridge)
                {
                    if (e.variant == OneRoofElement.Variant.main || (e.variant == OneRoofElement.Variant.trim && e.side == OneRoofElement.Side.top))
                    {
                        mainRidgeElements.Add(e);
                    }
                }
            }
            return mainRidgeElements;
        }
        /// <summary>
        /// Main eave pieces; a Standard neighbour takes those whose orientation is perpendicular to
        /// its own facing.
        /// </summary>
        public List<OneRoofElement> MainEaveElements()
        {
            List<OneRoofElement> mainEaveElements = new();
            foreach (var e in elements)
            {
                if (e.type == OneRoofElement.Type.eave && e.variant == OneRoofElement.Variant.main)
                {
                    mainEaveElements.Add(e);
                }
            }
            return mainEaveElements;
        }
        /// <summary>
        /// Runs the build only on the server and only once the block has an orientation; the build
        /// runs at once inside this call rather than later.
        /// </summary>
        private void EnqueueRebuild()
        {
            if (Api?.Side == EnumAppSide.Server && !buildQueued && Identity.Orientations.Count > 0)
            {
                buildQueued = true;
                Build();
            }
        }
        /// <summary>
        /// Same guard for the secondary build.
        /// </summary>
        private void EnqueueSecondaryRebuild()
        {
            if (Api?.Side == EnumAppSide.Server && !buildSecondaryQueued && Identity.Orientations.Count > 0)
            {
                buildSecondaryQueued = true;
                BuildSecondary();
            }
        }
        /// <summary>
        /// Dispatches on _type. Because the flag is cleared before dispatching, a notification that
        /// reaches back to this block from a neighbour during this build starts a nested build of
        /// this block.
        /// </summary>
        private void Build()
        {
            buildQueued = false;

            if (_type == OneRoofBlock.Type.Standard)
            {
                BuildStandard();
            }
            else if (_type == OneRoofBlock.Type.Alternate)
            {
                BuildAlternate();
            }
        }
        /// <summary>
        /// Only Standard blocks have secondary pieces; for Alternate blocks this just clears the
        /// flag.
        /// </summary>
        private void BuildSecondary()
        {
            buildSecondaryQueued = false;

            if (_type == OneRoofBlock.Type.Standard)
            {
                BuildSecondaryStandard();
            }
        }
        /// <summary>
        /// Snapshot, construct, then compare element hashes. A changed hash notifies neighbours,
        /// regenerates boxes and marks the entity dirty so the new tree data reaches clients; an
        /// unchanged hash means the roof has settled here, which stops the chain of notifications.
        /// </summary>
        private void BuildStandard(float dt = 0f)
        {
            // Taken before construction so a throw can put Identity and both element lists back as
            // they were before this build.
            IdentityConfig revertCopy = Identity.DeepCopy();
            SaveElements();
            try
            {
                // Counts builds in a row that changed something; reset below when a build changes
                // nothing.
                buildIterations++;
                // Order-independent, so the same pieces in a different order count as unchanged.
                int hash1 = GetOrderIndependentHashCode(GetElementStrings());
                // Override 0 is automatic mode; any other index forces the chosen slope, placement
                // and corner.
                if (Override == 0)
                {
                    ConstructElementsStandard();
                }
                else
                {
                    ConstructElementsStandardOverride();
                }
                int hash2 = GetOrderIndependentHashCode(GetElementStrings());
                if (hash1 != hash2)
                {
                    // Face neighbours: the four sides plus the blocks directly above and below.
                    for (int i = 0; i < 6; i++)
                    {
                        BlockPos pos = Pos.AddCopy(BlockFacing.ALLFACES[i]);
                        Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(pos)?.OnAdjacentEntityChanged(Pos);
                    }
                    // Diagonal neighbours one level up and one level down, which the steep-slope,
                    // eave and ridge rules also read.
                    for (int i = 0; i < 4; i++)
                    {
                        BlockPos posUp = Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.ALLFACES[i]);
                        BlockPos posDown = Pos.AddCopy(BlockFacing.DOWN).AddCopy(BlockFacing.ALLFACES[i]);
                        Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(posUp)?.OnAdjacentEntityChanged(Pos);
                        Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(posDown)?.OnAdjacentEntityChanged(Pos);
                    }
                    // The server derives boxes here and in Initialize; clients derive them when
                    // tree data arrives.
                    GenerateBoxes();
                    MarkDirty();
                } else
                {
                    // Nothing changed, so the run of changing iterations is over.
                    buildIterations = 0;
                }
                rebuildAttempts = 0;
            }
            catch (Exception e)
            {
                // On any throw the snapshot is restored and the build is retried through
                // EnqueueRebuild while fewer than three consecutive failures have occurred.
                Api?.Logger.Error(e.Message, e.HelpLink, e.StackTrace);
                Api?.Logger.Notification("Restoring Identity");
                Identity = revertCopy;
                RestoreElements();
                rebuildAttempts++;
                if (rebuildAttempts < 3)
                {
                    EnqueueRebuild();
                }
            }
        }
        /// <summary>
        /// Rebuilds the secondary pieces with the same snapshot and hash check as the primary
        /// build, but a change only goes forward: to the same-facing block ahead, unless this
        /// block's horizontal placement is upper, and to the block directly above.
        /// </summary>
        private void BuildSecondaryStandard()
        {
            SaveElements();
            IdentityConfig revertCopy = Identity.DeepCopy();
            try
            {
                secondaryBuildIterations++;
                int hash1 = GetOrderIndependentHashCode(GetElementStrings());
                ConstructSecondaryElements();
                int hash2 = GetOrderIndependentHashCode(GetElementStrings());
                if (hash1 != hash2)
                {
                    // The block in this block's facing direction; it copies secondary pieces from
                    // this one, since ConstructSecondaryElements reads the block behind.
                    OneRoofEntity orientedAdjacent = StandardAdjacentEntity(Identity.Orientations.First());

                    // The same-orientation check keeps the secondary pass inside one straight row,
                    // and an upper horizontal placement here also stops it.
                    if (orientedAdjacent?.Identity.Orientations.First() == Identity.Orientations.First() &&
                        Identity.Placement[INDEX_HOR] != OneRoofElement.Placement.upper)
                    {
                        StandardAdjacentEntity(Identity.Orientations.First())?.CompleteSecondary();
                    }
                    
                    // The block directly above is told as well, since its primary build reads this
                    // block's secondary orientations for the DOWN match.
                    BlockPos posUp = Pos.AddCopy(BlockFacing.UP);
                    Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(posUp)?.OnAdjacentEntityChanged(Pos);

                    GenerateBoxes();
                    MarkDirty();
                }
                rebuildAttempts = 0;
            }
            catch (Exception e)
            {
                // Same rollback and retry as the primary build, retried through the secondary
                // path.
                Api?.Logger.Error(e.Message);
                Api?.Logger.Error($"Restoring Identity at {Pos}");
                Identity = revertCopy;
                RestoreElements();
                rebuildAttempts++;
                if (rebuildAttempts < 3)
                {
                    EnqueueSecondaryRebuild();
                }
            }
        }
        /// <summary>
        /// Alternate counterpart of BuildStandard with the same snapshot, hash and notification
        /// steps; it has no override path.
        /// </summary>
        private void BuildAlternate(float dt = 0f)
        {
            SaveElements();
            IdentityConfig revertCopy = Identity.DeepCopy();
            try
            {
                buildIterations++;
                // Counts every alternate build of this entity and is not reset on this path, so
                // the warning repeats on each tenth call.
                if (buildIterations % 10 == 0)
                {
                    Api?.Logger.Error($"Oneroof: {buildIterations}th build iteration at {Pos} - Possible build loop detected");
                }
                int hash1 = GetOrderIndependentHashCode(GetElementStrings());
                ConstructElementsAlternate();
                int hash2 = GetOrderIndependentHashCode(GetElementStrings());
                if (hash1 != hash2)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        BlockPos pos = Pos.AddCopy(BlockFacing.ALLFACES[i]);
                        Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(pos)?.OnAdjacentEntityChanged(Pos);
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        BlockPos posUp = Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.ALLFACES[i]);
                        BlockPos posDown = Pos.AddCopy(BlockFacing.DOWN).AddCopy(BlockFacing.ALLFACES[i]);
                        Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(posUp)?.OnAdjacentEntityChanged(Pos);
                        Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(posDown)?.OnAdjacentEntityChanged(Pos);
                    }
                    GenerateBoxes();
                    MarkDirty();
                }
                rebuildAttempts = 0;
            }
            catch (Exception e)
            {
                Api?.Logger.Error(e.Message);
                Api?.Logger.Error($"Restoring Identity at {Pos}");
                Identity = revertCopy;
                RestoreElements();
                rebuildAttempts++;
                if (rebuildAttempts < 3)
                {
                    EnqueueRebuild();
                }
            }
        }
        /// <summary>
        /// Neighbour at face index i of any type, returned only when it has at least one
        /// orientation, so blocks whose attributes are not yet set count as absent.
        /// </summary>
        private OneRoofEntity? AdjacentEntity(int i)
        {
            BlockPos pos = Pos.AddCopy(BlockFacing.ALLFACES[i]);
            OneRoofEntity? adjacent = Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(pos);

            // A missing entity gives null through the null-conditional chain, and null > 0 is
            // false, so it is treated as absent.
            if (adjacent?.Identity.Orientations.Count > 0)
            {
                return adjacent;
            }
            return null;
        }
        /// <summary>
        /// Same check one step along offset first: offset UP with i = 2 looks one block up and then
        /// one block in direction 2.
        /// </summary>
        private OneRoofEntity? AdjacentEntity(int i, BlockFacing offset)
        {
            BlockPos pos = Pos.AddCopy(offset).AddCopy(BlockFacing.ALLFACES[i]);
            OneRoofEntity? adjacent = Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(pos);

            if (adjacent?.Identity.Orientations.Count > 0)
            {
                return adjacent;
            }
            return null;
        }
        /// <summary>
        /// Like AdjacentEntity, but only Standard blocks count.
        /// </summary>
        private OneRoofEntity? StandardAdjacentEntity(int i)//all roof orientations
        {
            BlockPos pos = Pos.AddCopy(BlockFacing.ALLFACES[i]);
            OneRoofEntity? adjacent = Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(pos);

            if (adjacent?.Identity.Orientations.Count > 0 && adjacent._type == OneRoofBlock.Type.Standard)
            {
                return adjacent;
            }
            return null;
        }
        private OneRoofEntity? StandardAdjacentEntity(int i, BlockFacing offset)//all roof orientations
        {
            BlockPos pos = Pos.AddCopy(offset).AddCopy(BlockFacing.ALLFACES[i]);
            OneRoofEntity? adjacent = Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(pos);

            if (adjacent?.Identity.Orientations.Count > 0 && adjacent._type == OneRoofBlock.Type.Standard)
            {
                return adjacent;
            }
            return null;
        }
        /// <summary>
        /// Like AdjacentEntity, but only Alternate blocks count.
        /// </summary>
        private OneRoofEntity? AlternateAdjacentEntity(int i)
        {
            BlockPos pos = Pos.AddCopy(BlockFacing.ALLFACES[i]);
            OneRoofEntity? adjacent = Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(pos);

            if (adjacent?.Identity.Orientations.Count > 0 && adjacent._type == OneRoofBlock.Type.Alternate)
            {
                return adjacent;
            }
            return null;
        }
        private OneRoofEntity? AlternateAdjacentEntity(int i, BlockFacing offset)
        {
            BlockPos pos = Pos.AddCopy(offset).AddCopy(BlockFacing.ALLFACES[i]);
            OneRoofEntity? adjacent = Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(pos);

            if (adjacent?.Identity.Orientations.Count > 0 && adjacent._type == OneRoofBlock.Type.Alternate)
            {
                return adjacent;
            }
            return null;
        }
        /// <summary>
        /// Horizontal face indices 0 to 3 wrap with &amp; 3, so adding 2 gives the opposite
        /// direction: 1 pairs with 3, and 3 pairs with (5 &amp; 3) = 1.
        /// </summary>
        private bool HorizontalOrientationsAreOpposite(int i, int j)
        {
            if (j == ((i + 2) & 3))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the slope, placement and corner form of a Standard block in three passes. It
        /// gathers neighbour matches into a RoofMatch bit set, turns vertical matches into a steep
        /// slope and horizontal ones into a shallow slope within the supported range, then emits
        /// pieces for each slot that differs from 3, or the plain slope-3 pieces if neither does.
        /// </summary>
        protected virtual void ConstructElementsStandard()
        {
            int match = 0;
            int perpendicularOrientation = -1;
            OneRoofElement.CornerOrientation cornerOrientation = OneRoofElement.CornerOrientation.none;
            OneRoofEntity? fwdAdjacent = null;
            OneRoofEntity? backAdjacent = null;
            OneRoofEntity? upAdjacent = null;
            OneRoofEntity? downAdjacent = null;
            // Restarts from the stored orientations each time, so a corner orientation added by an
            // earlier build does not linger.
            Identity.ClearStandard();
            Identity.Orientations.AddRange(_orientations);
            Identity.PerpendicularOrientations.AddRange(_PerpendicularOrientations);
            BlockFacing orientationFacing = BlockFacing.ALLFACES[Identity.Orientations.First()];

            #region fetch_adjacent_conditions

            // A Standard block above that shares this block's orientation means the roof continues
            // upward.
            if (StandardAdjacentEntity(BlockFacing.UP.Index)?.Identity.Orientations.Contains(Identity.Orientations.First()) == true)
            {
                match |= RoofMatch.UP;
                upAdjacent = StandardAdjacentEntity(BlockFacing.UP.Index);
            }
            // The block below counts either through its primary orientations or, with SECONDARY,
            // through the crosswise roof it carries as its secondary piece.
            if (StandardAdjacentEntity(BlockFacing.DOWN.Index)?.Identity.Orientations.Contains(Identity.Orientations.First()) == true)
            {
                match |= RoofMatch.DOWN;
                downAdjacent = StandardAdjacentEntity(BlockFacing.DOWN.Index);
            }
            else if (StandardAdjacentEntity(BlockFacing.DOWN.Index)?.Identity.SecondaryOrientations.Contains(Identity.Orientations.First()) == true)
            {
                match |= RoofMatch.DOWN;
                downAdjacent = StandardAdjacentEntity(BlockFacing.DOWN.Index);
                match |= RoofMatch.SECONDARY;
            }
            // A neighbour in the facing direction with the same orientation continues the run
            // forward; it makes this block a corner segment when that neighbour is itself a corner
            // (two orientations) or an Alternate block (four perpendiculars).
            if (AdjacentEntity(orientationFacing.Index)?.Identity.Orientations.Contains(orientationFacing.Index) == true)
            {
                match |= RoofMatch.FWD;
                fwdAdjacent = AdjacentEntity(orientationFacing.Index);
                Identity.CornerSegment = fwdAdjacent.Identity.Orientations.Count == 2 || fwdAdjacent.Identity.PerpendicularOrientations.Count == 4;
            }
            else if (AdjacentEntity(orientationFacing.Index)?.Identity.PerpendicularOrientations.Contains(orientationFacing.Index) == true)
            {
                // The neighbour ahead runs crosswise; cornerFaceSearchFcw is its own facing, and
                // this block becomes a corner unless the block on the side opposite that facing
                // shares this block's orientation.
                BlockFacing cornerFaceSearchFcw = BlockFacing.ALLFACES[AdjacentEntity(orientationFacing.Index).Identity.Orientations.First()];
                if (AdjacentEntity(cornerFaceSearchFcw.Opposite.Index) == null ||
                    AdjacentEntity(cornerFaceSearchFcw.Opposite.Index).Identity.Orientations.First() != Identity.Orientations.First())
                {
                    match |= RoofMatch.CORNER;
                    perpendicularOrientation = cornerFaceSearchFcw.Index;
                    // ccw when the neighbour faces this block's counter-clockwise direction, else
                    // cw.
                    cornerOrientation = cornerFaceSearchFcw == orientationFacing.GetCCW() ?
                        OneRoofElement.CornerOrientation.ccw : OneRoofElement.CornerOrientation.cw;
                    // Adding the second orientation makes Orientations.Count 2, which is how the
                    // block behind recognises a corner in its own FWD check.
                    Identity.Orientations.Add(perpendicularOrientation);
                    // The crosswise neighbour is kept as fwdAdjacent so the shallow-slope rules
                    // can copy its horizontal slot when CornerSegment is set.
                    fwdAdjacent = AdjacentEntity(orientationFacing.Index);
                    Identity.Corner = true;
                    Identity.CornerSegment = fwdAdjacent.Identity.CornerSegment;

                }
            }

            // Looks behind each orientation, including a corner's added one, and stops at the
            // first Standard block behind whose first orientation matches.
            for (int i = 0; i < Identity.Orientations.Count; i++)
            {
                if (StandardAdjacentEntity(BlockFacing.ALLFACES[Identity.Orientations[i]].Opposite.Index)?.Identity.Orientations.First() ==
                    BlockFacing.ALLFACES[Identity.Orientations[i]].Index)
                {
                    match |= RoofMatch.BACK;
                    backAdjacent = StandardAdjacentEntity(BlockFacing.ALLFACES[Identity.Orientations[i]].Opposite.Index);
                    break;
                }
            }
            #endregion

            #region determine_vert_slopes_and_placement

            Identity.Placement[INDEX_VER] = OneRoofElement.Placement.middle;
            Identity.Slope[INDEX_VER] = 3;

            // Steep slopes. With 5 allowed, a block between same-facing blocks above and below
            // takes 5 and stays middle, while a top or bottom block takes 5 if that neighbour is
            // middle and 4 otherwise. So a stack of three settles on 5 lower, 5 middle and 5
            // upper, while a stack of two settles on 4 lower and 4 upper, because each sees the
            // other as not middle.
            if (Support.Slopes.Max() > 4) //5 Slope is supported
            {
                if ((match & (RoofMatch.UP | RoofMatch.DOWN)) == (RoofMatch.UP | RoofMatch.DOWN))
                {//intermediate
                    Identity.Slope[INDEX_VER] = 5;
                }
                else if ((match & RoofMatch.UP) == RoofMatch.UP)
                {
                    Identity.Slope[INDEX_VER] = upAdjacent.Identity.Placement[INDEX_VER] == OneRoofElement.Placement.middle ? 5 : 4;
                    Identity.Placement[INDEX_VER] = OneRoofElement.Placement.lower;
                }
                else if ((match & RoofMatch.DOWN) == RoofMatch.DOWN)
                {
                    // With SECONDARY the lower block's secondary-slot placement decides, because
                    // that slot holds the slope this block continues.
                    if ((match & RoofMatch.SECONDARY) == RoofMatch.SECONDARY)
                    {
                        Identity.Slope[INDEX_VER] = downAdjacent.Identity.Placement[INDEX_SEC] == OneRoofElement.Placement.middle ? 5 : 4;
                        Identity.Placement[INDEX_VER] = OneRoofElement.Placement.upper;
                    }
                    else
                    {
                        Identity.Slope[INDEX_VER] = downAdjacent.Identity.Placement[INDEX_VER] == OneRoofElement.Placement.middle ? 5 : 4;
                        Identity.Placement[INDEX_VER] = OneRoofElement.Placement.upper;
                    }
                }
            }
            else if (Support.Slopes.Max() > 3) //4 slope is supported
            {
                // With 4 as the steepest allowed slope, any vertical match gives 4; when both
                // match, the UP branch wins and the placement is lower.
                if ((match & RoofMatch.UP) == RoofMatch.UP)
                {
                    Identity.Slope[INDEX_VER] = 4;
                    Identity.Placement[INDEX_VER] = OneRoofElement.Placement.lower;
                }
                else if ((match & RoofMatch.DOWN) == RoofMatch.DOWN)
                {
                    Identity.Slope[INDEX_VER] = 4;
                    Identity.Placement[INDEX_VER] = OneRoofElement.Placement.upper;
                }
            }
            #endregion

            #region determine_hor_slopes_and_placement

            Identity.Placement[INDEX_HOR] = OneRoofElement.Placement.middle;
            Identity.Slope[INDEX_HOR] = 3;

            // Shallow slopes mirror the steep ones along the facing direction. A block between two
            // others in a row takes 1 and stays middle, the ends take 1 if their neighbour is
            // middle and 2 otherwise, so a row of three settles on 1 and a row of two on 2 with
            // lower and upper placements.
            if (Support.Slopes.Min() < 2) //1 slope is supported
            {
                if ((match & (RoofMatch.FWD | RoofMatch.BACK)) == (RoofMatch.FWD | RoofMatch.BACK))
                {//intermediate
                    Identity.Slope[INDEX_HOR] = 1;
                }
                else if ((match & RoofMatch.FWD) == RoofMatch.FWD)
                {
                    Identity.Slope[INDEX_HOR] = fwdAdjacent.Identity.Placement[INDEX_HOR] == OneRoofElement.Placement.middle ? 1 : 2;
                    Identity.Placement[INDEX_HOR] = OneRoofElement.Placement.lower;
                }
                else if ((match & RoofMatch.CORNER) == RoofMatch.CORNER && Identity.CornerSegment/*external*/)
                {
                    Identity.Slope[INDEX_HOR] = fwdAdjacent.Identity.Slope[INDEX_HOR];
                    Identity.Placement[INDEX_HOR] = fwdAdjacent.Identity.Placement[INDEX_HOR];

                }
                else if ((match & RoofMatch.BACK) == RoofMatch.BACK)
                {
                    Identity.Slope[INDEX_HOR] = backAdjacent.Identity.Placement[INDEX_HOR] == OneRoofElement.Placement.middle ? 1 : 2;
                    Identity.Placement[INDEX_HOR] = OneRoofElement.Placement.upper;
                }
            }
            else if (Support.Slopes.Min() < 3) //2 slope is supported
            {
                // With 2 as the shallowest allowed slope, any forward or backward match gives 2,
                // and a corner segment copies the block ahead as above.
                if ((match & RoofMatch.FWD) == RoofMatch.FWD)
                {
                    Identity.Slope[INDEX_HOR] = 2;
                    Identity.Placement[INDEX_HOR] = OneRoofElement.Placement.lower;
                }
                else if ((match & RoofMatch.CORNER) == RoofMatch.CORNER && Identity.CornerSegment/*external*/)
                {
                    Identity.Slope[INDEX_HOR] = fwdAdjacent.Identity.Slope[INDEX_HOR];
                    Identity.Placement[INDEX_HOR] = fwdAdjacent.Identity.Placement[INDEX_HOR];

                }
                else if ((match & RoofMatch.BACK) == RoofMatch.BACK)
                {
                    Identity.Slope[INDEX_HOR] = 2;
                    Identity.Placement[INDEX_HOR] = OneRoofElement.Placement.upper;
                }
            }
            #endregion

            #region construct_elements
            // The corner tier is chosen from the CORNER match, which also guarantees
            // perpendicularOrientation was set and is not -1 when the corner branches use it.
            OneRoofElement.Variant tier = (match & RoofMatch.CORNER) == RoofMatch.CORNER ?
                OneRoofElement.Variant.corner : OneRoofElement.Variant.main;

            // Each slot that moved off 3 adds its own pieces below, so a block with both a steep
            // and a shallow slot gets both sets.
            elements.Clear();
            BlockFacing blockFacing = BlockFacing.ALLFACES[Identity.Orientations.First()];

            // Steep slot: a pair of roof pieces, the second built with the extra true argument,
            // plus a support trim and any side or top trims when trim is set.
            if (Identity.Slope[INDEX_VER] > 3)
            {
                if (tier == OneRoofElement.Variant.main)
                {
                    elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_VER], OneRoofElement.Type.roof, tier, Identity.Placement[INDEX_VER]));
                    elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_VER], OneRoofElement.Type.roof, tier, Identity.Placement[INDEX_VER], true));
                    if (trim != "none")
                    {
                        elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_VER], OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, Identity.Placement[INDEX_VER], OneRoofElement.Side.support));
                        // Passing true selects the steep-slope top-trim rule.
                        List<OneRoofElement.Side> trimSides = ConstructStandardTrimSides(Identity, true);
                        foreach (var trimSide in trimSides)
                        {
                            elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_VER], OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, Identity.Placement[INDEX_VER], trimSide));
                        }
                    }
                }
                else if (tier == OneRoofElement.Variant.corner)
                {
                    // Corner form: two pieces in this block's facing plus one in the crosswise
                    // facing with the mirrored corner orientation.
                    elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_VER], OneRoofElement.Type.roof, tier, Identity.Placement[INDEX_VER], cornerOrientation));
                    elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_VER], OneRoofElement.Type.roof, tier, Identity.Placement[INDEX_VER], cornerOrientation, true));
                    OneRoofElement.CornerOrientation perpendicularCornerOrientation = cornerOrientation == OneRoofElement.CornerOrientation.ccw ? OneRoofElement.CornerOrientation.cw : OneRoofElement.CornerOrientation.ccw;
                    elements.Add(new OneRoofElement(BlockFacing.ALLFACES[perpendicularOrientation].Code, Identity.Slope[INDEX_VER], OneRoofElement.Type.roof, tier, Identity.Placement[INDEX_VER], perpendicularCornerOrientation));
                    if (trim != "none")
                    {
                        elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_VER], OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.corner, Identity.Placement[INDEX_VER], cornerOrientation));
                        // && binds tighter than ||: open-side trim is added when there is no
                        // Standard block on the crosswise side, or when the one there faces the
                        // same way but differs in primary slope or placement.
                        if (StandardAdjacentEntity(perpendicularOrientation) == null ||
                                            StandardAdjacentEntity(perpendicularOrientation).Identity.Orientations.First() == Identity.Orientations.First() &&
                                            (StandardAdjacentEntity(perpendicularOrientation).Identity.GetPrimarySlope() != Identity.GetPrimarySlope()
                                            || StandardAdjacentEntity(perpendicularOrientation).Identity.GetPrimaryPlacement() != Identity.GetPrimaryPlacement()))
                        {
                            // Trim goes on the right for a ccw corner and on the left for a cw
                            // one.
                            OneRoofElement.Side openSide = cornerOrientation == OneRoofElement.CornerOrientation.ccw ? OneRoofElement.Side.right : OneRoofElement.Side.left;
                            elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_VER], OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, Identity.Placement[INDEX_VER], openSide));
                        }
                    }
                }
            }
            // Shallow slot: the same pieces as the steep slot, with the shallow-slope top-trim
            // rule since no true is passed.
            if (Identity.Slope[INDEX_HOR] < 3)
            {
                if (tier == OneRoofElement.Variant.main)
                {
                    elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_HOR], OneRoofElement.Type.roof, tier, Identity.Placement[INDEX_HOR]));
                    elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_HOR], OneRoofElement.Type.roof, tier, Identity.Placement[INDEX_HOR], true));
                    if (trim != "none")
                    {
                        elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_HOR], OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, Identity.Placement[INDEX_HOR], OneRoofElement.Side.support));
                        List<OneRoofElement.Side> trimSides = ConstructStandardTrimSides(Identity);
                        foreach (var trimSide in trimSides)
                        {
                            elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_HOR], OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, Identity.Placement[INDEX_HOR], trimSide));
                        }
                    }
                }
                else if (tier == OneRoofElement.Variant.corner)
                {
                    elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_HOR], OneRoofElement.Type.roof, tier, Identity.Placement[INDEX_HOR], cornerOrientation));
                    elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_HOR], OneRoofElement.Type.roof, tier, Identity.Placement[INDEX_HOR], cornerOrientation, true));
                    OneRoofElement.CornerOrientation perpendicularCornerOrientation = cornerOrientation == OneRoofElement.CornerOrientation.ccw ? OneRoofElement.CornerOrientation.cw : OneRoofElement.CornerOrientation.ccw;
                    elements.Add(new OneRoofElement(BlockFacing.ALLFACES[perpendicularOrientation].Code, Identity.Slope[INDEX_HOR], OneRoofElement.Type.roof, tier, Identity.Placement[INDEX_HOR], perpendicularCornerOrientation));
                    if (trim != "none")
                    {
                        elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_HOR], OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.corner, Identity.Placement[INDEX_HOR], cornerOrientation));
                        if (StandardAdjacentEntity(perpendicularOrientation) == null ||
                                            StandardAdjacentEntity(perpendicularOrientation).Identity.Orientations.First() == Identity.Orientations.First() &&
                                            (StandardAdjacentEntity(perpendicularOrientation).Identity.GetPrimarySlope() != Identity.GetPrimarySlope()
                                            || StandardAdjacentEntity(perpendicularOrientation).Identity.GetPrimaryPlacement() != Identity.GetPrimaryPlacement()))
                        {
                            OneRoofElement.Side openSide = cornerOrientation == OneRoofElement.CornerOrientation.ccw ? OneRoofElement.Side.right : OneRoofElement.Side.left;
                            elements.Add(new OneRoofElement(blockFacing.Code, Identity.Slope[INDEX_HOR], OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, Identity.Placement[INDEX_HOR], openSide));
                        }
                    }
                }
            }
            // Neither slot moved, so plain slope-3 pieces are used; every path through this method
            // therefore leaves at least two elements.
            if (elements.Count == 0)
            {
                if (tier == OneRoofElement.Variant.main)
                {
                    elements.Add(new OneRoofElement(blockFacing.Code, 3, OneRoofElement.Type.roof, tier, OneRoofElement.Placement.middle));
                    elements.Add(new OneRoofElement(blockFacing.Code, 3, OneRoofElement.Type.roof, tier, OneRoofElement.Placement.middle, true));
                    if (trim != "none")
                    {
                        elements.Add(new OneRoofElement(blockFacing.Code, 3, OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, OneRoofElement.Placement.middle, OneRoofElement.Side.support));
                        // The plain slope passes true and so uses the steep-slope top-trim rule.
                        List<OneRoofElement.Side> trimSides = ConstructStandardTrimSides(Identity, true);
                        foreach (var trimSide in trimSides)
                        {
                            elements.Add(new OneRoofElement(blockFacing.Code, 3, OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, OneRoofElement.Placement.middle, trimSide));
                        }
                    }
                }
                else if (tier == OneRoofElement.Variant.corner)
                {
                    elements.Add(new OneRoofElement(blockFacing.Code, 3, OneRoofElement.Type.roof, tier, OneRoofElement.Placement.middle, cornerOrientation));
                    elements.Add(new OneRoofElement(blockFacing.Code, 3, OneRoofElement.Type.roof, tier, OneRoofElement.Placement.middle, cornerOrientation, true));
                    OneRoofElement.CornerOrientation perpendicularCornerOrientation = cornerOrientation == OneRoofElement.CornerOrientation.ccw ? OneRoofElement.CornerOrientation.cw : OneRoofElement.CornerOrientation.ccw;
                    elements.Add(new OneRoofElement(BlockFacing.ALLFACES[perpendicularOrientation].Code, 3, OneRoofElement.Type.roof, tier, OneRoofElement.Placement.middle, perpendicularCornerOrientation));
                    if (trim != "none")
                    {
                        elements.Add(new OneRoofElement(blockFacing.Code, 3, OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.corner, OneRoofElement.Placement.middle, cornerOrientation));
                        if (StandardAdjacentEntity(perpendicularOrientation) == null ||
                                            StandardAdjacentEntity(perpendicularOrientation).Identity.Orientations.First() == Identity.Orientations.First() &&
                                            (StandardAdjacentEntity(perpendicularOrientation).Identity.GetPrimarySlope() != Identity.GetPrimarySlope()
                                            || StandardAdjacentEntity(perpendicularOrientation).Identity.GetPrimaryPlacement() != Identity.GetPrimaryPlacement()))
                        {
                            OneRoofElement.Side openSide = cornerOrientation == OneRoofElement.CornerOrientation.ccw ? OneRoofElement.Side.right : OneRoofElement.Side.left;
                            elements.Add(new OneRoofElement(blockFacing.Code, 3, OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, OneRoofElement.Placement.middle, openSide));
                        }
                    }
                }
            }
            #endregion
        }
        /// <summary>
        /// Decides which edges of a Standard piece get trim. The edge toward
        /// PerpendicularOrientations[0] is right and [1] is left; an edge gets trim when no
        /// Standard block is there, or when the one there faces the same way but has a different
        /// primary slope or placement, while a neighbour facing another way gets none. Steep pieces
        /// get top trim with nothing above and nothing diagonally up ahead; shallow pieces with
        /// nothing ahead and nothing diagonally up ahead, or a block ahead that lacks this
        /// orientation.
        /// </summary>
        private List<OneRoofElement.Side> ConstructStandardTrimSides(IdentityConfig identity, bool highSlope = false)
        {
            List<OneRoofElement.Side> sides = new List<OneRoofElement.Side>();
            if (StandardAdjacentEntity(identity.PerpendicularOrientations[0]) == null)
            {
                sides.Add(OneRoofElement.Side.right);
            }
            else if (StandardAdjacentEntity(identity.PerpendicularOrientations[0]).Identity.Orientations.First() == identity.Orientations.First())
            {
                if (StandardAdjacentEntity(identity.PerpendicularOrientations[0]).Identity.GetPrimarySlope() != identity.GetPrimarySlope()
                    || StandardAdjacentEntity(identity.PerpendicularOrientations[0]).Identity.GetPrimaryPlacement() != identity.GetPrimaryPlacement())
                {
                    sides.Add(OneRoofElement.Side.right);
                }
            }
            if (StandardAdjacentEntity(identity.PerpendicularOrientations[1]) == null)
            {
                sides.Add(OneRoofElement.Side.left);
            }
            else if (StandardAdjacentEntity(identity.PerpendicularOrientations[1]).Identity.Orientations.First() == identity.Orientations.First())
            {
                if (StandardAdjacentEntity(identity.PerpendicularOrientations[1]).Identity.GetPrimarySlope() != identity.GetPrimarySlope()
                    || StandardAdjacentEntity(identity.PerpendicularOrientations[1]).Identity.GetPrimaryPlacement() != identity.GetPrimaryPlacement())
                {
                    sides.Add(OneRoofElement.Side.left);
                }
            }
            if (highSlope && StandardAdjacentEntity(BlockFacing.UP.Index) == null && AdjacentEntity(identity.Orientations.First(), BlockFacing.UP) == null)
            {
                sides.Add(OneRoofElement.Side.top);
            }
            else if (!highSlope)
            {
                if (AdjacentEntity(identity.Orientations.First()) == null && AdjacentEntity(identity.Orientations.First(), BlockFacing.UP) == null)
                {
                    sides.Add(OneRoofElement.Side.top);
                }
                else if (AdjacentEntity(identity.Orientations.First()) != null &&
                         !AdjacentEntity(identity.Orientations.First()).Identity.Orientations.Contains(identity.Orientations.First()))
                {
                    sides.Add(OneRoofElement.Side.top);
                }
            }
            return sides;
        }
        /// <summary>
        /// Returns whether the secondary piece facing orientation gets a top trim, and never does
        /// when trim is "none". A missing Standard block diagonally up counts as lacking the
        /// secondary, because null != true is true.
        /// </summary>
        private bool ConstructSecondaryTrim(int orientation, bool highSlope = false)
        {
            if (trim == "none")
            {
                return false;
            }
            if (highSlope)
            {
                // && binds first: steep pieces get trim when nothing is directly above and nothing
                // diagonally up along orientation, or when the Standard block diagonally up does
                // not carry orientation as a secondary.
                if (StandardAdjacentEntity(BlockFacing.UP.Index) == null && AdjacentEntity(orientation, BlockFacing.UP) == null ||
                    StandardAdjacentEntity(orientation, BlockFacing.UP)?.Identity.SecondaryOrientations.Contains(orientation) != true)
                {
                    return true;
                }
            }
            // Shallow pieces need nothing diagonally up, and either nothing ahead along
            // orientation or a block there that is not a Standard block carrying that secondary.
            if (!highSlope && AdjacentEntity(orientation, BlockFacing.UP) == null)
            {
                if (AdjacentEntity(orientation) == null ||
                    StandardAdjacentEntity(orientation)?.Identity.SecondaryOrientations.Contains(orientation) != true)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Fills secondaryElements from the block behind this one. A crosswise Standard roof behind
        /// starts a secondary piece with its primary slope; a same-facing Standard block behind
        /// that already has one passes it forward; an Alternate block behind lends its main ridge
        /// pieces or the eave pieces that run across this block.
        /// </summary>
        private void ConstructSecondaryElements()
        {
            // Cleared first, so a block with nothing suitable behind ends with no secondary pieces
            // and secondary false.
            secondaryElements.Clear();
            Identity.ClearSecondary();
            BlockFacing orientationFacing = BlockFacing.ALLFACES[Identity.Orientations.First()];

            // The block behind faces one of this block's perpendicular directions, so its slope
            // runs across this block.
            if (StandardAdjacentEntity(orientationFacing.Opposite.Index) != null
                && Identity.PerpendicularOrientations.Contains(StandardAdjacentEntity(orientationFacing.Opposite.Index).Identity.Orientations.First()))
            {
                IdentityConfig adjacentIdentity = StandardAdjacentEntity(orientationFacing.Opposite.Index).Identity;

                // Takes the neighbour's primary slope and placement with the same fall-through as
                // GetPrimarySlope: a neighbour with Slope {2, 3, 3} and Placement {upper, middle,
                // middle} gives slope 2 with upper placement.
                Identity.Slope[INDEX_SEC] = adjacentIdentity.Slope[INDEX_VER] == 3 ? adjacentIdentity.Slope[INDEX_HOR] : adjacentIdentity.Slope[INDEX_VER];
                Identity.Placement[INDEX_SEC] = adjacentIdentity.Placement[INDEX_VER] == OneRoofElement.Placement.middle ? adjacentIdentity.Placement[INDEX_HOR] : adjacentIdentity.Placement[INDEX_VER];

                secondaryElements.Add(new OneRoofElement(
                    BlockFacing.ALLFACES[adjacentIdentity.Orientations.First()].Code, Identity.Slope[INDEX_SEC],
                    OneRoofElement.Type.roof, OneRoofElement.Variant.main, Identity.Placement[INDEX_SEC]));

                if (ConstructSecondaryTrim(adjacentIdentity.Orientations.First(), Identity.Slope[INDEX_SEC] > 3))
                {
                    secondaryElements.Add(new OneRoofElement(BlockFacing.ALLFACES[adjacentIdentity.Orientations.First()].Code,
                                                            Identity.Slope[INDEX_SEC], OneRoofElement.Type.roof, OneRoofElement.Variant.trim,
                                                            OneRoofElement.Variant.main, Identity.Placement[INDEX_SEC], OneRoofElement.Side.top));
                }
                Identity.secondary = true;
                Identity.SecondaryOrientations.Add(adjacentIdentity.Orientations.First());
            }

            else if (StandardAdjacentEntity(orientationFacing.Opposite.Index)?.Identity.Orientations.First() == Identity.Orientations.First()
                    && StandardAdjacentEntity(orientationFacing.Opposite.Index).Identity.secondary == true)
            {
                // A same-facing block behind already has a secondary. With exactly one non-trim
                // piece, its first secondary piece, slot values and recorded orientation are
                // copied and trim is worked out again for this position.
                if (StandardAdjacentEntity(orientationFacing.Opposite.Index).SecondaryMainElements().Count == 1)
                {
                    var secondaryElement = StandardAdjacentEntity(orientationFacing.Opposite.Index).SecondaryElement();
                    if (secondaryElement != null)
                    {
                        Identity.Slope[INDEX_SEC] = StandardAdjacentEntity(orientationFacing.Opposite.Index).Identity.Slope[INDEX_SEC];
                        Identity.Placement[INDEX_SEC] = StandardAdjacentEntity(orientationFacing.Opposite.Index).Identity.Placement[INDEX_SEC];

                        secondaryElements.Add(secondaryElement.Value.ShallowCopy());

                        Identity.secondary = true;
                        Identity.SecondaryOrientations.Add(
                            StandardAdjacentEntity(orientationFacing.Opposite.Index).Identity.SecondaryOrientations.First());
                        if (ConstructSecondaryTrim(Identity.SecondaryOrientations.First(), Identity.Slope[INDEX_SEC] > 3))
                        {
                            secondaryElements.Add(new OneRoofElement(BlockFacing.ALLFACES[Identity.SecondaryOrientations.First()].Code,
                                Identity.Slope[INDEX_SEC], OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main,
                                Identity.Placement[INDEX_SEC], OneRoofElement.Side.top));
                        }

                    }
                }
                else
                {
                    // With more than one non-trim piece, or none, its secondary list is copied as
                    // it is, trims included, and only the secondary flag is set.
                    secondaryElements.AddRange(StandardAdjacentEntity(orientationFacing.Opposite.Index).SecondaryElements());
                    Identity.secondary = true;
                }
            }
            else if (AlternateAdjacentEntity(orientationFacing.Opposite.Index) != null)
            {
                // An Alternate block behind: its main ridge pieces are taken if it has any;
                // otherwise only eave pieces whose orientation is this block's clockwise or
                // counter-clockwise direction.
                if (AlternateAdjacentEntity(orientationFacing.Opposite.Index).MainRidgeElements().Count > 0)
                {
                    secondaryElements.AddRange((AdjacentEntity(orientationFacing.Opposite.Index).MainRidgeElements()));
                    Identity.secondary = true;
                }
                else if (AlternateAdjacentEntity(orientationFacing.Opposite.Index).MainEaveElements().Count > 0)
                {
                    foreach (var e in AlternateAdjacentEntity(orientationFacing.Opposite.Index).MainEaveElements())
                    {
                        // Eave orientation is stored as a facing code string, so it is compared
                        // against the codes of the two perpendicular facings.
                        if (new List<string> { orientationFacing.GetCW().Code, orientationFacing.GetCCW().Code }.Contains(e.orientation))
                        {
                            secondaryElements.Add(e);
                            Identity.secondary = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds an Alternate block from the roofs that meet it. A first pass over the four sides
        /// collects Standard blocks pointing back at it at the same level or one level down,
        /// Standard blocks one level up that slope outward over that side, and Alternate
        /// neighbours; a second pass pairs neighbours whose eave lists point at each other. Ridge
        /// or hip pieces come from the first group, connectors fill sides without a hip, and eave
        /// and eave-corner pieces are added on top.
        /// </summary>
        private void ConstructElementsAlternate()
        {
            #region identity_population_from_adjacents
            List<(OneRoofEntity, bool, int)> adjacentEntities = new();
            List<(OneRoofEntity, int)> adjacentPerpendicular = new();
            List<(OneRoofEntity, OneRoofEntity, int, int)> CornerSegments = new();
            List<(OneRoofEntity, int)> ridgeReceiveSegments = new();
            for (int i = 0; i < 4; i++)
            {
                // A neighbour on side i whose orientation is the opposite of i points back at this
                // block; the bool marks whether the match came from its secondary list.
                if (StandardAdjacentEntity(i)?.Identity.Orientations.First() == BlockFacing.ALLFACES[i].Opposite.Index)
                {
                    adjacentEntities.Add((StandardAdjacentEntity(i), false, i));
                }
                else if (StandardAdjacentEntity(i)?.Identity.SecondaryOrientations.Contains(
                    BlockFacing.ALLFACES[i].Opposite.Index) == true)
                {
                    adjacentEntities.Add((StandardAdjacentEntity(i), true, i));
                }
                // One level down on side i, non-corner blocks are recorded with the marker 5 in
                // place of the side, which later selects lower placement for shallow slopes.
                if (StandardAdjacentEntity(i, BlockFacing.DOWN)?.Identity.Orientations.First() ==
                    BlockFacing.ALLFACES[i].Opposite.Index &&
                    !(StandardAdjacentEntity(i, BlockFacing.DOWN)?.Identity.Corner == true))
                {
                    // A lower primary match with a horizontal slope below 3 only counts when its
                    // horizontal placement is upper.
                    if (StandardAdjacentEntity(i, BlockFacing.DOWN)?.Identity.Slope[INDEX_HOR] >= 3 ||
                        StandardAdjacentEntity(i, BlockFacing.DOWN)?.Identity.Placement[INDEX_HOR] == OneRoofElement.Placement.upper)
                    {
                        adjacentEntities.Add((StandardAdjacentEntity(i, BlockFacing.DOWN), false, 5));
                    }
                }
                else if (StandardAdjacentEntity(i, BlockFacing.DOWN)?.Identity.SecondaryOrientations.Contains(
                    BlockFacing.ALLFACES[i].Opposite.Index) == true &&
                    !(StandardAdjacentEntity(i, BlockFacing.DOWN)?.Identity.Corner == true))
                {
                    adjacentEntities.Add((StandardAdjacentEntity(i, BlockFacing.DOWN), true, 5));
                }
                // One level up on side i, a Standard block that carries i itself, as primary or
                // secondary, feeds an eave piece on that side.
                if (StandardAdjacentEntity(i, BlockFacing.UP)?.Identity.Orientations.Contains(
                    BlockFacing.ALLFACES[i].Index) == true || StandardAdjacentEntity(i, BlockFacing.UP)?.Identity.SecondaryOrientations.Contains(
                    BlockFacing.ALLFACES[i].Index) == true)
                {
                    adjacentPerpendicular.Add((StandardAdjacentEntity(i, BlockFacing.UP), i));
                }
                // Every Alternate neighbour is kept; the connector branch below needs one on all
                // four sides.
                if (AlternateAdjacentEntity(i) != null)
                {
                    ridgeReceiveSegments.Add((AlternateAdjacentEntity(i), i));
                }
            }
            // Pairs one index from {0, 2} with one from {1, 3}, so each pair is two sides at right
            // angles; a pair counts when each neighbour lists the other's side among its eave
            // orientations.
            for (int i = 0; i < 4; i += 2)
            {
                for (int d = 1; d < 4; d += 2)
                {
                    if (AdjacentEntity(i)?.Identity.EaveOrientations.Contains(d) == true &&
                        AdjacentEntity(d)?.Identity.EaveOrientations.Contains(i) == true)
                    {
                        CornerSegments.Add((AdjacentEntity(i), AdjacentEntity(d), i, d));
                    }
                }
            }
            #endregion
            elements.Clear();
            Identity.ClearAlternate();
            if (adjacentEntities.Count > 0) //ridgeline
            {
                // Sides that received a hip piece; every other side gets connectors afterwards.
                HashSet<int> assignedRidges = new();
                foreach (var segment in adjacentEntities)
                {
                    // Primary slope of the neighbour, with slopeSource recording which slot it
                    // came from.
                    int adjacentSlope = (segment.Item1.Identity.Slope[INDEX_VER] == 3) ? segment.Item1.Identity.Slope[INDEX_HOR] : segment.Item1.Identity.Slope[INDEX_VER];
                    int slopeSource = (segment.Item1.Identity.Slope[INDEX_VER] == 3) ? INDEX_HOR : INDEX_VER;
                    OneRoofElement.Placement adjacentPlacement;
                    // Shallow neighbours take their placement from the level: lower for a
                    // neighbour found one level down (marker 5), upper otherwise. Steeper
                    // neighbours flip theirs, so a lower neighbour gives upper and anything else
                    // gives lower.
                    if (adjacentSlope < 3)
                    {
                        if (segment.Item3 == 5)//below
                        {
                            adjacentPlacement = OneRoofElement.Placement.lower;
                        }
                        else//above
                        {
                            adjacentPlacement = OneRoofElement.Placement.upper;
                        }
                    }
                    else
                    {
                        adjacentPlacement = segment.Item1.Identity.Placement[slopeSource] == OneRoofElement.Placement.lower ?
                            OneRoofElement.Placement.upper : OneRoofElement.Placement.lower;
                    }
                    // Identity is overwritten per segment, so with several neighbours the last one
                    // in the list decides the slope and placement the connectors use.
                    Identity.Slope[INDEX_VER] = Identity.Slope[INDEX_HOR] = adjacentSlope;
                    Identity.Placement[INDEX_VER] = Identity.Placement[INDEX_HOR] = adjacentPlacement;

                    // Exactly two neighbours facing opposite ways form a straight ridge; otherwise
                    // each neighbour gets hip pieces. The secondary orientation is compared when a
                    // neighbour matched through its secondary list, so neighbours facing 0 and 2
                    // give a straight ridge while neighbours facing 0 and 1 give two hips.
                    if (adjacentEntities.Count == 2
                        && HorizontalOrientationsAreOpposite(
                        (adjacentEntities[0].Item2) ? adjacentEntities[0].Item1.Identity.SecondaryOrientations.First() :
                        adjacentEntities[0].Item1.Identity.Orientations.First(),
                        (adjacentEntities[1].Item2) ? adjacentEntities[1].Item1.Identity.SecondaryOrientations.First() :
                        adjacentEntities[1].Item1.Identity.Orientations.First()))
                    {
                        // Each of the two segments adds its own main pair, so a straight ridge has
                        // pieces facing both ways.
                        int orientationFacing = (segment.Item2) ? segment.Item1.Identity.SecondaryOrientations.First() :
                            segment.Item1.Identity.Orientations.First();
                        elements.Add(new OneRoofElement(BlockFacing.ALLFACES[orientationFacing].Code, adjacentSlope,
                            OneRoofElement.Type.ridge, OneRoofElement.Variant.main, adjacentPlacement, true));
                        elements.Add(new OneRoofElement(BlockFacing.ALLFACES[orientationFacing].Code, adjacentSlope,
                            OneRoofElement.Type.ridge, OneRoofElement.Variant.main, adjacentPlacement, false));
                        if (trim != "none")
                        {
                            elements.Add(new OneRoofElement(BlockFacing.ALLFACES[orientationFacing].Code, adjacentSlope,
                            OneRoofElement.Type.ridge,OneRoofElement.Variant.trim, OneRoofElement.Variant.main, adjacentPlacement, OneRoofElement.Side.top));
                            elements.Add(new OneRoofElement(BlockFacing.ALLFACES[orientationFacing].Code, adjacentSlope,
                            OneRoofElement.Type.ridge, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, adjacentPlacement, OneRoofElement.Side.support));
                            // Right and left trim on the ridge ends where no roof block sits
                            // beside it.
                            List<OneRoofElement.Side> trimSides = ConstructRidgeTrimSides(orientationFacing);
                            foreach (var trimSide in trimSides)
                            {
                                elements.Add(new OneRoofElement(BlockFacing.ALLFACES[orientationFacing].Code, adjacentSlope,
                                OneRoofElement.Type.ridge, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, adjacentPlacement, trimSide));
                            }
                        }
                    }
                    else
                    {
                        // Hip toward a primary match; the side is recorded so no connector is
                        // added there.
                        if (!segment.Item2)
                        {
                            assignedRidges.Add(segment.Item1.Identity.Orientations.First());
                            elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item1.Identity.Orientations.First()].Code, adjacentSlope,
                                                            OneRoofElement.Type.ridge, OneRoofElement.Variant.hip, adjacentPlacement, true));
                            elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item1.Identity.Orientations.First()].Code, adjacentSlope,
                                                            OneRoofElement.Type.ridge, OneRoofElement.Variant.hip, adjacentPlacement, false));
                            // Hip trim is added only when the clockwise side of the hip has no
                            // Alternate block.
                            if (trim != "none" && 
                                AlternateAdjacentEntity(BlockFacing.ALLFACES[segment.Item1.Identity.Orientations.First()].GetCW().Index) == null)
                            {
                                elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item1.Identity.Orientations.First()].Code, adjacentSlope,
                                OneRoofElement.Type.ridge, OneRoofElement.Variant.trim, OneRoofElement.Variant.hip, adjacentPlacement, OneRoofElement.Side.none));

                            }
                        }
                        else
                        {
                            // Hip toward a secondary match uses the neighbour's recorded secondary
                            // orientation.
                            assignedRidges.Add(segment.Item1.Identity.SecondaryOrientations.First());
                            elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item1.Identity.SecondaryOrientations.First()].Code, adjacentSlope,
                                                            OneRoofElement.Type.ridge, OneRoofElement.Variant.hip, adjacentPlacement, true));
                            elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item1.Identity.SecondaryOrientations.First()].Code, adjacentSlope,
                                                            OneRoofElement.Type.ridge, OneRoofElement.Variant.hip, adjacentPlacement, false));
                            if (trim != "none" && 
                                AlternateAdjacentEntity(BlockFacing.ALLFACES[segment.Item1.Identity.SecondaryOrientations.First()].GetCW().Index) == null)
                            {
                                elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item1.Identity.SecondaryOrientations.First()].Code, adjacentSlope,
                                OneRoofElement.Type.ridge, OneRoofElement.Variant.trim, OneRoofElement.Variant.hip, adjacentPlacement, OneRoofElement.Side.none));
                            }
                        }
                    }
                }
                // Every side without a hip gets connector pieces facing away from it, using the
                // slope and placement left in Identity by the last segment; straight ridges record
                // nothing in assignedRidges, so they get no connectors.
                if (assignedRidges.Count > 0)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (assignedRidges.Contains(i))
                        {
                            Identity.RidgeOrientations.Add(i);
                        }
                        else
                        {
                            // Facing away from side i: side 1 gives pieces facing side 3.
                            elements.Add(new OneRoofElement(BlockFacing.ALLFACES[i].Opposite.Code, Identity.Slope[INDEX_HOR],
                                            OneRoofElement.Type.ridge, OneRoofElement.Variant.connect, Identity.Placement[INDEX_VER], true));
                            elements.Add(new OneRoofElement(BlockFacing.ALLFACES[i].Opposite.Code, Identity.Slope[INDEX_HOR],
                                            OneRoofElement.Type.ridge, OneRoofElement.Variant.connect, Identity.Placement[INDEX_VER]));
                            if (trim != "none")
                            {
                                elements.Add(new OneRoofElement(BlockFacing.ALLFACES[i].Opposite.Code, Identity.Slope[INDEX_HOR],
                                OneRoofElement.Type.ridge,OneRoofElement.Variant.trim, OneRoofElement.Variant.connect, Identity.Placement[INDEX_VER], OneRoofElement.Side.none));
                            }
                        }
                    }
                }

            }
            else if (ridgeReceiveSegments.Count == 4) //eaves
            {
                // Without sloping neighbours, a block surrounded by Alternate blocks on all four
                // sides gets connectors facing away from each, using that neighbour's own slope
                // and placement without the flip used for ridges.
                foreach (var segment in ridgeReceiveSegments)
                {
                    int adjacentSlope = (segment.Item1.Identity.Slope[INDEX_VER] == 3) ? segment.Item1.Identity.Slope[INDEX_HOR] : segment.Item1.Identity.Slope[INDEX_VER];
                    int slopeSource = (segment.Item1.Identity.Slope[INDEX_VER] == 3) ? INDEX_HOR : INDEX_VER;
                    OneRoofElement.Placement adjacentPlacement = segment.Item1.Identity.Placement[slopeSource];
                    elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item2].Opposite.Code, adjacentSlope,
                        OneRoofElement.Type.ridge, OneRoofElement.Variant.connect, adjacentPlacement, true));
                    elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item2].Opposite.Code, adjacentSlope,
                        OneRoofElement.Type.ridge, OneRoofElement.Variant.connect, adjacentPlacement, false));
                    if (trim != "none")
                    {
                        elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item2].Opposite.Code, adjacentSlope,
                            OneRoofElement.Type.ridge,OneRoofElement.Variant.trim, OneRoofElement.Variant.connect, adjacentPlacement, OneRoofElement.Side.none));

                    }


                }
            }
            // Eave pieces are added on top of whatever was built above, for each upper neighbour
            // whose placement is lower or whose slope is 3.
            if (adjacentPerpendicular.Count > 0)//eaveline
            {
                foreach (var segment in adjacentPerpendicular)
                {
                    int adjacentSlope = (segment.Item1.Identity.Slope[INDEX_VER] == 3) ? segment.Item1.Identity.Slope[INDEX_HOR] : segment.Item1.Identity.Slope[INDEX_VER];
                    int slopeSource = (segment.Item1.Identity.Slope[INDEX_VER] == 3) ? INDEX_HOR : INDEX_VER;
                    OneRoofElement.Placement adjacentPlacement = segment.Item1.Identity.Placement[slopeSource];
                    // Eave pieces are always built with upper placement, whatever the neighbour's
                    // placement.
                    if (adjacentPlacement == OneRoofElement.Placement.lower || adjacentSlope == 3)
                    {
                        elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item2].Code, adjacentSlope,
                            OneRoofElement.Type.eave, OneRoofElement.Variant.main, OneRoofElement.Placement.upper));

                        List<OneRoofElement.Side> trimSides = ConstructEaveTrimSides(segment.Item2, adjacentPerpendicular);
                        foreach (var trimSide in trimSides)
                        {
                            elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item2].Code, adjacentSlope,
                                            OneRoofElement.Type.eave, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, OneRoofElement.Placement.upper, trimSide));
                        }
                        // Recorded so neighbouring Alternate blocks can pair eaves into corners;
                        // Identity then takes that neighbour's slope and placement.
                        Identity.EaveOrientations.Add(segment.Item2);
                        Identity.Placement[INDEX_VER] = Identity.Placement[INDEX_HOR] = adjacentPlacement;
                        Identity.Slope[INDEX_VER] = Identity.Slope[INDEX_HOR] = adjacentSlope;

                    }
                }
            }
            // Eave corners: one piece per side of each right-angle pair, the second with the
            // mirrored corner orientation, each using that side's neighbour's horizontal slope.
            if (CornerSegments.Count > 0)//eaveline
            {
                foreach (var segment in CornerSegments)
                {
                    // ccw when the second side is the counter-clockwise neighbour of the first
                    // side.
                    OneRoofElement.CornerOrientation cornerOrientation = BlockFacing.ALLFACES[segment.Item4] == BlockFacing.ALLFACES[segment.Item3].GetCCW() ?
                        OneRoofElement.CornerOrientation.ccw : OneRoofElement.CornerOrientation.cw;
                    elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item3].Code,
                                                    segment.Item1.Identity.Slope[INDEX_HOR],
                                                    OneRoofElement.Type.eave, OneRoofElement.Variant.corner,
                                                    OneRoofElement.Placement.upper, cornerOrientation));
                    elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item4].Code,
                                                    segment.Item2.Identity.Slope[INDEX_HOR],
                                                    OneRoofElement.Type.eave, OneRoofElement.Variant.corner,
                                                    OneRoofElement.Placement.upper,
                                                    cornerOrientation == OneRoofElement.CornerOrientation.ccw ?
                                                    OneRoofElement.CornerOrientation.cw : OneRoofElement.CornerOrientation.ccw));
                    // Only the first corner piece of the pair gets trim.
                    if (trim != "none")
                    {

                        elements.Add(new OneRoofElement(BlockFacing.ALLFACES[segment.Item3].Code,
                                                        segment.Item1.Identity.Slope[INDEX_HOR],
                                                        OneRoofElement.Type.eave, OneRoofElement.Variant.trim, OneRoofElement.Variant.corner,
                                                        OneRoofElement.Placement.upper, cornerOrientation));

                    }
                }
            }
        
            // Nothing matched; a single placeholder element keeps the list non-empty, so
            // Initialize does not treat the block as unbuilt on the next load.
            if (elements.Count == 0)
            {
                elements.Add(new OneRoofElement(true));
            }
        }
        /// <summary>
        /// Trim for an eave piece on side direction: right toward its clockwise side and left
        /// toward its counter-clockwise side, each only when no roof block is there and no other
        /// eave in this build uses that side. Returns an empty list when trim is "none".
        /// </summary>
        private List<OneRoofElement.Side> ConstructEaveTrimSides(int direction, List<(OneRoofEntity, int)> eaves)
        {
            List<OneRoofElement.Side> sides = new List<OneRoofElement.Side>();
            if (trim == "none")
            {
                return sides;
            }
            List<int> filteredEaves = new List<int>();
            foreach (var e in eaves)
            {
                if (e.Item2 != direction)
                {
                    filteredEaves.Add(e.Item2);
                }
            }
            List<int> perpendicular = new List<int> { BlockFacing.ALLFACES[direction].GetCW().Index, BlockFacing.ALLFACES[direction].GetCCW().Index };
            if (AdjacentEntity(perpendicular[0]) == null && !filteredEaves.Contains(perpendicular[0]))
            {
                sides.Add(OneRoofElement.Side.right);
            }
            if (AdjacentEntity(perpendicular[1]) == null && !filteredEaves.Contains(perpendicular[1]))
            {
                sides.Add(OneRoofElement.Side.left);
            }
            return sides;
        }
        private List<OneRoofElement.Side> ConstructRidgeTrimSides(int direction)
        {
            // Clockwise side first, matching the right-then-left order; callers only use this when
            // trim is set.
            List<int> perpendicular = new List<int> { BlockFacing.ALLFACES[direction].GetCW().Index, BlockFacing.ALLFACES[direction].GetCCW().Index };
            List<OneRoofElement.Side> sides = new List<OneRoofElement.Side>();
            if (AdjacentEntity(perpendicular[0]) == null)
            {
                sides.Add(OneRoofElement.Side.right);
            }
            if (AdjacentEntity(perpendicular[1]) == null)
            {
                sides.Add(OneRoofElement.Side.left);
            }
            return sides;
        }


        /// <summary>
        /// Builds a Standard block from the chosen Overrides entry instead of from its neighbours.
        /// The slope goes into the vertical slot if above 3 or the horizontal slot if below 3, so
        /// entry 6 leaves both at 3 with middle placement. A forced corner adds the crosswise
        /// orientation and builds corner pieces the same way the automatic path does.
        /// </summary>
        protected virtual void ConstructElementsStandardOverride()
        {
            Identity.ClearStandard();
            Identity.Orientations.AddRange(_orientations);
            Identity.PerpendicularOrientations.AddRange(_PerpendicularOrientations);
            BlockFacing orientationFacing = BlockFacing.ALLFACES[Identity.Orientations.First()];

            // Callers only come here with a non-zero Override; the early return leaves elements as
            // they were.
            if (Override == 0)
            {
                return;
            }
            int slope = Overrides[this.Override].Item1;
            OneRoofElement.Placement placement = Overrides[this.Override].Item2;
            // When the block type does not support the slope, elements are left untouched while
            // Identity has already been reset above.
            if (Support.Slopes.Contains(slope))
            {
                elements.Clear();
                if (slope > 3)
                {
                    Identity.Slope[INDEX_VER] = slope;
                    Identity.Placement[INDEX_VER] = placement;
                }
                else if (slope < 3)
                {
                    Identity.Slope[INDEX_HOR] = slope;
                    Identity.Placement[INDEX_HOR] = placement;
                }
                // Same fall-through as GetPrimarySlope: entry 4 (slope 2, lower) gives primary
                // slope 2 with lower placement.
                int primarySlope = (Identity.Slope[INDEX_VER] == 3) ? Identity.Slope[INDEX_HOR] : Identity.Slope[INDEX_VER];
                OneRoofElement.Placement primaryPlacement = (Identity.Placement[INDEX_VER] == OneRoofElement.Placement.middle) ?
                    Identity.Placement[INDEX_HOR] : Identity.Placement[INDEX_VER];

                if (OverrideCorner == OneRoofElement.CornerOrientation.none)
                {
                    elements.Add(new OneRoofElement(orientationFacing.Code, primarySlope,
                    OneRoofElement.Type.roof, OneRoofElement.Variant.main, primaryPlacement));
                    elements.Add(new OneRoofElement(orientationFacing.Code, primarySlope,
                        OneRoofElement.Type.roof, OneRoofElement.Variant.main, primaryPlacement, true));

                    if (trim != "none")
                    {
                        elements.Add(new OneRoofElement(BlockFacing.ALLFACES[Identity.Orientations.First()].Code, primarySlope,
                                        OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main,
                                        primaryPlacement, OneRoofElement.Side.support));
                        // primarySlope > 3 selects the steep-slope top-trim rule.
                        List<OneRoofElement.Side> trimSides = ConstructStandardTrimSides(Identity, primarySlope > 3);
                        foreach (var trimSide in trimSides)
                        {
                            elements.Add(new OneRoofElement(BlockFacing.ALLFACES[Identity.Orientations.First()].Code, primarySlope,
                                            OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main,
                                            primaryPlacement, trimSide));
                        }
                    }
                }
                else
                {
                    // A ccw override takes the counter-clockwise direction as the crosswise one, a
                    // cw override the clockwise one.
                    int perpendicularOrientation = OverrideCorner == OneRoofElement.CornerOrientation.ccw ?
                        orientationFacing.GetCCW().Index : orientationFacing.GetCW().Index;
                    // Added after ClearStandard so Orientations.Count becomes 2 and neighbours see
                    // a corner, as on the automatic path.
                    Identity.Orientations.Add(perpendicularOrientation);
                    Identity.Corner = true;

                    elements.Add(new OneRoofElement(orientationFacing.Code, primarySlope,
                        OneRoofElement.Type.roof, OneRoofElement.Variant.corner, 
                        primaryPlacement, OverrideCorner));
                    elements.Add(new OneRoofElement(orientationFacing.Code, primarySlope,
                        OneRoofElement.Type.roof, OneRoofElement.Variant.corner, 
                        primaryPlacement, OverrideCorner, true));
                    OneRoofElement.CornerOrientation perpendicularCornerOrientation = 
                        OverrideCorner == OneRoofElement.CornerOrientation.ccw ? OneRoofElement.CornerOrientation.cw :  
                        OneRoofElement.CornerOrientation.ccw;
                    elements.Add(new OneRoofElement(BlockFacing.ALLFACES[perpendicularOrientation].Code, primarySlope,
                        OneRoofElement.Type.roof, OneRoofElement.Variant.corner, 
                        primaryPlacement,perpendicularCornerOrientation));
                    if (trim != "none")
                    {
                        elements.Add(new OneRoofElement(orientationFacing.Code, primarySlope, 
                            OneRoofElement.Type.roof, OneRoofElement.Variant.trim, 
                            OneRoofElement.Variant.corner, primaryPlacement, OverrideCorner));
                        if (StandardAdjacentEntity(perpendicularOrientation) == null ||
                           StandardAdjacentEntity(perpendicularOrientation).Identity.Orientations.First() == Identity.Orientations.First() &&
                           (StandardAdjacentEntity(perpendicularOrientation).Identity.GetPrimarySlope() != Identity.GetPrimarySlope()
                           || StandardAdjacentEntity(perpendicularOrientation).Identity.GetPrimaryPlacement() != Identity.GetPrimaryPlacement()))
                        {
                            OneRoofElement.Side openSide = OverrideCorner == OneRoofElement.CornerOrientation.ccw ?
                                OneRoofElement.Side.right : OneRoofElement.Side.left;
                            elements.Add(new OneRoofElement(orientationFacing.Code, primarySlope, OneRoofElement.Type.roof, OneRoofElement.Variant.trim, OneRoofElement.Variant.main, primaryPlacement, openSide));
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Loads the stored orientations, type, override, elements and trim. Identity is not read
        /// here; it is filled from the stored orientations in Initialize and by each build. On the
        /// client the boxes and mesh are rebuilt straight away so data sent by the server shows up.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            _orientations.Clear();
            string orientationsStr = tree.GetAsString("Orientations");

            // Comma-separated indices such as "2,1,3"; entries that do not parse become 0.
            _orientations.AddRange(orientationsStr.Split(",").Select(x => x.ToInt(0)));


            _PerpendicularOrientations.Clear();
            string PerpendicularOrientationsStr = tree.GetAsString("PerpendicularOrientations");
            _PerpendicularOrientations.AddRange(PerpendicularOrientationsStr.Split(",").Select(x => x.ToInt(0)));

            // Enum and override values are stored as plain ints.
            _type = (OneRoofBlock.Type)tree.GetAsInt("Type");
            Override = tree.GetAsInt("Override");
            OverrideCorner = (OneRoofElement.CornerOrientation)tree.GetAsInt("OverrideCorner");

            byte[] elementsData = tree.GetBytes("Elements");

            if (elementsData != null)
            {
                // Elements are protobuf-encoded; a missing entry keeps the current list.
                elements = SerializerUtil.Deserialize<List<OneRoofElement>>(elementsData);
            }
            byte[] secondaryElementsData = tree.GetBytes("SecondaryElements");
            if (secondaryElementsData != null)
            {
                secondaryElements = SerializerUtil.Deserialize<List<OneRoofElement>>(secondaryElementsData);
            }
            // Empty when absent, which never equals BUILD_VERSION, so Initialize on the server
            // rebuilds such a block.
            buildVersion = tree.GetAsString("BuildVersion", "");
            trim = tree.GetAsString("Trim", "none");
            overrideFillBlock = tree.GetAsBool("FillOverride", false);
            overrideFillBlockID = tree.GetAsInt("FillOverrideID", -1);

            if (Api?.Side == EnumAppSide.Client)
            {
                GenerateBoxes();
                GenerateMeshData();
                MarkDirty(true);
            }

        }
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            tree.SetInt("Type", (int)_type);
            // Lists are stored as comma-separated index strings, the same form FromTreeAttributes
            // splits.
            tree.SetString("Orientations", string.Join(",", _orientations.Select(x => x.ToString()).ToArray()));
            tree.SetString("PerpendicularOrientations", string.Join(",", _PerpendicularOrientations.Select(x => x.ToString()).ToArray()));
            tree.SetInt("Override", Override);
            tree.SetInt("OverrideCorner", (int)OverrideCorner);
            tree.SetBytes("Elements", SerializerUtil.Serialize(elements));
            tree.SetBytes("SecondaryElements", SerializerUtil.Serialize(secondaryElements));
            // Always the current constant, so a block saved after a rebuild no longer counts as
            // out of date.
            tree.SetString("BuildVersion", BUILD_VERSION);
            tree.SetString("Trim", trim);
            tree.SetInt("FillOverrideID", overrideFillBlockID);
        }

        /// <summary>
        /// Returning true tells the engine this mesh stands in for the default block mesh.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            mesher.AddMeshData(mesh);
            return true;
        }
        /// <summary>
        /// Sets up working state: copies stored orientations into Identity, reads the supported
        /// slopes, converts two other trim formats into a block id, then either builds on the
        /// server or prepares boxes and mesh on the client.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Identity.Orientations.AddRange(_orientations.ToList());
            Identity.PerpendicularOrientations.AddRange(_PerpendicularOrientations.ToList());
            if (Block.Attributes != null)
            {
                // A block without attributes keeps the default {3}.
                Support.Slopes = Block.Attributes["slopes"].AsArray<int>(null, "game").ToList();
            }

            //OLD COMPAT CODE BEGINS        
            if (Block.Variant["trim"] != "none")
            {
                // A block whose code still has a trim variant is converted: the wood name in the
                // fourth dash-separated part becomes a trim path, that part is set to none, one
                // value of the second part is renamed, and the block is exchanged for the
                // resulting code. Such blocks allow all five slopes.
                Api?.Logger.Notification($"Oneroof: Converting trim variant to use internal data at {Pos}");
                string[] codeSegs = Block.Code.ToString().Split('-');
                trim = "game:block/wood/planks/" + codeSegs[3] + "*";
                if (codeSegs[1] == "blueclay")
                {
                    codeSegs[1] = "grayclay";
                }
                codeSegs[3] = "none";
                string code = string.Join('-', codeSegs);
                api?.World?.BlockAccessor?.ExchangeBlock(api.World.GetBlock(new AssetLocation(code)).Id, Pos);
                Support.Slopes = new List<int> { 1, 2, 3, 4, 5 };
            }
            // A trim stored as a path rather than a number, such as "game:block/wood/planks/oak*",
            // is converted: the text after the last slash minus its final character names the
            // wood, and the id of the matching planks block is stored instead.
            if (trim != "none" && trim.ToInt(-1) == -1) //old compat code segment
            {
                int lastWoodSegmentSeperator = trim.LastIndexOf('/');
                string woodType = trim.Substring(lastWoodSegmentSeperator + 1);
                woodType = woodType.Remove(woodType.Length - 1); //removing "*" from end of string
                string fullWoodType = $"game:planks-{woodType}-we";
                Block plankBlock = api.World.BlockAccessor.GetBlock(new AssetLocation(fullWoodType));
                trim = plankBlock.Id.ToString();

            }
            //END OLD COMPAT CODE

            if (overrideFillBlock)
            {
                overrideFillBlockID = 0;
            }

            // Server: a block with no elements or an outdated build version is built now;
            // otherwise the loaded elements are used as they are and only the boxes are derived.
            if (Api.Side == EnumAppSide.Server)
            {
                if (elements.Count() == 0)
                {
                    EnqueueRebuild();
                    EnqueueSecondaryRebuild();
                }
                else if (buildVersion != BUILD_VERSION)
                {
                    Api?.Logger.Notification($"Oneroof: Build version out of date, enqueing a rebuild");
                    EnqueueRebuild();
                    EnqueueSecondaryRebuild();
                }
                else
                {
                    GenerateBoxes();
                }
            }
            else if (Api.Side == EnumAppSide.Client)
            {
                GenerateBoxes();
                GenerateMeshData();
                // MarkDirty(true) asks for a redraw so OnTesselation adds the new mesh.
                MarkDirty(true);
            }
        }

        /// <summary>
        /// Rotates or mirrors the stored orientations for schematic placement. Elements are cleared
        /// so that the next load triggers a full rebuild, and the result is written back into the
        /// tree. With no rotation and no flip, both lists are kept as they were.
        /// </summary>
        public void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis)
        {
            // Loads the tree into this instance first, so the lists transformed below are the ones
            // stored in the tree.
            FromTreeAttributes(tree, worldAccessor);
            List<int> rotatedOrientations = new();
            List<int> rotatedPerpendicularOrientations = new();
            // A non-zero rotation takes precedence; a flip is only applied when the rotation is 0.
            if (degreeRotation != 0)
            {
                foreach (int orientation in _orientations)
                {
                    rotatedOrientations.Add(BlockFacing.ALLFACES[orientation].GetHorizontalRotated(degreeRotation).Index);
                }
                foreach (int perpendicularOrientation in _PerpendicularOrientations)
                {
                    rotatedPerpendicularOrientations.Add(BlockFacing.ALLFACES[perpendicularOrientation].GetHorizontalRotated(degreeRotation).Index);
                }
            }
            else if (flipAxis != null)
            {
                foreach (int orientation in _orientations)
                {
                    // A flip turns each orientation along the flip axis to its opposite.
                    BlockFacing face = BlockFacing.ALLFACES[orientation];
                    rotatedOrientations.Add(face.Axis == flipAxis ? face.Opposite.Index : face.Index);
                }
                foreach (int perpendicularOrientation in _PerpendicularOrientations)
                {
                    BlockFacing face = BlockFacing.ALLFACES[perpendicularOrientation];
                    rotatedPerpendicularOrientations.Add(face.Axis == flipAxis ? face.Opposite.Index : face.Index);
                }
            }
            else
            {
                rotatedOrientations.AddRange(_orientations);
                rotatedPerpendicularOrientations.AddRange(_PerpendicularOrientations);
            }
            _orientations = rotatedOrientations;
            _PerpendicularOrientations = rotatedPerpendicularOrientations;
            elements = new List<OneRoofElement>();
            ToTreeAttributes(tree);
        }

        /// <summary>
        /// Runs Initialize with the server API after a schematic places the block, which rebuilds
        /// it when its elements were cleared by OnTransformed.
        /// </summary>
        public override void OnPlacementBySchematic(ICoreServerAPI api, IBlockAccessor blockAccessor, BlockPos pos, Dictionary<int, Dictionary<int, int>> replaceBlocks, int centerrockblockid, Block layerBlock, bool resolveImports)
        {
            Initialize(api);
        }
        /// <summary>
        /// Tells every position a build reads from, the six faces and the eight diagonals above and
        /// below, so those blocks rebuild without this one.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            for (int i = 0; i < 6; i++)
            {
                BlockPos pos = Pos.AddCopy(BlockFacing.ALLFACES[i]);
                Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(pos)?.OnAdjacentEntityChanged(Pos);
            }
            for (int i = 0; i < 4; i++)
            {
                BlockPos posUp = Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.ALLFACES[i]);
                BlockPos posDown = Pos.AddCopy(BlockFacing.DOWN).AddCopy(BlockFacing.ALLFACES[i]);
                Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(posUp)?.OnAdjacentEntityChanged(Pos);
                Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntity>(posDown)?.OnAdjacentEntityChanged(Pos);
            }
        }

        /// <summary>
        /// Any neighbour change reruns both builds; the position argument is not used.
        /// </summary>
        public void OnAdjacentEntityChanged(BlockPos pos)
        {
            EnqueueRebuild();
            EnqueueSecondaryRebuild();
        }
        /// <summary>
        /// Only Alternate blocks react, and only with a primary build.
        /// </summary>
        public void OnExtensionEntityChanged(BlockPos pos)
        {
            if (_type == OneRoofBlock.Type.Alternate)
            {
                EnqueueRebuild();
            }
        }
        /// <summary>
        /// Called by the block behind in the same row after its secondary pieces change, so this
        /// block copies them again.
        /// </summary>
        public void CompleteSecondary()
        {
            EnqueueSecondaryRebuild();
        }

        /// <summary>
        /// When the block below is a roof block with an orientation, applies the snow level to it
        /// using this block's snow-covered variant lookup for that position; the pos argument is
        /// not used.
        /// </summary>
        public void ForwardSnowLevelUpdate(IBlockAccessor blockAccessor, BlockPos pos, float snowlevel)
        {
            if (AdjacentEntity(BlockFacing.DOWN.Index) != null)
            {
                BlockPos posDown = Pos.AddCopy(BlockFacing.DOWN);
                Block snowCoveredBlock = Block.GetSnowCoveredVariant(posDown, snowlevel);
                if (snowCoveredBlock != null)
                {
                    Block.PerformSnowLevelUpdate(blockAccessor, posDown, snowCoveredBlock, snowlevel);
                }
            }
        }

        private void SaveElements()
        {
            // New lists, so clearing the live lists during construction leaves the snapshot
            // intact.
            savedElements = new List<OneRoofElement>(elements);
            savedSecondaryElements = new List<OneRoofElement>(secondaryElements);
        }
        private void RestoreElements()
        {

            // The snapshot lists become the live ones; the next SaveElements copies them again, so
            // the live and saved lists never share storage.
            elements = savedElements;
            secondaryElements = savedSecondaryElements;
        }

        /// <summary>
        /// Client side: steps the override choice and sends the index and corner as two bytes to
        /// the server. A first event steps the corner, while later events advance the Overrides
        /// index on every second call and clear the corner. With slopes up to 4, the step after
        /// entry 8 (4, upper) reaches entry 9 with slope 5, so the index drops back to 0,
        /// automatic.
        /// </summary>
        public void BuildNextOverride(bool firstEvent)
        {
            int maxSlope = Support.Slopes.Max();

            if (!firstEvent)
            {
                OverrideTicks++;
                if (OverrideTicks % 2 == 0)
                {
                    OverrideCorner = OneRoofElement.CornerOrientation.none;
                    Override++;
                    // Past the last of the twelve entries the index wraps to 0.
                    if (Override >= Overrides.Count())
                    {
                        Override = 0;
                    }
                    if (Overrides[Override].Item1 > maxSlope)
                    {
                        Override = 0;
                    }
                }
            }
            else
            {
                OverrideTicks = 0;
                // Steps to the next corner enum value, and back to none once past value 2.
                OverrideCorner++;
                if ((int)OverrideCorner > 2)
                {
                    OverrideCorner = OneRoofElement.CornerOrientation.none;
                }
            }
            (Api as ICoreClientAPI).Network.SendBlockEntityPacket(Pos, PacketIdOverride, new byte[] { (byte)Override, (byte)OverrideCorner });
        }

        /// <summary>
        /// Start of a hold: resets the timer and steps the corner. It rebuilds on the server only
        /// when an override is already active, since the automatic path ignores OverrideCorner.
        /// </summary>
        public bool OnOverrideStart(IWorldAccessor world, IPlayer byPlayer)
        {
            OverrideSeconds = 0;
            OverrideCorner++;
            if ((int)OverrideCorner > 2)
            {
                OverrideCorner = OneRoofElement.CornerOrientation.none;
            }
            if (Override != 0)
            {
                world.PlaySoundAt(new AssetLocation("game:sounds/tool/reinforce"), Pos.X, Pos.Y, Pos.Z, byPlayer, true, 32);
                if (Api?.Side == EnumAppSide.Server)
                {
                    EnqueueRebuild();
                }
            }
            return true;
        }

        /// <summary>
        /// Advances the override once per half second of holding: secondsUsed 0.5 steps once and
        /// stores 0.5, so the next step comes at 1.0. Each step clears the corner, wraps past the
        /// last entry, and falls back to automatic when the entry's slope is above the supported
        /// maximum.
        /// </summary>
        public bool OnOverrideStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer)
        {
            if (secondsUsed - OverrideSeconds >= .5f)
            {
                world.PlaySoundAt(new AssetLocation("game:sounds/tool/reinforce"), Pos.X, Pos.Y, Pos.Z, byPlayer, true, 32);
                OverrideSeconds = secondsUsed;
                int maxSlope = Support.Slopes.Max();
                OverrideCorner = OneRoofElement.CornerOrientation.none;
                Override++;
                if (Override >= Overrides.Count())
                {
                    Override = 0;
                }
                if (Overrides[Override].Item1 > maxSlope)
                {
                    Override = 0;
                }
                if (Api?.Side == EnumAppSide.Server)
                {
                    EnqueueRebuild();
                }
            }
            return true;
        }

        /// <summary>
        /// Status text from the first element: automatic mode with slope 3 and middle placement
        /// reads "Auto (1:1 middle)", and a forced cw corner appends " right" while ccw appends "
        /// left". Empty when there are no elements.
        /// </summary>
        public string EntityInfo()
        {
            string info = "";
            if (elements.Count() > 0)
            {
                // For a Standard block the first element is always a main or corner roof piece,
                // since every construction branch adds one first.
                OneRoofElement e = elements.First();

                if (Override > 0)
                {
                    info = "Fixed (";
                }
                else
                {
                    info = "Auto (";
                }
                info += SlopeLookup[e.slope] + " " + e.placement.ToString();
                if (OverrideCorner != OneRoofElement.CornerOrientation.none)
                {
                    info += (OverrideCorner == OneRoofElement.CornerOrientation.cw) ? " right" : " left";
                }
                info += ")";
            }
            return info;
        }

        /// <summary>
        /// Server side of BuildNextOverride: ignores short payloads, indexes outside the twelve
        /// entries and corner values above 2, then applies the choice and rebuilds. The bytes are
        /// unsigned, so the index cannot be negative.
        /// </summary>
        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
        {
            if (packetid == PacketIdOverride)
            {
                if (data == null || data.Length < 2)
                {
                    return;
                }
                int overrideIndex = data[0];
                OneRoofElement.CornerOrientation corner = (OneRoofElement.CornerOrientation)data[1];
                if (overrideIndex < Overrides.Count() && (int)corner <= 2)
                {
                    Override = overrideIndex;
                    OverrideCorner = corner;
                    EnqueueRebuild();
                }
            }
        }

        /// <summary>
        /// Combines the items' hash codes with operations that ignore order: each code is cut into
        /// a top 10-bit field and two 11-bit fields, which are XORed, summed and multiplied (zeros
        /// skipped) respectively, then packed back into one int. An empty source gives (0 &lt;&lt;
        /// 22) + (0 &lt;&lt; 10) + (17 - 17) = 0. The builds only compare two results taken within
        /// one call, never stored ones.
        /// </summary>
        public static int GetOrderIndependentHashCode<T>(IEnumerable<T> source)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            int xorResult = 0;
            int addResult = 0;
            int multiplyResult = 17;

            foreach (T item in source)
            {
                int hash = comparer.GetHashCode(item);
                // Arithmetic right shifts keep the sign, so each field is a signed value; hash
                // 0x400803 splits into 1, 1 and 3.
                int hash1 = hash >> 22;
                int hash2 = (hash << 10) >> 21;
                int hash3 = ((int)((uint)hash << 21)) >> 21;
                xorResult ^= hash1;
                addResult += hash2;
                if (hash3 != 0)
                {
                    multiplyResult *= hash3;
                }


            }
            // C# % keeps the sign of the dividend, so these can be negative. For the single hash
            // 0x400803: xor 1, add 1, multiply 17 * 3 - 17 = 34, giving (1 << 22) + (1 << 10) + 34
            // = 4195362.
            xorResult %= 1024;
            addResult %= 2048;
            multiplyResult -= 17;
            multiplyResult %= 2048;
            return (xorResult << 22) + (addResult << 10) + (multiplyResult); ;
        }

        /// <summary>
        /// Adds trim from the held item when there is none yet. The item's wood variant names a
        /// planks block in the item's domain, and that block's numeric id is stored as the trim.
        /// The active slot must hold an item with a wood variant. Returns false when trim is
        /// already set.
        /// </summary>
        public bool OnAddTrim(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (trim == "none")
            {
                world.PlaySoundAt(new AssetLocation("game:sounds/block/wood-tool"), Pos.X, Pos.Y, Pos.Z, byPlayer, true, 32);
                RegistryObject pickedPlank = world.Items[byPlayer.InventoryManager.ActiveHotbarSlot.Itemstack.Item.Id];
                string wood = pickedPlank.Variant["wood"];
                // A held item with wood oak gives the code planks-oak-we.
                string fullPlankCode = new AssetLocation(pickedPlank.Code.Domain, $"planks-{wood}-we");
                Block plankBlock = world.GetBlock(fullPlankCode);
                trim = plankBlock.Id.ToString();

                // Only survival mode uses up the item.
                if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                {
                    byPlayer.InventoryManager.ActiveHotbarSlot.TakeOut(1);
                }

                // Only the server rebuilds; the client gets the result through the tree data.
                if (Api.Side == EnumAppSide.Server)
                {
                    EnqueueRebuild();
                    EnqueueSecondaryRebuild();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drops one plank item of the trim's wood when the block is broken with trim on it; logs a
        /// warning and drops nothing when the trim id does not resolve to a block.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer)
        {
            if(trim != "none")
            {
                Block? trimBlock = Api.World.BlockAccessor.GetBlock(trim.ToInt());
                if(trimBlock == null)
                {
                    Api?.Logger.Warning($"Oneroof: Failed to resolve plank for drop at {Pos}. trim: {trim}. id: {trim.ToInt()}");
                    return;
                }
                string wood = trimBlock.Variant["wood"];                
                // The plank item is looked up in the trim block's domain as plank-<wood>, such as
                // plank-oak.
                ItemStack stack = new ItemStack(Api.World.GetItem(new AssetLocation(trimBlock.Code.Domain, $"plank-{wood}")), 1);               
                Api.World.SpawnItemEntity(stack, Pos.ToVec3d());
            }
        }

        /// <summary>
        /// Hooks for subclasses; this class does not handle fill overrides and reports false.
        /// </summary>
        public virtual bool OnFillOverrideToggle(IWorldAccessor world, IPlayer byPlayer)
        {
            return false;
        }
        public virtual bool OnFillOverrideSetBlock(IWorldAccessor world, IPlayer byPlayer)
        {
            return false;
        }
        /// <summary>
        /// In survival, removal starts a saw animation and happens in OnRemoveTrimStep after
        /// holding; in any other game mode, or with no player, the trim is cleared at once without
        /// a plank drop. Returns false when there is no trim.
        /// </summary>
        public bool OnRemoveTrim(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (trim != "none")
            {
                if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                {
                    byPlayer?.Entity.StartAnimation("saw");
                }
                else
                {
                    trim = "none";
                    if (Api.Side == EnumAppSide.Server)
                    {
                        EnqueueRebuild();
                        EnqueueSecondaryRebuild();
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the hold going until more than 2 seconds pass, then drops one plank of the trim's
        /// wood, clears trim and rebuilds on the server.
        /// </summary>
        public bool OnRemoveTrimStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (trim != "none")
            {
                if (secondsUsed > 2f)
                {
                    Block? trimBlock = Api.World.BlockAccessor.GetBlock(trim.ToInt());
                    if(trimBlock == null)
                    {
                        Api?.Logger.Warning($"Oneroof: Failed to resolve plank for drop at {Pos}. trim: {trim}. id: {trim.ToInt()}");
                    }
                    else
                    {
                        string wood = trimBlock.Variant["wood"];
                        ItemStack stack = new ItemStack(Api.World.GetItem(new AssetLocation(trimBlock.Code.Domain, $"plank-{wood}")), 1);               
                        Api.World.SpawnItemEntity(stack, Pos.ToVec3d());
                    }
                    // Cleared whether or not a plank could be dropped.
                    trim = "none";
                    if (Api.Side == EnumAppSide.Server)
                    {
                        EnqueueRebuild();
                        EnqueueSecondaryRebuild();
                    }
                    return false; //stop
                }
                return true; //continue
            }
            return false; //stop
        }

        /// <summary>
        /// Ends the saw animation however the hold ends.
        /// </summary>
        public void OnRemoveTrimStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            byPlayer?.Entity.StopAnimation("saw");
        }
    }
}
