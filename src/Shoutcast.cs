/*
 * Plays internet radio stations from the SHOUTCAST directory inside the Centrafuse host. It keeps
 * a favourites list in the user's config.xml and draws a BASS spectrum. CF_pluginInit builds the
 * skin, creates the data tables and wires events. The first CF_pluginShow while connected reads
 * favourites and the last played station, tunes that station, and starts a background job that
 * fills the genre lists. One list control and one BindingSource are rebound between four views
 * (favourites, full genres, popular genres and station results), and currentView tells the click
 * handlers which view is showing. Station details pass through three field groups: pick* for a
 * station tried from results, current* for the station playing and saved as last played, and new*
 * for the latest stream tags, which a one-second timer copies into current* and the labels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Threading;
using System.IO;
using System.Web;
using System.Net;
using System.Net.Sockets;
using Un4seen.Bass;
using Un4seen.Bass.Misc;
using CFControlsExtender.Listview;
using centrafuse.Plugins;
using centrafuse.Plugins.CFControls;

namespace Shoutcast
{
    /// <summary>
    /// Derives from the host's CFPlugin base, which supplies MainForm, pluginConfig, pluginLang,
    /// the panel and list arrays and the CF_* calls used throughout.
    /// </summary>
    public class Shoutcast : CFPlugin
    {
        #region variables

        private const int ImageFolderIndex = 0;     // defining icon index for folder
        private const int ImageEmptyIndex = 1;      // defining icon index for leaf (empty node)
        public static string PluginName = "Shoutcast";
        public static string PluginPath = "plugins\\" + PluginName + "\\";
        public static string PluginPathSkins = PluginPath + "Skins\\";
        public static string PluginPathLanguages = PluginPath + "Languages\\";
        public static string PluginPathIcons = PluginPath + "Icons\\";
        /// <summary>
        /// The writable user copy of the configuration, under the application data folder.
        /// CF_pluginInit creates it from the default text when it is missing, and the favourites
        /// and last played station are read from and written back to this file.
        /// </summary>
        public static string ConfigurationFile = CFTools.AppDataPath + "\\Plugins\\" + PluginName + "\\config.xml";
        public static string sourceConfig = CFTools.StartupPath + "\\Plugins\\" + PluginName + "\\config.xml";
        public static string LogFile = CFTools.AppDataPath + "\\Plugins\\" + PluginName + "\\Shoutcast.log";
        /// <summary>
        /// A static initializer, so it is built from SkinReader.currentSkin when the class is first
        /// used; a later skin change does not move where title.png is loaded from.
        /// </summary>
        public static string imgPath = CFTools.StartupPath + "\\" + PluginPathSkins + SkinReader.currentSkin + "\\";
        /// <summary>
        /// True while a stream is meant to be playing. CF_pluginShow, the play/pause command and
        /// connectionEstablished read it to decide whether to tune again or just toggle.
        /// </summary>
        public bool Shoutcast_IsPlaying = false;
        private string xmlPath = "";
        private DataTable StationTable;
        private DataTable FavoriteTable;
        private DataTable GenreTable;
        private DataTable PopularTable;
        /// <summary>
        /// Stays false until the host raises connectionEstablished; every path that tunes or
        /// downloads checks it first.
        /// </summary>
        private bool isConnected = false;
        private bool isVisible = false;
        /// <summary>
        /// Set after the first full show, so that branch's one-time work and RunWorkerAsync run
        /// once; it also decides whether LoadFavorites preselects the last played row.
        /// </summary>
        private bool isLoaded = false;
        /// <summary>
        /// Handle returned by CF_playAudioStream for the current stream. It is used to stop, pause,
        /// read tags and draw the spectrum, and it is 0 until the first tune.
        /// </summary>
        private int currentChannel = 0;
        /// <summary>
        /// True while the panel is enlarged to the skin's fullbounds and the title label is added
        /// below the spectrum.
        /// </summary>
        private bool isBig = false;
        private PictureBox pictureBoxSpectrum = new PictureBox();
        private PictureBox pbLabel = new PictureBox();
        private Visuals _vis = new Visuals();
        CFPanel vizPanel = new CFPanel();
        private bool showviz = false;
        /// <summary>
        /// Chooses which job bw1_DoWork performs; cleared after the favourites job.
        /// </summary>
        bool firstrun = true;
        private int ypos = 0;
        private int ycnt = 0;
        /// <summary>
        /// Staging fields filled from stream tags by updateStationInfo; displayTimer_Tick copies
        /// them into the current* fields.
        /// </summary>
        string newStationName = "";
        string newTitle = "";
        string newArtist = "";
        string newGenre = "";
        /// <summary>
        /// Station clicked in the results view: played by PlayPickStation but saved only when
        /// AddFavorite turns it into a favourite.
        /// </summary>
        string pickStationName = "";
        string pickStationID = "";
        string pickArtist = "";
        string pickBitRate = "";
        string pickGenre = "";
        string pickMimeType = "";
        string pickTitle = "";
        /// <summary>
        /// Station now playing, shown on the labels and written to LASTPLAYED by setLastStation.
        /// </summary>
        string currentStationName = "";
        string currentStationID = "";
        string currentArtist = "";
        string currentBitRate = "";
        string currentGenre = "";
        string currentMimeType = "";
        string currentTitle = "";
        /// <summary>
        /// Interval is never set, so it keeps the System.Timers.Timer default of 100 ms; each
        /// elapsed tick redraws the spectrum.
        /// </summary>
        System.Timers.Timer viztime = new System.Timers.Timer();
        CFVis myViz = null;
        /// <summary>
        /// Which data the shared list shows: 0 favourites, 1 full genre list, 2 popular genres, 3
        /// station results. FAV_Click and StationList_LinkedItemClick branch on it.
        /// </summary>
        private int currentView = 0;
        /// <summary>
        /// "artist - title" text given to the host's data queries; refreshed by displayTimer_Tick
        /// when the title changes.
        /// </summary>
        private string MainTitleText = "";
        /// <summary>
        /// ID attribute of the favourite last played. DeleteFavorite removes by it, LoadFavorites
        /// preselects by it, and setLastStation stores it.
        /// </summary>
        private string itemid = "";
        /// <summary>
        /// Placeholder that CF_localskinsetup replaces with the skin's list control.
        /// </summary>
        CFAdvancedList StationList = new CFAdvancedList();
        DataSet StationDataSet = new DataSet();
        DataSet FavoriteDataSet = new DataSet();
        DataSet PopularDataSet = new DataSet();
        DataSet GenreDataSet = new DataSet();
        /// <summary>
        /// Scratch rows reused by the loading loops; each holds only the last row added.
        /// </summary>
        DataRow StationRow = null;
        DataRow FavoriteRow = null;
        DataRow GenreRow = null;
        DataRow PopularRow = null;

        /// <summary>
        /// Shared by every view; its CurrencyManager list turns a clicked item index into a row of
        /// whichever table is bound at the time.
        /// </summary>
        BindingSource StationBindingSource = new BindingSource();

        /// <summary>
        /// UI-thread timer polled once a second (interval set in CF_localskinsetup) to refresh the
        /// station labels.
        /// </summary>
        System.Windows.Forms.Timer displayTimer = new System.Windows.Forms.Timer();
        System.ComponentModel.BackgroundWorker bw1 = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Spectrum style 0–16, wrapping on click. It starts at 16, so the static title image shows
        /// first.
        /// </summary>
        int specIdx = 16;
        /// <summary>
        /// Column that the 3D voice print draws next; it wraps at the spectrum box width.
        /// </summary>
        int voicePrintIdx = 0;
        #endregion

        #region events

        /// <summary>
        /// The SynchronizingObject set in CF_localskinsetup raises this on the UI thread, so
        /// DrawSpectrum may touch controls directly.
        /// </summary>
        private void viztime_Elapsed(object sender,
            System.Timers.ElapsedEventArgs e)
        {
            DrawSpectrum();
        }

        /// <summary>
        /// Clicking the host's vis picture re-enters the plugin's "Shoutcast" skin section.
        /// </summary>
        private void myViz_Click(object sender, EventArgs e)
        {
            CF3_initSection("Shoutcast");
        }

        /// <summary>
        /// bw1_DoWork runs twice with different jobs: the first run, called directly from
        /// CF_pluginShow before tuning, loads favourites and the last played station; the later
        /// run, on the worker, fills the popular and full genre lists instead.
        /// </summary>
        private void bw1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if (firstrun)
            {
                LoadFavorites();
                firstrun = false;
            }
            else 
            { 
                // The popular list is fixed in code. LoadGenre downloads the full list and, when
                // not connected, only shows a message.
                LoadPopular();
                LoadGenre();
            }
        }

        #endregion

        /// <summary>
        /// Called first by the host after it creates the plugin
        /// </summary>
        /// <param name="mForm">the host</param>
        public override void CF_pluginInit(ICFMain mForm)
        {
            try
            {
                MainForm = mForm;

                // The user configuration is created from the default on the first start.
                if (!File.Exists(ConfigurationFile))
                {
                    Directory.CreateDirectory(CFTools.AppDataPath + "\\Plugins\\" + PluginName);
                    File.WriteAllText(ConfigurationFile, CF_pluginDefaultConfig());
                }
                // The reader is built only after the file is sure to exist. The language and skin
                // paths come from its fields: with the default config, APPLANG English gives
                // Languages\English.xml and SKIN Clean gives Skins\Clean\skin.xml under the plugin
                // folder.
                pluginConfig = new ConfigReader(ConfigurationFile);
                pluginLang = new LanguageReader(CFTools.StartupPath + "\\" + PluginPathLanguages + pluginConfig.ReadField("/APPCONFIG/APPLANG") + ".xml");
                pluginSkinReader = new SkinReader(CFTools.StartupPath + "\\" + PluginPathSkins + pluginConfig.ReadField("/APPCONFIG/SKIN") + "\\skin.xml");

                // Runs after the skin reader exists and before the subscriptions below. It swaps
                // StationList for the skin's list control, so the LinkedItemClick handler is
                // attached to the list the user actually sees.
                CF_localskinsetup();
                // myViz must exist before its Click subscription further down.
                myViz = new CFVis();

                // Stream tag changes feed the new* fields; connection loss and restore drive
                // isConnected and the label timer.
                CF_events.audioStreamDataChange += new EventHandler<CFTagInformation>(CF_events_audioStreamDataChange);
                CF_events.connectionLost += new EventHandler(CF_events_connectionLost);
                CF_events.connectionEstablished += new EventHandler(CF_events_connectionEstablished);
                this.CF_Event_powerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(Shoutcast_CF_Event_powerModeChanged);
                this.KeyDown += new KeyEventHandler(Shoutcast_KeyDown);
                this.VisibleChanged += new EventHandler(Shoutcast_VisibleChanged);
                // The worker runs bw1_DoWork; CF_pluginShow also calls that method directly once.
                bw1.DoWork += new System.ComponentModel.DoWorkEventHandler(bw1_DoWork);
                viztime.Elapsed += new System.Timers.ElapsedEventHandler(viztime_Elapsed);
                pictureBoxSpectrum.MouseClick += new MouseEventHandler(pictureBoxSpectrum_MouseClick);
                pictureBoxSpectrum.MouseDoubleClick += new MouseEventHandler(pictureBoxSpectrum_MouseDoubleClick);
                StationList.LinkedItemClick += new EventHandler<LinkedItemArgs>(StationList_LinkedItemClick);
                myViz.Click += new EventHandler(myViz_Click);

                // Sets the host display name from the language file just loaded.
                LoadSettings();
                WriteLog("CF_pluginInit");
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }

        /// <summary>
		/// Initialize the plugin
		/// </summary>
        public override void CF_localskinsetup()
		{
            try
			{
                // The section is set up before the panel and list lookups below, which read
                // panelArray and advancedlistArray by skin name.
                CF3_initSection("Shoutcast");
                vizPanel = this.panelArray[CF_getPanelID("panel1")];

                // The label is configured here but added to the panel only when a double-click
                // enlarges it.
                pbLabel.Dock = DockStyle.Bottom;
                pbLabel.Height = 40;
                pbLabel.BackColor = Color.Transparent;
                pbLabel.Image = null;
                pbLabel.Enabled = false;
                vizPanel.BackColor = System.Drawing.Color.Black;

                pictureBoxSpectrum.BackColor = System.Drawing.Color.Black;
                pictureBoxSpectrum.Dock = DockStyle.Fill;
                // DrawSpectrum's style 16 loads the same title.png into Image when the box is
                // empty.
                pictureBoxSpectrum.InitialImage = CFTools.ImageFromFile(imgPath + "title.png");
                pictureBoxSpectrum.Enabled = true;
                pictureBoxSpectrum.Visible = true;
                vizPanel.Controls.Add(pictureBoxSpectrum);

                StationList = this.advancedlistArray[CF_getAdvancedListID("SC.StationList")];
                StationList.Enabled = true;
                StationList.Visible = true;

                // Column names match the keys written by ProcessStations and read by
                // StationList_LinkedItemClick. Only Favorites adds an ID column, and the view 0
                // click handler reads "ID", so that view must be bound to favourites.
                StationTable = new DataTable();
                StationTable.Columns.Add("StationName");
                StationTable.Columns.Add("StationID");
                StationTable.Columns.Add("Artist");
                StationTable.Columns.Add("Title");
                StationTable.Columns.Add("BitRate");
                StationTable.Columns.Add("MimeType");
                StationTable.Columns.Add("Genre");
                // The TableName doubles as the DataMember each view binds with.
                StationTable.TableName = "Stations";
                StationDataSet.Tables.Add(StationTable);

                FavoriteTable = new DataTable();
                FavoriteTable.Columns.Add("ID");
                FavoriteTable.Columns.Add("StationName");
                FavoriteTable.Columns.Add("StationID");
                FavoriteTable.Columns.Add("Artist");
                FavoriteTable.Columns.Add("Title");
                FavoriteTable.Columns.Add("BitRate");
                FavoriteTable.Columns.Add("MimeType");
                FavoriteTable.Columns.Add("Genre");
                FavoriteTable.TableName = "Favorites";
                FavoriteDataSet.Tables.Add(FavoriteTable);

                // Genre and Popular share the single GenreName column, so one GenreList.xml
                // template shows both and the click handler reads GenreName for views 1 and 2
                // alike.
                GenreTable = new DataTable();
                GenreTable.Columns.Add("GenreName");
                GenreTable.TableName = "Genre";
                GenreDataSet.Tables.Add(GenreTable);

                PopularTable = new DataTable();
                PopularTable.Columns.Add("GenreName");
                PopularTable.TableName = "Popular";
                PopularDataSet.Tables.Add(PopularTable);

                // One-second polling of stream tags for the labels.
                displayTimer.Interval = 1000;
                displayTimer.Tick += new EventHandler(displayTimer_Tick);
                // The spectrum timer raises its ticks on the UI thread, where the spectrum box is
                // drawn.
                viztime.SynchronizingObject = this;

                WriteLog("CF_localskinsetup");
            }
			catch (Exception e) { CFTools.writeError(e.Message); }
        }


        /// <summary>
        /// Provides default plugin user configuration (config.xml)
        /// </summary>
        /// <returns>user configuration XML file contents</returns>
        public override string CF_pluginDefaultConfig()
        {
            // The defaults are the Clean skin, English, logging off, and one LASTPLAYED plus one
            // FAVORITE with the same ID 1. A first show therefore has a station to tune and a
            // favourite to preselect. LoadFavorites and setLastStation need the LASTPLAYED element
            // with all eight attributes.
            StringBuilder data = new StringBuilder();

            data.Append("<APPCONFIG>" + "\r\n");
            data.Append("    <SKIN>Clean</SKIN>" + "\r\n");
            data.Append("    <APPLANG>English</APPLANG>" + "\r\n");
            data.Append("    <LOGEVENTS>False</LOGEVENTS>" + "\r\n");
            data.Append("    <LASTPLAYED ID=\"1\" StationName=\"181.fm - The Eagle (Your Home For REAL Classic Rock!) - [SHOUTcast.com]\" StationID=\"192\" Artist=\"Eagles\" Title=\"Eagles - Hotel California\" BitRate=\"128\" MimeType=\"audio/mpeg\" Genre=\"Classic Rock\" />" + "\r\n");
            data.Append("    <FAVORITE ID=\"1\" StationName=\"181.fm - The Eagle (Your Home For REAL Classic Rock!) - [SHOUTcast.com]\" StationID=\"192\" Artist=\"Eagles\" Title=\"Eagles - Hotel California\" BitRate=\"128\" MimeType=\"audio/mpeg\" Genre=\"Classic Rock\" />" + "\r\n");
            data.Append("</APPCONFIG>");

            return data.ToString();
        }

        /// <summary>
        /// Called when plugin is closing
        /// </summary>
        public override void CF_pluginClose()
        {
            try {
                base.CF_pluginClose();
            } catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }

        /// <summary>
        /// Called when plugin is shown
        /// </summary>
        public override void CF_pluginShow()
        {
            try
            {
                base.CF_pluginShow();

                try
                {
                    // Nothing is tuned until the host has raised connectionEstablished; before
                    // that a message is shown instead.
                    if (isConnected)
                    {
                        if (!isLoaded)
                        {
                            // Sends the host's CMD_DISABLE_RADIO command before this plugin's
                            // stream starts.
                            base.CF_systemCommand(CF_Actions.CMD_DISABLE_RADIO);

                            Shoutcast_IsPlaying = true;
                            isVisible = true;

                            // The worker's first job reads favourites and the last played station
                            // before the first show tunes it; its second run, on the worker, fills
                            // the genre lists.
                            bw1_DoWork(bw1, null);
                            // Tunes the currentStationID that the favourites job just read from
                            // LASTPLAYED.
                            PlayCurrentStation();
                            displayTimer.Start();

                            // Runs the second job (popular and full genres) off the UI thread,
                            // since firstrun is now false. isLoaded keeps this branch from running
                            // again, because RunWorkerAsync throws while the worker is still busy.
                            bw1.RunWorkerAsync();
                            // isLoaded also gates the selection of the last played favourite in
                            // LoadFavorites, so it is set only after the favourites are loaded.
                            isLoaded = true;

                            // The spectrum timer is started here, on the first show.
                            viztime.Enabled = true;
                            viztime.Start();
                        }
                        else
                        {
                            // After CF_pluginPause cleared the playing flag, showing again retunes
                            // the current station and restarts label polling. Otherwise it only
                            // marks the plugin visible.
                            if (!Shoutcast_IsPlaying)
                            {
                                isVisible = true;
                                Shoutcast_IsPlaying = true;
                                PlayCurrentStation();
                                displayTimer.Start();
                            }
                            else
                            {
                                isVisible = true;
                            }
                        }
                    }
                    else
                    {
                        this.CF_systemDisplayDialog(CF_Dialogs.MESSAGE_BOX, "No internet connection1");
                    }
                }
                catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }


        /// <summary>
        /// Opens the plugin setup dialog
        /// </summary>
        /// <returns></returns>
        public override System.Windows.Forms.DialogResult CF_pluginShowSetup()
        {
            WriteLog("CF_pluginShowSetup");
            // Cancel is returned if constructing or showing the dialog throws.
            DialogResult setupResult = DialogResult.Cancel;
            try
            {
                Setup setupDialog = new Setup(MainForm, pluginConfig, pluginLang);
                setupResult = setupDialog.ShowDialog();
                // Only OK reloads the display name. The Setup dialog receives the same config and
                // language readers this plugin uses.
                if (setupResult == DialogResult.OK)
                {
                    LoadSettings();
                }
                setupDialog.Close();
                setupDialog = null;
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
            return setupResult;
        }

        /// <summary>
        /// Called when the plugin is paused
        /// </summary>
        public override void CF_pluginPause()
        {
            // Clearing the flag makes the next CF_pluginShow retune rather than just mark visible.
            // The stream, label polling and spectrum timer all stop.
            Shoutcast_IsPlaying = false;
            displayTimer.Stop();
            base.CF_controlAudioStream(currentChannel, CF_AudioAction.STOP);

            viztime.Stop();

            WriteLog("CF_pluginPause");
        }

        /// <summary>
        /// Called when the plugin resumes
        /// </summary>
        public override void CF_pluginResume()
        {
            WriteLog("CF_pluginResume");
        }

        /// <summary>
        /// Called when a skin command (&lt;command&gt;) is executed with the "param" and "param2" parameters 
        /// (ex. Plugin("Shoutcast","command","param","param2")).
        /// Allows you to call plugin specific functions from the skin.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="param1"></param>
        /// <param name="param2"></param>
        public override void CF_pluginCommand(string command, string param1, string param2)
        {
            // Skin commands are only logged; none changes state.
            WriteLog("CF_pluginCommand: " + command + " " + param1 + ", " + param2);
        }

        /// <summary>
        /// Gets plugin-specific information
        /// </summary>
        /// <param name="command">Information to retrieve</param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override string CF_pluginData(string command, string param)
        {
            //  Called when Plugin data is requested by the skin (eg. <PluginData(Shoutcast,getNextStation)>)

            WriteLog("CF_pluginData: " + command + " " + param);

            // Unmatched commands return this empty string.
            string pData = "";

            // VISTEXT is matched without regard to case, while the switch keys below need an exact
            // match; for example "vistext" returns MainTitleText but "centrafuse.main.title"
            // returns "".
            if (command.ToUpper() == "VISTEXT")
                pData = MainTitleText;

            switch (command)
            {
                case "Centrafuse.Main.Title":
                    pData = MainTitleText; break;

                case "Centrafuse.MediaMode":
                    pData = "Live"; break;

                case "Centrafuse.MediaSource":
                    pData = "ShoutCast"; break;

                case "Centrafuse.MediaDuration":
                    pData = "N/A"; break;

                case "Centrafuse.MediaArtist":
                    pData = MainTitleText; break;

                case "Centrafuse.MediaTitle":
                    pData = MainTitleText; break;

                case "Centrafuse.MediaAlbum":
                    pData = MainTitleText; break;

                case "Centrafuse.MediaStation":
                    pData = MainTitleText; break;
            }

            return pData;
        }

        /// <summary>
        /// Called by the &lt;PluginCMLText&gt; tag to display text on buttons and labels
        /// </summary>
        /// <param name="textitem"></param>
        /// <returns></returns>
        public override string CF_pluginCMLData(CF_CMLTextItems textitem)
        {
            // Built before the switch. Artist "A" and title "B" give "A - B", which the main
            // title, title and default items return.
            string pdata = currentArtist + " - " + currentTitle;

            try
            {
                switch (textitem)
                {
                    case CF_CMLTextItems.PLUGIN_MAINTITLE:
                        return pdata;
                    case CF_CMLTextItems.PLUGIN_MEDIA_STATION:
                        return currentStationName;
                    case CF_CMLTextItems.PLUGIN_MEDIA_ARTIST:
                        return currentArtist;
                    case CF_CMLTextItems.PLUGIN_MEDIA_DETAIL_BITRATE:
                        return "Live";
                    case CF_CMLTextItems.PLUGIN_MEDIA_DETAIL_DRUID:
                        return "";
                    case CF_CMLTextItems.PLUGIN_MEDIA_DETAIL_FILETYPE:
                        return "Live";
                    case CF_CMLTextItems.PLUGIN_MEDIA_DETAIL_SAMPLERATE:
                        // The sample-rate item shows the station's bit rate, for example BitRate
                        // 128 gives "128kbps".
                        return currentBitRate + "kbps";
                    case CF_CMLTextItems.PLUGIN_MEDIA_SERVER:
                        return "Shoutcast";
                    case CF_CMLTextItems.PLUGIN_MEDIA_ALBUM:
                        return currentStationName;
                    case CF_CMLTextItems.PLUGIN_MEDIA_TITLE:
                        return pdata;
                    default:
                        return pdata;
                }
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
            // Reached only if the switch throws; the precomputed text is returned then.
            return pdata;
        }

        /// <summary>
        /// Called when a button is clicked with a command (&lt;command&gt;)
        /// </summary>
        /// <param name="id"></param>
        /// <param name="strparams"></param>
        /// <param name="state"></param>
        /// <param name="rear"></param>
        /// <returns></returns>
        public override bool CF_pluginCMLCommand(string id, string[] strparams, CF_ButtonState state, bool rear)
        {
            try
            {
                // Only the button release acts; down events fall through to false.
                if (state == CF_ButtonState.UP)
                {
                    WriteLog("CF_pluginCMLCommand: " + id);

                    // Ids are upper-cased, so the skin's spelling case does not matter.
                    switch (id.ToUpper())
                    {
                        case "SC.SHOUTCAST":
                            SHOUTCAST_Click();
                            return true;
                        case "SC.VIZ":
                            VIZ_Click();
                            return true;
                        case "SC.GENRE":
                            GENRE_Click();
                            return true;
                        case "SC.SEARCH":
                            SEARCH_Click();
                            return true;
                        case "SC.POPULAR":
                            POPULAR_Click();
                            return true;
                        case "SC.FAV":
                            FAV_Click();
                            return true;
                        case "SC.PAGEUP":
                            Pageup_Click();
                            return true;
                        case "SC.PAGEDN":
                            Pagedn_Click();
                            return true;
                        case "CENTRAFUSE.MAIN.PLAYPAUSE":
                            // Play/pause is taken only while the plugin is visible; otherwise
                            // false leaves the command unhandled by this plugin.
                            if (isVisible)
                            {
                                if (Shoutcast_IsPlaying) {
                                    // Pauses the same channel handle that PlayCurrentStation
                                    // stored, then flips the playing flag so the next press
                                    // resumes.
                                    base.CF_controlAudioStream(currentChannel, CF_AudioAction.PAUSE);
                                    base.CF_setPlayPauseButton(true, false);
                                    Shoutcast_IsPlaying = false;
                                } else {
                                    base.CF_controlAudioStream(currentChannel, CF_AudioAction.PLAY);
                                    base.CF_setPlayPauseButton(false, false);
                                    Shoutcast_IsPlaying = true;
                                }                             
                                return true;
                            }
                            return false;
                    }
                }
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
            return false;
        }

        #region user functions

        private void LoadSettings()
		{
			try
			{
                // The display name comes from the language file, so re-running this after setup
                // picks up a changed language.
                CF_params.displayName = pluginLang.ReadField("/APPLANG/SHOUTCAST/DISPLAYNAME");
                CFTools.writeLog("SHOUTCAST", "New display name = " + CF_params.displayName);
			}
			catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
		}

        public void WriteLog(string msg)
		{
			try
			{
                // LOGEVENTS is read and parsed on every call, so editing it takes effect without a
                // restart. A value other than True or False (any case) makes Boolean.Parse throw,
                // and the error goes to the host's error log instead.
                if (Boolean.Parse(pluginConfig.ReadField("/APPCONFIG/LOGEVENTS")))
                    CFTools.writeModuleLog(msg, LogFile);
			}
			catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
		}
        #endregion

        void updateStationInfo(CFTagInformation taginfo)
        {
            try
            {
                // Only stages the tags; the stream's Album tag is used as the station name.
                // displayTimer_Tick decides when these reach current* and the labels.
                newStationName = taginfo.Album;
                newArtist = taginfo.Artist;
                newTitle = taginfo.Title;
                newGenre = taginfo.Genre;
            }
            catch (Exception e) { MessageBox.Show(e.Message,e.StackTrace); }
        }

        public override IntPtr CF_pluginVisPicHandle()
        {
            //  Called when Centrafuse needs to access your Vis Bitmap (requires <visual> tag in skin)

            try
            {
                // Gives the host the window handle of myViz's picture box, or zero before myViz
                // exists or on error.
                if (myViz != null)
                    return myViz.picVis.Handle;
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }

            return IntPtr.Zero;
        }

        public override void CF_pluginResetVis()
        {
            //  Called when centrafuse needs the vis reset

            try
            {
                // Passes the reset request to myViz when it exists.
                if (myViz != null)
                    myViz.ResetVis();
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }

        public override void CF_pluginSetVisImage(Image visimage)
        {
            //  Called from Centrafuse to update the vis image (really for desktop Celsius)

            try
            {
                if (myViz != null)
                {
                    // The host's image is stretched to the picture box and repainted.
                    myViz.picVis.Image = visimage;
                    myViz.picVis.SizeMode = PictureBoxSizeMode.StretchImage;
                    myViz.picVis.Invalidate();
                }
            }
            catch (Exception e) { CFTools.writeError("SatRadio:" + e.Message, e.StackTrace); }
        }

        public override Rectangle CF_pluginGetVisBounds()
        {
            //  Called from Centrafuse to get the vis bounds

            try
            {
                if (myViz != null)
                    return myViz.picVis.Bounds;
            }
            catch (Exception e) { CFTools.writeError("SatRadio:" + e.Message, e.StackTrace); }

            // An empty rectangle is returned when there is no vis or reading the bounds fails.
            return new Rectangle(0, 0, 0, 0);
        }

        private void SHOUTCAST_Click()
        {
            // Toggles the host vis picture; when showing, it is brought to the front and
            // repainted.
            if (showviz)
            {
                showviz = false;
                myViz.Visible = false;
            }
            else
            {
                showviz = true;
                myViz.Visible = true;
                myViz.picVis.Visible = true;
                myViz.picVis.BringToFront();
                myViz.picVis.Invalidate();
            }
        }

        private void VIZ_Click()
        {
            // Behaves like a left click on the spectrum: next style, wrapping from 16 to 0.
            pictureBoxSpectrum_MouseClick(this, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        }

        private void Pageup_Click()
        {
             // Scrolls whichever data set is bound at the time.
             StationList.PageUp();
        }

        private void Pagedn_Click()
        {
            StationList.PageDown();
        }

        private void GENRE_Click()
        {
            // Rebinds the shared list to the full genre table with the genre template. Its rows
            // come from LoadGenre on the background worker.
            StationList.TemplateFile = xmlPath + "GenreList.xml";
            StationBindingSource.DataSource = GenreDataSet;
            StationBindingSource.DataMember = GenreDataSet.Tables["Genre"].TableName;
            StationList.DataBinding = StationBindingSource;
            StationList.Refresh();
            currentView = 1;
        }

        private void SEARCH_Click()
        {
            try
            {
                string param2;
                string param3;
                object data;
                // The alpha input dialog returns the typed text in param2; only OK starts a
                // search.
                if (this.CF_systemDisplayDialog(CF_Dialogs.INPUT_ALPHA, "Enter genre or other search term", "", null, out param2, out param3, out data, null, true, true, true, true, false, false, 1) == DialogResult.OK)
                    {
                        string search;
                        // Empty input falls back to "Pop".
                        if (!string.IsNullOrEmpty(param2)) search = param2; else search = "Pop";
                        // Any ptype other than 1 builds a "?search=" query; view 3 then treats
                        // clicks as station picks.
                        ProcessStations(2,search);
                        currentView = 3;
                    }
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
           
        }

        private void POPULAR_Click()
        {
            // Same binding as the genre view but with the fixed popular list, marked as view 2.
            StationList.TemplateFile = xmlPath + "GenreList.xml";
            StationBindingSource.DataSource = PopularDataSet;
            StationBindingSource.DataMember = PopularDataSet.Tables["Popular"].TableName;
            StationList.DataBinding = StationBindingSource;
            StationList.Refresh();
            currentView = 2;
        }

        private void FAV_Click()
        {
            // One button whose meaning depends on the view: delete in favourites, return to
            // favourites from either genre list, add the picked station from results.
            switch (currentView)
            {
                case 0:
                    // With nothing selected nothing is deleted. DeleteFavorite removes the
                    // favourite whose ID is itemid, the last one tuned, not necessarily the
                    // highlighted row.
                    if (StationList.SelectedItems.Count>0)
                        DeleteFavorite();
                    break;

                case 1:
                    // LoadFavorites also reloads current* from LASTPLAYED, dropping any station
                    // picked but not added.
                    LoadFavorites();
                    currentView = 0;
                    break;

                case 2:
                    LoadFavorites();
                    currentView = 0;
                    break;

                case 3:
                    AddFavorite();
                    break;

            }
        }

#region Centrafuse Events

        private void CF_events_audioStreamDataChange(object sender, CFTagInformation e)
        {
            updateStationInfo(e);
        }

        private void Shoutcast_CF_Event_powerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
		{
		}

        private void Shoutcast_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				// Every key press is marked handled, so none reaches other handlers; the left and
				// right branches do nothing.
				e.Handled = true;

				if (e.KeyCode == Keys.Left)
				{
				}
				else if (e.KeyCode == Keys.Right)
				{
				}
			}
			catch (Exception err) { CFTools.writeError(err.Message, err.StackTrace); }
        }
#endregion

        public void ProcessStations(int ptype, string Data)
        {
            try
            {
                // Offline, the list keeps its previous binding and a message is shown.
                if (isConnected)
                {
                    // The station template must be set before rebinding, since the list was
                    // possibly showing the genre template.
                    StationList.TemplateFile = xmlPath + "StationList.xml";
                    // DataSet.Clear removes all rows, so old results never mix with the new ones.
                    StationDataSet.Clear();
                    string source="";
                    // ptype 1 queries by genre; any other value by search term.
                    if (ptype == 1)
                        source = "?genre=";
                    else
                        source = "?search=";

                    // The term is URL-encoded: genre "Classic Rock" gives
                    // newxml.phtml?genre=Classic+Rock.
                    string url = "http://yp.shoutcast.com/sbin/newxml.phtml" + source + HttpUtility.UrlEncode(Data);
                    WebRequest myWebRequest = WebRequest.Create(url);
                    WebResponse myWebResponse = myWebRequest.GetResponse();
                    Stream ReceiveStream = myWebResponse.GetResponseStream();

                    XmlDocument xDoc = new XmlDocument();
                    // With no resolver, external DTDs or entities named in the response are not
                    // fetched.
                    xDoc.XmlResolver = null;
                    xDoc.Load(ReceiveStream);
                    // The response is closed only after Load has read the whole stream.
                    myWebResponse.Close();
                    XmlNode xStations = xDoc.DocumentElement;

                    XmlNodeList StationsList = xStations.ChildNodes;
                    if (StationsList.Count > 0 )
                    {
                        // Starts at index 1, so the root's first child is never read as a station;
                        // with five children, indexes 1 to 4 become rows.
                        for (int Count = 1; Count < StationsList.Count; Count++)
                        {
                            // Each child read needs id, name, mt, br, ct and genre attributes. If
                            // one is absent the exception is logged by the catch and the list is
                            // not rebound.
                            if (StationsList.Item(Count).Attributes["id"].Value != null)
                            {
                                // Artist is never filled here, so that column stays DBNull; the
                                // results click handler turns it into "UNK".
                                StationRow = StationDataSet.Tables["Stations"].NewRow();
                                StationRow["StationID"] = StationsList.Item(Count).Attributes["id"].Value;
                                StationRow["StationName"] = StationsList.Item(Count).Attributes["name"].Value;
                                StationRow["MimeType"] = StationsList.Item(Count).Attributes["mt"].Value;
                                StationRow["BitRate"] = StationsList.Item(Count).Attributes["br"].Value;
                                StationRow["Title"] = StationsList.Item(Count).Attributes["ct"].Value;
                                StationRow["Genre"] = StationsList.Item(Count).Attributes["genre"].Value;
                                StationDataSet.Tables["Stations"].Rows.Add(StationRow);
                            }
                         }
                     }
                    // Rebinding points the shared BindingSource at the results, so clicked indexes
                    // now resolve to station rows.
                    StationBindingSource.DataSource = StationDataSet;
                    StationBindingSource.DataMember = StationDataSet.Tables["Stations"].TableName;
                    StationList.DataBinding = StationBindingSource;
                    StationList.Refresh();
                }
                else
                { 
                    this.CF_systemDisplayDialog(CF_Dialogs.MESSAGE_BOX, "No internet connection2"); 
                }
            }
             catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }
 
        private void setLastStation()
        {
            try
            {
                // The file is reloaded from disk so edits made by favourites code are kept. The
                // first LASTPLAYED element is rewritten with itemid and current*, so the next
                // start resumes this station.
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(ConfigurationFile);

                XmlNodeList LastPlayed = xDoc.GetElementsByTagName("LASTPLAYED");
                LastPlayed[0].Attributes["ID"].Value = itemid;
                LastPlayed[0].Attributes["StationName"].Value = currentStationName;
                LastPlayed[0].Attributes["StationID"].Value = currentStationID;
                LastPlayed[0].Attributes["Artist"].Value = currentArtist;
                LastPlayed[0].Attributes["Title"].Value = currentTitle;
                LastPlayed[0].Attributes["BitRate"].Value = currentBitRate;
                LastPlayed[0].Attributes["MimeType"].Value = currentMimeType;
                LastPlayed[0].Attributes["Genre"].Value = currentGenre;
                xDoc.Save(ConfigurationFile);
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }

        private void displayTimer_Tick(object sender, System.EventArgs e)
        {
            // checking the title...and updating
            updateStationInfo(this.CF_getTagInformationStream(currentChannel));
            // Only a title change triggers the copy; artist, genre and station name are carried
            // along with it.
            if (currentTitle != newTitle)
            {
                currentTitle = newTitle;
                currentArtist = newArtist;
                currentGenre = newGenre;
                currentStationName = newStationName;

                CF_updateText("lblSTATION", currentStationName);
                CF_updateText("lblGENRE", currentGenre);
                CF_updateText("lblARTIST", currentArtist);
                CF_updateText("lblSONG", currentTitle);
                // Mime type and bit rate come from the station row, not from the stream tags.
                CF_updateText("lblMIMETYPE", currentMimeType);
                // With an empty bit rate the label keeps its previous text instead of showing a
                // bare "kbps".
                if (!string.IsNullOrEmpty(currentBitRate))
                    CF_updateText("lblBITRATE", currentBitRate + "kbps");
                CF_updateText("Centrafuse.Main.Title", currentArtist + " - " + currentTitle);
                MainTitleText = currentArtist + " - " + currentTitle;
            }
        }

        private void CF_events_connectionLost(object sender, EventArgs e)
        {
            // Only label polling stops; the stream itself is not stopped here.
            isConnected = false;
            displayTimer.Stop();
        }

        private void CF_events_connectionEstablished(object sender, EventArgs e)
        {
            isConnected = true;
            // Retunes only if a stream was meant to be playing. Before the first show nothing is
            // started, and CF_pluginShow does that.
            if (Shoutcast_IsPlaying)
            {
                PlayCurrentStation();
                displayTimer.Start();
            }
        }

        private void Shoutcast_VisibleChanged(object sender, EventArgs e)
        {
            // Mirrors visibility into isVisible, which gates the play/pause command.
            if (this.Visible)
            {
                isVisible = true;
            }
            else
            {
                isVisible = false;
            }
        }

        private void PlayCurrentStation()
        {
            try
            {
                if (isConnected)
                {
                    // Builds the tune-in playlist URL from the station ID; StationID 192 gives
                    // tunein-station.pls?id=192.
                    string location = "http://yp.shoutcast.com/sbin/tunein-station.pls?id=" + currentStationID;
                    // The old channel is stopped before its handle is overwritten on the next
                    // line, after which it could no longer be stopped through currentChannel.
                    base.CF_controlAudioStream(currentChannel, CF_AudioAction.STOP);
                    currentChannel = base.CF_playAudioStream(location, null);
                    Shoutcast_IsPlaying = true;
                }
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }
        /// <summary>
        /// Same tuning as PlayCurrentStation but for pickStationID. current* and LASTPLAYED keep
        /// the previous station until AddFavorite promotes the pick.
        /// </summary>
        private void PlayPickStation()
        {
            try
            {
                if (isConnected)
                {
                    string location = "http://yp.shoutcast.com/sbin/tunein-station.pls?id=" + pickStationID;
                    base.CF_controlAudioStream(currentChannel, CF_AudioAction.STOP);
                    currentChannel = base.CF_playAudioStream(location, null);
                    Shoutcast_IsPlaying = true;
                }
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }

        private void LoadFavorites()
        {
            try
            {
                // Index of the favourite matching the last played ID. It stays 0 when none
                // matches, so the first row is preselected then.
                int position=0;
                int stp=0;

                // Sets the station template, because the favourites share StationList.xml with
                // search results.
                StationList.TemplateFile = xmlPath + "StationList.xml";
                FavoriteDataSet.Clear();
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(ConfigurationFile);

                XmlNodeList LastPlayed = xDoc.GetElementsByTagName("LASTPLAYED");
                // Overwrites every current* field from LASTPLAYED. FAV_Click and AddFavorite
                // reloading here therefore reset the current station to the saved one.
                itemid = LastPlayed[0].Attributes["ID"].Value;
                currentStationName = LastPlayed[0].Attributes["StationName"].Value;
                currentStationID = LastPlayed[0].Attributes["StationID"].Value;
                currentArtist = LastPlayed[0].Attributes["Artist"].Value;
                currentTitle = LastPlayed[0].Attributes["Title"].Value;
                currentBitRate = LastPlayed[0].Attributes["BitRate"].Value;
                currentMimeType = LastPlayed[0].Attributes["MimeType"].Value;
                currentGenre = LastPlayed[0].Attributes["Genre"].Value;

                XmlNodeList FavoriteList = xDoc.GetElementsByTagName("FAVORITE");

                // For FAVORITE IDs 1, 5 and 9 with last played ID 5, position ends at 1 and the
                // second row is preselected.
                for (stp = 0; stp <= FavoriteList.Count-1; stp++)
                {
                    FavoriteRow = FavoriteDataSet.Tables["Favorites"].NewRow();
                    if (FavoriteList[stp].Attributes["ID"].Value == itemid)
                        position = stp;
                    FavoriteRow["ID"] = FavoriteList[stp].Attributes["ID"].Value;
                    FavoriteRow["StationName"] = FavoriteList[stp].Attributes["StationName"].Value;
                    FavoriteRow["StationID"] = FavoriteList[stp].Attributes["StationID"].Value;
                    // Artist and Title are shown blank in the list; the stored attributes are not
                    // used for display.
                    FavoriteRow["Artist"] = " ";
                    FavoriteRow["Title"] =" ";
                    FavoriteRow["BitRate"] = FavoriteList[stp].Attributes["BitRate"].Value;
                    FavoriteRow["MimeType"] = FavoriteList[stp].Attributes["MimeType"].Value;
                    FavoriteRow["Genre"] = FavoriteList[stp].Attributes["Genre"].Value;
                    FavoriteDataSet.Tables["Favorites"].Rows.Add(FavoriteRow);
                }
                StationBindingSource.DataSource = FavoriteDataSet;
                StationBindingSource.DataMember = FavoriteDataSet.Tables["Favorites"].TableName;
                StationList.DataBinding = StationBindingSource;
                // The preselection happens only before the first full show has set isLoaded.
                if (!isLoaded)
                    StationList.SelectedItems.Add(position);

                StationList.Refresh();
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }

        private void LoadGenre()
        {
            try
            {
                if (isConnected)
                {
                    // The directory URL without a query returns the genre list.
                    string url = "http://yp.shoutcast.com/sbin/newxml.phtml";
                    WebRequest myWebRequest = WebRequest.Create(url);
                    WebResponse myWebResponse = myWebRequest.GetResponse();
                    Stream ReceiveStream = myWebResponse.GetResponseStream();
   
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.Load(ReceiveStream);
                    myWebResponse.Close();
                    XmlNode xGenres = xDoc.DocumentElement;
                    XmlNodeList GenreList = xGenres.ChildNodes;
                    if (GenreList.Count > 0 )
                    {
                        // Starts at index 1 like ProcessStations, so the root's first child is
                        // skipped. The table is not cleared here; it is filled once by the worker.
                        for (int Count = 1; Count < GenreList.Count; Count++)
                        {
                            if (GenreList.Item(Count).Attributes["name"].Value != null)
                            {
                                GenreRow = GenreDataSet.Tables["Genre"].NewRow();
                                GenreRow["GenreName"] = GenreList.Item(Count).Attributes["name"].Value;
                                GenreDataSet.Tables["Genre"].Rows.Add(GenreRow);
                            }
                        }
                    }
                }
                else
                {
                    this.CF_systemDisplayDialog(CF_Dialogs.MESSAGE_BOX, "No internet connection3");
                }
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }

        private void LoadPopular()
        {
            try
            {
                // Fixed list of 23 genre names; a click on one searches stations by that genre
                // through ProcessStations.
                string[] PopularList = new string[] { "Alternative", "Blues", "Classical", "Country", "Decades", "Easy Listening", "Electronic", "Folk", "Hip-Hop/Rap", "Inspirational", "International", "Jazz", "Latin", "Metal", "New Age", "Pop", "R&B/Urban", "Reggae", "Rock", "Seasonal/Holidays", "Soundtracks", "Talk", "Themes" };

                for (int Count = 0; Count < PopularList.Length; Count++)
                {
                    PopularRow = PopularDataSet.Tables["Popular"].NewRow();
                    PopularRow["GenreName"] = PopularList[Count];
                    PopularDataSet.Tables["Popular"].Rows.Add(PopularRow);
                }
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }

        private void DeleteFavorite()
        {
            // Continues only when the dialog returns OK.
            if (this.CF_systemDisplayDialog(CF_Dialogs.MESSAGE_BOX_YESNO, "Delete this favorite?") == DialogResult.OK)
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(ConfigurationFile);
                // Finds the favourite by itemid; itemid 5 gives /APPCONFIG/FAVORITE[@ID='5'].
                XmlNode node = xDoc.SelectSingleNode("/APPCONFIG/FAVORITE[@ID='" + itemid + "']");
                xDoc.DocumentElement.RemoveChild(node);
                xDoc.Save(ConfigurationFile);
                // After deleting, playback moves to the first remaining favourite, which is
                // played and saved as last played with its own ID.
                LoadFavorites();
                // Needs at least one favourite to remain, because Rows[0] is read here.
                itemid = FavoriteDataSet.Tables["Favorites"].Rows[0]["ID"].ToString();
                currentStationName = FavoriteDataSet.Tables["Favorites"].Rows[0]["StationName"].ToString();
                currentStationID = FavoriteDataSet.Tables["Favorites"].Rows[0]["StationID"].ToString();
                currentArtist = FavoriteDataSet.Tables["Favorites"].Rows[0]["Artist"].ToString();
                currentTitle = FavoriteDataSet.Tables["Favorites"].Rows[0]["Title"].ToString();
                currentBitRate = FavoriteDataSet.Tables["Favorites"].Rows[0]["BitRate"].ToString();
                currentMimeType = FavoriteDataSet.Tables["Favorites"].Rows[0]["MimeType"].ToString();
                currentGenre = FavoriteDataSet.Tables["Favorites"].Rows[0]["Genre"].ToString();
                setLastStation();
                // The first remaining favourite is saved as last played before it is tuned, and
                // row 0 is then selected to match.
                PlayCurrentStation();
                updateStationInfo(this.CF_getTagInformationStream(currentChannel));
                StationList.SelectedItems.Clear();
                StationList.SelectedItems.Add(0);
                StationList.Refresh();
            }
        }

        private void AddFavorite()
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(ConfigurationFile);
                XmlElement newFavorite = xDoc.CreateElement("FAVORITE");
                XmlAttribute id = xDoc.CreateAttribute("ID");
                // The ID is the row count plus one plus the current millisecond (0–999); with 3
                // favourites at millisecond 250 it is 254.
                int newid = FavoriteDataSet.Tables["Favorites"].Rows.Count+1;
                newid += DateTime.Now.Millisecond;
                id.Value = newid.ToString();
                newFavorite.SetAttributeNode(id);
                XmlAttribute StationName = xDoc.CreateAttribute("StationName");
                StationName.Value = pickStationName;
                newFavorite.SetAttributeNode(StationName);
                XmlAttribute StationID = xDoc.CreateAttribute("StationID");
                StationID.Value = pickStationID;
                newFavorite.SetAttributeNode(StationID);
                XmlAttribute Artist = xDoc.CreateAttribute("Artist");
                Artist.Value = pickArtist;
                newFavorite.SetAttributeNode(Artist);
                XmlAttribute Title = xDoc.CreateAttribute("Title");
                Title.Value = pickTitle;
                newFavorite.SetAttributeNode(Title);
                XmlAttribute BitRate = xDoc.CreateAttribute("BitRate");
                BitRate.Value = pickBitRate;
                newFavorite.SetAttributeNode(BitRate);
                XmlAttribute MimeType = xDoc.CreateAttribute("MimeType");
                MimeType.Value = pickMimeType;
                newFavorite.SetAttributeNode(MimeType);
                XmlAttribute Genre = xDoc.CreateAttribute("Genre");
                Genre.Value = pickGenre;
                newFavorite.SetAttributeNode(Genre);
                // Appended as the root's last child, so it becomes the last FAVORITE in document
                // order and the last row after LoadFavorites.
                xDoc.DocumentElement.InsertAfter(newFavorite, xDoc.DocumentElement.LastChild);
                xDoc.Save(ConfigurationFile);
                // The pick becomes the current station and last played, in the same way a
                // favourite click would.
                itemid = newid.ToString();
                currentStationName = pickStationName;
                currentStationID = pickStationID;
                currentArtist = pickArtist;
                currentTitle = pickTitle;
                currentBitRate = pickBitRate;
                currentMimeType = pickMimeType;
                currentGenre = pickGenre;
                setLastStation();
                // Switching to view 0 before reloading makes the next FAV_Click a delete.
                // LoadFavorites reads back the LASTPLAYED just saved.
                currentView = 0;
                LoadFavorites();
                updateStationInfo(this.CF_getTagInformationStream(currentChannel));
                StationList.SelectedItems.Clear();
                // The new favourite is the last row, so that index is selected.
                StationList.SelectedItems.Add(FavoriteDataSet.Tables["Favorites"].Rows.Count-1);
                StationList.Refresh();
            }
            catch (Exception e) { CFTools.writeError(e.Message, e.StackTrace); }
        }

        private void StationList_LinkedItemClick(object sender, LinkedItemArgs e)
        {
            try
            {
                string newdata = "";
                switch (currentView)
                {
                    // View 0 clicks tune a favourite. Offline, they do nothing.
                    case 0:
                        if (isConnected)
                        {
                            // The selection uses the CurrencyManager position, while the row data
                            // is read at the clicked e.ItemId.
                            int pos = StationBindingSource.CurrencyManager.Position;
                            // Only the Favorites table has an ID column, so this view must be
                            // bound to favourites.
                            itemid = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["ID"];
                            currentStationName = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["StationName"];
                            currentStationID = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["StationID"];
                            currentArtist = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["Artist"];
                            currentTitle = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["Title"];
                            currentGenre = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["Genre"];
                            currentBitRate = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["BitRate"];
                            currentMimeType = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["MimeType"];
                            // Tuning comes before saving, and the save records the station just
                            // started as last played.
                            PlayCurrentStation();
                            setLastStation();
                            StationList.SelectedItems.Clear();
                            StationList.SelectedItems.Add(pos);
                            StationList.Refresh();
                            updateStationInfo(this.CF_getTagInformationStream(currentChannel));

                            // When enlarged, the title label is cleared to black; DrawSpectrum
                            // writes the new title on its next tick.
                            if (isBig)
                            {
                                Graphics graphics = Graphics.FromHwnd(pbLabel.Handle);
                                graphics.Clear(Color.Black);
                                graphics.Dispose();
                            }
                        }
                        break;
 
                    case 1:
                        // A genre click in view 1 or 2 switches to results before loading stations
                        // for that genre.
                        currentView = 3;
                        newdata = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["GenreName"];
                        ProcessStations(1,newdata);
                        break;

                    case 2:
                        currentView = 3;
                        newdata = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["GenreName"];
                        ProcessStations(1,newdata);
                        break;

                    case 3:
                        currentView = 3;
                        // Each column falls back to a placeholder when DBNull. Artist is always
                        // DBNull in results, because ProcessStations never fills it, so pickArtist
                        // becomes "UNK".
                        if (!DBNull.Value.Equals(((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["StationName"]))
                            pickStationName = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["StationName"];
                        else
                            pickStationName = "UNK";
                        if (!DBNull.Value.Equals(((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["StationID"]))
                            pickStationID = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["StationID"];
                        else
                            pickStationID = "001";
                        if (!DBNull.Value.Equals(((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["Artist"]))
                            pickArtist = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["Artist"];
                        else
                            pickArtist = "UNK";
                        if (!DBNull.Value.Equals(((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["Title"]))
                            pickTitle = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["Title"];
                        else
                            pickTitle = "UNK";
                        if (!DBNull.Value.Equals(((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["Genre"]))
                            pickGenre = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["Genre"];
                        else
                            pickGenre = "UNK";
                        if (!DBNull.Value.Equals(((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["BitRate"]))
                            pickBitRate = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["BitRate"];
                        else
                            pickBitRate = "UNK";
                        if (!DBNull.Value.Equals(((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["MimeType"]))
                            pickMimeType = (string)((DataRowView)StationBindingSource.CurrencyManager.List[e.ItemId])["MimeType"];
                        else
                            pickMimeType = "UNK";
                        // Only the pick is played; FAV_Click in this view adds it as a favourite.
                        PlayPickStation();
                        break;
                }
            }
            catch (Exception err) { CFTools.writeError(err.Message, err.StackTrace); }
        }

        /// <summary>
        /// Runs on the UI thread through the timer's SynchronizingObject. specIdx picks the drawing:
        /// 0–15 are BASS spectrum styles and 16 shows the static title image.
        /// </summary>
        private void DrawSpectrum()
        {
            // The previous image is kept so it can be disposed once a new one replaces it.
            Image oldImage = pictureBoxSpectrum.Image;
            switch (specIdx)
            {
                case 0:
                    // Each Create* call returns a new bitmap sized to the box from the current
                    // channel's data.
                    pictureBoxSpectrum.Image = _vis.CreateSpectrum(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.Lime, Color.Red, Color.Black, false, false, false);
                    break;
                case 1:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrum(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.SteelBlue, Color.Pink, Color.Black, false, true, true);
                    break;
                case 2:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumLine(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.Lime, Color.Red, Color.Black, 2, 2, false, false, false);
                    break;
                case 3:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumLine(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.SteelBlue, Color.Pink, Color.Black, 16, 4, false, true, true);
                    break;
                
                case 4:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumEllipse(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.Lime, Color.Red, Color.Black, 1, 2, false, false, false);
                    break;
                
                case 5:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumEllipse(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.SteelBlue, Color.Pink, Color.Black, 2, 4, false, true, true);
                    break;
                
                case 6:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumDot(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.Lime, Color.Red, Color.Black, 1, 0, false, false, false);
                    break;
                
                case 7:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumDot(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.SteelBlue, Color.Pink, Color.Black, 2, 1, false, false, true);
                    break;
                
                case 8:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumLinePeak(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.SeaGreen, Color.LightGreen, Color.Orange, Color.Black, 2, 1, 2, 10, false, false, false);
                    break;
                
                case 9:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumLinePeak(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.GreenYellow, Color.RoyalBlue, Color.DarkOrange, Color.Black, 23, 5, 3, 5, false, true, true);
                    break;
                
                case 10:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumWave(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.Yellow, Color.Orange, Color.Black, 1, false, false, false);
                    break;

                case 11:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumBean(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.Chocolate, Color.DarkGoldenrod, Color.Black, 4, false, false, true);
                    break;
                
                case 12:
                    pictureBoxSpectrum.Image = _vis.CreateSpectrumText(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.White, Color.Tomato, Color.Black, "SAMPLEUSER42 HAS EGO ISSUES...", false, false, true);
                    break;
                
                case 13:
                    // This style draws no image; the background turns red when DetectFrequency
                    // returns more than 0.3 and black otherwise.
                    float freq = _vis.DetectFrequency(currentChannel, 10, 500, true);
                    if (freq > 0.3)
                        pictureBoxSpectrum.BackColor = Color.Red;
                    else
                        pictureBoxSpectrum.BackColor = Color.Black;
                    break;
                case 14:
                    {
                        // The voice print draws straight onto the box's window, one column per
                        // tick at voicePrintIdx. With a width of 300, index 299 is followed by 0.
                        Graphics gpic = Graphics.FromHwnd(pictureBoxSpectrum.Handle);
                        gpic.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        _vis.CreateSpectrum3DVoicePrint(currentChannel, gpic, new Rectangle(0, 0, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height), Color.Black, Color.White, voicePrintIdx, false, false);
                        gpic.Dispose();
                        voicePrintIdx++;
                        if (voicePrintIdx > pictureBoxSpectrum.Width-1) voicePrintIdx = 0;
                        break;
                    }
                case 15:
                    pictureBoxSpectrum.Image = _vis.CreateWaveForm(currentChannel, pictureBoxSpectrum.Width, pictureBoxSpectrum.Height, Color.Green, Color.Red, Color.Gray, Color.Black, 1, true, false, true);
                    break;
                case 16:
                    // The title image is loaded once; a click clears the box before a style change.
                    if (pictureBoxSpectrum.Image == null)
                        pictureBoxSpectrum.Image = CFTools.ImageFromFile(imgPath + "title.png");
                    break;
            }
            // The image a tick replaces is released.
            if (oldImage != null && oldImage != pictureBoxSpectrum.Image)
                oldImage.Dispose();

            if (isBig)
            {
                // When enlarged, the title is drawn in gold on the label each tick. The graphics,
                // font and brush are created and disposed each tick.
                Graphics g = Graphics.FromHwnd(pbLabel.Handle);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                System.Drawing.Font f = new Font("Arial", 20F);
                SolidBrush b = new SolidBrush(Color.Gold);
                g.DrawString(MainTitleText, f, b, 0, 0);
                b.Dispose();
                f.Dispose();
                g.Dispose();
            }
        }

        private void pictureBoxSpectrum_MouseClick(object sender, MouseEventArgs e)
        {
            // Left click moves to the next style, any other button to the previous one.
            if (e.Button == MouseButtons.Left)
                specIdx++;
            else
                specIdx--;
            // The range wraps both ways: 16 plus a left click gives 0, and 0 plus a right click
            // gives 16.
            if (specIdx > 16) specIdx = 0;
            if (specIdx < 0) specIdx = 16;
            // Clearing Image lets style 16 reload the title, and ClearPeaks drops peak data left
            // from the previous style.
            pictureBoxSpectrum.Image = null;
            _vis.ClearPeaks();
        }

        private void pictureBoxSpectrum_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            WriteLog("pbdoubleclick_ClickEvent(): isbig = " + isBig.ToString());
            // Toggles the section and panel1 between the skin's "bounds" and "fullbounds"
            // attributes.
            if (isBig)
            {
                this.Bounds = CF_createRect(SkinReader.ParseBounds(SkinReader.GetSectionAttribute("Shoutcast", "bounds", pluginSkinReader)));
                vizPanel.Bounds = CF_createRect(SkinReader.ParseBounds(SkinReader.GetControlAttribute("Shoutcast", "panel1", "bounds", pluginSkinReader)));
                // Relies on the label being the panel's second child, after the spectrum box added
                // in CF_localskinsetup.
                vizPanel.Controls.RemoveAt(1);
                isBig = false;
            }
            else
            {
                this.Bounds = CF_createRect(SkinReader.ParseBounds(SkinReader.GetSectionAttribute("Shoutcast", "fullbounds", pluginSkinReader)));
                vizPanel.Bounds = CF_createRect(SkinReader.ParseBounds(SkinReader.GetControlAttribute("Shoutcast", "panel1", "fullbounds", pluginSkinReader)));
                // The label is docked at the bottom, 40 pixels high, and DrawSpectrum writes the
                // title onto it while isBig is true.
                vizPanel.Controls.Add(pbLabel);
                isBig = true;
            }
        }
    }
}
