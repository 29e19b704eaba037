/*
 * Produces a copy of a schedule in which images are resized to the pixel size of the region that
 * shows them. Images are re-encoded when their format is not one allowed by the extension filter.
 * The schedule translator rebuilds each timeslot child's playlist from the source schedule, and
 * passes each image through the shrink helper. That helper decides from the display mode and a 10%
 * tolerance whether to scale, letterbox or crop, and writes the result into a temporary folder.
 * Images that do not need work, or that fail, keep their original playitem.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace ZennoLix.Panda.Translator
{
    /// <summary>
    /// Resize the images in schedule to the best size
    /// </summary>
    public class ImageShrink : ITranslator
    {
        #region ITranslator

        void ITranslator.Transtate(Task.Schedule orig, out Task.Schedule trans, TranslationArgu e)
        {
            // The first argument replaces this default filter when it is a string, for example
            // "*.png;*.jpg".
            string filter = "*.jpeg";

            if (e.Arguments.Length > 0 &&
                e.Arguments[0] is string)
            {
                filter = e.Arguments[0] as string;
            }

            // The resized images go into the "s" subfolder of the output directory.
            trans = ScheduleTranslator(orig, Path.Combine(e.OutputDirectory.FullName, "s"), filter);
        }

        #endregion

        public static Task.Schedule ScheduleTranslator(
            Task.Schedule source, 
            string temp_folder,
            string format_extension_filter)
        {
            Dictionary<ImageFormat, string> formatExtensionMap = new Dictionary<ImageFormat, string>();
            // Only "*.jpg", "*.jpeg" and "*.png" are recognized, and other entries are ignored.
            // Each format keeps the extension it was first listed with, so "*.jpg;*.jpeg" maps
            // Jpeg to ".jpg".
            string[] extensions = format_extension_filter.ToLowerInvariant().Split(new char[]{';'});

            foreach (string ext in extensions)
            {
                ImageFormat format;
                switch (ext)
                {
                    case "*.jpg":
                    case "*.jpeg":
                        format = ImageFormat.Jpeg;
                        break;
                    case "*.png":
                        format = ImageFormat.Png;
                        break;
                    default:
                        continue;
                }
                if (!formatExtensionMap.ContainsKey(format))
                {
                    formatExtensionMap.Add(format, ext.TrimStart(new char[] { '*' }));
                }
            }

            // Make sure temporary folder is cleaned
            if (Directory.Exists(temp_folder))
            {
                // Only subfolders are deleted, and files directly in the folder stay.
                foreach (DirectoryInfo tempDir in new DirectoryInfo(temp_folder).GetDirectories())
                {
                    tempDir.Delete(true);
                }
            }
            else
            {
                Directory.CreateDirectory(temp_folder);
            }

            // The clone is edited in place, while item data is read from the matching playlists in
            // source.
            Task.Schedule result = source.Clone();
            List<string> visitedFiles = new List<string>();

            foreach (var timeslot in result.TimeslotPool.TimeslotList)
            {
                // Each timeslot child is handled on its own, so an image shown in regions of
                // different sizes gets one output per size.
                foreach (Task.TimeslotChild child in timeslot.ChildsCopy)
                {
                    // Create a intermediate playlist
                    Task.Playlist combinePlaylist = result.PlaylistPool.NewPlaylist();
                    foreach(Task.Playitem item in child.Playlist.PlayitemsCopy)
                    {
                        combinePlaylist.AddPlayitem(item);
                    }
                    // The current items are held in a temporary pool playlist while the child's
                    // playlist is emptied. That playlist is removed once the rebuild is done.
                    child.Playlist.RemoveAllPlayitem();
                    
                    // Items are taken from source by the child's playlist UUID, so order and
                    // non-image items stay as they were.
                    foreach (var item in source.PlaylistPool.SelectPlaylist(child.Playlist.UUID).PlayitemsCopy)
                    {
                        Task.ImagePlayitem imageItem = item as Task.ImagePlayitem;

                        if (imageItem == null)
                        {
                            child.Playlist.AddPlayitem(item);
                            continue;
                        }

                        // The file name combines the image name, the first four characters of the
                        // item's UUID, the region size and the original extension. For example,
                        // photo.jpg with a UUID starting 3f2a shown at 1920x1080 becomes
                        // photo.3f2a.1920x1080.jpg.
                        string outPath = Path.Combine(temp_folder,
                            Path.GetFileNameWithoutExtension(imageItem.Content.FileName) + 
                            "." +
                            imageItem.UUID.ToString().Substring(0, 4) +
                            "." +
                            child.Region.Size.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + 
                            "x" + 
                            child.Region.Size.Height.ToString(System.Globalization.CultureInfo.InvariantCulture) + 
                            Path.GetExtension(imageItem.Content.FileName));

                        // The shrink helper may rewrite outPath by adding .fill or .slice, or by
                        // changing the extension. visitedFiles records that final path, and a
                        // later item whose path already matches it reuses the file without
                        // shrinking it again.
                        if (!visitedFiles.Contains(outPath) &&
                            _shrink_image(imageItem.Content.FilePath, ref outPath, child.Region.Size, imageItem.DisplayMode, formatExtensionMap))
                        {
                            visitedFiles.Add(outPath);
                        }

                        // False when no resize was needed or saving failed. In that case the
                        // original image item is kept unchanged.
                        if (!visitedFiles.Contains(outPath))
                        {
                            child.Playlist.AddPlayitem(item);
                            continue;
                        }

                        // The new item points at the written file and copies the display mode, the
                        // duration and the transition settings.
                        Task.ImagePlayitem newItem = child.Playlist.AddPlayitem(outPath) as Task.ImagePlayitem;
                        newItem.DisplayMode = imageItem.DisplayMode;
                        newItem.Duration = imageItem.Duration;
                        newItem.Transition.Type = imageItem.Transition.Type;
                        newItem.Transition.ParamInt = imageItem.Transition.ParamInt;
                    }

                    result.PlaylistPool.RemovePlaylist(combinePlaylist);
                }
            }

            return result;
        }

        /// <summary>
        /// Resize the image in order to cast it to a output device.
        /// </summary>
        /// <param name="src">Input image path</param>
        /// <param name="dest">
        ///     Output image path (If needed, this parameter will be change to an 
        ///     different format with input image)
        /// </param>
        /// <param name="size">Target resolution</param>
        /// <param name="mode">Required display mode</param>
        /// <returns>
        ///     Return TRUE if a resized image was produced, or FALSE if no resize is needed or
        ///     the resized image could not be saved.
        /// </returns>
        private static bool _shrink_image(string src, ref string dest, Size size, Task.DisplayMode mode, Dictionary<ImageFormat, string> format_map)
        {
            // Gives a 10% tolerance: a source up to 1.1 times the target size is left as it is.
            const double SHRINK_RATIO = 0.1;

            if (!File.Exists(src))
                return false;

            // An empty target size would make the ratios below divide by zero.
            if (size.IsEmpty)
                return false;

            using (Image srcImg = Image.FromFile(src))
            {
                bool isResize = true;

                // A source whose format is already among the allowed formats needs no re-encoding.
                // With an empty map, every source is marked for resizing.
                foreach (var f in format_map.Keys)
                {
                    if (srcImg.RawFormat.Guid == f.Guid)
                    {
                        isResize = false;
                        break;
                    }
                }

                bool isCut = false;
                // Each ratio is source pixels per target pixel along one axis. A value above 1
                // means the source is larger along that axis.
                double wratio = (double)srcImg.Width / size.Width;
                double hratio = (double)srcImg.Height / size.Height;
                Rectangle srect = new Rectangle(0, 0, srcImg.Width, srcImg.Height);
                Rectangle drect = new Rectangle(0, 0, size.Width, size.Height);

                switch (mode)
                {
                    case Task.DisplayMode.Fill:
                        // Fill stretches the whole source over the whole target. For example,
                        // 3840x2160 into 1920x1080 gives ratios of 2+2 = 4, which exceeds 2.1, so
                        // the image is scaled and ".fill" is added to the name.
                        if (wratio + hratio <= 2 + SHRINK_RATIO)
                            break;

                        isCut = true;
                        dest = Path.Combine(Path.GetDirectoryName(dest), Path.GetFileNameWithoutExtension(dest) + ".fill" + Path.GetExtension(dest));
                        break;

                    case Task.DisplayMode.Meet:
                        // Meet fits the source inside the target, scaling by the larger ratio and
                        // centering it. For example, 4000x2000 into 1920x1080 gives wratio 2.083
                        // and hratio 1.852, so the width fills the target, the height becomes 960
                        // and y becomes (1080-960)/2 = 60. The bands outside drect are left as the
                        // new bitmap's empty pixels.
                        if (wratio > 1 + SHRINK_RATIO ||
                            hratio > 1 + SHRINK_RATIO)
                        {
                            isCut = true;
                            if(wratio > hratio)
                                drect = new Rectangle(0, (int)((size.Height - srcImg.Height / wratio) / 2), size.Width, (int)(srcImg.Height / wratio));
                            else
                                drect = new Rectangle((int)((size.Width - srcImg.Width / hratio) / 2), 0, (int)(srcImg.Width / hratio), size.Height);
                        }
                        break;

                    case Task.DisplayMode.Slice:
                        // Slice fills the target and crops the source to its aspect ratio. The
                        // crop happens only when the source area is more than 1.1 times the target
                        // area.
                        if ((double)srcImg.Width * srcImg.Height / size.Width / size.Height <= 1 + SHRINK_RATIO)
                            break;

                        isCut = true;
                        dest = Path.Combine(Path.GetDirectoryName(dest), Path.GetFileNameWithoutExtension(dest) + ".slice" + Path.GetExtension(dest));
                        // For example, 4000x2000 into 1920x1080 has wratio > hratio, so the width
                        // is cut to 1920*1.852 = 3555, starting at x = (4000-3555.6)/2 = 222, and
                        // the full height is kept.
                        if (wratio > hratio)
                            srect = new Rectangle((int)((srcImg.Width - size.Width * hratio) / 2), 0, (int)(size.Width * hratio), srcImg.Height);
                        else
                            srect = new Rectangle(0, (int)((srcImg.Height - size.Height * wratio) / 2), srcImg.Width, (int)(size.Height * wratio));
                        break;
                }

                // False here means no new file was needed. The caller then keeps the original
                // item.
                if (!isResize && !isCut)
                    return false;

                // Deletes any earlier output at this path before the name may change, so an old
                // file does not remain under the reused name.
                File.Delete(dest);
                ImageFormat outFormat = srcImg.RawFormat;

                // Re-encodes to the first format in the map's enumeration order and swaps the file
                // extension to match. Otherwise the source's own format and extension are kept.
                if (isResize && format_map.Count > 0)
                {
                    foreach (KeyValuePair<ImageFormat, string> kvp in format_map)
                    {
                        outFormat = kvp.Key;
                        dest = Path.Combine(Path.GetDirectoryName(dest), Path.GetFileNameWithoutExtension(dest) + kvp.Value);
                        break;
                    }
                }

                // The canvas is always exactly the target size. drect places the drawn area on it
                // and srect selects the part of the source that is drawn.
                using (Bitmap newImg = new Bitmap(size.Width, size.Height))
                {
                    using (Graphics newGraphics = Graphics.FromImage(newImg))
                    {
                        newGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        newGraphics.DrawImage(srcImg, drect, srect, GraphicsUnit.Pixel);
                    }

                    try
                    {
                        // A failed save returns false, but dest may already hold the renamed path.
                        newImg.Save(dest, outFormat);
                    }
                    catch { return false; }
                }
            }

            return true;
        }
    }
}
