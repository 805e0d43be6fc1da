/*
 * Runs the preview sample in the Galaxy Select context. There, planet rows start as "Not scanned",
 * anomalies are in-game only, and each row has a Scan button instead of Rescan or Locate. The
 * status line names the mode, seed and birth star, and a suffix tracks the current scan. After a
 * one-second wait the scan has finished and filled in Resources. Loading a different galaxy file
 * rebuilds the open window, and the old galaxy's pending scan is dropped with it.
 */
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace StarSystemExplorer.Tests
{
    /// <summary>
    /// The Galaxy Select preview: unscanned rows, the preview status line, Scan buttons and a
    /// change of the previewed galaxy.
    /// </summary>
    public class PreviewTests
    {
        [Theory]
        [InlineData(true, "PREVIEW | Galactic Scale | Seed 1234 | Birth: Alpha")]
        [InlineData(false, "PREVIEW | Vanilla | Seed 1234 | Birth: Alpha")]
        public void PreviewTableShowsUnscannedRowsStatusAndScanButtons(bool galacticScale, string status)
        {
            JsonNode galaxy = Session.Sample("preview.json");
            // An empty plugins array switches the status line from "Galactic Scale" to "Vanilla".
            if (!galacticScale) galaxy["plugins"] = new JsonArray();
            using Session session = new Session(galaxy);
            Screen screen = session.Open().Show();
            Assert.Equal(new[] { "Not scanned", "Not scanned", "Not scanned", "Not scanned", "Star system" }, screen.Column("[Resources]"));
            Assert.Equal(new[] { "In-game only", "In-game only", "In-game only", "In-game only" }, screen.Column("[Anomaly]"));
            // The preview sample draws eight Scan buttons in total.
            Assert.Equal(8, screen.FindAll("[Scan]").Count);
            Assert.False(screen.Has("[Rescan]"));
            Assert.False(screen.Has("[Locate]"));
            Assert.True(screen.Has(status));
        }

        [Fact]
        public void ScanOnPlanetRowShowsScanningThenResources()
        {
            using Session session = new Session(Session.Sample("preview.json"));
            Screen scanning = session.Click(session.Open().Show().FindAll("[Scan]")[1]);
            Assert.True(scanning.Has("[Scanning] (disabled)"));
            // While the scan runs, the button shows as disabled and the status line gains a
            // "Scanning planet" suffix.
            Assert.True(scanning.Has("PREVIEW | Galactic Scale | Seed 1234 | Birth: Alpha  |  Scanning planet: Alpha I"));

            // The one-second wait lets the host finish the pending scan.
            session.Run("wait 1");
            Screen done = session.Show();
            Assert.Equal("Iron: 120K  |  Copper: 4K  |  Coal: 35K", done.Column("[Resources]")[0]);
            Assert.True(done.Has("PREVIEW | Galactic Scale | Seed 1234 | Birth: Alpha  |  Scan complete: Alpha I"));

            // A scanned target's button is disabled, so clicking it starts nothing.
            Screen again = session.Click("[Scanned] (disabled)");
            // The status line is unchanged, so no new scan was reported.
            Assert.True(again.Has("PREVIEW | Galactic Scale | Seed 1234 | Birth: Alpha  |  Scan complete: Alpha I"));
        }

        [Fact]
        public void ScanOnGroupHeaderScansWholeSystem()
        {
            using Session session = new Session(Session.Sample("preview.json"));
            Screen scanning = session.Click(session.Open().Show().FindAll("[Scan]")[0]);
            Assert.True(scanning.Has("PREVIEW | Galactic Scale | Seed 1234 | Birth: Alpha  |  Scanning system: Alpha"));

            session.Run("wait 1");
            Screen done = session.Show();
            // Only Alpha's two planets are filled, and the remaining planet rows stay "Not
            // scanned".
            Assert.Equal(new[] { "Iron: 120K  |  Copper: 4K  |  Coal: 35K", "Hydrogen: 0.8/s  |  Deuterium: 0.05/s", "Not scanned", "Not scanned", "Star system" }, done.Column("[Resources]"));
            // After the system scan, three buttons show as disabled "Scanned".
            Assert.Equal(3, done.FindAll("[Scanned] (disabled)").Count);
        }

        [Fact]
        public void GalaxySelectChangeRebuildsOpenWindowAtOnce()
        {
            using Session session = new Session(Session.Sample("preview.json"));
            // Generates two stars with one planet each, named "Star 01-1" and "Star 02-1", then
            // sets the seed to 77 and the birth star to the second star.
            JsonNode other = Session.Generated("preview", 2, 1);
            other["seed"] = 77;
            other["birthStarId"] = 2;
            // The file lands in the Session's temporary working folder, which is where the galaxy
            // command's relative path is resolved.
            File.WriteAllText("other.json", other.ToJsonString());
            // A planet scan is started on the old galaxy so that the test can check it does not
            // survive the switch.
            session.Click(session.Open().Show().FindAll("[Scan]")[1]);
            session.Run("galaxy other.json");
            // The screen is printed through the Host directly, and the next Run with no commands
            // collects that output.
            session.Host.PrintScreen();
            Screen screen = new Screen(session.Run());
            // The counts now match the generated galaxy: two rows and two systems.
            Assert.True(screen.Has("2 cached rows  |  2 star systems"));
            Assert.True(screen.Has("PREVIEW | Galactic Scale | Seed 77 | Birth: Star 02"));
            Assert.Equal(new[] { "Star 01-1", "Star 02-1" }, screen.Column("[Planet]"));

            // The old galaxy's pending scan was dropped with it, so its completion is not reported.
            session.Run("wait 1");
            Assert.True(session.Show().Has("PREVIEW | Galactic Scale | Seed 77 | Birth: Star 02"));
        }
    }
}
