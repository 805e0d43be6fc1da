/*
 * Checks the running plug-in through a Session built from sample or generated galaxy JSON, reading
 * back what the explorer window shows after clicks, scripted commands and frames. Each test builds
 * a fresh Session in a using block, opens the window and reads the Screen's cells, columns and
 * State line. The window is opened before rows are read, and reopened after each Locate, because
 * locating closes it.
 */
using System.Linq;
using System.Text.Json.Nodes;
using PlanetaryAnomalies;
using UnityEngine;
using Xunit;

namespace StarSystemExplorer.Tests
{
    /// <summary>
    /// Locate, Rescan, travel distances, anomaly text, renames and the input guard in a running game.
    /// </summary>
    public class InGameTests
    {
        [Fact]
        public void LocateTargetsPlanetOrStarAndClosesWindow()
        {
            using Session session = new Session(Session.Sample());
            // In the grouped view the first Locate button belongs to the Alpha header and the
            // second to its first planet, Alpha I. A hidden blocker means the window closed after
            // locating.
            session.Click(session.Open().Show().FindAll("[Locate]")[1]);
            Assert.Contains("blocker hidden", session.Show().State);
            Assert.Contains("indicator 101", session.Show().State);
            Assert.True(session.Open().Show().Has("Located: Alpha I"));

            session.Click(session.Show().FindAll("[Locate]")[0]);
            Assert.Contains("indicator 100", session.Show().State);
            // The last Locate button belongs to Gamma's header, so the report switches to the
            // wording used for stars.
            session.Click(session.Open().Show().FindAll("[Locate]").Last());
            Assert.Contains("indicator 300", session.Show().State);
            Assert.True(session.Open().Show().Has("Located star: Gamma"));
        }

        [Fact]
        public void LocateWithoutPlanetIdOnlyReports()
        {
            JsonNode galaxy = Session.Sample();
            // A planet id of 0 counts as missing: Locate only writes a report, and the indicator
            // is left at 0.
            galaxy["stars"][0]["planets"][0]["id"] = 0;
            using Session session = new Session(galaxy);
            Screen screen = session.Click(session.Open().Show().FindAll("[Locate]")[1]);
            Assert.True(screen.Has("Locate unavailable for Alpha I"));
            Assert.Contains("indicator 0", screen.State);
        }

        [Fact]
        public void RescanRegroupsFactoryVeinsForPlanetAndSystem()
        {
            using Session session = new Session(Session.Sample());
            Screen before = session.Open().Show();
            // Take(2) limits the check to Alpha's two planets; the first cell puts two vein types
            // on one line, split by two spaces, a bar and two spaces.
            Assert.Equal(new[] { "Iron: 120K  |  Copper: 4K", "Coal: 35K" }, before.Column("[Resources]").Take(2));

            // Index 1 is Alpha I's Rescan. Only that row's iron moves from 120K to 110K, and the
            // second row is unchanged, so the rescan touches just that planet.
            Screen after = session.Click(before.FindAll("[Rescan]")[1]);
            Assert.Equal(new[] { "Iron: 110K  |  Copper: 4K", "Coal: 35K" }, after.Column("[Resources]").Take(2));
            Assert.True(after.Has("Rescanned planet: Alpha I"));

            // Index 0 is the Alpha header's Rescan, which covers the whole system and reports its
            // planet count.
            Assert.True(session.Click(after.FindAll("[Rescan]")[0]).Has("Rescanned system: Alpha (2 planets)"));
        }

        [Fact]
        public void DistancesFollowPlayerAndSortByTravelDistance()
        {
            using Session session = new Session(Session.Sample());
            session.Open().Click("[Planets]");
            // After this move Beta II reads 0 AU. The 0.6-second wait lets the distance column
            // refresh before it is sorted.
            session.Run("player 7200000 9640000 0 202", "wait 0.6");
            Screen screen = session.Click("[Distance]");
            Assert.Equal(new[] { "Beta II", "Beta I", "Alpha I", "Alpha II" }, screen.Column("[Planet]"));
            // Mixed units sort by real distance: 1.00 AU comes before 5 ly, and 5 ly before 5.01
            // ly.
            Assert.Equal(new[] { "0 AU", "1.00 AU", "5 ly", "5.01 ly" }, screen.Column("[Distance  ^]"));
        }

        [Fact]
        public void TravelDistancesShowAuBelowOneLightYearAndLyFromIt()
        {
            JsonNode galaxy = Session.Generated("game", 1, 4);
            JsonArray planets = galaxy["stars"][0]["planets"].AsArray();
            // Each of the four planets is moved along the x axis only.
            double[] offsets = { 60000, 2399999, 2400000, 4800000 };
            for (int i = 0; i < offsets.Length; i++) planets[i]["uPosition"] = new JsonArray(offsets[i], 0, 0);
            using Session session = new Session(galaxy);
            Screen screen = session.Open().Show();
            // By these expectations 60000 units read 1.50 AU, so an AU is 40000 units. 2399999
            // gives 59.999975, shown as 60.00 AU, while 2400000 is the first value shown in
            // light-years, and whole light-years drop the decimals.
            Assert.Equal(new[] { "1.50 AU", "60.00 AU", "1 ly", "2 ly" }, screen.Column("[Distance]"));
        }

