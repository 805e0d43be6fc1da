/*
 * Drives the host through a Session, which runs text commands and reads back the drawn texts and
 * the "state |" line. The launcher tests check that the button appears in game, toggles the window
 * and is absent in the menu and preview contexts. The orbit tests compare counts of enabled orbit
 * disks and lines before and after the star map opens and closes, under both settings of
 * HideOrbitDiskHaze.
 */
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

namespace StarSystemExplorer.Tests
{
    /// <summary>
    /// The launcher button in the game UI and the star map's orbit haze filter.
    /// </summary>
    public class LauncherAndOrbitTests
    {
        [Fact]
        public void LauncherButtonOpensAndClosesWindowInGame()
        {
            using Session session = new Session(Session.Sample());
            // Run returns everything printed since the Session was built, so the load messages are
            // included along with the output of the short wait.
            Assert.Contains("Explorer launcher button added to the game UI.", session.Run("wait 0.1"));
            Assert.Contains("launcher shown", session.Show().State);

            // The first launcher command opens the window and the second closes it again, which
            // leaves the screen with no drawn texts.
            session.Run("launcher");
            Assert.True(session.Show().Has("Star System Explorer"));
            session.Run("launcher");
            Assert.Empty(session.Show().Items);
        }

        [Theory]
        [InlineData("menu")]
        [InlineData("preview")]
        public void NoLauncherInMainMenuOrGalaxySelect(string context)
        {
            JsonNode galaxy = Session.Sample("preview.json");
            // The preview sample is reused for both contexts, so only the context differs between
            // the two cases.
            galaxy["context"] = context;
            using Session session = new Session(galaxy);
            Assert.Contains("launcher: no button to click", session.Run("wait 0.3", "launcher"));
            Assert.Contains("launcher no", session.Show().State);
        }

        [Fact]
        public void LauncherHidesWithGameMenuAndGoesWhenGameEnds()
        {
            using Session session = new Session(Session.Sample());
            session.Run("wait 0.1");
            UIRoot.instance.uiGame.gameMenu.active = false;
            Assert.Contains("launcher hidden", session.Show().State);
            // Clearing the game instance makes the state report that there is no launcher.
            GameMain.instance = null;
            Assert.Contains("launcher no", session.Show().State);
        }

        [Fact]
        public void OpenStarMapHidesOrbitDisksKeepsLinesAndClosingRestores()
        {
            using Session session = new Session(Session.Sample());
            session.Run("starmap open");
            // The counts read as enabled out of total: opening hides all four disks and keeps all
            // four lines.
            Assert.Contains("orbit disks 0/4 lines 4/4", session.Show().State);
            session.Run("starmap close");
            Assert.Contains("orbit disks 4/4 lines 4/4", session.Show().State);
            // No config text was passed, so Session wrote no file, and this line must come from
            // the plug-in's default.
            Assert.Contains("HideOrbitDiskHaze = true", System.IO.File.ReadAllText("BepInEx/config/com.quavavex.starsystemexplorer.cfg"));
        }

        [Fact]
        public void HideOrbitDiskHazeFalseHidesNothing()
        {
            using Session session = new Session(Session.Sample(), "[Star Map]\nHideOrbitDiskHaze = false\n");
            session.Run("starmap open");
            Assert.Contains("orbit disks 4/4 lines 4/4", session.Show().State);
        }

        [Fact]
        public void OrbitFilterHidesDisksAddedLaterAndRestoresOnlyWhatItHid()
        {
            using Session session = new Session(Session.Sample());
            UIStarmap starmap = UIRoot.instance.uiGame.starmap;
            // Disk 101 is disabled before opening, so the filter finds only three disks to hide.
            starmap.GetComponentsInChildren<MeshRenderer>(true).First(r => r.gameObject.name == "orbit disk 101").enabled = false;
            session.Run("starmap open");
            // The new disk is created enabled after the map opens and still ends up hidden, which
            // gives 0/5.
            new GameObject("orbit disk 999").AddComponent<MeshRenderer>().transform.SetParent(starmap.transform, false);
            Assert.Contains("orbit disks 0/5 lines 4/4", session.Show().State);

            // Closing re-enables the three disks it hid plus disk 999, but not disk 101, which
            // gives 4/5.
            session.Run("starmap close");
            Assert.Contains("orbit disks 4/5 lines 4/4", session.Show().State);
        }
    }
}
