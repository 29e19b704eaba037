/*
 * Produces a copy of a schedule turned to match the first nonzero screen rotation found among its
 * layouts. Playlists are rebuilt from the source. Image files are rotated once each into a
 * temporary folder as JPEGs, and the rotated files replace the originals in the items. Bar-wipe
 * transitions and top/left animations are remapped, and widget items get rotate metadata. For
 * quarter turns, the layouts themselves are rotated in the opposite direction. An image that
 * cannot be rotated keeps its original path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using ZennoLix.Panda.Task;
using System.Drawing;
using System.Drawing.Drawing2D;
using ZennoLix.Utility;

namespace ZennoLix.Panda.Translator
{
    /// <summary>
    /// Rotate the orientation of the schedule.
    /// </summary>
    public class ScreenRotator : ITranslator
    {
        #region CTOR

        /// <summary>
        /// Initial new instance of <see cref="ScreenRotator"/>
        /// </summary>
        public ScreenRotator()
        {
            
        }

        #endregion

        #region ITranslator

        void ITranslator.Transtate(Task.Schedule orig, out Task.Schedule trans, TranslationArgu e)
        {
            // The rotated images go into the "r" subfolder of the output directory.
            trans = ScheduleTranslator(orig, Path.Combine(e.OutputDirectory.FullName, "r"));
        }

        #endregion

        /// <summary>
        /// Analyze a schedule for determine its rotation, and generate a new schedule
        /// </summary>
        /// <param name="source">Input schedule</param>
        /// <param name="temp_folder">Temporary output folder</param>
        /// <returns>
        ///     Translated schedule, suggest to remove output folder after use 
        ///     of the result.
        /// </returns>
        public static Task.Schedule ScheduleTranslator(Task.Schedule source, string temp_folder)
        {
            // Because the search starts at 0, this finds the first layout with a nonzero rotation.
            // Later layouts with other values are not considered.
            int rotateDegree = 0;
            foreach (Task.Layout layout in source.LayoutPool.Layouts)
            {
                if (layout.ScreenRotation != rotateDegree)
                {
                    rotateDegree = layout.ScreenRotation;
                    break;
                }
            }
            // With no rotation, the result is a plain clone and no temporary folder is touched.
            if (rotateDegree == 0)
            {
                return source.Clone();
            }

            // Make sure temporary folder is cleaned
            if (Directory.Exists(temp_folder))
            {
                // Only subfolders are deleted. Loose files stay, which is why rotate_image numbers
                // any name that is already taken.
                foreach (DirectoryInfo tempDir in new DirectoryInfo(temp_folder).GetDirectories())
                {
                    tempDir.Delete(true);
                }
            }
            else
            {
                Directory.CreateDirectory(temp_folder);
            }

            Task.Schedule result = source.Clone();
            // Maps a source image path to its rotated file, so an image shared by several items is
            // rotated only once.
            Dictionary<string, string> visitedFiles = new Dictionary<string, string>();

            #region Image
            // PlaylistsCopy is iterated because the loop adds a playlist to the pool and removes
            // it again.
            foreach (Task.Playlist playlist in result.PlaylistPool.PlaylistsCopy)
            {
                Task.Playlist orig = source.PlaylistPool.SelectPlaylist(playlist.UUID);
                // The current items are held in a temporary pool playlist while this playlist is
                // emptied and refilled from the source. That playlist is removed at the end of
                // each pass.
                Task.Playlist combinePlaylist = result.PlaylistPool.NewPlaylist();
                foreach (Task.Playitem playitem in playlist.PlayitemsCopy)
                {
                    combinePlaylist.AddPlayitem(playitem);
                }
                playlist.RemoveAllPlayitem();

                // Source items are re-added in order. Only image items are replaced with new ones
                // that point at rotated files.
                foreach (Task.Playitem playitem in orig.PlayitemsCopy)
                {
                    // Filter Image Playitem
                    if (playitem.Type != PlayitemType.Image)
                    {
                        Task.Playitem added = playlist.AddPlayitem(playitem);

                        #region Widget rotate

                        // Widgets are not rotated as files. Instead they get metadata: 90 gives
                        // "cw", -90 gives "ccw" and 180 gives "invert", together with center
                        // alignment. Any other angle leaves them unchanged.
                        if (playitem.Type == PlayitemType.Internal)
                        {
                            Task.InternalPlayitem ip = added as Task.InternalPlayitem;
                            if (ip.InternalPlayitemType == InternalPlayitemType.Widget)
                            {
                                string rotate_val = string.Empty;
                                switch (rotateDegree)
                                {
                                    case 90: rotate_val = "cw"; break;
                                    case -90: rotate_val = "ccw"; break;
                                    case 180: rotate_val = "invert"; break;
                                }
                                if (rotate_val.Length > 0)
                                {
                                    ip.SetMetaValue("rotate", rotate_val);
                                    ip.SetMetaValue("align", "center");
                                }
                            }
                        }

                        #endregion

                        continue;
                    }

                    Task.ImagePlayitem imageItem = playitem as Task.ImagePlayitem;
                    string outPath = null;

                    // The rotated path may equal the source path when rotation failed. That result
                    // is cached as well, so the failure is not retried.
                    if (visitedFiles.ContainsKey(imageItem.Content.FilePath))
                    {
                        outPath = visitedFiles[imageItem.Content.FilePath];
                    }
                    else
                    {
                        outPath = rotate_image(imageItem.Content.FilePath, rotateDegree, temp_folder);

                        visitedFiles.Add(imageItem.Content.FilePath, outPath);
                    }
                    
                    Task.ImagePlayitem newItem = playlist.AddPlayitem(outPath) as Task.ImagePlayitem;
                    newItem.DisplayMode = imageItem.DisplayMode;
                    newItem.Duration = imageItem.Duration;

                    // Turns each bar-wipe direction to match the rotation. For example, at -90 a
                    // left-to-right wipe becomes top-to-bottom, and at 180 it becomes
                    // right-to-left. The parameter is always copied, and every other transition
                    // type is copied unchanged.
                    switch (imageItem.Transition.Type)
                    {
                        case TransitionType.BarWipeLeftToRight:
                            if (rotateDegree == -90) newItem.Transition.Type = TransitionType.BarWipeTopToButtom;
                            else if (rotateDegree == 90) newItem.Transition.Type = TransitionType.BarWipeBottomToTop;
                            else if (rotateDegree == 180) newItem.Transition.Type = TransitionType.BarWipeRightToLeft;
                            newItem.Transition.ParamInt = imageItem.Transition.ParamInt;
                            break;
                        case TransitionType.BarWipeTopToButtom:
                            if (rotateDegree == -90) newItem.Transition.Type = TransitionType.BarWipeRightToLeft;
                            else if (rotateDegree == 90) newItem.Transition.Type = TransitionType.BarWipeLeftToRight;
                            else if (rotateDegree == 180) newItem.Transition.Type = TransitionType.BarWipeBottomToTop;
                            newItem.Transition.ParamInt = imageItem.Transition.ParamInt;
                            break;
                        case TransitionType.BarWipeRightToLeft:
                            if (rotateDegree == -90) newItem.Transition.Type = TransitionType.BarWipeBottomToTop;
                            else if (rotateDegree == 90) newItem.Transition.Type = TransitionType.BarWipeTopToButtom;
                            else if (rotateDegree == 180) newItem.Transition.Type = TransitionType.BarWipeLeftToRight;
                            newItem.Transition.ParamInt = imageItem.Transition.ParamInt;
                            break;
                        case TransitionType.BarWipeBottomToTop:
                            if (rotateDegree == -90) newItem.Transition.Type = TransitionType.BarWipeLeftToRight;
                            else if (rotateDegree == 90) newItem.Transition.Type = TransitionType.BarWipeRightToLeft;
                            else if (rotateDegree == 180) newItem.Transition.Type = TransitionType.BarWipeTopToButtom;
                            newItem.Transition.ParamInt = imageItem.Transition.ParamInt;
                            break;
                        default:
                            newItem.Transition.Type = imageItem.Transition.Type;
                            newItem.Transition.ParamInt = imageItem.Transition.ParamInt;
                            break;
                    }

                    // Moves a top or left animation onto the other axis for quarter turns. A 180
                    // turn, and any other attribute, copy nothing across.
                    IAnimation origAnimated = imageItem as IAnimation;
                    IAnimation newAnimated = newItem as IAnimation;
                    if (origAnimated != null && newAnimated != null && origAnimated.Animation.Attribute != AnimationAttribute.NONE)
                    {
                        // At -90, Top becomes Left, running from the old end position to 0, while
                        // Left becomes Top with its positions kept. For example, Top from 0 to 300
                        // becomes Left from 300 to 0.
                        if (rotateDegree == -90)
                        {
                            if (origAnimated.Animation.Attribute == AnimationAttribute.Top)
                            {
                                newAnimated.Animation.Attribute = AnimationAttribute.Left;
                                newAnimated.Animation.FromPosition = origAnimated.Animation.ToPosition;
                                newAnimated.Animation.ToPosition = 0;
                                newAnimated.Animation.StartTime = origAnimated.Animation.StartTime;
                                newAnimated.Animation.Duration = origAnimated.Animation.Duration;
                            }
                            else if (origAnimated.Animation.Attribute == AnimationAttribute.Left)
                            {
                                newAnimated.Animation.Attribute = AnimationAttribute.Top;
                                newAnimated.Animation.FromPosition = origAnimated.Animation.FromPosition;
                                newAnimated.Animation.ToPosition = origAnimated.Animation.ToPosition;
                                newAnimated.Animation.StartTime = origAnimated.Animation.StartTime;
                                newAnimated.Animation.Duration = origAnimated.Animation.Duration;
                            }
                        }
                        else if (rotateDegree == 90)
                        {
                            // At 90 the mapping is mirrored: Top becomes Left with its positions
                            // kept, while Left becomes Top, running from the old end position to
                            // 0.
                            if (origAnimated.Animation.Attribute == AnimationAttribute.Top)
                            {
                                newAnimated.Animation.Attribute = AnimationAttribute.Left;
                                newAnimated.Animation.FromPosition = origAnimated.Animation.FromPosition;
                                newAnimated.Animation.ToPosition = origAnimated.Animation.ToPosition;
                                newAnimated.Animation.StartTime = origAnimated.Animation.StartTime;
                                newAnimated.Animation.Duration = origAnimated.Animation.Duration;
                            }
                            else if (origAnimated.Animation.Attribute == AnimationAttribute.Left)
                            {
                                newAnimated.Animation.Attribute = AnimationAttribute.Top;
                                newAnimated.Animation.FromPosition = origAnimated.Animation.ToPosition;
                                newAnimated.Animation.ToPosition = 0;
                                newAnimated.Animation.StartTime = origAnimated.Animation.StartTime;
                                newAnimated.Animation.Duration = origAnimated.Animation.Duration;
                            }
                        }
                    }
                }

                result.PlaylistPool.RemovePlaylist(combinePlaylist);
            }
            #endregion

            #region Layout
            // Only quarter turns rotate the layouts, by the opposite angle. At 180 the layout
            // sizes stay the same.
            if (rotateDegree == 90 || rotateDegree == -90)
            {
                int layoutDegree = rotateDegree * -1;
                foreach (Task.Layout layout in result.LayoutPool.Layouts)
                {
                    layout.Rotate(layoutDegree);
                }
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Rotate a image by a constant degree.
        /// </summary>
        /// <param name="src_path">Source image path</param>
        /// <param name="degree">Degree for rotation</param>
        /// <param name="dst_dir">Destination directory</param>
        /// <returns></returns>
        private static string rotate_image(string src_path, int degree, string dst_dir)
        {
            // The output is always written as JPEG, under the source's base name with
            // "-rotate.jpg" appended.
            string dst_path = Path.Combine(dst_dir, Path.GetFileNameWithoutExtension(src_path) + "-rotate.jpg");
            // Another source image of the same name gets a numbered name of its own.
            for (int n = 1; System.IO.File.Exists(dst_path); n++)
                dst_path = Path.Combine(dst_dir, Path.GetFileNameWithoutExtension(src_path) + "-" + n + "-rotate.jpg");

            try
            {
                using (var sourceImage = new Bitmap(src_path))
                {
                    var size = sourceImage.Size;
                    // A half turn keeps the image's width and height; a quarter turn swaps them.
                    var canvasSize = Math.Abs(degree) == 180 ? size : new Size(size.Height, size.Width);

                    using (var canvas = new Bitmap(canvasSize.Width, canvasSize.Height))
                    {
                        using (var graphics = Graphics.FromImage(canvas))
                        {
                            // The transform calls apply in reverse order to each drawn point. The
                            // point is moved so the source's center sits at the origin, rotated by
                            // -degree, and then moved to the canvas center. This keeps a
                            // quarter-turned image exactly inside the swapped canvas.
                            graphics.TranslateTransform((float)canvasSize.Width / 2, (float)canvasSize.Height / 2);
                            // GDI+ treats positive angles as clockwise, so a degree of 90 turns
                            // the image counterclockwise here.
                            graphics.RotateTransform(-degree);
                            graphics.TranslateTransform(-(float)sourceImage.Width / 2, -(float)sourceImage.Height / 2);
                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graphics.DrawImage(sourceImage, 0, 0, size.Width, size.Height);
                        }

                        // Picks the last codec info whose MIME type is JPEG, used to write the
                        // canvas at quality 90.
                        var imageDecoders = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();
                        System.Drawing.Imaging.ImageCodecInfo info = null;
                        foreach (var decoder in imageDecoders)
                            if (decoder.MimeType == "image/jpeg")
                                info = decoder;

                        System.Drawing.Imaging.EncoderParameters ep = new System.Drawing.Imaging.EncoderParameters();

                        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);

                        try
                        {
                            canvas.Save(dst_path, info, ep);
                        }
                        catch
                        {
                            // If the save fails, the unrotated source path is returned, so the
                            // item keeps showing the original image.
                            return src_path;
                        }
                        finally
                        {
                            ep.Dispose();
                        }

                    }
                }
                return dst_path;
            }
            catch (Exception e)
            {
                // Any failure in loading or drawing is written to the console, and the source path
                // is returned in place of a rotated file.
                System.Console.WriteLine("Failed to rotate image: " + src_path);
                System.Console.WriteLine(e.Message);
                return src_path;
            }
        }
    }
}
