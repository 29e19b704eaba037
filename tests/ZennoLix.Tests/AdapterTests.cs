/*
 * Exercises Adapter end to end over HTTP against a PlayerServer that the Player fixture starts
 * from player.json, edited per test where needed. Each test logs in, calls driver methods, and
 * checks either their return values or the state the server records (AppStart, Mode, Fallback,
 * InstalledUpdate). The helpers build DeviceFile search patterns, upload a local file as a new
 * device file, and fold the flat settings array into a dictionary. Members missing from
 * IDeviceDriver are reached by casting the driver to Adapter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using ZennoLix.Adapi20.Console;
using ZennoLix.Device;
using ZennoLix.Player;

namespace ZennoLix.Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// Each call builds a new Adapter for the player's port, so attempts share no client state
        /// and only the server counts failures. wait receives the remaining lockout seconds; it is
        /// 0 after a successful login.
        /// </summary>
        private static ReturnCode Login(Player player, string password, out int wait)
        {
            return ((IDeviceDriver)Adapter.Create("127.0.0.1", player.Port)).Login(password, out wait);
        }

        /// <summary>
        /// An empty directory or name, size 0 and DateTime.MinValue each act as "any". For example,
        /// Pattern() with recursion off still finds files in both "/" and "/sub" (two results),
        /// while Pattern("/") finds only the root file.
        /// </summary>
        private static DeviceFile Pattern(string directory = "", string name = "", long size = 0, DateTime? time = null)
        {
            return new DeviceFile(directory, name, FileType.File, size, 0, time ?? DateTime.MinValue, "");
        }

        /// <summary>
        /// The target takes its size and write time from the local file, with nothing transferred
        /// and an empty id. It is passed by ref, so the returned copy carries whatever Upload
        /// filled in, such as the id. A null cancel callback runs the upload to the end.
        /// </summary>
        private static DeviceFile UploadNew(IDeviceDriver driver, string source, string directory)
        {
            var info = new FileInfo(source);
            var target = new DeviceFile(directory, info.Name, FileType.File, info.Length, 0, info.LastWriteTime, "");
            Assert.True(driver.Upload(source, ref target, null));
            return target;
        }

        /// <summary>
        /// GetSettings returns keys and values interleaved. For example, {"a","1","b","2"} becomes
        /// a→1 and b→2. An odd trailing element is dropped by the integer division, and a repeated
        /// key would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> Settings(IDeviceDriver driver)
        {
            string[] flat = driver.GetSettings();
            return Enumerable.Range(0, flat.Length / 2).ToDictionary(i => flat[2 * i], i => flat[2 * i + 1]);
        }

        [Fact]
        public void LoginWithoutAndWithPassword()
        {
            int wait;
            using (var open = new Player())
            {
                // A player whose facts set no password accepts any password.
                Assert.Equal(ReturnCode.Ok, Login(open, "whatever", out wait));
            }
            // The password holds a space and an ampersand, both characters that need escaping in a
            // URL or form body. Only the exact string logs in.
            using (var guarded = new Player(f => f["password"] = "se cret&1"))
            {
                Assert.Equal(ReturnCode.Unauthorized, Login(guarded, "wrong", out wait));
                // Once a password is set, an empty one is rejected rather than treated as absent.
                Assert.Equal(ReturnCode.Unauthorized, Login(guarded, "", out wait));
                Assert.Equal(ReturnCode.Ok, Login(guarded, "se cret&1", out wait));
                Assert.Equal(0, wait);
            }
        }

        [Fact]
        public void RepeatedWrongPasswordsLockOut()
        {
            int wait;
            using (var player = new Player(f => { f["password"] = "right"; f["lockoutSeconds"] = 60; }))
            {
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(ReturnCode.Unauthorized, Login(player, "wrong", out wait));
                }
                // After three failures, even the right password is refused while the 60-second
                // lockout runs. wait then reports how many of those seconds remain.
                Assert.Equal(ReturnCode.Lockout, Login(player, "right", out wait));
                Assert.InRange(wait, 1, 60);
            }
        }

        [Fact]
        public void UploadResumesACutOffFile()
        {
            using (var player = new Player())
            {
                IDeviceDriver driver = player.LoggedIn();
                string source = player.WriteFile("clip.mp4", 200000);
                var target = new DeviceFile("/media", "clip.mp4", FileType.File, 200000, 0, DateTime.Now, "");

                // A cancel callback that returns true stops the upload early. Upload then returns
                // false, but the target already has an id from the server.
                Assert.False(driver.Upload(source, ref target, () => true));
                Assert.NotEqual("", target.Id);
                DeviceFile partial = driver.FindFile(Pattern("/media", "clip.mp4"), false).Single();
                // One chunk, 65536 of the 200000 bytes, reached the device before the cancel check
                // stopped the upload.
                Assert.Equal(64 * 1024, partial.TransferedSize);

                // Passing the partial file found on the device, with its TransferedSize, resumes
                // from that offset. The downloaded bytes must equal the whole source, so no chunk
                // is repeated or skipped.
                Assert.True(driver.Upload(source, ref partial, () => false));
                using (var client = new WebClient())
                {
                    Assert.Equal(File.ReadAllBytes(source), client.DownloadData("http://127.0.0.1:" + player.Port + "/v2/user-data/media/clip.mp4"));
                }
                // A name without an extension uploads too.
                UploadNew(driver, player.WriteFile("notes", 10), "/media");
            }
        }

        [Fact]
        public void FindFileFiltersAndDeleteFiles()
        {
            using (var player = new Player())
            {
                IDeviceDriver driver = player.LoggedIn();
                string a = player.WriteFile("a.png", 10);
                string b = player.WriteFile("b.jpg", 20);
                // Moving b's write time back a day leaves only a with the exact time the filter at
                // the time checks looks for.
                File.SetLastWriteTime(b, DateTime.Now.AddDays(-1));
                UploadNew(driver, a, "/");
                UploadNew(driver, b, "/sub");

                Assert.Equal(new[] { "a.png" }, driver.FindFile(Pattern("/"), false).Select(f => f.Name));
                Assert.Equal(2, driver.FindFile(Pattern("/"), true).Length);
                Assert.Equal(2, driver.FindFile(Pattern(), false).Length);
                Assert.Equal(new[] { "b.jpg" }, driver.FindFile(Pattern(name: "b.jpg"), true).Select(f => f.Name));
                Assert.Equal(new[] { "b.jpg" }, driver.FindFile(Pattern(size: 20), true).Select(f => f.Name));
                Assert.Equal(new[] { "a.png" }, driver.FindFile(Pattern(time: File.GetLastWriteTime(a)), true).Select(f => f.Name));
                // The time filter needs an exact match; the same time one hour later finds
                // nothing.
                Assert.Empty(driver.FindFile(Pattern(time: File.GetLastWriteTime(a).AddHours(1)), true));
                // A null pattern gives null rather than an empty array.
                Assert.Null(driver.FindFile(null, true));

                DeviceFile[] all = driver.FindFile(Pattern(), true);
                Assert.True(driver.DeleteFiles(all));
                Assert.Empty(driver.FindFile(Pattern(), true));
                // Deleting files that are already gone reports failure.
                Assert.False(driver.DeleteFiles(all));
            }
        }

        [Fact]
        public void UploadIsRefusedForAFileThePlayerDoesNotHold()
        {
            using (var player = new Player())
            {
                IDeviceDriver driver = player.LoggedIn();
                string source = player.WriteFile("gone.png", 100);
                // The target claims 10 bytes already sent under an id the server never issued. The
                // resume is refused, and no file is left behind.
                var target = new DeviceFile("/", "gone.png", FileType.File, 100, 10, DateTime.Now, "no-such-id");
                Assert.False(driver.Upload(source, ref target, null));
                Assert.Empty(driver.FindFile(Pattern(), true));
            }
        }

        [Fact]
        public void RebootThenLoginAgainAndUpgrade()
        {
            using (var player = new Player())
            {
                var original = (Adapter)player.LoggedIn();
                DeviceFile package = UploadNew(original, player.WriteFile("update.zip", 1000), "/");
                // The upgrade uses the uploaded package, which the server records under
                // /user-data, where the device root "/" maps.
                Assert.True(original.Upgrade(package));
                Assert.Equal("/user-data/update.zip", player.Server.InstalledUpdate);
                Assert.False(original.Upgrade(new DeviceFile("/", "x.zip", FileType.File, 1, 0, DateTime.Now, "missing")));

                Assert.True(((IDeviceDriver)original).Reboot());
                JsonAppModeSetting setting;
                // The adapter that sent the reboot can no longer read the app start. A fresh login
                // can, and it reports the reboot of the old adapter as complete.
                Assert.False(original.GetAppStart(out setting));
                var again = (Adapter)player.LoggedIn();
                Assert.True(again.IsDeviceRebootCompleted(original));
                Assert.True(again.GetAppStart(out setting));
            }
        }

        [Fact]
        public void SettingsSystemInfoAndCareInfo()
        {
            using (var player = new Player())
            {
                var adapter = (Adapter)player.LoggedIn();
                Dictionary<string, string> settings = Settings(adapter);
                Assert.Equal("http://localhost:8080/v2/user-data/index.smil", settings["content.serverUrl"]);
                Assert.Equal("Europe/Berlin", settings["time.tzDescription"]);
                Assert.Equal("1920x1080p60", settings["hardware.videoOut.0.format"]);
                // The expected text comes from double.ToString under the current culture, so this
                // check holds only if the adapter formats the ratio with the same culture.
                Assert.Equal((10 / 15.0).ToString(), settings["hardware.audioOut.0.masterSoundLevel"]);
                Assert.Equal("true", settings["net.ethernet.enabled"]);
                Assert.Equal("192.0.2.10", settings["net.ethernet.ip"]);
                Assert.Equal("shop-wifi", settings["net.wifi.ssid"]);
                Assert.Equal("WPAPSK", settings["net.wifi.authentication"]);
                Assert.Equal("MON,THU", settings["schedule.reboot.days"]);
                Assert.Equal("true", settings["app.settings.com.zennolix.icareservice.enabled"]);

                PlayerSystemInfo info;
                Assert.True(adapter.GetSystemInfo(out info));
                Assert.Equal("SP-1080", info.ModelInfo.ModelName);
                Assert.Equal("2.1.7", info.FirmwareInfo.Version);
                Assert.Equal("SN000123", info.FactoryInfo.SerialNumber);

                ZennoLixCareInfo care;
                Assert.True(adapter.GetZennoLixCareInfo(out care));
                Assert.True(care.IsEnabled);
                Assert.Equal("vd-0001", care.VirtualDeviceID);

                // The UPnP description URI is built from the host and port the adapter was created
                // with.
                Assert.Equal(new Uri("http://127.0.0.1:" + player.Port + "/upnphost/desc.xml"), ((IDeviceDriver)adapter).UpnpDescriptionUri());
            }
        }

        [Fact]
        public void SoundLevelRatioIsClampedAtTheQuietEnd()
        {
            using (var quiet = new Player(f => f["audio"][0]["masterSoundLevel"] = "0.00001"))
            {
                // A very small level gives "0" rather than a tiny fraction in exponent notation.
                Assert.Equal("0", Settings(quiet.LoggedIn())["hardware.audioOut.0.masterSoundLevel"]);
            }
        }

        [Fact]
        public void ChangeConfigSetsTheServerUrlAndCommitsTheRest()
        {
            using (var player = new Player())
            {
                var adapter = (Adapter)player.LoggedIn();
                var changes = new Dictionary<string, string>
                {
                    { "content.serverUrl", "http://cms.example/start.smil" },
                    { "content.bootFromServer", "true" },
                    { "content.autoPlay", "off" },
                };
                Assert.True(adapter.ChangeConfig(changes));
                // ChangeConfig removes from the dictionary the keys it handles itself, here the
                // server URL and boot-from-server. Only content.autoPlay is left.
                Assert.Equal(new[] { "content.autoPlay" }, changes.Keys);

                JsonAppModeSetting start;
                Assert.True(adapter.GetAppStart(out start));
                Assert.Equal("http://cms.example/start.smil", start.uri);
                string export = Path.Combine(player.WorkDir, "out", "config.txt");
                Assert.True(adapter.ExportConfiguration(export, null));
                // The leftover key was still committed, as the exported configuration shows.
                Assert.Contains("[content.autoPlay]: [off]", File.ReadAllLines(export));
                // A second change that holds only the server URL also succeeds.
                Assert.True(adapter.ChangeConfig(new Dictionary<string, string> { { "content.serverUrl", "http://cms.example/b.smil" } }));
            }
        }

        [Fact]
        public void StartUpSettingChangesKeepOnlyTheDesktopModeExtra()
        {
            using (var player = new Player())
            {
                var adapter = (Adapter)player.LoggedIn();
                JsonAppModeSetting start;
                Assert.True(adapter.GetAppStart(out start));
                // The default app start carries exactly one extra, the desktop mode flag.
                Assert.Equal("adapi:desktopMode", start.extras.Single().name);

                Assert.True(adapter.SetWanMode());
                // WAN mode points the app start at a fixed playlist address. It also sets the mode
                // to "start", sets the fallback package, and leaves auto start enabled.
                Assert.Equal("http://api.wanservice.example/v2stream/playlists/START", player.Server.AppStart["uri"]);
                Assert.Equal("start", player.Server.Mode);
                Assert.Equal("com.zennolix.player", (string)player.Server.Fallback["packageName"]);
                Assert.False(player.Server.AutoStartDisabled);
                // The desktop mode extra is the only extra kept after the change.
                Assert.Equal(new[] { "adapi:desktopMode" }, player.Server.AppStart["extras"].Select(e => (string)e["name"]));

                Assert.True(adapter.SetCloudMode("http://cloud.example/a.smil"));
                Assert.Equal("http://cloud.example/a.smil", player.Server.AppStart["uri"]);

                var smil = new DeviceFile("/lists", "show.smil", FileType.File, 1, 1, DateTime.Now, "id");
                Assert.True(adapter.Play(smil));
                // Playing a device file sets the start URI to the device-local user-data address
                // built from the file's directory and name.
                Assert.Equal("http://localhost:8080/v2/user-data/lists/show.smil", player.Server.AppStart["uri"]);

                Assert.True(adapter.SetCloudMode("http://cloud.example/a.smil"));
                Assert.True(adapter.PlayCustom(smil));
                // PlayCustom after cloud mode leaves the cloud URL in place, unlike Play.
                Assert.Equal("http://cloud.example/a.smil", player.Server.AppStart["uri"]);
            }
        }

        [Fact]
        public void AppStartExtrasAsDictionaryOrWithoutDesktopMode()
        {
            // Extras given as a JSON object keyed by name are accepted as well as the usual array
            // of name/value objects.
            using (var dict = new Player(f => f["appStart"]["extras"] = new JObject { ["adapi:desktopMode"] = "true", ["x"] = 1 }))
            using (var list = new Player(f => f["appStart"]["extras"] = new JArray(new JObject { ["name"] = "x", ["value"] = 1 })))
            {
                JsonAppModeSetting start;
                Assert.True(((Adapter)dict.LoggedIn()).GetAppStart(out start));
                // Only the desktop mode entry survives from the object form; "x" is dropped.
                Assert.Equal("adapi:desktopMode", start.extras.Single().name);
                Assert.True(((Adapter)list.LoggedIn()).GetAppStart(out start));
                // An array without a desktop mode entry yields null extras, not an empty list.
                Assert.Null(start.extras);
            }
        }

        [Fact]
        public void ExportsWriteTheirFiles()
        {
            using (var player = new Player())
            {
                var adapter = (Adapter)player.LoggedIn();
                string dir = Path.Combine(player.WorkDir, "export");
                DeviceFile smil = UploadNew(adapter, player.WriteFile("show.smil", 300), "/");
                Assert.True(adapter.Play(smil));

                // The active SMIL export returns the content of the file that Play just started,
                // byte for byte.
                Assert.True(adapter.ExportActiveSmil(Path.Combine(dir, "active.smil"), null));
                Assert.Equal(File.ReadAllBytes(Path.Combine(player.WorkDir, "show.smil")), File.ReadAllBytes(Path.Combine(dir, "active.smil")));

                Assert.True(adapter.ExportConfiguration(Path.Combine(dir, "config.txt"), null));
                Assert.Contains("[content.autoPlay]: [on]", File.ReadAllLines(Path.Combine(dir, "config.txt")));

                Assert.True(adapter.ExportDeviceInfo(Path.Combine(dir, "info.txt"), null));
                string[] info = File.ReadAllLines(Path.Combine(dir, "info.txt"));
                Assert.Contains("[ModelName]: [SP-1080]", info);
                // List values such as features are written joined with a comma and a space inside
                // the brackets.
                Assert.Contains("[Features]: [smil, html5]", info);
                Assert.Contains("[SdkLevel]: [25]", info);
                Assert.Contains("[Timezone ID]: [Europe/Berlin]", info);

                Assert.True(adapter.ExportDeviceScreenshot(Path.Combine(dir, "screen.png"), null));
                using (var image = Image.FromFile(Path.Combine(dir, "screen.png")))
                {
                    // The screenshot is saved as a readable image file; the test expects the
                    // server's 64-pixel width.
                    Assert.Equal(64, image.Width);
                }
            }
            // A part of the system info that the player doesn't give is left out.
            using (var player = new Player(f => f.Remove("factoryInfo")))
            {
                string path = Path.Combine(player.WorkDir, "info.txt");
                // Without factoryInfo, the export still succeeds and writes the parts it has.
                Assert.True(((Adapter)player.LoggedIn()).ExportDeviceInfo(path, null));
                Assert.Contains("[ModelName]: [SP-1080]", File.ReadAllLines(path));
            }
        }
    }
}
