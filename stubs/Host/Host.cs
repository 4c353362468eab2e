// Stand-in for the car-PC front end: a short host program that loads the plug-in from
// plugins/Shoutcast/ under its folder, starts it in its window, and has a button for each call a
// host makes. Its audio engine plays no sound: play fetches the station's playlist and stream and
// reads the station's tags. Each host call it gets is written as one line on standard output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using centrafuse.Plugins;

namespace Host
{
    public class MainWindow : Form, ICFMain
    {
        private CFPlugin plugin;
        private Dictionary<int, CFTagInformation> channels = new Dictionary<int, CFTagInformation>();
        private FlowLayoutPanel buttons = new FlowLayoutPanel();
        private Button playPause;
        private Label status = new Label();
        private Timer statusTimer = new Timer();

        [STAThread]
        static void Main()
        {
            Application.Run(new MainWindow((CFPlugin)Assembly.LoadFrom(CFTools.StartupPath + "/plugins/Shoutcast/Shoutcast.dll").CreateInstance("Shoutcast.Shoutcast")));
        }

        public MainWindow(CFPlugin plugin)
        {
            this.plugin = plugin;
            ClientSize = new Size(800, 520);
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 90;
            status.Dock = DockStyle.Bottom;
            AddButton("Show", delegate { plugin.CF_pluginShow(); });
            AddButton("Pause", delegate { plugin.Visible = false; plugin.CF_pluginPause(); });
            playPause = AddButton("Play/Pause", delegate { plugin.CF_pluginCMLCommand("Centrafuse.Main.PlayPause", new string[0], CF_ButtonState.UP, false); });
            AddButton("Setup", delegate { plugin.CF_pluginShowSetup(); });
            AddButton("Connection lost", delegate { plugin.CF_events.connectionLost(this, EventArgs.Empty); });
            AddButton("Connection back", delegate { plugin.CF_events.connectionEstablished(this, EventArgs.Empty); });
            AddButton("Vis", delegate { Vis(); });
            AddButton("Command", delegate { plugin.CF_pluginCommand("HOST", "param1", "param2"); });
            AddButton("Resume", delegate { plugin.CF_pluginResume(); });
            AddButton("Close", delegate { plugin.CF_pluginClose(); });
            Controls.Add(status);
            Controls.Add(buttons);

            plugin.Visible = false;
            Controls.Add(plugin);
            plugin.CF_pluginInit(this);
            Text = plugin.CF_params.displayName;
            plugin.CF_events.connectionEstablished(this, EventArgs.Empty);

            statusTimer.Interval = 1000;
            statusTimer.Tick += delegate
            {
                status.Text = plugin.CF_pluginCMLData(CF_CMLTextItems.PLUGIN_MAINTITLE) + " | " + plugin.CF_pluginCMLData(CF_CMLTextItems.PLUGIN_MEDIA_STATION)
                    + " | " + plugin.CF_pluginCMLData(CF_CMLTextItems.PLUGIN_MEDIA_DETAIL_SAMPLERATE) + " | " + plugin.CF_pluginData("Centrafuse.MediaSource", "");
            };
            statusTimer.Start();
        }

        private Button AddButton(string text, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
            buttons.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// The host's vis calls; no renderer is rebuilt, so the image is blank.
        /// </summary>
        private void Vis()
        {
            plugin.CF_pluginResetVis();
            Rectangle bounds = plugin.CF_pluginGetVisBounds();
            plugin.CF_pluginSetVisImage(new Bitmap(Math.Max(1, bounds.Width), Math.Max(1, bounds.Height)));
            Console.WriteLine("vis " + bounds + " " + plugin.CF_pluginVisPicHandle());
        }

        public int CF_playAudioStream(string url)
        {
            int channel = channels.Count + 1;
            channels[channel] = new CFTagInformation();
            Console.WriteLine("play " + url + " " + channel);
            try
            {
                string playlist = new WebClient().DownloadString(url);
                using (WebResponse stream = WebRequest.Create(Regex.Match(playlist, @"File1=(\S+)").Groups[1].Value).GetResponse())
                {
                    string title = Regex.Match(new StreamReader(stream.GetResponseStream()).ReadToEnd(), "StreamTitle='(.*)';").Groups[1].Value;
                    int dash = title.IndexOf(" - ");
                    channels[channel].Album = stream.Headers["icy-name"];
                    channels[channel].Genre = stream.Headers["icy-genre"];
                    channels[channel].Artist = dash < 0 ? "" : title.Substring(0, dash);
                    channels[channel].Title = title.Substring(dash + (dash < 0 ? 1 : 3));
                }
                plugin.CF_events.audioStreamDataChange(this, channels[channel]);
            }
            catch (Exception e) { Console.WriteLine("fetch failed " + url + " " + e.Message); }
            return channel;
        }

        public void CF_controlAudioStream(int channel, CF_AudioAction action)
        {
            Console.WriteLine(action + " " + channel);
        }

        public CFTagInformation CF_getTagInformationStream(int channel)
        {
            return channels.ContainsKey(channel) ? channels[channel] : new CFTagInformation();
        }

        public void CF_setPlayPauseButton(bool showPlay, bool rear)
        {
            playPause.Text = showPlay ? "Play" : "Pause";
        }

        public void CF_systemCommand(CF_Actions action)
        {
            Console.WriteLine("system " + action);
        }

        public void CF_updateText(string id, string text)
        {
            Console.WriteLine(id + " " + text);
            if (id == "Centrafuse.Main.Title")
                Text = text;
        }

        public void CF_closePlugin(CFPlugin plugin)
        {
            Console.WriteLine("close");
            Close();
        }

        /// <summary>
        /// MESSAGE_BOX shows the text with OK, MESSAGE_BOX_YESNO answers OK for Yes, and the input
        /// dialogs show a text box seeded with the value.
        /// </summary>
        public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string text, string value, out string resultValue)
        {
            Console.WriteLine("dialog " + dialog + " " + text);
            using (Form form = new Form())
            {
                FlowLayoutPanel panel = new FlowLayoutPanel();
                panel.Dock = DockStyle.Fill;
                Label label = new Label();
                label.Text = text;
                label.AutoSize = true;
                TextBox box = new TextBox();
                box.Name = "value";
                box.Text = value;
                box.Width = 300;
                box.Visible = dialog == CF_Dialogs.INPUT_ALPHA || dialog == CF_Dialogs.KeyBoard;
                Button ok = new Button();
                ok.Text = dialog == CF_Dialogs.MESSAGE_BOX_YESNO ? "Yes" : "OK";
                ok.DialogResult = DialogResult.OK;
                Button cancel = new Button();
                cancel.Text = dialog == CF_Dialogs.MESSAGE_BOX_YESNO ? "No" : "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Visible = dialog != CF_Dialogs.MESSAGE_BOX;
                panel.Controls.AddRange(new Control[] { label, box, ok, cancel });
                form.Controls.Add(panel);
                form.ClientSize = new Size(340, 120);
                DialogResult result = form.ShowDialog(this);
                resultValue = box.Text;
                return result;
            }
        }
    }
}
