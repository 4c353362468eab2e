/*
 * Shared base for the test classes: the static constructor points the plug-in's user-data folder
 * at a temporary directory and starts a local directory server behind the default web proxy, and
 * Start builds a fresh plug-in and host for each test. Console output is captured in output and
 * searched by Count; config.xml is re-read from disk by Config. Modal windows are answered by
 * timers queued through Answer before the call that opens them, and Dispose stops timers left
 * waiting, pauses the plug-in and restores the console. Parallel runs are off because environment,
 * console, proxy and folder are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using centrafuse.Plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the plug-in in the stand-in host, as the host program does, with a fresh user data
    /// folder and the stand-in directory behind the proxy setting.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        /// <summary>
        /// One folder per run under the temp path; Start empties it before each test.
        /// </summary>
        protected static readonly string AppData = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid());
        /// <summary>
        /// One last-played entry, ID 1 station 192, and two favourites, ID 1 station 192 and ID 2
        /// station 204; StartKeepsAnExistingConfig expects this exact text back.
        /// </summary>
        protected const string TwoFavorites = "<APPCONFIG><SKIN>Clean</SKIN><APPLANG>English</APPLANG><LOGEVENTS>False</LOGEVENTS>"
            + "<LASTPLAYED ID=\"1\" StationName=\"a\" StationID=\"192\" Artist=\"\" Title=\"\" BitRate=\"128\" MimeType=\"audio/mpeg\" Genre=\"Classic Rock\" />"
            + "<FAVORITE ID=\"1\" StationName=\"Eagle Classic Rock\" StationID=\"192\" Artist=\"\" Title=\"\" BitRate=\"128\" MimeType=\"audio/mpeg\" Genre=\"Classic Rock\" />"
            + "<FAVORITE ID=\"2\" StationName=\"Smooth Jazz Lounge\" StationID=\"204\" Artist=\"\" Title=\"\" BitRate=\"128\" MimeType=\"audio/mpeg\" Genre=\"Jazz\" /></APPCONFIG>";
        protected Shoutcast.Shoutcast plugin;
        protected Host.MainWindow host;
        protected StringWriter output = new StringWriter();
        private TextWriter stdout = Console.Out;
        /// <summary>
        /// Kept static so Dispose can stop timers a test left unanswered, which would otherwise
        /// answer the next test's windows.
        /// </summary>
        private static List<System.Windows.Forms.Timer> answers = new List<System.Windows.Forms.Timer>();

        static PluginTest()
        {
            Environment.SetEnvironmentVariable("HOST_APPDATA", AppData);
            // Port 0 asks the system for a free port, which is read and released so the server can
            // bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            new StationDirectory.Server(port).Start();
            // Every web request goes through the local server as proxy, so the plug-in's directory
            // requests are answered locally.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        /// <summary>
        /// Starts the host with the plug-in; config.xml is the given one, or made from the default.
        /// </summary>
        protected void Start(string config = null)
        {
            // Deleting first means no config exists unless one is given, so the plug-in writes its
            // default.
            if (Directory.Exists(AppData))
                Directory.Delete(AppData, true);
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(AppData, "Plugins/Shoutcast"));
                File.WriteAllText(Shoutcast.Shoutcast.ConfigurationFile, config);
            }
            // Output is redirected before the plug-in is built, so its start-up lines are captured
            // too.
            Console.SetOut(output);
            plugin = new Shoutcast.Shoutcast();
            host = new Host.MainWindow(plugin);
            host.Show();
        }

        protected void Show()
        {
            plugin.CF_pluginShow();
            // The wait's result is ignored; tests that need rows assert them themselves.
            Pump(() => Rows().Count > 0);
        }

        public void Dispose()
        {
            answers.ForEach(timer => timer.Stop());
            answers.Clear();
            // The stream is stopped before the host is disposed.
            plugin.CF_pluginPause();
            host.Dispose();
            Console.SetOut(stdout);
        }

        protected bool Command(string id)
        {
            // Sent as one button release with no parameters.
            return plugin.CF_pluginCMLCommand(id, new string[0], CF_ButtonState.UP, false);
        }

        /// <summary>
        /// Runs the message loop until the condition holds, five seconds at most.
        /// </summary>
        protected static bool Pump(Func<bool> until)
        {
            // Polls every 20 ms, running queued messages first so timers and callbacks run; after
            // five seconds one last check gives the result.
            for (DateTime end = DateTime.Now.AddSeconds(5); DateTime.Now < end; Thread.Sleep(20))
            {
                Application.DoEvents();
                if (until())
                    return true;
            }
            return until();
        }

        /// <summary>
        /// Answers the modal windows as they open, one step a window; each step has its own timer,
        /// since a timer does not tick again while its step waits in a window it opened.
        /// </summary>
        protected static void Answer(params Action<Form>[] steps)
        {
            Answer(null, steps, 0);
        }

        private static void Answer(Form last, Action<Form>[] steps, int step)
        {
            // A Forms timer ticks on the UI thread, during Pump or inside a modal loop.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            answers.Add(timer);
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // Picks the last visible modal form; skipping the one the previous step answered
                // keeps it from being answered twice while it closes.
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && form.Visible);
                if (top == null || top == last)
                    return;
                timer.Stop();
                answers.Remove(timer);
                // The next step's timer starts before this step runs, because the step may open
                // another modal window whose loop holds this handler.
                if (step + 1 < steps.Length)
                    Answer(top, steps, step + 1);
                steps[step](top);
            };
            timer.Start();
        }

        protected static Action<Form> Reply(DialogResult result, string value = null)
        {
            return form =>
            {
                // Find searches nested controls for one named value; indexing the empty result
                // throws if there is none.
                if (value != null)
                    form.Controls.Find("value", true)[0].Text = value;
                // Setting DialogResult on a modal form closes it.
                form.DialogResult = result;
            };
        }

        protected ListBox List
        {
            get { return (ListBox)plugin.Controls["SC.StationList"].Controls[0]; }
        }

        protected List<string> Rows()
        {
            return List.Items.Cast<object>().Select(row => row.ToString()).ToList();
        }

        protected void Tap(int row)
        {
            // Scrolling the row to the top makes its rectangle visible, so a click 2 pixels inside
            // lands on that row.
            List.TopIndex = row;
            Rectangle item = List.GetItemRectangle(row);
            Raise(List, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, item.X + 2, item.Y + 2, 0));
        }

        protected static void Raise(Control control, string method, EventArgs e)
        {
            // OnMouseClick and similar handlers are protected on Control, so they are invoked by
            // reflection to fire the events the plug-in handles.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        protected static XmlDocument Config()
        {
            XmlDocument config = new XmlDocument();
            config.Load(Shoutcast.Shoutcast.ConfigurationFile);
            return config;
        }

        protected static string LastPlayed(string attribute)
        {
            // Throws when the attribute is missing, since Value is read from a null node.
            return Config().SelectSingleNode("/APPCONFIG/LASTPLAYED/@" + attribute).Value;
        }

        protected static void SetLogEvents(bool on)
        {
            new ConfigReader(Shoutcast.Shoutcast.ConfigurationFile).WriteField("/APPCONFIG/LOGEVENTS", on.ToString());
        }

        protected static string Log()
        {
            // An empty string when no log file exists, so tests can assert that nothing was
            // logged.
            return File.Exists(Shoutcast.Shoutcast.LogFile) ? File.ReadAllText(Shoutcast.Shoutcast.LogFile) : "";
        }

        protected int Count(string line)
        {
            // Counts trimmed lines equal to the text, so the carriage return from a console line
            // does not matter.
            return output.ToString().Split('\n').Count(l => l.Trim() == line);
        }
    }
}
