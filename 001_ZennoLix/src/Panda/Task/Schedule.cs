/*
 * A schedule ties three pools together. Each Timeslot plays a Layout, and each of its
 * TimeslotChild entries pairs one Region of that layout with a Playlist. Children hold object
 * references, not UUIDs, so Clone rebuilds in a fixed order: playlists first, then layouts with
 * their regions, then timeslots. Each copied child is relinked through the region map and a UUID
 * lookup in the cloned playlist pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZennoLix.Panda.Task
{
    /// <summary>
    /// A region of a layout that plays a playlist.
    /// </summary>
    public class TimeslotChild
    {
        /// <summary>
        /// Internal, so outside code creates children only through AddChild.
        /// </summary>
        internal TimeslotChild(Guid uuid, Region region, Playlist playlist)
        {
            UUID = uuid;
            Region = region;
            Playlist = playlist;
        }

        public Guid UUID { get; private set; }
        public Region Region { get; private set; }
        public Playlist Playlist { get; private set; }
    }

    /// <summary>
    /// A time span that plays a layout, one child for each of its regions in use.
    /// </summary>
    public class Timeslot
    {
        private readonly List<TimeslotChild> children = new List<TimeslotChild>();

        internal Timeslot(Guid uuid, Layout layout)
        {
            UUID = uuid;
            Layout = layout;
        }

        public Guid UUID { get; private set; }
        public Layout Layout { get; private set; }

        public List<TimeslotChild> ChildsCopy
        {
            get { return new List<TimeslotChild>(children); }
        }

        public TimeslotChild AddChild(Region region, Playlist playlist)
        {
            // Clone later needs the region to belong to a layout in LayoutPool and the playlist to
            // be in PlaylistPool, since it looks up both.
            var child = new TimeslotChild(Guid.NewGuid(), region, playlist);
            children.Add(child);
            return child;
        }

        public TimeslotChild SelectChild(Guid uuid)
        {
            // Gives null when no child has that UUID.
            return children.FirstOrDefault(c => c.UUID == uuid);
        }

        internal void Add(TimeslotChild child)
        {
            children.Add(child);
        }
    }

    public class TimeslotPool
    {
        private readonly List<Timeslot> timeslots = new List<Timeslot>();

        public IEnumerable<Timeslot> TimeslotList
        {
            get { return timeslots; }
        }

        public Timeslot NewTimeslot(Layout layout)
        {
            var timeslot = new Timeslot(Guid.NewGuid(), layout);
            timeslots.Add(timeslot);
            return timeslot;
        }

        public Timeslot SelectTimeslot(Guid uuid)
        {
            return timeslots.FirstOrDefault(t => t.UUID == uuid);
        }

        internal void Add(Timeslot timeslot)
        {
            timeslots.Add(timeslot);
        }
    }

    public class Schedule
    {
        public Schedule()
        {
            TimeslotPool = new TimeslotPool();
            PlaylistPool = new PlaylistPool();
            LayoutPool = new LayoutPool();
        }

        public TimeslotPool TimeslotPool { get; private set; }
        public PlaylistPool PlaylistPool { get; private set; }
        public LayoutPool LayoutPool { get; private set; }

        /// <summary>
        /// A deep copy that keeps every UUID and links the copied children to the copied regions
        /// and playlists.
        /// </summary>
        public Schedule Clone()
        {
            var clone = new Schedule();
            // Playlists are copied first so that copied children can look them up by UUID.
            foreach (Playlist playlist in PlaylistPool.PlaylistsCopy)
            {
                clone.PlaylistPool.Add(playlist.Copy());
            }
            // One region map serves all layouts, so a child finds its region copy whichever layout
            // it came from.
            var regionCopies = new Dictionary<Region, Region>();
            var layoutCopies = new Dictionary<Layout, Layout>();
            foreach (Layout layout in LayoutPool.Layouts)
            {
                layoutCopies[layout] = layout.Copy(regionCopies);
                clone.LayoutPool.Add(layoutCopies[layout]);
            }
            foreach (Timeslot timeslot in TimeslotPool.TimeslotList)
            {
                // A timeslot without a layout keeps null. A layout missing from LayoutPool makes
                // this lookup throw KeyNotFoundException.
                var timeslotCopy = new Timeslot(timeslot.UUID, timeslot.Layout == null ? null : layoutCopies[timeslot.Layout]);
                foreach (TimeslotChild child in timeslot.ChildsCopy)
                {
                    // A region not under any pooled layout throws KeyNotFoundException here. A
                    // playlist missing from the pool makes SelectPlaylist give null, so the copied
                    // child's Playlist is null.
                    timeslotCopy.Add(new TimeslotChild(child.UUID, regionCopies[child.Region], clone.PlaylistPool.SelectPlaylist(child.Playlist.UUID)));
                }
                clone.TimeslotPool.Add(timeslotCopy);
            }
            return clone;
        }
    }
}
