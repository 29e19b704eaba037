/*
 * Tests the schedule translators ImageShrink, ScreenRotator and TextToImage. Each test draws blank
 * images or writes text files into a per-test temporary folder, then builds a one-timeslot
 * schedule around them. Transtate turns that schedule into a new one, with the same folder as
 * output directory and a device family chosen per test. The checks cover the resulting playitems,
 * the files they point at, and the source schedule, which must stay unchanged. Arguments are
 * passed as an object array: a file pattern for ImageShrink, and a TextConvent plus an optional
 * WidgetProfile, in either order, for TextToImage.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;
using ZennoLix.Panda.Configuration;
using ZennoLix.Panda.Task;
using ZennoLix.Panda.Translator;

namespace ZennoLix.Tests
{
    public class TranslatorTests : IDisposable
    {
        private readonly DirectoryInfo dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "translate-" + Guid.NewGuid().ToString("N")));

        public void Dispose()
        {
            dir.Delete(true);
        }

        /// <summary>
        /// The bitmap is saved without drawing, so every pixel keeps its zero ARGB value; only size
        /// and format matter.
        /// </summary>
        private string Image(string name, int width, int height, ImageFormat format)
        {
            string path = Path.Combine(dir.FullName, name);
            using (var bmp = new Bitmap(width, height))
            {
                bmp.Save(path, format);
            }
            return path;
        }

        private string Text(string name, params string[] lines)
        {
            string path = Path.Combine(dir.FullName, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// A schedule with one timeslot whose only child plays a playlist of the given files in a
        /// region of the given bounds on a 1920x1080 screen.
        /// </summary>
        private static Schedule Build(Rectangle bounds, int rotation, params string[] files)
        {
            var schedule = new Schedule();
            Layout layout = schedule.LayoutPool.NewLayout(new Size(1920, 1080), rotation);
            Playlist playlist = schedule.PlaylistPool.NewPlaylist();
            foreach (string file in files) { playlist.AddPlayitem(file); }
            schedule.TimeslotPool.NewTimeslot(layout).AddChild(layout.NewRegion(bounds), playlist);
            return schedule;
        }

        private static TimeslotChild Child(Schedule schedule)
        {
            // The double Single also checks the shape: it throws unless there is exactly one
            // timeslot with exactly one child.
            return schedule.TimeslotPool.TimeslotList.Single().ChildsCopy.Single();
        }

        private Schedule Translate(ITranslator translator, Schedule source, DeviceHardwareFamily family, params object[] arguments)
        {
            Schedule result;
            // Family selects device-specific output; the SMP862X family turns crawl and scroll
            // into push transitions instead of animations.
            translator.Transtate(source, out result, new TranslationArgu { Arguments = arguments, OutputDirectory = dir, Family = family });
            return result;
        }

        private static Size SizeOf(string path)
        {
            // The using releases the file, which Image.FromFile keeps locked, so the folder can be
            // deleted in Dispose.
            using (var img = System.Drawing.Image.FromFile(path)) { return img.Size; }
        }

        [Fact]
        public void ImageShrinkResizesIntoTheOutputFolder()
        {
            string big = Image("big.png", 1600, 1200, ImageFormat.Png);
            Schedule source = Build(new Rectangle(0, 0, 400, 300), 0, big);
            ((ImagePlayitem)Child(source).Playlist.PlayitemsCopy[0]).DisplayMode = DisplayMode.Meet;

            // A 1600x1200 image fits a 400x300 region exactly under Meet because both are 4:3. The
            // "*.jpg" argument makes the output a JPEG.
            Schedule result = Translate(new ImageShrink(), source, DeviceHardwareFamily.SMP864X, "*.jpg");

            var item = (ImagePlayitem)Child(result).Playlist.PlayitemsCopy.Single();
            Assert.Equal(Path.Combine(dir.FullName, "s"), Path.GetDirectoryName(item.Content.FilePath));
            Assert.Equal(".jpg", Path.GetExtension(item.Content.FilePath));
            Assert.Equal(new Size(400, 300), SizeOf(item.Content.FilePath));
            // The source playitem still points at the original file, so translation works on a
            // copy.
            Assert.Equal(big, ((ImagePlayitem)Child(source).Playlist.PlayitemsCopy[0]).Content.FilePath);
            Assert.Single(result.PlaylistPool.PlaylistsCopy);
        }

        [Fact]
        public void ImageShrinkFollowsEachDisplayMode()
        {
            string big = Image("big.png", 1600, 1200, ImageFormat.Png);
            string wide = Image("wide.png", 1600, 900, ImageFormat.Png);
            string near = Image("near.png", 420, 300, ImageFormat.Png);
            Schedule source = Build(new Rectangle(0, 0, 400, 300), 0, big, wide, near, big);
            var items = Child(source).Playlist.PlayitemsCopy.Cast<ImagePlayitem>().ToArray();
            items[0].DisplayMode = DisplayMode.Fill;
            items[1].DisplayMode = DisplayMode.Slice;
            items[2].DisplayMode = DisplayMode.Meet;
            items[3].DisplayMode = DisplayMode.Slice;

            var paths = Child(Translate(new ImageShrink(), source, DeviceHardwareFamily.SMP864X, "*.png"))
                .Playlist.PlayitemsCopy.Cast<ImagePlayitem>().Select(i => i.Content.FilePath).ToArray();

            // Fill and Slice outputs carry the target size and mode in the file name. The fourth
            // item repeats the first image with Slice and gets its own slice file.
            Assert.EndsWith(".400x300.fill.png", paths[0]);
            Assert.EndsWith(".400x300.slice.png", paths[1]);
            // Slice takes 1600x900 to exactly the region's 400x300.
            Assert.Equal(new Size(400, 300), SizeOf(paths[1]));
            // An image of 420x300, already close to the region, is left as it is under Meet.
            Assert.Equal(near, paths[2]);
            Assert.EndsWith(".slice.png", paths[3]);
        }

        [Fact]
        public void ScreenRotatorTurnsImagesTransitionsAnimationsAndLayout()
        {
            string img = Image("logo.png", 200, 100, ImageFormat.Png);
            Schedule source = Build(new Rectangle(0, 0, 1920, 200), 90, img);
            var item = (ImagePlayitem)Child(source).Playlist.PlayitemsCopy[0];
            item.Transition.Type = TransitionType.BarWipeLeftToRight;
            item.Transition.ParamInt = 5;
            item.Animation.Attribute = AnimationAttribute.Top;
            item.Animation.FromPosition = 10;
            item.Animation.ToPosition = -50;
            var widget = (InternalPlayitem)Child(source).Playlist.AddPlayitem(PlayitemType.Internal);

            // The layout is turned 90 degrees, so the translator turns the content and returns an
            // unrotated portrait layout.
            Schedule result = Translate(new ScreenRotator(), source, DeviceHardwareFamily.SMP864X);

            var items = Child(result).Playlist.PlayitemsCopy;
            var turned = (ImagePlayitem)items[0];
            Assert.EndsWith("logo-rotate.jpg", turned.Content.FilePath);
            // The 200x100 image is saved as a rotated 100x200 JPEG named after the source.
            Assert.Equal(new Size(100, 200), SizeOf(turned.Content.FilePath));
            // A left-to-right wipe becomes bottom-to-top, and a Top animation becomes Left, while
            // the parameter and positions stay the same.
            Assert.Equal(TransitionType.BarWipeBottomToTop, turned.Transition.Type);
            Assert.Equal(5, turned.Transition.ParamInt);
            Assert.Equal(AnimationAttribute.Left, turned.Animation.Attribute);
            Assert.Equal(10, turned.Animation.FromPosition);
            Assert.Equal(-50, turned.Animation.ToPosition);
            // The internal playitem cannot be turned as pixels, so it is marked with a "cw" rotate
            // meta value instead.
            Assert.Equal("cw", ((InternalPlayitem)items[1]).GetMetaValue("rotate"));

            Layout layout = result.LayoutPool.Layouts.Single();
            Assert.Equal(0, layout.ScreenRotation);
            Assert.Equal(new Size(1080, 1920), layout.ScreenSize);
            // The region at the origin swaps width and height: 1920x200 becomes 200x1920.
            Assert.Equal(new Rectangle(0, 0, 200, 1920), Child(result).Region.Bounds);

            // The checks that follow confirm the source schedule kept its rotation, bounds, image
            // path and meta values.
            Assert.Equal(90, source.LayoutPool.Layouts.Single().ScreenRotation);
            Assert.Equal(new Rectangle(0, 0, 1920, 200), Child(source).Region.Bounds);
            Assert.Equal(img, ((ImagePlayitem)Child(source).Playlist.PlayitemsCopy[0]).Content.FilePath);
            Assert.Null(((InternalPlayitem)Child(source).Playlist.PlayitemsCopy[1]).GetMetaValue("rotate"));
        }

        [Fact]
        public void ScreenRotatorTurnsUpsideDownAndKeepsSameNamedImagesApart()
        {
            string marked = Path.Combine(Directory.CreateDirectory(Path.Combine(dir.FullName, "a")).FullName, "logo.png");
            using (var bmp = new Bitmap(200, 100))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Black, 0, 0, 40, 40);
                bmp.Save(marked, ImageFormat.Png);
            }
            string other = Path.Combine(Directory.CreateDirectory(Path.Combine(dir.FullName, "b")).FullName, "logo.png");
            using (var bmp = new Bitmap(60, 30)) { bmp.Save(other, ImageFormat.Png); }

            var items = Child(Translate(new ScreenRotator(), Build(new Rectangle(0, 0, 1920, 200), 180, marked, other), DeviceHardwareFamily.SMP864X))
                .Playlist.PlayitemsCopy.Cast<ImagePlayitem>().Select(i => i.Content.FilePath).ToArray();

            // The two source files share the name logo.png, but their outputs must not overwrite
            // each other.
            Assert.NotEqual(items[0], items[1]);
            Assert.Equal(new Size(60, 30), SizeOf(items[1]));
            using (var turned = new Bitmap(items[0]))
            {
                // The black corner moves from the top left to the bottom right.
                Assert.Equal(new Size(200, 100), turned.Size);
                // The 40x40 square covered x 0–39 and y 0–39. After a 180-degree turn it covers x
                // 160–199 and y 60–99, so (190,90) is dark and (10,10) is light.
                Assert.InRange(turned.GetPixel(190, 90).GetBrightness(), 0f, 0.2f);
                Assert.InRange(turned.GetPixel(10, 10).GetBrightness(), 0.8f, 1f);
            }
        }

        [Fact]
        public void TextToImageRendersPagesForTheDeviceFamily()
        {
            string text = Text("news.txt", "Hello world", "Second line");
            Schedule source = Build(new Rectangle(0, 0, 400, 50), 0, text);
            var profile = new WidgetProfile();

            // With a WidgetProfile present, the two lines are rendered as two 400x50 image pages
            // of 7 seconds each. The pages go into a "txt" subfolder, and the region gets a white
            // background meta value.
            Schedule result = Translate(new TextToImage(), source, DeviceHardwareFamily.SMP864X, TextConvent.Image, profile);

            var pages = Child(result).Playlist.PlayitemsCopy.Cast<ImagePlayitem>().ToArray();
            Assert.Equal(2, pages.Length);
            Assert.All(pages, p => Assert.Equal(7, p.Duration));
            Assert.Equal(new Size(400, 50), SizeOf(pages[0].Content.FilePath));
            Assert.Equal(Path.Combine(dir.FullName, "txt"), Path.GetDirectoryName(pages[0].Content.FilePath));
            Assert.Equal("#FFFFFFFF", Child(result).Region.GetMetaValue("backcolor"));
            Assert.Null(Child(source).Region.GetMetaValue("backcolor"));

            // Without a profile, the text playitem is left untranslated.
            Schedule untranslated = Translate(new TextToImage(), source, DeviceHardwareFamily.SMP864X, TextConvent.Image);
            Assert.Equal(PlayitemType.Text, Child(untranslated).Playlist.PlayitemsCopy.Single().Type);
        }

        [Fact]
        public void TextToWidgetCarriesLinesAndTimings()
        {
            string text = Text("news.txt", "Hello world", "Second line");
            Schedule source = Build(new Rectangle(0, 0, 800, 50), 0, text, text);
            var items = Child(source).Playlist.PlayitemsCopy.Cast<TextPlayitem>().ToArray();
            items[0].Duration = 4;
            items[0].Foreground = Color.Red;
            items[1].Effect = TextEffect.Crawl;
            var profile = new WidgetProfile();
            profile.Ticker.Id = Guid.NewGuid();

            // The argument order is reversed here, and the translator still recognises both
            // arguments. Widget mode needs the ticker id from the profile.
            Schedule result = Translate(new TextToImage(), source, DeviceHardwareFamily.SMP864X, profile, TextConvent.Widget);

            var widgets = Child(result).Playlist.PlayitemsCopy.Cast<InternalPlayitem>().ToArray();
            Assert.Equal(InternalPlayitemType.Widget, widgets[0].InternalPlayitemType);
            Assert.Equal(profile.Ticker.Id, widgets[0].TypeId);
            // Lines are joined with newlines, and the item's own 4-second duration becomes the
            // interval; the playitem lasts 8 seconds.
            Assert.Equal("Hello world\nSecond line", widgets[0].GetMetaValue("lines"));
            Assert.Equal(8, widgets[0].Duration);
            Assert.Equal("4", widgets[0].GetMetaValue("interval"));
            Assert.Equal("Red", widgets[0].GetMetaValue("foreColor"));

            // Crawl: (24 characters + 800 / 50 * 3.4) / 2.25 characters per second = 34.8, so 34.
            Assert.Equal("Hello world Second line ", widgets[1].GetMetaValue("lines"));
            // Crawl joins the lines with spaces, leaving a trailing space, so 24 characters feed
            // the interval calculation.
            Assert.Equal("34", widgets[1].GetMetaValue("interval"));
            Assert.Equal(37, widgets[1].Duration);
            Assert.Equal("scrollleft", widgets[1].GetMetaValue("direction"));
        }

        [Fact]
        public void CrawlAndScrollTimings()
        {
            string text = Text("news.txt", "A line that is much longer than the narrow region it crawls through");
            Schedule source = Build(new Rectangle(0, 0, 200, 40), 0, text, text, text);
            var items = Child(source).Playlist.PlayitemsCopy.Cast<TextPlayitem>().ToArray();
            items[0].Effect = TextEffect.Crawl;
            items[1].Effect = TextEffect.Scroll;
            items[1].Speed = TextSpeed.Fast;
            items[2].Effect = TextEffect.Crawl;

            Schedule modern = Translate(new TextToImage(), source, DeviceHardwareFamily.SMP864X, TextConvent.Image, new WidgetProfile());
            var crawl = Child(modern).Playlist.PlayitemsCopy.Cast<ImagePlayitem>().First();
            // The crawl image is as wide as the whole line, which is wider than the 200-pixel
            // region.
            int width = SizeOf(crawl.Content.FilePath).Width;
            Assert.Equal(AnimationAttribute.Left, crawl.Animation.Attribute);
            Assert.Equal(200 - width, crawl.Animation.ToPosition);
            // The image slides left until its right edge meets the region's edge, at 80 pixels a
            // second with integer division. For example, a 1000-pixel image ends at -800 and takes
            // 10 seconds.
            Assert.Equal((width - 200) / 80, crawl.Animation.Duration);
            var scroll = Child(modern).Playlist.PlayitemsCopy.Cast<ImagePlayitem>().First(i => i.Animation.Attribute == AnimationAttribute.Top);
            // (80 - 40) px at 50 px a second takes under a second, which counts as 1.
            Assert.Equal(1, scroll.Animation.Duration);

            Schedule old = Translate(new TextToImage(), source, DeviceHardwareFamily.SMP862X, TextConvent.Image, new WidgetProfile());
            var pushes = Child(old).Playlist.PlayitemsCopy.Cast<ImagePlayitem>().ToArray();
            // The older family gets push transitions in place of animations. Each page is cut to
            // the region's 40-pixel height.
            Assert.Contains(pushes, p => p.Transition.Type == TransitionType.PushLeft && p.Transition.ParamInt == 70);
            Assert.Contains(pushes, p => p.Transition.Type == TransitionType.PushTop && p.Transition.ParamInt == 100);
            Assert.All(pushes, p => Assert.Equal(40, SizeOf(p.Content.FilePath).Height));
        }

        [Fact]
        public void ALongLineIsPagedInWholeLines()
        {
            string text = Text("news.txt", "Soup of the day: pumpkin and ginger");
            Schedule source = Build(new Rectangle(0, 0, 640, 160), 0, text, text);
            Child(source).Playlist.PlayitemsCopy.Cast<TextPlayitem>().Last().Effect = TextEffect.Scroll;
            Schedule result = Translate(new TextToImage(), source, DeviceHardwareFamily.SMP864X, TextConvent.Image, new WidgetProfile());
            var pages = Child(result).Playlist.PlayitemsCopy.Cast<ImagePlayitem>().ToArray();
            // The wrapped line yields a number of pages that depends on font metrics, so only a
            // range is checked. The scroll item supplies at least one Top-animated page.
            Assert.InRange(pages.Length, 4, 16);
            Assert.Contains(pages, p => p.Animation.Attribute == AnimationAttribute.Top);
            foreach (var page in pages)
            {
                // Each page's text lies wholly inside it: its first and last rows are background.
                using (var bmp = new Bitmap(page.Content.FilePath))
                {
                    // Scroll pages are two regions tall (320 pixels), while the others match the
                    // region's 160 pixels.
                    Assert.Equal(new Size(640, 160 * (page.Animation.Attribute == AnimationAttribute.Top ? 2 : 1)), bmp.Size);
                    // Rows 0, 159, 160 and the last row are checked for near-white background. Row
                    // 160 exists only on double-height pages and is filtered out of the others.
                    foreach (int y in new[] { 0, 159, 160, bmp.Height - 1 }.Where(y => y < bmp.Height))
                    {
                        for (int x = 0; x < bmp.Width; x++) { Assert.InRange(bmp.GetPixel(x, y).GetBrightness(), 0.9f, 1f); }
                    }
                }
            }
        }
    }
}
