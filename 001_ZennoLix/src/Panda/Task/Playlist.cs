/*
 * A Playlist holds an ordered list of playitems, and a PlaylistPool holds the playlists of a
 * schedule. Items enter only through the AddPlayitem overloads, and only the overload taking an
 * existing item copies it. PlayitemsCopy and PlaylistsCopy return new lists, so changing those
 * lists leaves the originals alone, though the objects in them are the live ones. Copy keeps the
 * playlist UUID so that Schedule.Clone can find each copy by it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZennoLix.Panda.Task
{
    public class Playlist
    {
        private readonly List<Playitem> items = new List<Playitem>();

        public Playlist() : this(Guid.NewGuid())
        {
        }

        private Playlist(Guid uuid)
        {
            UUID = uuid;
        }

        public Guid UUID { get; private set; }

        public List<Playitem> PlayitemsCopy
        {
            get { return new List<Playitem>(items); }
        }

        /// <summary>
        /// Adds a copy of the item, which keeps its UUID, and gives the copy.
        /// </summary>
        public Playitem AddPlayitem(Playitem item)
        {
            // Later changes to the caller's item do not reach the item stored here.
            Playitem copy = item.Copy();
            items.Add(copy);
            return copy;
        }

        /// <summary>
        /// Adds an image item for an image file or a text item for a .txt file.
        /// </summary>
        public Playitem AddPlayitem(string filePath)
        {
            // The extension is lowercased, so ".JPG" matches. A path without an extension gives an
            // empty string and is rejected.
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            Playitem item;
            if (extension == ".txt")
            {
                item = new TextPlayitem(filePath);
            }
            else if (new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif" }.Contains(extension))
            {
                item = new ImagePlayitem(filePath);
            }
            else
            {
                throw new ArgumentException("Not an image or text file: " + filePath);
            }
            items.Add(item);
            return item;
        }

        public Playitem AddPlayitem(PlayitemType type)
        {
            // Image and text items need a file, so only Internal items can be made from a type.
            if (type != PlayitemType.Internal)
            {
                throw new ArgumentException("Image and text items are added by their file.");
            }
            Playitem item = new InternalPlayitem();
            items.Add(item);
            return item;
        }

        public void RemoveAllPlayitem()
        {
            items.Clear();
        }

        internal Playlist Copy()
        {
            // The private constructor lets the copy keep this playlist's UUID.
            var copy = new Playlist(UUID);
            foreach (Playitem item in items)
            {
                // Each item goes through AddPlayitem(Playitem), which copies it, so the two
                // playlists share no playitem objects.
                copy.AddPlayitem(item);
            }
            return copy;
        }
    }

    public class PlaylistPool
    {
        private readonly List<Playlist> playlists = new List<Playlist>();

        public List<Playlist> PlaylistsCopy
        {
            get { return new List<Playlist>(playlists); }
        }

        public Playlist NewPlaylist()
        {
            var playlist = new Playlist();
            playlists.Add(playlist);
            return playlist;
        }

        public Playlist SelectPlaylist(Guid uuid)
        {
            // Gives the first playlist with that UUID, or null if none has it.
            return playlists.FirstOrDefault(p => p.UUID == uuid);
        }

        public void RemovePlaylist(Playlist playlist)
        {
            // Playlist does not override Equals, so removal matches by reference, and a playlist
            // not in the pool is ignored.
            playlists.Remove(playlist);
        }

        internal void Add(Playlist playlist)
        {
            playlists.Add(playlist);
        }
    }
}
