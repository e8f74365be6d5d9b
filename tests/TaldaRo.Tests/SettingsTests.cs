// Settings.Bind read against a player's own .cfg (then bound back to the loaded plug-in's file): values out of
// range come back clamped, and the voice-line reset (_Internal/VoiceLinesVersion) runs once, sparing the staffs.
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace TaldaRo.Tests;

public class SettingsTests
{
    // Binds the settings to a file holding this text, runs the check, and binds them back to the plug-in's own file.
    private static void WithFile(string name, string text, System.Action<string> check)
    {
        World.Fresh();
        string path = Path.Combine(World.GameFolder, name, "TaldaRo.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        try
        {
            Settings.Bind(new ConfigFile(path, true));
            check(path);
        }
        finally
        {
            Settings.Bind(Host.Loader.Load(World.GameFolder).Config);
        }
    }

    [Fact]
    public void AValueOutOfRangeInTheFileIsReadClamped()
    {
        WithFile("clamp", "[Fire and Ice]\nGraceSeconds = 99\n",
            _ => Assert.Equal(10f, Settings.ElementGraceSeconds.Value));
    }

    [Fact]
    public void VoiceLineResetRunsOnceAndSparesTheStaffs()
    {
        WithFile("voices", "[Frost Wand]\nVoiceLines = Old wand line\n\n[Ember Staff]\nVoiceLines = Old staff line\n", path =>
        {
            // The wand's line is reset to the default the Frost Staff (unset in this file) shares; the staff's stays.
            Assert.Equal(Settings.FrostStaffVoiceLines.Value, Settings.FrostChargeLines.Value);
            Assert.Equal("Old staff line", Settings.StaffVoiceLines.Value);

            // The player's edit after the reset survives the next start.
            Settings.FrostChargeLines.Value = "My own line";
            Settings.Bind(new ConfigFile(path, true));
            Assert.Equal("My own line", Settings.FrostChargeLines.Value);
        });
    }
}
