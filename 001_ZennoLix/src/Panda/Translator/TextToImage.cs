/*
 * Turns text playitems in a Schedule into something a device family can play: either an internal
 * widget that carries the text lines and timing metadata, or a series of PNG images rendered from
 * the text. ITranslator.Transtate finds the conversion mode and widget id in its argument list and
 * calls ScheduleTranslator. ScheduleTranslator walks every playlist, reads each text file through
 * _text_pre_process, and either builds the widget or calls _strings_to_image. _strings_to_image
 * draws at g_Ratio times the region size, fits the font with _determine_font_size, cuts the text
 * into region-sized chunks, shrinks each chunk with _downscale_bmp and writes it through
 * TextImageList. Image lists are cached per ScheduleTranslator call by content, font, colours,
 * region size and effect, so matching text items reuse the same files.
 */
using System;

namespace ZennoLix.Panda.Translator
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using ZennoLix.Panda.Configuration;
    using ZennoLix.Panda.Task;
    using Utility;

    /// <summary>
    /// Holds no instance state: apart from the explicit interface method every member is static,
    /// and the only shared state is the image cache local to one ScheduleTranslator call.
    /// </summary>
    public class TextToImage : ITranslator
    {
        /// <summary>
        /// Supersampling factor: bitmaps are drawn at this multiple of the region size and shrunk
        /// back by _downscale_bmp, so a 400x40 region is drawn at 800x80 and saved at 400x40.
        /// </summary>
        const int g_Ratio = 2;
        /// <summary>
        /// Multiplied by the region's width-to-height ratio to add extra characters to a crawl
        /// widget's timing estimate; a 400x40 region adds 10 * 3.4 = 34.
        /// </summary>
        const double g_RatioWordCount = 3.4d;
        /// <summary>
        /// Matches are counted in the crawl widget timing, and each match adds one to the character
        /// count, so matching characters count twice.
        /// </summary>
        const string g_CJKUnicode = "[\\u2E80-\\u9FBB\\uF900-\\uFAD9]|[\\uD840-\\uD87E][\\uDC00-\\uDFFF]";
        /// <summary>
        /// The three crawl speeds in characters per second, used to divide the weighted character
        /// count into seconds for a crawl widget.
        /// </summary>
        const double g_FastCrawlCharactersPerSecond = 3.3d;
        const double g_NormalCrawlCharactersPerSecond = 2.25d;
        const double g_SlowCrawlCharactersPerSecond = 1.4d;

        /// <summary>
        /// Scans e.Arguments for a TextConvent and a WidgetProfile, comparing exact runtime types.
        /// Translation runs once, as soon as both have been seen, and any later arguments are
        /// ignored. If either one is missing, trans stays a plain clone of orig. If translation
        /// fails, trans becomes the null that ScheduleTranslator returns. Images go to a "txt"
        /// subfolder of the output directory.
        /// </summary>
        void ITranslator.Transtate(Schedule orig, out Schedule trans, TranslationArgu e)
        {
            trans = orig.Clone();
            TextConvent? convent = null;
            Guid? Id = null;
            foreach (var obj in e.Arguments)
            {
                if (obj.GetType() == typeof(TextConvent))
                    convent = (TextConvent) obj;
                if (obj.GetType() == typeof(WidgetProfile))
                    Id = ((WidgetProfile) obj).Ticker.Id;
                if (convent != null && Id != null)
                {
                    trans = ScheduleTranslator(orig, e.Family, new DirectoryInfo(Path.Combine(e.OutputDirectory.FullName, "txt")), Id.Value, convent.Value);
                    return;
                }
            }
        }

        /// <summary>
        /// Analysis schedule container TextPlayitems,
        /// converting / transcoding to the string list,
        /// and turning into SMP864X supports playitems.
        /// </summary>
        /// <param name="source">Schedule is analyzed.</param>
        /// <param name="family">Target device hardware family.</param>
        /// <param name="temp">Work directory.</param>
        /// <param name="id">TypeId for internal playitem.</param>
        /// <param name="convent">Conversion string as a widget or image.</param>
        /// <returns>Translated schedule containing TextPlayitems.</returns>
        public static Schedule ScheduleTranslator(Schedule source, DeviceHardwareFamily family, DirectoryInfo temp, Guid id, TextConvent convent)
        {
            // The work directory is created if it is missing, and the method returns null before
            // touching the schedule if the directory cannot be written.
            if (!temp.Exists)
                temp.Create();

            if (!ZennoLix.Utility.File.IsWritableDir(temp))
                return null;

            // All changes go to this clone, while source stays as it was and is read for the
            // original playlists and regions.
            Schedule ret = source.Clone();
            // Maps a cache key to the image file paths rendered for it; it lives only for this
            // call.
            var bmp_cache = new Dictionary<string, string[]>();

            try
            {
                // First pass: each region whose playlist starts with a text item gets that item's
                // background as "backcolor" meta in #AARRGGBB form, so opaque red becomes
                // "#FFFF0000". Only the first playitem is checked.
                foreach (var timeslot in ret.TimeslotPool.TimeslotList)
                {
                    foreach (var child in timeslot.ChildsCopy)
                    {
                        if (child.Playlist.PlayitemsCopy.Count > 0 && child.Playlist.PlayitemsCopy[0].Type == PlayitemType.Text)
                        {
                            var c = ((TextPlayitem) child.Playlist.PlayitemsCopy[0]).Background;
                            ret.TimeslotPool.SelectTimeslot(timeslot.UUID).SelectChild(child.UUID).Region.SetMetaValue("backcolor", "#" + c.A.ToString("X2") + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"));
                        }
                    }
                }

                // combinePlaylist holds a copy of the original items while playlist is emptied and
                // rebuilt in converted form. combinePlaylist is removed from the pool once this
                // playlist is finished.
                foreach (var list in source.PlaylistPool.PlaylistsCopy)
                {
                    var combinePlaylist = ret.PlaylistPool.NewPlaylist();
                    foreach (var item in list.PlayitemsCopy)
                        combinePlaylist.AddPlayitem(item);
                    // The clone's copy of this playlist is emptied and refilled in the original
                    // order, so each text item is replaced in place by its converted form.
                    var playlist = ret.PlaylistPool.SelectPlaylist(list.UUID);
                    playlist.RemoveAllPlayitem();

                    foreach (var item in list.PlayitemsCopy)
                    {
                        // Non-text items are put back unchanged, keeping their position among the
                        // converted ones.
                        if (item.Type != PlayitemType.Text)
                        {
                            playlist.AddPlayitem(item);
                            continue;
                        }

                        // Among all source regions that show this playlist, the tallest is kept,
                        // and on equal heights the first one found. Its size sets the image render
                        // area and the crawl widget timing.
                        ZennoLix.Panda.Task.Region bmpCoverage = null;
                        foreach (var timeslot in source.TimeslotPool.TimeslotList)
                        {
                            foreach (var child in timeslot.ChildsCopy)
                            {
                                if (list.UUID == child.Playlist.UUID)
                                {
                                    if (bmpCoverage == null)
                                        bmpCoverage = child.Region;
                                    else if (bmpCoverage.Size.Height < child.Region.Size.Height)
                                        bmpCoverage = child.Region;
                                }
                            }
                        }
                        var text = (TextPlayitem) item;
                        // Crawl text is read as one joined line. Other effects get one entry per
                        // file line.
                        var lines = _text_pre_process(text.Content.FilePath, text.Effect == TextEffect.Crawl);

                        // Widget path: all lines are joined with "\n" into the "lines" meta, and
                        // the widget carries the given type id.
                        if (convent == TextConvent.Widget) // text -> smp widget
                        {
                            if (lines != null)
                            {
                                var sb = new StringBuilder();
                                foreach (var s in lines)
                                {
                                    if (sb.Length > 0)
                                        sb.Append("\n");
                                    sb.Append(s);
                                }
                                var widget = (InternalPlayitem) playlist.AddPlayitem(PlayitemType.Internal);
                                widget.InternalPlayitemType = InternalPlayitemType.Widget;
                                widget.TypeId = id;
                                widget.SetMetaValue("lines", sb.ToString());
                                // For None and Scroll the widget lasts one text duration per line,
                                // so 5 seconds and 4 lines give 20 seconds with interval 5. Only
                                // Scroll sets a direction.
                                switch (text.Effect)
                                {
                                    case TextEffect.None:
                                        widget.Duration = text.Duration * lines.Length;
                                        widget.SetMetaValue("interval", text.Duration.ToString());
                                        break;
                                    case TextEffect.Crawl:
                                        double speed;
                                        switch (text.Speed)
                                        {
                                            case TextSpeed.Fast:
                                                speed = g_FastCrawlCharactersPerSecond; break;
                                            case TextSpeed.Slow:
                                                speed = g_SlowCrawlCharactersPerSecond; break;
                                            case TextSpeed.Normal:
                                            default:
                                                speed = g_NormalCrawlCharactersPerSecond; break;
                                        }

                                        Console.WriteLine(bmpCoverage.Size.Height);
                                        // Crawl timing: the single line's length, plus its pattern
                                        // matches, plus the width/height term, divided by speed
                                        // and truncated. For a 60-character line with no matches,
                                        // a 400x40 region and Normal speed: (60 + 34) / 2.25 =
                                        // 41.7, so interval 41 and duration 44.
                                        var additional = ((double) bmpCoverage.Size.Width / bmpCoverage.Size.Height) * g_RatioWordCount;
                                        var interval = (int) ((lines[0].Length + Regex.Matches(lines[0], g_CJKUnicode).Count + additional) / speed);
                                        widget.Duration = interval + 3;
                                        widget.SetMetaValue("direction", "scrollleft");
                                        widget.SetMetaValue("interval", interval.ToString());
                                        break;
                                    case TextEffect.Scroll:
                                        widget.Duration = text.Duration * lines.Length;
                                        widget.SetMetaValue("direction", "up");
                                        widget.SetMetaValue("interval", text.Duration.ToString());
                                        break;
                                }
                                // ColorTranslator.ToHtml gives a colour name for known colours and
                                // #RRGGBB otherwise, so alpha is not carried in these two values.
                                widget.SetMetaValue("color", ColorTranslator.ToHtml(text.Background));
                                widget.SetMetaValue("foreColor", ColorTranslator.ToHtml(text.Foreground));
                            }
                        }
                        else // text -> image
                        {
                            // The key leaves out Speed and Duration because _strings_to_image does
                            // not use them, and family is the same for the whole call. When two
                            // text items share a key, the files saved under the first item's name
                            // are reused.
                            var cacheKey = text.Content.UUID.ToString() + text.FontFamily.ToString() + text.Foreground.ToArgb() + text.Background.ToArgb() + bmpCoverage.Size.Width.ToString() + bmpCoverage.Size.Height.ToString() + text.Effect.ToString();
                            if (!bmp_cache.ContainsKey(cacheKey))
                                bmp_cache.Add(cacheKey, _strings_to_image(lines, text.FontFamily, text.Foreground, text.Background, new Rectangle(Point.Empty, bmpCoverage.Size), text.Effect, family, Path.Combine(temp.FullName, text.Content.FileName + "." + text.UUID.ToString().Substring(0, 4))));

                            // Copied so the cached array itself is not handed to the playlist
                            // code.
                            var bmps = new List<string>(bmp_cache[cacheKey]);

                            // SMP862X: each image becomes its own playitem. Crawl uses a PushLeft
                            // transition and Scroll uses PushTop, with ParamInt 100, 70 or 40 for
                            // Fast, Normal or Slow. Duration is copied only when the text item has
                            // one set.
                            if (family == DeviceHardwareFamily.SMP862X)
                            {
                                switch (text.Effect)
                                {
                                    case TextEffect.Crawl:
                                        foreach (var bmp in bmps)
                                        {
                                            var playitem = (ImagePlayitem) playlist.AddPlayitem(bmp);
                                            playitem.Transition.Type = TransitionType.PushLeft;
                                            switch (text.Speed)
                                            {
                                                case TextSpeed.Fast:
                                                    playitem.Transition.ParamInt = 100;
                                                    break;
                                                case TextSpeed.Slow:
                                                    playitem.Transition.ParamInt = 40;
                                                    break;
                                                case TextSpeed.Normal:
                                                default:
                                                    playitem.Transition.ParamInt = 70;
                                                    break;
                                            }
                                            if (text.Duration != Playitem.NullDuration)
                                                playitem.Duration = text.Duration;
                                        }
                                        break;

                                    case TextEffect.Scroll:
                                        foreach (var bmp in bmps)
                                        {
                                            var playitem = (ImagePlayitem) playlist.AddPlayitem(bmp);
                                            playitem.Transition.Type = TransitionType.PushTop;
                                            switch (text.Speed)
                                            {
                                                case TextSpeed.Fast:
                                                    playitem.Transition.ParamInt = 100;
                                                    break;
                                                case TextSpeed.Slow:
                                                    playitem.Transition.ParamInt = 40;
                                                    break;
                                                case TextSpeed.Normal:
                                                default:
                                                    playitem.Transition.ParamInt = 70;
                                                    break;
                                            }
                                            if (text.Duration != Playitem.NullDuration)
                                                playitem.Duration = text.Duration;
                                        }
                                        break;
                                    case TextEffect.None:
                                    default:
                                        foreach (var bmp in bmps)
                                        {
                                            var playitem = (ImagePlayitem) playlist.AddPlayitem(bmp);
                                            if (text.Duration != Playitem.NullDuration)
                                                playitem.Duration = text.Duration;
                                        }
                                        break;
                                }
                            }
                            else if (family == DeviceHardwareFamily.SMP863X || family == DeviceHardwareFamily.SMP864X || family == DeviceHardwareFamily.AML8726M3)
                            {
                                // Other families: interval depends on effect and speed, and it
                                // divides the pixel distance into seconds below. For None it stays
                                // 0 and is never used as a divisor.
                                var interval = 0;
                                if (text.Effect == TextEffect.Crawl)
                                    switch (text.Speed)
                                    {
                                        case TextSpeed.Fast:
                                            interval = 110; break;
                                        case TextSpeed.Slow:
                                            interval = 50; break;
                                        case TextSpeed.Normal:
                                        default:
                                            interval = 80; break;
                                    }
                                else if (text.Effect == TextEffect.Scroll)
                                    switch (text.Speed)
                                    {
                                        case TextSpeed.Fast:
                                            interval = 50; break;
                                        case TextSpeed.Slow:
                                            interval = 20; break;
                                        case TextSpeed.Normal:
                                        default:
                                            interval = 35; break;
                                    }
                                foreach (var bmp in bmps)
                                {
                                    var playitem = playlist.AddPlayitem(bmp) as ImagePlayitem;
                                    // If the added item is not an ImagePlayitem with animation
                                    // support, the loop stops and the remaining images are not
                                    // added.
                                    if (playitem == null) break;
                                    var animation = playitem as IAnimation;
                                    if (animation == null) break;
                                    // The saved image is opened only to read its size. Disposing
                                    // it right after releases the file.
                                    using (var img = Image.FromFile(bmp))
                                        switch (text.Effect)
                                        {
                                            case TextEffect.None:
                                                // A still page lasts 7 seconds when the text item
                                                // has no duration set.
                                                playitem.Duration = text.Duration == Playitem.NullDuration ? 7 : text.Duration;
                                                break;
                                            case TextEffect.Crawl:
                                            case TextEffect.Scroll:
                                                var compute_d = 0;
                                                // Animation seconds are the pixel distance travelled
                                                // divided by pixels per second, at least 1. For
                                                // example, a 400-px-wide region with an 800-px crawl
                                                // image at Normal speed gives (800 - 400) / 80 = 5.
                                                if (text.Effect == TextEffect.Crawl)
                                                    compute_d = Math.Max(1, (img.Width - bmpCoverage.Size.Width) / interval);
                                                else if (text.Effect == TextEffect.Scroll)
                                                    compute_d = Math.Max(1, (img.Height - bmpCoverage.Size.Height) / interval);
                                                // The playitem keeps the text duration only when it
                                                // is set and longer than the computed animation. The
                                                // animation length below stays compute_d either way.
                                                var isEx = text.Duration != Playitem.NullDuration && text.Duration > compute_d;
                                                playitem.Duration = isEx ? text.Duration : compute_d;
                                                if (text.Effect == TextEffect.Crawl)
                                                    animation.Animation.Attribute = AnimationAttribute.Left;
                                                else if (text.Effect == TextEffect.Scroll)
                                                    animation.Animation.Attribute = AnimationAttribute.Top;
                                                // The image moves from 0 to region size minus image
                                                // size, a negative value that brings the image's far
                                                // edge to the region's far edge. A 400-wide region
                                                // with an 800-wide image ends at -400.
                                                animation.Animation.FromPosition = 0;
                                                if (text.Effect == TextEffect.Crawl)
                                                    animation.Animation.ToPosition = bmpCoverage.Size.Width - img.Width;
                                                else if (text.Effect == TextEffect.Scroll)
                                                    animation.Animation.ToPosition = bmpCoverage.Size.Height - img.Height;
                                                animation.Animation.StartTime = 0;
                                                animation.Animation.Duration = compute_d;
                                                break;
                                        }
                                }
                            }
                        }
                    }
                    ret.PlaylistPool.RemovePlaylist(combinePlaylist);
                }

                // The clone is returned only when every playlist has been converted.
                return ret;
            }
            catch (Exception ex)
            {
                // Any failure during translation discards the partly built clone, and the method
                // returns null.
                Console.WriteLine("Failed to translate text: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Split the string array into small pieces and width height limit.
        /// Then save each pieces in the temporariliy image.
        /// </summary>
        /// <param name="lines">String image strip data.</param>
        /// <param name="fontFamily">Font family.</param>
        /// <param name="foreColor">Font color.</param>
        /// <param name="backColor">Background color.</param>
        /// <param name="rec">Wight and height limit.</param>
        /// <param name="effect">Playitem text effect</param>
        /// <param name="family">Target device hardware family.</param>
        /// <param name="saveName">Temp file name.</param>
        /// <returns>String array contains temporariliy images paths.</returns>
        static string[] _strings_to_image(string[] lines, FontFamily fontFamily, Color foreColor, Color backColor, Rectangle rec, TextEffect effect, DeviceHardwareFamily family, string saveName)
        {
            // Render rectangle at g_Ratio scale; every bitmap below uses this size and is halved
            // when saved.
            var r2 = new Rectangle(rec.X * g_Ratio, rec.Y * g_Ratio, rec.Width * g_Ratio, rec.Height * g_Ratio);

            // Numbers and writes the chunk files in the order they are produced.
            var bmpList = new TextImageList(saveName);
            Font f = null;
            StringFormat sf = null;

            try
            {
                // The font size is chosen so that text fits the supersampled height.
                f = new Font(fontFamily, _determine_font_size(fontFamily, r2.Size.Height));
                sf = new StringFormat();
                // Text is centred vertically and aligned to the near edge horizontally.
                sf.LineAlignment = StringAlignment.Center;
                sf.Alignment = StringAlignment.Near;
                // Carries the previous chunk from one step to the next, so that saved images
                // overlap: 2x region width for crawl, 2x region height for scroll. Within each
                // line it is cleared again before the loop moves on, except for the last scroll
                // page.
                Bitmap mergerBitmap = null;
                foreach (var l in lines)
                {
                    var line = l; // For across loop.
                    switch (effect)
                    {
                        case TextEffect.Crawl:
                            // Crawl: the whole line is measured on a throwaway graphics, and cs
                            // becomes its drawn width in pixels, rounded up, replacing the
                            // starting value.
                            var cs = r2.Size.Width;
                            using (var dummy = new Bitmap(1, 1))
                            using (var g = Graphics.FromImage(dummy))
                            {
                                var estimateLength = g.MeasureString(line, f);
                                cs = (int) Math.Ceiling(estimateLength.Width);
                            }

                            // Cuts the line into slices no wider than the region. Each slice draws
                            // the full string shifted left by i, so only columns i to i + width
                            // show. For cs = 2000 and width 800 the slices are 800, 800 and 400.
                            for (var i = 0; i < cs; )
                            {
                                using (var bmp = new Bitmap(cs - i > r2.Width ? r2.Width : cs - i, r2.Height))
                                {
                                    using (var g = Graphics.FromImage(bmp))
                                    {
                                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                                        g.Clear(backColor);
                                        using (var brush = new SolidBrush(foreColor))
                                            g.DrawString(line, f, brush, new Rectangle(0 - i, 0, cs, bmp.Height), sf);
                                        g.Flush();
                                    }
                                    i += bmp.Width;
                                    switch (family)
                                    {
                                        case DeviceHardwareFamily.SMP862X:
                                            // SMP862X saves each slice as its own image, plus one
                                            // background-only frame after the last slice of the
                                            // line.
                                            bmpList.SaveBitmap(_downscale_bmp(bmp));
                                            if (i >= cs)
                                            {
                                                using (var blank = new Bitmap(r2.Width, r2.Height))
                                                {
                                                    using (var g = Graphics.FromImage(blank))
                                                        g.Clear(backColor);
                                                    bmpList.SaveBitmap(_downscale_bmp(blank));
                                                }
                                            }
                                            break;

                                        case DeviceHardwareFamily.SMP863X:
                                        case DeviceHardwareFamily.SMP864X:
                                        case DeviceHardwareFamily.AML8726M3:
                                            // A line narrower than the region gives one image:
                                            // region width of background, then the text, then
                                            // another region width. Width 800 and text 300 give a
                                            // 1900-pixel image with text from 800 to 1100.
                                            if (cs < r2.Width)
                                            {
                                                using (var merger = new Bitmap(r2.Width * 2 + bmp.Width, r2.Height))
                                                {
                                                    using (var merger_g = Graphics.FromImage(merger))
                                                    {
                                                        merger_g.Clear(backColor);
                                                        merger_g.DrawImage(bmp, r2.Width, 0, new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);
                                                    }
                                                    bmpList.SaveBitmap(_downscale_bmp(merger));
                                                }
                                                break;
                                            }
                                            // Starts a background-filled buffer two regions wide,
                                            // used when the line has no carried slice yet.
                                            if (mergerBitmap == null)
                                            {
                                                mergerBitmap = new Bitmap(r2.Width * 2, r2.Height);
                                                using (var g = Graphics.FromImage(mergerBitmap))
                                                    g.Clear(backColor);
                                            }

                                            // Last slice: the buffer, whose left half is the
                                            // previous slice or background, is drawn first and the
                                            // slice is placed at x = region width. The buffer is
                                            // then reset to null, so the next line starts blank.
                                            if (i >= cs)
                                            {
                                                using (var merger = new Bitmap(r2.Width * 2 + bmp.Width, bmp.Height))
                                                {
                                                    using (var g = Graphics.FromImage(merger))
                                                    {
                                                        g.Clear(backColor);
                                                        g.DrawImageUnscaled(mergerBitmap, 0, 0);
                                                        mergerBitmap.Dispose();
                                                        mergerBitmap = null;
                                                        g.DrawImageUnscaled(bmp, r2.Width, 0);
                                                    }
                                                    bmpList.SaveBitmap(_downscale_bmp(merger));
                                                }
                                                break;
                                            }
                                            // Other slices: the slice goes into the right half,
                                            // the pair is saved, and a new buffer starts with this
                                            // slice in its left half. With slices s1, s2, s3 the
                                            // images are [blank|s1], [s1|s2] and [s2|s3|blank].
                                            using (var g = Graphics.FromImage(mergerBitmap))
                                                g.DrawImageUnscaled(bmp, r2.Width, 0);

                                            bmpList.SaveBitmap(_downscale_bmp(mergerBitmap));
                                            mergerBitmap.Dispose();
                                            mergerBitmap = new Bitmap(r2.Width * 2, r2.Height);
                                            using (var mergerGraphic = Graphics.FromImage(mergerBitmap))
                                            {
                                                mergerGraphic.Clear(backColor);
                                                mergerGraphic.DrawImageUnscaled(bmp, 0, 0);
                                            }
                                            break;
                                    }
                                }
                            }
                            break;

                        case TextEffect.None:
                        case TextEffect.Scroll:
                            // A page holds only whole lines, so a second line cut by the page edge is not drawn.
                            sf.FormatFlags = StringFormatFlags.LineLimit;
                            // None and Scroll: each pass takes as many characters as fit the
                            // render rectangle, draws them as one page and removes them from the
                            // line until nothing remains.
                            while (line.Length > 0)
                            {
                                var charactersFitted = 0;
                                var linesFilled = 0;
                                var part = line;

                                using (var dummy = new Bitmap(r2.Width, r2.Height))
                                using (var g = Graphics.FromImage(dummy))
                                {
                                    // With LineLimit set, charactersFitted counts only the text
                                    // that fits on whole lines. Zero raises an exception, which
                                    // the catch below turns into an empty result for the whole
                                    // call.
                                    g.MeasureString(part, f, r2.Size, sf, out charactersFitted, out linesFilled);

                                    if (charactersFitted == 0) throw new Exception();


                                    // When the cut falls inside a word, and the fitted text ends
                                    // in an ASCII letter and has a space after its first
                                    // character, the page is shortened to its last space. For
                                    // "hello world" with 8 characters fitted, "hello wo" becomes
                                    // "hello", and the next page starts with " world".
                                    if (charactersFitted < part.Length)
                                    {
                                        if (part[charactersFitted] != ' ')
                                        {
                                            part = part.Substring(0, charactersFitted);
                                            if (part.LastIndexOf(' ') > 0 && Regex.IsMatch(part, @"^.*[a-zA-Z]$"))
                                                part = part.Substring(0, part.LastIndexOf(' '));
                                        }
                                        else
                                            part = part.Substring(0, charactersFitted);
                                    }
                                }

                                using (var bmp = new Bitmap(r2.Size.Width, r2.Size.Height))
                                {
                                    using (var g = Graphics.FromImage(bmp))
                                    {
                                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                                        g.Clear(backColor);
                                        using (var brush = new SolidBrush(foreColor))
                                            g.DrawString(part, f, brush, r2, sf);
                                        g.Flush();
                                        // The rest of the line, which may begin with a space, is
                                        // kept for the next page.
                                        line = line.Substring(part.Length);
                                    }
                                    switch (family)
                                    {
                                        case DeviceHardwareFamily.SMP862X:
                                            bmpList.SaveBitmap(_downscale_bmp(bmp));
                                            break;

                                        case DeviceHardwareFamily.SMP863X:
                                        case DeviceHardwareFamily.SMP864X:
                                        case DeviceHardwareFamily.AML8726M3:
                                            // None saves each page alone. Scroll uses a buffer two
                                            // pages tall: the page goes into the lower half, the
                                            // pair is saved, and the buffer restarts with this
                                            // page in the upper half, so each image shows the
                                            // previous page above the current one.
                                            if (effect == TextEffect.None)
                                                bmpList.SaveBitmap(_downscale_bmp(bmp));
                                            else if (effect == TextEffect.Scroll)
                                            {
                                                if (mergerBitmap == null)
                                                {
                                                    mergerBitmap = new Bitmap(r2.Width, r2.Height * 2);
                                                    using (var g = Graphics.FromImage(mergerBitmap))
                                                        g.Clear(backColor);
                                                }

                                                using (var g = Graphics.FromImage(mergerBitmap))
                                                    g.DrawImageUnscaled(bmp, 0, r2.Height);
                                                bmpList.SaveBitmap(_downscale_bmp(mergerBitmap));
                                                mergerBitmap.Dispose();
                                                mergerBitmap = new Bitmap(r2.Width, r2.Height * 2);
                                                using (var mergerGraphic = Graphics.FromImage(mergerBitmap))
                                                {
                                                    mergerGraphic.Clear(backColor);
                                                    mergerGraphic.DrawImageUnscaled(bmp, 0, 0);
                                                }
                                            }
                                            break;
                                    }
                                }
                            }
                            break;
                    }
                }


                // After all lines, the remaining scroll buffer, with the last page on top and
                // background below, is saved as the final image.
                if (effect == TextEffect.Scroll)
                {
                    switch (family)
                    {
                        case DeviceHardwareFamily.SMP863X:
                        case DeviceHardwareFamily.SMP864X:
                        case DeviceHardwareFamily.AML8726M3:
                            bmpList.SaveBitmap(_downscale_bmp(mergerBitmap));
                            mergerBitmap.Dispose();
                            mergerBitmap = null;
                            break;
                    }
                }

                // Returns the paths in save order as a new array.
                return bmpList.List;
            }
            catch
            {
                // On any failure an empty array is returned. ScheduleTranslator caches it and adds
                // no images for the item.
                return new List<string>().ToArray();
            }
            finally
            {
                // Font and format are disposed whether rendering succeeds or fails.
                if (f != null) f.Dispose();
                if (sf != null) sf.Dispose();
            }
        }

        /// <summary>
        /// Pre process strings text.
        /// </summary>
        /// <param name="path">Text file path.</param>
        /// <param name="single_line">For Crawl.</param>
        /// <returns></returns>
        static string[] _text_pre_process(string path, bool single_line)
        {
            // Reads the file with encoding detection and trims trailing whitespace from each line.
            // For single_line every line is joined into one entry, each followed by a space, so
            // "ab" and " cd" become "ab  cd ". An empty file gives an empty array.
            var v = new List<string>();
            var f = new FileInfo(path);
            using (var stream = f.OpenRead())
            using (var reader = TextFile.StreamReaderWithEncodingDetection(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.TrimEnd();
                    if (single_line)
                    {
                        if (v.Count <= 0)
                            v.Add(line + " ");
                        else
                            v[v.Count - 1] = v[v.Count - 1] + line + " ";
                    }
                    else
                        v.Add(line);
                }
            }
            return v.ToArray();
        }

        /// <summary>
        /// Find Font size for image.
        /// </summary>
        /// <param name="family">Font family.</param>
        /// <param name="height">Destinate font height.</param>
        /// <returns></returns>
        static float _determine_font_size(FontFamily family, int height)
        {
            // Tries font sizes of height divided by about ten values from 1.5 to just under 2.5.
            // It returns the first size whose measured "fy" height fits, or the last one tried if
            // none fit. For height 80 the first try is 53.3.
            var fontsize = 10.0f;
            for (double i = 1.5; i < 2.5; i += 0.1)
            {
                fontsize = (float) (height / i);

                // The bitmap only supplies a Graphics to measure with. Nothing is drawn on it.
                using (var bmp = new Bitmap(height * 2, height))
                using (var g = Graphics.FromImage(bmp))
                using (var font = new Font(family, fontsize))
                {
                    var calculated = g.MeasureString("fy", font);
                    if (calculated.Height <= height)
                        break;
                }
            }
            return fontsize;
        }

        /// <summary>
        /// Get a downscale Bitmap.
        /// </summary>
        /// <param name="bmp">Bitmap reference.</param>
        /// <returns>Bitmap newly created.</returns>
        static Bitmap _downscale_bmp(Bitmap bmp)
        {
            // Resamples to 1/g_Ratio size with high-quality bicubic settings, using integer
            // division, so an odd 801-pixel width becomes 400. The caller keeps ownership of the
            // input bitmap, and the returned copy belongs to whoever saves it.
            using (var scaleBmp = new Bitmap(bmp.Width / g_Ratio, bmp.Height / g_Ratio))
            {
                using (var g = Graphics.FromImage(scaleBmp))
                {
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(bmp, 0, 0, scaleBmp.Width, scaleBmp.Height);
                }
                bmp = new Bitmap(scaleBmp);
            }
            return bmp;
        }

        /// <summary>
        /// Gives each chunk a sequential file name under one prefix, writes it as PNG and records
        /// its path.
        /// </summary>
        private class TextImageList
        {
            /// <summary>
            /// Queried result array consists of temporariliy chunks file path. 
            /// </summary>
            public string[] List
            {
                get { return m_List.ToArray(); }
            }

            private List<string> m_List = new List<string>();
            private int m_Index;
            private string m_FileNamePrefix;

            /// <summary>
            /// Create a list of image chunks saved under the given file name prefix.
            /// </summary>
            /// <param name="fileNamePrefix">The output file name.</param>
            public TextImageList(string fileNamePrefix)
            {
                m_Index = 0;
                m_FileNamePrefix = fileNamePrefix;
            }

            /// <summary>
            /// Register single chunk data.
            /// </summary>
            /// <param name="bmp">The data will be writed in chunks of image; it is disposed once saved.</param>
            public void SaveBitmap(Bitmap bmp)
            {
                // Names run prefix.P00000.png, prefix.P00001.png and so on. A failed save is
                // ignored, but the path is still recorded and the bitmap is disposed in every
                // case.
                var path = m_FileNamePrefix + ".P" + (m_Index++).ToString("00000") + ".png";
                try
                {
                    bmp.Save(path, ImageFormat.Png);
                }
                catch
                {
                }
                bmp.Dispose();
                m_List.Add(path);
            }
        }
    }
}
