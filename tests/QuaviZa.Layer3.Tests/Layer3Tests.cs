/*
 * Tests Settings over the program's own licensing object, which is created by reflection. Values
 * are saved to Settings.SettingsPath and loaded back from it. Every test in this class uses that
 * one file, and the constructor creates its folder.
 */
using System;
using System.IO;
using UtilitiesBase;
using Xunit;

namespace QuaviZa.Layer3.Tests
{
    public class Layer3Tests
    {
        public Layer3Tests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Settings.SettingsPath));
        }

        /// <summary>The settings over the program's own licensing, as the kernel builds them.</summary>
        private static Settings NewSettings()
        {
            // Passing true to CreateInstance allows a non-public constructor, so the licensing
            // type can be created without public access.
            var licensing = Activator.CreateInstance(typeof(ILicensing).Assembly.GetType("UtilitiesBase.Licensing"), true);
            return new Settings((ILicensing)licensing);
        }

        [Fact]
        public void SaveThenLoad_KeepsTheThreeTtls()
        {
            var saved = NewSettings();
            saved.SMTtl = 3;
            saved.UPnPTtl = 4;
            saved.VideoTtl = 32;
            saved.SaveSettings();

            var loaded = NewSettings();
            // A new instance still holds the default of 10, which shows that saved values arrive
            // only through LoadSettings.
            Assert.Equal(10, loaded.SMTtl);
            loaded.LoadSettings();

            Assert.Equal(new[] { 3, 4, 32 }, new[] { loaded.SMTtl, loaded.UPnPTtl, loaded.VideoTtl });
            // The file is XML, and the element name is written as SmTtl.
            Assert.Contains("<SmTtl>3</SmTtl>", File.ReadAllText(Settings.SettingsPath));
        }

        [Fact]
        public void WithoutALicence_IsLicensedIsFalse()
        {
            Assert.False(File.Exists(AppConfig.LicenseFile));
            Assert.False(NewSettings().IsLicensed);
        }

        [Fact]
        public void BadValues_AreRefused_AndAMissingFileKeepsTheValues()
        {
            var settings = NewSettings();
            // The setter rejects 0 before anything is stored.
            Assert.Throws<ArgumentOutOfRangeException>(() => settings.VideoTtl = 0);

            // Values read before the bad one stay applied.
            File.WriteAllText(Settings.SettingsPath, "<Settings><SmTtl>7</SmTtl><UPnPTtl>-1</UPnPTtl><VideoTtl>5</VideoTtl></Settings>");
            Assert.Throws<ArgumentOutOfRangeException>(() => settings.LoadSettings());
            // SmTtl 7 was applied before UPnPTtl -1 threw. The remaining values keep their default
            // of 10, because loading stops at the bad value.
            Assert.Equal(new[] { 7, 10, 10 }, new[] { settings.SMTtl, settings.UPnPTtl, settings.VideoTtl });

            File.WriteAllText(Settings.SettingsPath, "<Settings><UPnPTtl>ten</UPnPTtl></Settings>");
            // A value that is not a number throws FormatException, not
            // ArgumentOutOfRangeException.
            Assert.Throws<FormatException>(() => settings.LoadSettings());

            File.Delete(Settings.SettingsPath);
            // With no file, loading neither throws nor resets anything, so the earlier 7 remains.
            settings.LoadSettings();
            Assert.Equal(7, settings.SMTtl);
        }
    }
}
