/*
 * Checks start-up and the data the plug-in hands the host: config creation or reuse, the skin's
 * controls, reported values, the event log switch and close. Each test builds a fresh plug-in with
 * Start; logging is switched by writing LOGEVENTS to config.xml, and Log reads the log file back.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using centrafuse.Plugins;
using Xunit;

namespace Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void StartCreatesConfigFromDefaultAndLaysOutTheSkin()
        {
            Start();

            // With no config given, the written file equals the default config text exactly.
            Assert.Equal(plugin.CF_pluginDefaultConfig(), File.ReadAllText(Shoutcast.Shoutcast.ConfigurationFile));
            Assert.Equal("Internet Radio", plugin.CF_params.displayName);
            Assert.IsType<PictureBox>(plugin.Controls["panel1"].Controls[0]);
            foreach (string id in new[] { "SC.StationList", "lblSTATION", "lblGENRE", "lblARTIST", "lblSONG", "lblMIMETYPE", "lblBITRATE",
                "SC.SHOUTCAST", "SC.VIZ", "SC.GENRE", "SC.SEARCH", "SC.POPULAR", "SC.FAV", "SC.PAGEUP", "SC.PAGEDN" })
                Assert.NotNull(plugin.Controls[id]);

            // Logging is on before Show, so a real button click must reach the command handler and
            // be logged.
            SetLogEvents(true);
            plugin.CF_pluginShow();
            ((Button)plugin.Controls["SC.GENRE"]).PerformClick();
            Assert.Contains("CF_pluginCMLCommand: SC.GENRE", Log());
        }

        [Fact]
        public void StartKeepsAnExistingConfig()
        {
            Start(TwoFavorites);

            // An existing config is left exactly as written.
            Assert.Equal(TwoFavorites, File.ReadAllText(Shoutcast.Shoutcast.ConfigurationFile));
        }

        [Fact]
        public void HostDataGivesTheSwitchesValues()
        {
            Start();
            Show();
            // Waits for the stream title; the later checks expect several keys to return that same
            // text.
            Pump(() => plugin.CF_pluginData("VISTEXT", "") == "Eagles - Hotel California");

            Assert.Equal("Eagles - Hotel California", plugin.CF_pluginData("VISTEXT", ""));
            Assert.Equal("Eagles - Hotel California", plugin.CF_pluginData("Centrafuse.Main.Title", ""));
            Assert.Equal("Live", plugin.CF_pluginData("Centrafuse.MediaMode", ""));
            Assert.Equal("ShoutCast", plugin.CF_pluginData("Centrafuse.MediaSource", ""));
            Assert.Equal("N/A", plugin.CF_pluginData("Centrafuse.MediaDuration", ""));
            // An unknown key gives an empty string.
            Assert.Equal("", plugin.CF_pluginData("unknown", ""));
            Assert.Equal("Eagles - Hotel California", plugin.CF_pluginCMLData(CF_CMLTextItems.PLUGIN_MAINTITLE));
            Assert.Equal("Eagle Classic Rock", plugin.CF_pluginCMLData(CF_CMLTextItems.PLUGIN_MEDIA_STATION));
            Assert.Equal("128kbps", plugin.CF_pluginCMLData(CF_CMLTextItems.PLUGIN_MEDIA_DETAIL_SAMPLERATE));
            Assert.Equal("Live", plugin.CF_pluginCMLData(CF_CMLTextItems.PLUGIN_MEDIA_DETAIL_BITRATE));
            Assert.Equal("Shoutcast", plugin.CF_pluginCMLData(CF_CMLTextItems.PLUGIN_MEDIA_SERVER));
        }

        [Fact]
        public void EventLogIsWrittenOnlyWhileLogEventsIsTrue()
        {
            Start();
            // With LOGEVENTS False, resume writes no log file.
            plugin.CF_pluginResume();
            Assert.Equal("", Log());

            SetLogEvents(true);
            plugin.CF_pluginResume();
            // Switching back to False stops logging at once, so the later command is not logged.
            SetLogEvents(false);
            plugin.CF_pluginCommand("after", "", "");

            Assert.Contains("CF_pluginResume", Log());
            Assert.DoesNotContain("after", Log());
        }

        [Fact]
        public void SkinCommandAndResumeAreLoggedAndCloseHandsOnToTheHost()
        {
            Start();
            SetLogEvents(true);

            plugin.CF_pluginCommand("skin", "one", "two");
            plugin.CF_pluginResume();
            // Close writes one close line and disposes the host.
            plugin.CF_pluginClose();

            Assert.Contains("CF_pluginCommand: skin one, two", Log());
            Assert.Contains("CF_pluginResume", Log());
            Assert.Equal(1, Count("close"));
            Assert.True(host.IsDisposed);
        }
    }
}
