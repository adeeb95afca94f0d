using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    /// <summary>
    /// One pane (door, sash, lid) of a display: the collision boxes of <see cref="CollisionBoxGroup"/>
    /// plus its selection frame boxes, the animations that open and close it, their speed, its sounds
    /// and state labels, and whether it seals the room when shut.
    /// </summary>
    public class FrameBoxGroup : CollisionBoxGroup
    {
        public Cuboidf OpenFrameBox { get; set; }
        public Cuboidf ClosedFrameBox { get; set; }
        public string AnimOpen { get; set; }
        public string AnimClose { get; set; }
        public float AnimSpeed { get; set; } = 1f;
        /// <summary>A shut pane of this group closes the room; an open one opens it.</summary>
        public bool SealsRoom { get; set; }
        /// <summary>The pane's measured box stays the shut one even while it is open.</summary>
        public bool BoxStaysShut { get; set; }
        /// <summary>An opened pane shuts itself after this many seconds; 0 keeps it open.</summary>
        public float AutoCloseSeconds { get; set; }
        public string OpenSound { get; set; }
        public string CloseSound { get; set; }
        public string OpenState { get; set; }
        public string ClosedState { get; set; }
    }
}