        [Fact]
        public void AnomalyColumnShowsModTextAndRowsGrowToFit()
        {
            JsonNode galaxy = Session.Sample();
            // Gives Alpha II eight repeated sentences of anomaly text, long enough to wrap.
            galaxy["stars"][0]["planets"][1]["anomaly"] = string.Concat(Enumerable.Repeat("Crystalline spires hum at dusk. ", 8));
            using Session session = new Session(galaxy);
            Screen screen = session.Open().Show();
            Assert.Equal("Ancient ruins beneath the northern ice shelf", screen.Column("[Anomaly]")[0]);
            Assert.Equal(new[] { "None", "Magnetic storm" }, screen.Column("[Anomaly]").Skip(2));
            // The Beta header sits more than 100 pixels below Alpha II, so that row grew to fit
            // its long text instead of cutting it.
            Assert.True(screen.Find("[v  Beta   (2)]").Y - screen.Find("Alpha II").Y > 100);
        }

        [Fact]
        public void AnomalyColumnWithoutModReadsNotInstalled()
        {
            JsonNode galaxy = Session.Sample();
            // With an empty plugins list every row reads Not installed rather than None.
            galaxy["plugins"] = new JsonArray();
            using Session session = new Session(galaxy);
            Assert.Equal(new[] { "Not installed", "Not installed", "Not installed", "Not installed" }, session.Open().Show().Column("[Anomaly]"));
        }

        [Fact]
        public void FailingAnomalyProviderMarksColumnUnavailable()
        {
            using Session session = new Session(Session.Sample());
            AnomalyManager.Descriptions.Remove(102);
            string log = session.Run("key F6", "wait 0.3");
            Assert.Contains("Planetary Anomalies column unavailable until the next galaxy load", log);
            Assert.Equal(new[] { "Ancient ruins beneath the northern ice shelf", "Unavailable", "Unavailable", "Unavailable" }, session.Show().Column("[Anomaly]"));
        }

        [Fact]
        public void RenamesShowWithinASecondKeepingCollapseAndStarFilter()
        {
            using Session session = new Session(Session.Sample());
            // A rename appears within one second without reopening the window.
            session.Open().Run("rename planet 202 Frostholm", "wait 1");
            Assert.True(session.Show().Has("Frostholm"));

            // Picks Beta in the star filter, the second All dropdown, and collapses its group, so
            // the later rename must keep both the filter and the collapse.
            session.Click(session.Show().FindAll("[All]")[1]);
            session.Click("Beta");
            session.Click("[v  Beta   (2)]");
            session.Run("rename star 2 Bellatrix", "wait 1");
            Screen screen = session.Show();
            // The new star name shows in the collapsed header and on the filter button, and Alpha
            // stays filtered out.
            Assert.True(screen.Has("[>  Bellatrix   (2)]"));
            Assert.True(screen.Has("[Bellatrix]"));
            Assert.False(screen.Has("[v  Alpha   (2)]"));
        }

        [Fact]
        public void InputGuardRaisesFlagsOnlyWhileMouseIsOverOpenWindow()
        {
            using Session session = new Session(Session.Sample());
            // With the window closed, a pointer in the middle of the screen raises no flag.
            session.Run("move 900 600", "wait 0.3");
            Assert.Contains("onGUI False onGUIOperate False inScrollView False | blocker hidden", session.Show().State);

            session.Open();
            // The blocker covers 81,41 to 1838,1038, which contains the pointer at 900,600, so all
            // three flags rise.
            Assert.Contains("onGUI True onGUIOperate True inScrollView True | blocker active at 81,41 1757x997", session.Show().State);
            // At 5,5 the pointer is outside the window: every flag falls while the blocker stays
            // active.
            session.Run("move 5 5");
            Assert.Contains("onGUI False onGUIOperate False inScrollView False | blocker active", session.Show().State);
        }

        [Fact]
        public void MouseHeldSinceBeforeReachingWindowDoesNotOperateGui()
        {
            using Session session = new Session(Session.Sample());
            session.Open().Run("move 5 5");
            // The press starts at 5,5, outside the window.
            session.Host.Frame(new UnityEngine.Event { type = EventType.MouseDown, mousePosition = session.Host.Mouse }, true, true);
            session.Host.Mouse = new Vector2(900, 600);
            // Dragging into the window sets onGUI and inScrollView because the pointer is over it.
            // onGUIOperate stays false because the press began outside.
            session.Host.Frame(new UnityEngine.Event { type = EventType.MouseDrag, mousePosition = session.Host.Mouse }, true, false);
            Assert.True(VFInput.onGUI);
            Assert.False(VFInput.onGUIOperate);
            Assert.True(VFInput.inScrollView);

            // A new press inside the window is what allows GUI operation.
            session.Host.Frame(new UnityEngine.Event { type = EventType.MouseDown, mousePosition = session.Host.Mouse }, true, true);
            Assert.True(VFInput.onGUIOperate);
        }
    }
}
