/*
 * Checks EmbeddedPayload.Extract against a temporary folder for each test. A first call unpacks
 * the runtime and ptbr files, writes .bundle-ready holding Hash and returns the folder. A later
 * call on a folder whose marker matches returns at once without restoring deleted files. A marker
 * with any other content makes it throw IOException. Dispose removes the folder only if it exists.
 */
using System;
using System.IO;
using MclaBrFsrSetup;
using Xunit;

namespace MclaSetup.Tests
{
    public class EmbeddedPayloadTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mcla-unpack-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public void UnpacksTheBundleAndMarksItReady()
        {
            Assert.Equal(folder, EmbeddedPayload.Extract(folder));
            Assert.True(File.Exists(Path.Combine(folder, "runtime", "mcla.exe")));
            Assert.True(File.Exists(Path.Combine(folder, "ptbr", "strings", "menus.txt")));
            Assert.Equal(EmbeddedPayload.Hash, File.ReadAllText(Path.Combine(folder, ".bundle-ready")));
        }

        [Fact]
        public void ReturnsAReadyFolderWithoutUnpackingAgain()
        {
            EmbeddedPayload.Extract(folder);
            // Deleting a file shows whether the second call unpacks again.
            File.Delete(Path.Combine(folder, "runtime", "mcla.exe"));
            Assert.Equal(folder, EmbeddedPayload.Extract(folder));
            Assert.False(File.Exists(Path.Combine(folder, "runtime", "mcla.exe")));
        }

        [Fact]
        public void RefusesAFolderWithoutAMatchingMarker()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, ".bundle-ready"), "another hash");
            Assert.Throws<IOException>(() => EmbeddedPayload.Extract(folder));
        }
    }
}
