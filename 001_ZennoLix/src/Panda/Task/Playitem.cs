/*
 * Defines what a playlist plays. Playitem is the base, carrying the UUID, kind, duration and
 * transition. ImagePlayitem, TextPlayitem and InternalPlayitem add content, display, text styling
 * or meta values. Copy returns a new object with the same UUID, and the overrides replace the
 * mutable parts their type adds, so that Playlist.AddPlayitem can store an item apart from the
 * caller's.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace ZennoLix.Panda.Task
{
    /// <summary>
    /// A media file that a playitem shows.
    /// </summary>
    public class Content
    {
        public Content(string filePath)
        {
            FilePath = filePath;
            // Each Content gets a new UUID when built, so two items made from the same file still
            // have different content UUIDs.
            UUID = Guid.NewGuid();
        }

        public Guid UUID { get; private set; }
        public string FilePath { get; private set; }
        public string FileName { get { return Path.GetFileName(FilePath); } }
    }

    public class Transition
    {
        public TransitionType Type { get; set; }
        public int ParamInt { get; set; }
    }

    public class Animation
    {
        public AnimationAttribute Attribute { get; set; }
        public int FromPosition { get; set; }
        public int ToPosition { get; set; }
        public int StartTime { get; set; }
        public int Duration { get; set; }
    }

    public interface IAnimation
    {
        Animation Animation { get; }
    }

    public abstract class Playitem
    {
        /// <summary>
        /// The duration of an item whose duration is not set.
        /// </summary>
        public const int NullDuration = -1;

        protected Playitem(PlayitemType type)
        {
            UUID = Guid.NewGuid();
            Type = type;
            // A new item starts at NullDuration (-1) until a duration is set.
            Duration = NullDuration;
            Transition = new Transition();
        }

        public Guid UUID { get; private set; }
        public PlayitemType Type { get; private set; }
        /// <summary>
        /// Seconds.
        /// </summary>
        public int Duration { get; set; }
        public Transition Transition { get; private set; }

        /// <summary>
        /// A copy with the same UUID that shares nothing changeable with this item.
        /// </summary>
        internal virtual Playitem Copy()
        {
            // MemberwiseClone keeps the UUID, Type and Duration and first shares the Transition,
            // which is then replaced by a new one.
            Playitem copy = (Playitem)MemberwiseClone();
            copy.Transition = new Transition { Type = Transition.Type, ParamInt = Transition.ParamInt };
            return copy;
        }
    }

    public class ImagePlayitem : Playitem, IAnimation
    {
        public ImagePlayitem(string filePath) : base(PlayitemType.Image)
        {
            Content = new Content(filePath);
            Animation = new Animation();
        }

        public Content Content { get; private set; }
        public DisplayMode DisplayMode { get; set; }
        public Animation Animation { get; private set; }

        internal override Playitem Copy()
        {
            ImagePlayitem copy = (ImagePlayitem)base.Copy();
            // Content is not copied; the copy shares it, and its properties cannot be set from
            // outside.
            copy.Animation = new Animation { Attribute = Animation.Attribute, FromPosition = Animation.FromPosition, ToPosition = Animation.ToPosition, StartTime = Animation.StartTime, Duration = Animation.Duration };
            return copy;
        }
    }

    public class TextPlayitem : Playitem
    {
        public TextPlayitem(string filePath) : base(PlayitemType.Text)
        {
            Content = new Content(filePath);
            // Defaults for a new text item are black text on white in a generic sans-serif font at
            // normal speed. Effect starts as None, its enum default.
            Background = Color.White;
            Foreground = Color.Black;
            FontFamily = FontFamily.GenericSansSerif;
            Speed = TextSpeed.Normal;
        }

        public Content Content { get; private set; }
        public Color Background { get; set; }
        public Color Foreground { get; set; }
        public FontFamily FontFamily { get; set; }
        public TextEffect Effect { get; set; }
        public TextSpeed Speed { get; set; }
    }

    public class InternalPlayitem : Playitem
    {
        private Dictionary<string, string> meta = new Dictionary<string, string>();

        public InternalPlayitem() : base(PlayitemType.Internal)
        {
        }

        public InternalPlayitemType InternalPlayitemType { get; set; }
        public Guid TypeId { get; set; }

        public void SetMetaValue(string name, string value)
        {
            meta[name] = value;
        }

        public string GetMetaValue(string name)
        {
            string value;
            // A missing name gives null.
            return meta.TryGetValue(name, out value) ? value : null;
        }

        internal override Playitem Copy()
        {
            InternalPlayitem copy = (InternalPlayitem)base.Copy();
            // A new dictionary gives the copy its own meta values, unlike the shared reference
            // left by MemberwiseClone.
            copy.meta = new Dictionary<string, string>(meta);
            return copy;
        }
    }
}
