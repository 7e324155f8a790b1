/*
 * Tests the embedded PowerShell setup script end to end. Each test gets a fresh temporary work
 * folder, a payload bundle extracted inside it, and an install folder for the script to fill. Run
 * copies the script resource out and starts pwsh with the install, work and bundle folders plus
 * the test's own switches, and returns only the exit code. Read and Marker then inspect the
 * installed files and the install marker JSON. WriteIso builds a minimal disc image for the
 * install-from-image case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using MclaBrFsrSetup;
using Xunit;

namespace MclaSetup.Tests
{
    /// <summary>
    /// Runs the embedded setup script under pwsh with the arguments that Prepare builds.
    /// </summary>
    public class BootstrapTests : IDisposable
    {
        /// <summary>
        /// Unique for each test instance, because xUnit creates a new instance for each test;
        /// Dispose deletes the whole folder recursively.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "mcla-setup-" + Guid.NewGuid().ToString("N"));
        private readonly string install;
        private readonly string bundle;

        public BootstrapTests()
        {
            // Only a path is set here. The update test creates this folder itself, and the other
            // tests rely on the script to create it.
            install = Path.Combine(work, "install");
            bundle = EmbeddedPayload.Extract(Path.Combine(work, "bundle"));
        }

        public void Dispose() { Directory.Delete(work, true); }

        private int Run(string mode)
        {
            string script = Path.Combine(work, "bootstrap.ps1");
            using (Stream source = typeof(EmbeddedPayload).Assembly.GetManifestResourceStream("MclaSetup.bootstrap.ps1"))
            using (FileStream output = File.Create(script)) source.CopyTo(output);
            // The mode text is appended straight after the last quoted path with no separator, so
            // every caller passes it with a leading space.
            var start = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -InstallDirectory \"" + install + "\" -InstallerDirectory \"" + work + "\" -BundleDirectory \"" + bundle + "\"" + mode) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Both streams are read to the end and thrown away before waiting. The tests judge
                // the script only by its exit code and the files it leaves.
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private string Read(params string[] path) { return File.ReadAllText(Path.Combine(install, Path.Combine(path))); }

        private Dictionary<string, object> Marker()
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Read(".mcla-br-install.json"));
        }

        /// <summary>
        /// Writes a rebuilt XDVDFS image whose root holds strings/menus.txt, default.xex and an empty folder, media.
        /// </summary>
        private string WriteIso()
        {
            // 37 sectors of 2048 bytes cover sectors 0 to 36, and 36 is the highest sector written
            // below.
            var image = new byte[37 * 2048];
            Action<int, byte[]> put = (offset, bytes) => Buffer.BlockCopy(bytes, 0, image, offset, bytes.Length);
            // 0x10000 is sector 32. The magic text is followed by the root directory's sector (33)
            // and its size (2048).
            put(0x10000, Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA"));
            put(0x10014, BitConverter.GetBytes(33));
            put(0x10018, BitConverter.GetBytes(2048));
            // Each entry holds the left and right subtree offsets, the start sector, the byte
            // size, an attribute byte, the name length and the name. The left and right values
            // count 4-byte units within the directory sector.
            Action<int, int, int, int, int, byte, string> entry = (offset, left, right, sector, size, attributes, name) => {
                put(offset, BitConverter.GetBytes((ushort)left));
                put(offset + 2, BitConverter.GetBytes((ushort)right));
                put(offset + 4, BitConverter.GetBytes(sector));
                put(offset + 8, BitConverter.GetBytes(size));
                image[offset + 12] = attributes;
                image[offset + 13] = (byte)name.Length;
                put(offset + 14, Encoding.ASCII.GetBytes(name));
            };
            // The offsets trace as 6 * 4 = 24 and 13 * 4 = 52, which are the next two entries.
            // "default.xex" needs 14 + 11 = 25 bytes from 24, ending at 49, so media starts at the
            // next multiple of 4, which is 52. Attribute 0x10 marks the two folders.
            entry(33 * 2048, 6, 13, 34, 2048, 0x10, "strings");
            entry(33 * 2048 + 24, 0, 0, 35, 7, 0, "default.xex");
            // Sector 0 and size 0 make media an empty folder, and the first test expects that
            // folder to be created.
            entry(33 * 2048 + 52, 0, 0, 0, 0, 0x10, "media");
            entry(34 * 2048, 0, 0, 36, 7, 0, "menus.txt");
            // Both file contents are 7 bytes long, matching the sizes in their entries.
            put(35 * 2048, Encoding.ASCII.GetBytes("program"));
            put(36 * 2048, Encoding.ASCII.GetBytes("english"));
            string iso = Path.Combine(work, "game.iso");
            File.WriteAllBytes(iso, image);
            return iso;
        }

        [Fact]
        public void PreparesATranslatedInstallationFromTheIso()
        {
            // The settings reach the script base64-encoded as UTF-8, and the test expects
            // mcla.toml to hold exactly those bytes.
            string settings = "mcla_fps = 60\nmcla_player_name = \"Ana\"\n";
            Assert.Equal(0, Run(" -Iso \"" + WriteIso() + "\" -GraphicsSettings \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(settings)) + "\" -Translate 1"));
            Assert.Equal("program", Read("game", "default.xex"));
            Assert.True(Directory.Exists(Path.Combine(install, "game", "media")));
            // With -Translate 1, the image's menus.txt, which reads english, must be replaced by
            // the bundle's ptbr copy.
            Assert.Equal(File.ReadAllText(Path.Combine(bundle, "ptbr", "strings", "menus.txt")), Read("game", "strings", "menus.txt"));
            Assert.True(File.Exists(Path.Combine(install, "game", ".mcla-ptbr.json")));
            Assert.True(File.Exists(Path.Combine(install, "mcla.exe")));
            Assert.Equal(Encoding.UTF8.GetBytes(settings), File.ReadAllBytes(Path.Combine(install, "mcla.toml")));
            Assert.Equal("mcla-la-recompiled", Marker()["identity"]);
            Assert.Equal("ready", Marker()["phase"]);
            Assert.Equal("1.0.2", Marker()["release"]);
        }

        [Fact]
        public void UpdatesAnOlderInstallationAndKeepsItsData()
        {
            // Builds an installation marked ready at release 1.0.0, with a save, an old executable
            // and a hand-edited config.
            Directory.CreateDirectory(Path.Combine(install, "userdata"));
            File.WriteAllText(Path.Combine(install, "userdata", "save.dat"), "progress");
            File.WriteAllText(Path.Combine(install, "mcla.exe"), "old game");
            File.WriteAllText(Path.Combine(install, "mcla.toml"), "mcla_fps = 144 # by hand\n");
            File.WriteAllText(Path.Combine(install, ".mcla-br-install.json"), "{\"identity\":\"mcla-la-recompiled\",\"phase\":\"ready\",\"release\":\"1.0.0\"}");
            Assert.Equal(0, Run(" -Update"));
            // Exactly one backup folder must exist, and it must hold the old userdata and the old
            // executable.
            string backup = Assert.Single(Directory.GetDirectories(Path.Combine(install, "backups")));
            Assert.Equal("progress", File.ReadAllText(Path.Combine(backup, "userdata", "save.dat")));
            Assert.Equal("old game", File.ReadAllText(Path.Combine(backup, "mcla.exe")));
            Assert.Equal(File.ReadAllText(Path.Combine(bundle, "runtime", "mcla.exe")), Read("mcla.exe"));
            // The existing config must be kept as it was, not rewritten.
            Assert.Equal("mcla_fps = 144 # by hand\n", Read("mcla.toml"));
            Assert.Equal("progress", Read("userdata", "save.dat"));
            Assert.Equal("ready", Marker()["phase"]);
            Assert.Equal("1.0.2", Marker()["release"]);
        }

        [Fact]
        public void LeavesNoReadyInstallationWhenTheFileIsNoXdvdfsImage()
        {
            string iso = Path.Combine(work, "other.iso");
            // The file is all zeros, so the magic text at 0x10000 is absent.
            File.WriteAllBytes(iso, new byte[0x20000]);
            Assert.NotEqual(0, Run(" -Iso \"" + iso + "\" -GraphicsSettings \"\" -Translate 0"));
            // The marker file must still exist, since Marker reads it, but its phase must not be
            // ready.
            Assert.NotEqual("ready", Marker()["phase"]);
        }
    }
}
