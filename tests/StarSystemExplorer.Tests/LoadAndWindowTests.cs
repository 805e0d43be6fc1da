/*
 * Checks the plug-in's load log, opening with F6, the three ways to close the window, and the
 * blocker state that tracks the window. It also reads the in-game table column by column and
 * checks the main-menu window before any galaxy data arrives. Each test opens through
 * Session.Open, which presses F6 and waits 0.3 seconds before the screen is read.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace StarSystemExplorer.Tests
{
    /// <summary>
    /// Loading, opening and closing, the game galaxy table and the main menu.
    /// </summary>
    public class LoadAndWindowTests
    {
        [Fact]
        public void LoadLogsAndCreatesHiddenBlocker()
        {
            using Session session = new Session(Session.Sample());
            // With no commands, Run returns only the output printed since the Session started,
            // which is the load log.
            string log = session.Run();
            Assert.Contains("[Info   : Star System Explorer] Star System Explorer 3.0.0 loaded.", log);
            Assert.Contains("patches installed successfully", log);
            Assert.Contains("blocker hidden", session.Show().State);
        }

        [Theory]
        [InlineData("key F6")]
        [InlineData("key Escape")]
        [InlineData("click 1798 61")]
        public void F6OpensAndF6EscapeOrCloseButtonCloses(string close)
        {
            using Session session = new Session(Session.Sample());
            Screen open = session.Open().Show();
            Assert.True(open.Has("Star System Explorer"));
            Assert.Contains("blocker active", open.State);

            session.Run(close);
            Screen closed = session.Show();
            Assert.Empty(closed.Items);
            Assert.Contains("blocker hidden", closed.State);
        }

        [Fact]
        public void GameGalaxyShowsGroupsPlanetDetailsAndStatus()
        {
            using Session session = new Session(Session.Sample());
            Screen screen = session.Open().Show();
            Assert.True(screen.Has("All Star Systems"));
            Assert.True(screen.Has("[v  Alpha   (2)]"));
            Assert.True(screen.Has("[v  Gamma   (1)]"));
            // Column keeps every text at the header's x below it, ordered by y. The star row adds
            // a fifth Type entry, while Ocean and Wind have only four.
            Assert.Equal(new[] { "Ocean", "Gas", "Volcanic", "Ice", "WhiteDwarf" }, screen.Column("[Type]"));
            Assert.Equal(new[] { "Water", "None", "Magma Pool", "Fire Ice" }, screen.Column("[Ocean]"));
            Assert.Equal(new[] { "90%", "70%", "250%", "30%", "40%" }, screen.Column("[Solar]"));
            Assert.Equal(new[] { "120%", "-", "40%", "90%" }, screen.Column("[Wind]"));
            // Distances within the birth system are shown in AU and those to other systems in ly.
            Assert.Equal(new[] { "0 AU", "5.14 AU", "4.99 ly", "5 ly", "10.01 ly" }, screen.Column("[Distance]"));
            // Resources yields nine texts because each drawn text counts as one entry, not each
            // row.
            Assert.Equal(
                new[] { "Iron: 120K  |  Copper: 4K", "Coal: 35K", "Hydrogen: 0.8/s", "Deuterium: 0.05/s", "Titanium: 60K", "Kimberlite: 1.5M", "Fire Ice: 22K", "Grating Crystal: 700", "Star system" },
                screen.Column("[Resources]"));
            Assert.True(screen.Has("5 cached rows  |  3 star systems"));
        }

        [Fact]
        public void MainMenuWindowWaitsForData()
        {
            using Session session = new Session(JsonNode.Parse("{ \"context\": \"menu\", \"stars\": [] }"));
            Screen screen = session.Open().Show();
            Assert.True(screen.Has("0 items"));
            Assert.True(screen.Has("Waiting for game or Galaxy Select data..."));
        }
    }
}
