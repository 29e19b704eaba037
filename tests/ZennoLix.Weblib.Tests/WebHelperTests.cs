/*
 * Covers small helpers: JSON reading and writing, exception message text, the MAC taken from a
 * player ID, the upload-file collection and ThreadSafeObject.
 */
using System;
using System.Linq;
using Xunit;

namespace ZennoLix.Weblib.Tests
{
    public class WebHelperTests
    {
        public class Sample
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void JsonReadAndWrite()
        {
            string json = SAWebHelper.SerializeAsJson(new Sample { Name = null, Count = 3 }, false);
            // Null properties are left out of the output, so only Count appears.
            Assert.Equal("{\"Count\":3}", json);
            // A value that does not convert is skipped, leaving Count at its default 0, and an
            // unknown property is ignored rather than failing.
            Sample read = SAWebHelper.DeserializeFromJson<Sample>("{\"Name\":\"a\",\"Count\":\"not a number\",\"Extra\":1}");
            Assert.Equal("a", read.Name);
            Assert.Equal(0, read.Count);
        }

        [Fact]
        public void ExceptionMessagesListEachInnerExceptionOnce()
        {
            var error = new AggregateException(new InvalidOperationException("first"), new ArgumentException("second", new TimeoutException("deep")));
            string text = SAWebHelper.GetExceptionMessages(error);
            // Splitting on a word and subtracting one counts how often it appears; "first" is
            // reachable through both InnerException and InnerExceptions, yet must be listed once.
            Assert.Equal(1, text.Split(new[] { "first" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(1, text.Split(new[] { "deep" }, StringSplitOptions.None).Length - 1);
            // Null gives the "N/A" text.
            Assert.Equal("N/A", SAWebHelper.GetExceptionMessages(null));
        }

        [Fact]
        public void MacOfAPlayerId()
        {
            // The MAC is the GUID's last group of twelve hex digits.
            Assert.Equal("001122334455", SAWebHelper.GetMac(new Guid("00000000-0000-0000-0000-001122334455")));
        }

        [Fact]
        public void UploadFileEntityAndThreadSafeObject()
        {
            var entity = new SAWebUploadFileEntity("/root", "/root/media");
            entity.AddScriptFile("/src/a.smil", new SAWebUploadFileInfo("a.smil"));
            entity.AddMediaFile("/src/b.png", new SAWebUploadFileInfo("b.png", "id-1", "etag"));
            entity.AddReferencedUrl(new Uri("http://x.example/a"));
            entity.AddReferencedUrl(new Uri("http://x.example/a"));
            // The count covers script and media files; the repeated URL is kept once.
            Assert.Equal(2, entity.TotalFileCount);
            Assert.Single(entity.ReferencedUrls);
            Assert.Equal("Name: b.png, ID: id-1, ETag: etag", entity.MediaFiles["/src/b.png"].ToString());
            // A second media file under the same source path throws, as a dictionary key would.
            Assert.Throws<ArgumentException>(() => entity.AddMediaFile("/src/b.png", new SAWebUploadFileInfo("again")));

            var shared = new ThreadSafeObject<string>("first");
            // Assigning null is ignored, so the previous value remains.
            shared.Object = null;
            Assert.Equal("first", shared.Object);
            shared.Object = "second";
            Assert.Equal("second", shared.Object);
        }
    }
}
