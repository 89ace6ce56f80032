/*
 * Runs GlobalSettings against a new ini file in a temporary folder. Values are loaded and merged
 * with defaults, and the file is written as UTF-16 with a byte order mark. Passwords are stored
 * encrypted and depend on MachineId, and a file that cannot be parsed is not overwritten. The
 * directory, file path and CanSave are static, so they are redirected before the test, then
 * restored, reloaded and the folder deleted in finally. The second test checks the unattended
 * password gate.
 */
using System;
using System.IO;
using System.Text;
using Common.Client.Messages;
using Common.Client.Settings;
using Xunit;

namespace CommonClient.Tests.Jobs
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsAreSavedEncryptedAndReadBackMergedWithDefaults()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var previousDirectory = GlobalSettings.DirectoryPath;
            var previousFile = GlobalSettings.FilePath;
            GlobalSettings.DirectoryPath = directory;
            GlobalSettings.FilePath = Path.Combine(directory, "global.ini");
            Directory.CreateDirectory(directory);
            // Written as Encoding.Unicode, the same UTF-16 form the saved file is checked for
            // below.
            File.WriteAllText(GlobalSettings.FilePath, "[Global]\r\nLang=fr\r\nMachineId=machine-1\r\n", Encoding.Unicode);
            // CanSave lets the setters below write the file.
            GlobalSettings.CanSave = true;
            try
            {
                GlobalSettings.Reload();
                Assert.Equal("fr", GlobalSettings.Lang);
                Assert.Equal("machine-1", GlobalSettings.MachineId);
                // AutoUpdate and VideoQuality are not in the file, so these values are defaults.
                Assert.True(GlobalSettings.AutoUpdate);
                Assert.Equal(VideoQualityMessage.VideoQuality.Automatic, GlobalSettings.VideoQuality);

                // The file is read right after these setters with no explicit save, so each setter
                // writes the file itself.
                GlobalSettings.SharerPassword = "s3cret!";
                GlobalSettings.Unattended.Password = "unattended-pwd";
                GlobalSettings.Unattended.Enable = true;

                var bytes = File.ReadAllBytes(GlobalSettings.FilePath);
                // 0xFF 0xFE is the UTF-16 little-endian byte order mark.
                Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes[..2]);
                var text = Encoding.Unicode.GetString(bytes);
                // The key is written, but neither password appears as plain text.
                Assert.Contains("SharerPassword", text);
                Assert.DoesNotContain("s3cret!", text);
                Assert.DoesNotContain("unattended-pwd", text);

                GlobalSettings.Reload();
                Assert.Equal("s3cret!", GlobalSettings.SharerPassword);
                Assert.Equal("unattended-pwd", GlobalSettings.Unattended.Password);
                Assert.True(GlobalSettings.Unattended.Enable);

                // A password stored for another machine does not decrypt.
                GlobalSettings.MachineId = "machine-2";
                // Changing MachineId makes the stored value undecryptable, and the getter returns
                // an empty string instead of throwing.
                Assert.Equal(string.Empty, GlobalSettings.SharerPassword);

                // A file that cannot be read is left as it is.
                File.WriteAllText(GlobalSettings.FilePath, "[Global]\r\nnot a setting\r\n", Encoding.Unicode);
                // This file has a line that is not key=value. After reloading it, a setter leaves
                // its text unchanged.
                GlobalSettings.Reload();
                GlobalSettings.Lang = "de";
                Assert.Equal("[Global]\r\nnot a setting\r\n", File.ReadAllText(GlobalSettings.FilePath, Encoding.Unicode));
            }
            finally
            {
                GlobalSettings.CanSave = false;
                GlobalSettings.DirectoryPath = previousDirectory;
                GlobalSettings.FilePath = previousFile;
                GlobalSettings.Reload();
                GlobalSettings.MachineId = "machine-test";
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void UnattendedPasswordIsValidOnlyWhenEnabledSetAndEqual()
        {
            try
            {
                GlobalSettings.Unattended.Password = "right";
                GlobalSettings.Unattended.Enable = false;
                // A matching password is refused while unattended access is disabled.
                Assert.False(GlobalSettings.Unattended.ValidatePassword("right"));

                GlobalSettings.Unattended.Enable = true;
                // An empty attempt is refused even when access is enabled.
                Assert.False(GlobalSettings.Unattended.ValidatePassword(""));
                Assert.False(GlobalSettings.Unattended.ValidatePassword("wrong"));
                Assert.True(GlobalSettings.Unattended.ValidatePassword("right"));

                GlobalSettings.Unattended.Password = "";
                // Once the stored password is cleared, the old one no longer matches.
                Assert.False(GlobalSettings.Unattended.ValidatePassword("right"));
            }
            finally
            {
                GlobalSettings.Unattended.Enable = false;
                GlobalSettings.Unattended.Password = "";
            }
        }
    }
}
