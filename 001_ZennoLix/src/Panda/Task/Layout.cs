/*
 * Models screen layouts. A Layout owns the Regions created through NewRegion, and a LayoutPool
 * owns the Layouts created through NewLayout. Rotate changes each region's bounds in place, so a
 * timeslot child holding a Region sees the new bounds. The internal Copy methods serve
 * Schedule.Clone and record each original-to-copy region pair, so that children can be relinked to
 * the copies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ZennoLix.Panda.Task
{
    /// <summary>
    /// A part of the screen where a timeslot child plays.
    /// </summary>
    public class Region
    {
        /// <summary>
        /// Holds free-form name and value text. Setting a name that already exists overwrites its
        /// value.
        /// </summary>
        private Dictionary<string, string> meta = new Dictionary<string, string>();

        public Region(Rectangle bounds)
        {
            Bounds = bounds;
        }

        public Rectangle Bounds { get; internal set; }
        public Size Size { get { return Bounds.Size; } }

        public void SetMetaValue(string name, string value)
        {
            meta[name] = value;
        }

        public string GetMetaValue(string name)
        {
            string value;
            // A missing name gives null rather than an exception; a null name throws from the
            // dictionary.
            return meta.TryGetValue(name, out value) ? value : null;
        }

        internal Region Copy()
        {
            // MemberwiseClone copies Bounds, which is a struct. meta is then replaced so that
            // edits to the copy's values do not reach the original.
            Region copy = (Region)MemberwiseClone();
            copy.meta = new Dictionary<string, string>(meta);
            return copy;
        }
    }

    /// <summary>
    /// A screen of the given size, turned by ScreenRotation degrees, divided into regions.
    /// </summary>
    public class Layout
    {
        private readonly List<Region> regions = new List<Region>();

        public Layout(Size screenSize, int screenRotation = 0)
        {
            ScreenSize = screenSize;
            ScreenRotation = screenRotation;
        }

        public Size ScreenSize { get; private set; }
        public int ScreenRotation { get; private set; }

        public IEnumerable<Region> Regions
        {
            get { return regions; }
        }

        public Region NewRegion(Rectangle bounds)
        {
            var region = new Region(bounds);
            regions.Add(region);
            return region;
        }

        /// <summary>
        /// Turns the layout clockwise by 90, -90 or 180 degrees: the regions are mapped into the
        /// turned screen and ScreenRotation changes by the degree, kept within -90 to 180.
        /// </summary>
        public void Rotate(int degree)
        {
            // Brings any degree into 0 to 359 before checking it: -90 becomes 270, and 450 becomes
            // 90.
            int turn = ((degree % 360) + 360) % 360;
            if (turn % 90 != 0)
            {
                throw new ArgumentException("Only quarter turns are supported.", "degree");
            }
            // Each pass turns the layout 90 degrees clockwise, so 180 runs two passes and -90 runs
            // three.
            for (; turn > 0; turn -= 90)
            {
                foreach (Region region in regions)
                {
                    Rectangle b = region.Bounds;
                    // Worked example on a 1920x1080 screen: region (0, 0, 100, 50) gets x = 1080 -
                    // 50 = 1030, y = 0 and size 50x100 on the turned 1080x1920 screen.
                    region.Bounds = new Rectangle(ScreenSize.Height - b.Bottom, b.X, b.Height, b.Width);
                }
                // The width and height are swapped only after the regions are mapped, because the
                // mapping uses the height from before the turn.
                ScreenSize = new Size(ScreenSize.Height, ScreenSize.Width);
            }
            int rotation = (((ScreenRotation + degree) % 360) + 360) % 360;
            // 270 is stored as -90, so ScreenRotation stays one of 0, 90, 180 or -90. For example,
            // 90 turned by 180 gives 270, which is stored as -90.
            ScreenRotation = rotation == 270 ? -90 : rotation;
        }

        internal Layout Copy(Dictionary<Region, Region> regionCopies)
        {
            var copy = new Layout(ScreenSize, ScreenRotation);
            foreach (Region region in regions)
            {
                Region regionCopy = region.Copy();
                // Pairs are added and never cleared, so a single dictionary can collect the
                // regions of many layouts.
                regionCopies[region] = regionCopy;
                copy.regions.Add(regionCopy);
            }
            return copy;
        }
    }

    public class LayoutPool
    {
        private readonly List<Layout> layouts = new List<Layout>();

        public IEnumerable<Layout> Layouts
        {
            get { return layouts; }
        }

        public Layout NewLayout(Size screenSize, int screenRotation = 0)
        {
            var layout = new Layout(screenSize, screenRotation);
            layouts.Add(layout);
            return layout;
        }

        internal void Add(Layout layout)
        {
            layouts.Add(layout);
        }
    }
}
