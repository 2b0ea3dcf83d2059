using System;
using System.IO;
using Xunit;

namespace _24H2Fixer.Tests
{
    public class FixEngineTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance keeps tests from sharing files.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "24H2Fixer-" + Guid.NewGuid().ToString("N"));

        public FixEngineTests()
        {
            Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        private string Contacts()
        {
            File.WriteAllText(Path.Combine(directory, "wlcomm.exe"), "");
            File.WriteAllText(Path.Combine(directory, "esent.dll"), "old");
            return directory;
        }

        [Fact]
        public void BuildFromRegistryDecidesTheFix()
        {
            // The stand-in registry in stubs/registry holds build 26100.
            Assert.Equal(26100, FixEngine.WindowsBuild());
            // These two builds pin the boundary.
            Assert.True(FixEngine.NeedsFix(26100));
            Assert.False(FixEngine.NeedsFix(26099));
        }

        [Fact]
        public void ApplyInstallsPayloadAndKeepsOldDll()
        {
            byte[] payload = FixEngine.Payload();
            FixResult result = FixEngine.Apply(Contacts(), payload);

            Assert.False(result.AlreadyApplied);
            Assert.Equal(payload, File.ReadAllBytes(Path.Combine(directory, "esent.dll")));
            Assert.Equal("old", File.ReadAllText(result.Backup));
            // Three files: wlcomm.exe, the new esent.dll and one backup holding the old bytes.
            Assert.Equal(3, Directory.GetFiles(directory).Length);
        }

        [Fact]
        public void SecondApplyChangesNothing()
        {
            FixEngine.Apply(Contacts(), FixEngine.Payload());
            FixResult again = FixEngine.Apply(directory, FixEngine.Payload());

            Assert.True(again.AlreadyApplied);
            Assert.Null(again.Backup);
            // Still three files, so a repeat run writes no second backup.
            Assert.Equal(3, Directory.GetFiles(directory).Length);
        }

        [Fact]
        public void MissingContactsOrAlteredPayloadIsRefused()
        {
            // Contacts() is not called here, so the folder is empty and Apply must fail without
            // writing anything.
            Assert.Throws<DirectoryNotFoundException>(() => FixEngine.Apply(directory, FixEngine.Payload()));
            Assert.Empty(Directory.GetFiles(directory));

            byte[] altered = FixEngine.Payload();
            // Flipping one bit of the last byte must be enough for Validate to reject the payload.
            altered[altered.Length - 1] ^= 1;
            Assert.Throws<InvalidDataException>(() => FixEngine.Validate(altered));
        }
    }
}
