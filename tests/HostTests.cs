/*
 * Checks the plug-in's answers to host-level input: paging and play/pause commands, pause and
 * re-show, the spectrum box's click styles and double-click resize, the separate visualisation
 * window and the setup dialog. Mouse input is simulated by raising protected Control handlers
 * through reflection, and drawn styles are told apart by one pixel of the spectrum image. The
 * setup test rewrites the shipped English language file and restores its text in finally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using centrafuse.Plugins;
using Xunit;

namespace Tests
{
    public class HostTests : PluginTest
    {
        private PictureBox Spectrum
        {
            // Takes panel1's first child as the spectrum box; after a double click panel1 has two
            // children, so this depends on the box staying at index 0.
            get { return (PictureBox)plugin.Controls["panel1"].Controls[0]; }
        }

        /// <summary>
        /// The bottom left pixel of the drawn spectrum: lime for style 0, black for the title image.
        /// </summary>
        private Color Drawn()
        {
            Bitmap image = Spectrum.Image as Bitmap;
            // Color.Empty while no bitmap is drawn lets Pump keep waiting instead of throwing.
            return image == null ? Color.Empty : image.GetPixel(0, image.Height - 1);
        }

        [Fact]
        public void PageDownAndUpMoveTheListAPage()
        {
            Start();
            Show();
            // The 23 popular rows give the list something to scroll.
            Pump(() => { Command("SC.POPULAR"); return Rows().Count == 23; });

            Command("SC.PAGEDN");
            Assert.True(List.TopIndex > 0);
            Command("SC.PAGEUP");
            Assert.Equal(0, List.TopIndex);
        }

        [Fact]
        public void PlayPausePausesAndPlaysWhileVisible()
        {
            Start();
            Show();

            // Command returns true when the plug-in handles the call; once hidden it returns false
            // and no second PAUSE line is written.
            Assert.True(Command("Centrafuse.Main.PlayPause"));
            Assert.Equal(1, Count("PAUSE 1"));
            Assert.True(Command("Centrafuse.Main.PlayPause"));
            Assert.Equal(1, Count("PLAY 1"));

            plugin.Visible = false;
            Assert.False(Command("Centrafuse.Main.PlayPause"));
            Assert.Equal(1, Count("PAUSE 1"));
        }

        [Fact]
        public void PauseStopsTheStreamAndShowTunesAgain()
        {
            Start();
            Show();

            // Pause writes STOP; the next Show must tune station 192 from the default config
            // again.
            plugin.CF_pluginPause();
            Assert.Equal(1, Count("STOP 1"));
            plugin.CF_pluginShow();

            Assert.Equal(1, Count("play http://yp.shoutcast.com/sbin/tunein-station.pls?id=192 2"));
        }

        [Fact]
        public void SpectrumClicksStepTheStylesAndDoubleClickSwitchesToFullBounds()
        {
            Start();
            Show();
            Assert.True(Pump(() => Spectrum.Image != null));
            Image title = Spectrum.Image;
            // After half a second the image must be the same object, so the title image is not
            // redrawn until a click changes the style.
            DateTime ticks = DateTime.Now.AddMilliseconds(500);
            Pump(() => DateTime.Now > ticks);
            Assert.Same(title, Spectrum.Image);

            // A left click steps from the title image to style 0; a right click steps back.
            Raise(Spectrum, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Assert.True(Pump(() => Drawn().ToArgb() == Color.Lime.ToArgb()));
            Raise(Spectrum, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            Assert.True(Pump(() => Drawn().ToArgb() == Color.Black.ToArgb()));

            // The voice print (style 14) draws on the box's handle, which only the UI thread may use.
            Control.CheckForIllegalCrossThreadCalls = true;
            // With the cross-thread check on, a draw from another thread throws, so voicePrintIdx
            // moving past 0 shows the voice print drew; finally restores the process-wide flag for
            // later tests.
            try
            {
                Raise(Spectrum, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
                Raise(Spectrum, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
                // The field is private, so it is read by reflection.
                FieldInfo voicePrint = typeof(Shoutcast.Shoutcast).GetField("voicePrintIdx", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.True(Pump(() => (int)voicePrint.GetValue(plugin) > 0));
            }
            finally
            {
                Control.CheckForIllegalCrossThreadCalls = false;
            }

            // A double click grows the plug-in and panel1 to 800x440 at the origin and adds a
            // second control to panel1; the next double click restores 800x400, panel1 at 10,10
            // sized 380x150, and one child.
            Raise(Spectrum, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0));
            Assert.Equal(new Rectangle(0, 0, 800, 440), plugin.Bounds);
            Assert.Equal(new Rectangle(0, 0, 800, 440), plugin.Controls["panel1"].Bounds);
            Assert.Equal(2, plugin.Controls["panel1"].Controls.Count);
            Raise(Spectrum, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0));
            Assert.Equal(new Rectangle(0, 0, 800, 400), plugin.Bounds);
            Assert.Equal(new Rectangle(10, 10, 380, 150), plugin.Controls["panel1"].Bounds);
            Assert.Single(plugin.Controls["panel1"].Controls);
        }

        [Fact]
        public void VizCommandStepsTheSpectrumStyle()
        {
            Start();
            Show();

            Command("SC.VIZ");

            Assert.True(Pump(() => Drawn().ToArgb() == Color.Lime.ToArgb()));
        }

        [Fact]
        public void VisualisationWindowIsShownAndTakesTheHostsVisCalls()
        {
            Start();

            // SC.SHOUTCAST shows a CFVis form; the host's visualisation calls then go to its
            // picVis box until the same command hides it.
            Command("SC.SHOUTCAST");
            CFVis vis = Application.OpenForms.OfType<CFVis>().Single();
            Assert.True(vis.Visible);
            Assert.Equal(vis.picVis.Bounds, plugin.CF_pluginGetVisBounds());
            Assert.Equal(vis.picVis.Handle, plugin.CF_pluginVisPicHandle());
            Image image = new Bitmap(4, 4);
            plugin.CF_pluginSetVisImage(image);
            Assert.Same(image, vis.picVis.Image);
            plugin.CF_pluginResetVis();
            Assert.Null(vis.picVis.Image);

            // Bounds are set to arbitrary values so the click can be seen resetting them to
            // 800x400 at the origin.
            plugin.Bounds = new Rectangle(1, 2, 3, 4);
            Raise(vis.picVis, "OnClick", EventArgs.Empty);
            Assert.Equal(new Rectangle(0, 0, 800, 400), plugin.Bounds);

            Command("SC.SHOUTCAST");
            Assert.False(vis.Visible);
        }

        [Fact]
        public void SetupWritesTheDisplayNameAndLogEvents()
        {
            // The shipped language file that setup rewrites; its text is kept for the finally
            // block.
            string language = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins/Shoutcast/Languages/English.xml");
            string original = File.ReadAllText(language);
            try
            {
                Start();
                // Three steps: click button 1 of the setup form, answer the input it opens with My
                // Radio, then tick checkbox 9, click button 5 and close setup with OK.
                Answer(setup => ((Button)setup.Controls[0].Controls[1]).PerformClick(),
                    Reply(DialogResult.OK, "My Radio"),
                    setup =>
                    {
                        ((CheckBox)setup.Controls[0].Controls[9]).Checked = true;
                        ((Button)setup.Controls[0].Controls[5]).PerformClick();
                        setup.DialogResult = DialogResult.OK;
                    });

                Assert.Equal(DialogResult.OK, plugin.CF_pluginShowSetup());

                Assert.Equal("My Radio", new LanguageReader(language).ReadField("/APPLANG/SHOUTCAST/DISPLAYNAME"));
                Assert.Equal("My Radio", plugin.CF_params.displayName);
                Assert.Equal("True", Config().SelectSingleNode("/APPCONFIG/LOGEVENTS").InnerText);
            }
            finally
            {
                // Restores the language file so later runs start with the original display name.
                File.WriteAllText(language, original);
            }
        }
    }
}
