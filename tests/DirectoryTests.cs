/*
 * Drives the plug-in's station browsing through host commands and list taps, then checks the
 * captured console lines, the list rows and the saved config.xml. Each test calls Start, sometimes
 * with the two-favourite config, and most call Show, which waits for the first rows. A command
 * that opens a modal window needs its Answer queued before the command, since the command does not
 * return until the window closes. Play lines are matched as whole lines: the tune prefix, a
 * station ID and a trailing value.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Tests
{
    public class DirectoryTests : PluginTest
    {
        /// <summary>
        /// Prefix of each expected play line; tests append a station ID and a trailing value, and
        /// Count matches only exact trimmed lines.
        /// </summary>
        private const string Tune = "play http://yp.shoutcast.com/sbin/tunein-station.pls?id=";

        /// <summary>
        /// SC.SEARCH opens a modal input, so the reply that fills its value box with the term and
        /// presses OK is queued first.
        /// </summary>
        private void Search(string term)
        {
            Answer(Reply(DialogResult.OK, term));
            Command("SC.SEARCH");
        }

        /// <summary>
        /// The command is re-sent each pump round until the genre row appears, because the rows are
        /// not there right after the command; the row is then tapped by its index.
        /// </summary>
        private void Genres(string command, string genre)
        {
            Assert.True(Pump(() => { Command(command); return Rows().Contains(genre); }));
            Tap(Rows().IndexOf(genre));
        }

        private XmlNodeList Favorites()
        {
            // Reads config.xml from disk on each call, so the count reflects what the plug-in has
            // saved.
            return Config().SelectNodes("/APPCONFIG/FAVORITE");
        }

        [Fact]
        public void ShowTunesTheLastPlayedStationSelectsItAndFillsTheGenreListsOnce()
        {
            // Makes the last played entry favourite ID 2, station 204, so Show should tune 204 and
            // select the second favourite row.
            Start(TwoFavorites.Replace("LASTPLAYED ID=\"1\" StationName=\"a\" StationID=\"192\"", "LASTPLAYED ID=\"2\" StationName=\"a\" StationID=\"204\""));
            Show();

            // One disable line and one tune line show that Show ran its start-up steps once.
            Assert.Equal(1, Count("system CMD_DISABLE_RADIO"));
            Assert.Equal(1, Count(Tune + "204 1"));
            Assert.Equal(new[] { "Eagle Classic Rock", "Smooth Jazz Lounge" }, Rows());
            Assert.Equal(1, List.SelectedIndex);
            // Pause then Show again; the later checks of 23 and 10 distinct rows prove the genre
            // lists were not filled a second time.
            plugin.CF_pluginPause();
            plugin.CF_pluginShow();
            Assert.True(Pump(() => { Command("SC.POPULAR"); return Rows().Count == 23; }));
            Assert.Equal(23, Rows().Distinct().Count());
            Assert.True(Pump(() => { Command("SC.GENRE"); return Rows().Count == 10; }));
            Assert.Equal(10, Rows().Distinct().Count());
        }

        [Fact]
        public void ShowOfflineShowsTheNoConnectionMessage()
        {
            Start();
            // The connection is marked lost before Show, so Show opens the message box, closed by
            // the queued OK, and writes no play line.
            plugin.CF_events.connectionLost(host, EventArgs.Empty);
            Answer(Reply(DialogResult.OK));

            plugin.CF_pluginShow();

            Assert.Equal(1, Count("dialog MESSAGE_BOX No internet connection1"));
            Assert.DoesNotContain("play ", output.ToString());
        }

        [Fact]
        public void TappingAFavoritePlaysItAndStoresItAsLastPlayed()
        {
            Start(TwoFavorites);
            Show();

            // Row 1 is favourite ID 2, station 204; both the play line and the LASTPLAYED
            // attributes follow from it.
            Tap(1);

            Assert.Equal(1, Count(Tune + "204 2"));
            Assert.Equal("204", LastPlayed("StationID"));
            Assert.Equal("2", LastPlayed("ID"));
            Assert.Equal(1, List.SelectedIndex);
        }

        [Fact]
        public void TappingAGenreListsItsStations()
        {
            Start();
            Show();

            Genres("SC.GENRE", "Jazz");

            Assert.Equal(new[] { "Smooth Jazz Lounge", "Blue Note Cafe" }, Rows());
        }

        [Fact]
        public void TappingAPopularGenreListsItsStations()
        {
            Start();
            Show();

            Genres("SC.POPULAR", "R&B/Urban");

            Assert.Equal(new[] { "Urban Beat" }, Rows());
        }

        [Fact]
        public void SearchListsTheStationsMatchingTheTerm()
        {
            Start();
            Show();

            Search("jazz");

            Assert.Equal(new[] { "Smooth Jazz Lounge", "Blue Note Cafe" }, Rows());
        }

        [Fact]
        public void SearchCancelChangesNothingAnEmptyTermSearchesPopAndOfflineShowsTheMessage()
        {
            Start();
            Show();

            // Cancel must leave the single row Show listed untouched.
            Answer(Reply(DialogResult.Cancel, "jazz"));
            Command("SC.SEARCH");
            Assert.Single(Rows());
            // An empty term comes back with the pop stations.
            Search("");
            Assert.Equal(new[] { "Pop Parade", "Chart Hits" }, Rows());

            plugin.CF_events.connectionLost(host, EventArgs.Empty);
            // Two replies: the first fills the search box with jazz and presses OK, the second
            // closes the no-connection message box.
            Answer(Reply(DialogResult.OK, "jazz"), Reply(DialogResult.OK));
            Command("SC.SEARCH");
            Assert.Equal(1, Count("dialog MESSAGE_BOX No internet connection2"));
        }

        [Fact]
        public void TappingASearchResultPlaysItWithoutStoringIt()
        {
            Start();
            Show();
            Search("jazz");

            Tap(1);

            Assert.Equal(1, Count(Tune + "205 2"));
            // 192 is still the station from the default config, so a played search result is not
            // stored.
            Assert.Equal("192", LastPlayed("StationID"));
        }

        [Fact]
        public void FavoriteInTheResultsAddsTheTappedStation()
        {
            Start();
            Show();
            Search("jazz");
            // Row 0 of the jazz results is station 204, which becomes the current station that
            // SC.FAV saves.
            Tap(0);

            Command("SC.FAV");

            XmlNodeList favorites = Favorites();
            // The default config holds one favourite, so the new one is second; afterwards the
            // list shows both favourites with the new one selected.
            Assert.Equal(2, favorites.Count);
            Assert.Equal("204", favorites[1].Attributes["StationID"].Value);
            Assert.Equal("204", LastPlayed("StationID"));
            Assert.Equal(favorites[1].Attributes["ID"].Value, LastPlayed("ID"));
            Assert.Equal(2, Rows().Count);
            Assert.Equal(1, List.SelectedIndex);
        }

        [Fact]
        public void FavoriteInAGenreViewListsTheFavoritesAndATapPlaysOne()
        {
            Start(TwoFavorites);
            Show();
            Assert.True(Pump(() => { Command("SC.GENRE"); return Rows().Contains("Jazz"); }));

            Command("SC.FAV");
            Assert.Equal(new[] { "Eagle Classic Rock", "Smooth Jazz Lounge" }, Rows());
            Tap(1);

            Assert.Equal(1, Count(Tune + "204 2"));
            Assert.Equal("204", LastPlayed("StationID"));
        }

        [Fact]
        public void FavoriteInTheFavoritesDeletesItWhenAnsweredYes()
        {
            Start(TwoFavorites);
            Show();

            // Cancel on the confirmation keeps both favourites.
            Answer(Reply(DialogResult.Cancel));
            Command("SC.FAV");
            Assert.Equal(2, Favorites().Count);

            Answer(Reply(DialogResult.OK));
            // The selected favourite, ID 1, is deleted; the plug-in then plays the remaining ID 2,
            // station 204, and stores it as last played.
            Command("SC.FAV");
            Assert.Equal("2", Favorites().Cast<XmlNode>().Single().Attributes["ID"].Value);
            Assert.Equal("2", LastPlayed("ID"));
            Assert.Equal("204", LastPlayed("StationID"));
            Assert.Equal(1, Count(Tune + "204 2"));
            Assert.Equal(new[] { "Smooth Jazz Lounge" }, Rows());

            // Deleting the only remaining favourite leaves no FAVORITE node.
            Answer(Reply(DialogResult.OK));
            Command("SC.FAV");
            Assert.Empty(Favorites());
        }

        [Fact]
        public void StreamTagsReachTheLabelsAndTheMainTitle()
        {
            Start();
            Show();

            // The tags arrive after Show returns, so the song label is waited for before the other
            // labels are read.
            Assert.True(Pump(() => plugin.Controls["lblSONG"].Text == "Hotel California"));
            Assert.Equal("Eagle Classic Rock", plugin.Controls["lblSTATION"].Text);
            Assert.Equal("Classic Rock", plugin.Controls["lblGENRE"].Text);
            Assert.Equal("Eagles", plugin.Controls["lblARTIST"].Text);
            Assert.Equal("audio/mpeg", plugin.Controls["lblMIMETYPE"].Text);
            Assert.Equal("128kbps", plugin.Controls["lblBITRATE"].Text);
            Assert.Equal("Eagles - Hotel California", host.Text);
        }

        [Fact]
        public void ConnectionLostStopsTuningAndConnectionBackTunesAgain()
        {
            Start();
            Show();

            plugin.CF_events.connectionLost(host, EventArgs.Empty);
            // While offline the tap adds no play line; the one line counted is from Show.
            Tap(0);
            Assert.Equal(1, output.ToString().Split('\n').Count(line => line.StartsWith("play ")));

            // Reconnecting re-tunes the station Show started, 192.
            plugin.CF_events.connectionEstablished(host, EventArgs.Empty);
            Assert.Equal(1, Count(Tune + "192 2"));
        }
    }
}
