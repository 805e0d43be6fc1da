/*
 * Drives the explorer window in the host example with clicks on labels and scripted commands such
 * as click, drag, type, key and scroll, then checks the rows, headers and window geometry it
 * shows. Each test builds a Session over the sample galaxy, or over a generated one for scrolling,
 * and opens the window first. A header ending in two spaces and ^ or v marks the sorted column and
 * its direction.
 */
using System.Linq;
using Xunit;

namespace StarSystemExplorer.Tests
{
    /// <summary>
    /// Views, search, filters, sorting, column and window resizing and scrolling, by mouse and
    /// keyboard in the host example.
    /// </summary>
    public class InteractionTests
    {
        [Fact]
        public void SidebarViewsGroupStarsListStarsAndPutPlanetsFirst()
        {
            using Session session = new Session(Session.Sample());
            session.Open();
            // Clicking a group header collapses it: the arrow turns from v to > and its planets
            // leave the list, and a second click brings them back.
            Screen collapsed = session.Click("[v  Alpha   (2)]");
            Assert.True(collapsed.Has("[>  Alpha   (2)]"));
            Assert.False(collapsed.Has("Alpha I"));
            Assert.True(session.Click("[>  Alpha   (2)]").Has("Alpha I"));

            // The Stars view lists one row per star, sorted ascending by star name.
            Screen stars = session.Click("[Stars]");
            Assert.True(stars.Has("3 items"));
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, stars.Column("[Star system  ^]"));
            // In the Stars view the first All dropdown filters by star type, so it offers
            // GiantStar and no planet type such as Ocean.
            Screen starTypes = session.Click(stars.FindAll("[All]")[0]);
            Assert.True(starTypes.Has("Star type"));
            Assert.True(starTypes.Has("GiantStar"));
            Assert.False(starTypes.Has("Ocean"));

            // A click at 900,900 closes the open dropdown before the view changes.
            session.Run("click 900 900");
            Screen planets = session.Click("[Planets]");
            // The Planets view moves the Planet column left of Star system.
            Assert.True(planets.Find("[Planet]").X < planets.Find("[Star system  ^]").X);
            Assert.Equal(new[] { "Alpha I", "Alpha II", "Beta I", "Beta II" }, planets.Column("[Planet]"));
        }

        [Fact]
        public void SearchFiltersIgnoringCaseAndClearingRestoresRows()
        {
            using Session session = new Session(Session.Sample());
            // The search box is clicked to give it focus before typing.
            session.Open().Click("{}");
            session.Run("type bETA");
            Screen found = session.Show();
            // Matching ignores case, so bETA finds both Beta planets, and the count line notes the
            // search.
            Assert.True(found.Has("2 items matching search"));
            Assert.Equal(new[] { "Beta I", "Beta II" }, found.Column("[Planet]"));

            // Four backspaces erase the four typed letters, and the count returns to 5 items.
            session.Run("key Backspace", "key Backspace", "key Backspace", "key Backspace");
            Assert.True(session.Show().Has("5 items"));
        }

        [Theory]
        [InlineData("alpha i", "Alpha I", "Alpha II")]
        [InlineData("VOLCANIC", "Beta I")]
        [InlineData("magma", "Beta I")]
        [InlineData("deuterium", "Alpha II")]
        [InlineData("ruins", "Alpha I")]
        public void SearchMatchesPlanetTypeOceanResourcesAndAnomalyText(string query, params string[] planets)
        {
            using Session session = new Session(Session.Sample());
            session.Open().Click("{}");
            // Names match as substrings, so "alpha i" also finds Alpha II. The other cases match
            // planet type, ocean, resources and anomaly text.
            session.Run("wait 0.5", "type " + query);
            Assert.Equal(planets, session.Show().Column("[Planet]"));
        }

        [Fact]
        public void DropdownsFilterCloseOnOutsideClickAndReset()
        {
            using Session session = new Session(Session.Sample());
            // The first All dropdown lists planet types; choosing Ice relabels it [Ice] and leaves
            // only Beta II.
            Screen popup = session.Open().Click("[All]");
            Assert.True(popup.Has("Volcanic"));
            Screen ice = session.Click("Ice");
            Assert.True(ice.Has("[Ice]"));
            Assert.Equal(new[] { "Beta II" }, ice.Column("[Planet]"));

            // The second All dropdown lists star systems. A click at 900,900 outside it closes it
            // without choosing anything.
            Screen systems = session.Click("[All]");
            Assert.True(systems.Has("Gamma"));
            session.Run("click 900 900");
            Assert.False(session.Show().Has("Gamma"));

            // Reset filters returns both dropdowns to All and restores all 5 items.
            Screen reset = session.Click("[Reset filters]");
            Assert.Equal(2, reset.FindAll("[All]").Count);
            Assert.True(reset.Has("5 items"));
        }

        [Fact]
        public void StarFilterAndSearchApplyTogether()
        {
            using Session session = new Session(Session.Sample());
            session.Open().Click("{}");
            session.Run("wait 0.5", "type ice");
            Screen both = session.Show();
            Assert.Equal(new[] { "Alpha I", "Beta II" }, both.Column("[Planet]"));

            session.Click(both.FindAll("[All]")[1]);
            Assert.Equal(new[] { "Beta II" }, session.Click("Beta").Column("[Planet]"));
        }

        [Fact]
        public void HeaderSortsAscendingThenDescendingByNumberAndDistanceUnits()
        {
            using Session session = new Session(Session.Sample());
            session.Open().Click("[Planets]");
            // A first header click sorts ascending and marks it ^; a second click on the same
            // header reverses it to v.
            Screen ascending = session.Click("[Solar]");
            Assert.True(ascending.Has("[Solar  ^]"));
            Assert.Equal(new[] { "Beta II", "Alpha II", "Alpha I", "Beta I" }, ascending.Column("[Planet]"));
            Screen descending = session.Click("[Solar  ^]");
            Assert.True(descending.Has("[Solar  v]"));
            Assert.Equal(new[] { "Beta I", "Alpha I", "Alpha II", "Beta II" }, descending.Column("[Planet]"));

            Screen distance = session.Click("[Distance]");
            // Distances sort by value across units: 5.14 AU comes before 4.99 ly, which a plain
            // numeric sort of the text would put first.
            Assert.Equal(new[] { "0 AU", "5.14 AU", "4.99 ly", "5 ly" }, distance.Column("[Distance  ^]"));
        }

        [Fact]
        public void GroupedViewKeepsStarsTogetherWhenSortingDescending()
        {
            using Session session = new Session(Session.Sample());
            session.Open().Click("[Distance]");
            // Sorting distance descending reverses the planets within each star, while the groups
            // stay in the order Alpha, Beta, Gamma.
            Screen screen = session.Click("[Distance  ^]");
            Assert.Equal(new[] { "[v  Alpha   (2)]", "[v  Beta   (2)]", "[v  Gamma   (1)]" }, screen.Items.Where(i => i.Text.StartsWith("[v ")).Select(i => i.Text));
            Assert.Equal(new[] { "Alpha II", "Alpha I", "Beta II", "Beta I" }, screen.Column("[Planet]"));
        }

        /// <summary>
        /// The Planet column's width is the Type header's x minus the Planet header's x. It starts
        /// at 145, so a 60-pixel drag gives 205, and the width clamps to at most 440 and at least
        /// 145.
        /// </summary>
        [Theory]
        [InlineData(60, 205)]
        [InlineData(1000, 440)]
        [InlineData(-1000, 145)]
        public void DraggingDividerSetsClampedWidthWithoutSorting(int travel, int width)
        {
            using Session session = new Session(Session.Sample());
            Screen before = session.Open().Show();
            Screen.Item divider = before.Find("[Type]");
            // The drag starts at the Type header's left edge, the divider. Star system keeps its ^
            // afterwards, so the drag did not count as a header click that sorts.
            session.Run($"drag {divider.X} 228 {divider.X + travel} 228");
            Screen after = session.Show();
            Assert.Equal(width, after.Find("[Type]").X - after.Find("[Planet]").X);
            Assert.True(after.Has("[Star system  ^]"));
        }

        [Fact]
        public void WindowMovesByTitleResizesByEdgesAndStaysOnScreen()
        {
            using Session session = new Session(Session.Sample());
            // The window starts at 81,41 sized 1757x997. Dragging the title 50 left and 20 down
            // moves it to 31,61.
            session.Open().Run("drag 400 55 350 75");
            Assert.Contains("active at 31,61 1757x997", session.Show().State);

            // Each edge drag starts 5 pixels inside an edge: right at 1788, bottom at 1058. Width
            // drops by 783 to 974, and the bottom drag would leave 44, so height clamps to 520.
            session.Run("drag 1783 500 1000 500", "drag 500 1053 500 100");
            Assert.Contains("active at 31,61 974x520", session.Show().State);
            // The right edge stays at 31 + 974 = 1005 while the width clamps to 900, so x becomes
            // 1005 - 900 = 105.
            session.Run("drag 36 300 600 300");
            Assert.Contains("active at 105,61 900x520", session.Show().State);

            // Dragging far right stops at x 1010, so the 900-wide window ends at 1910, inside the
            // 1920-pixel default screen.
            session.Run("drag 400 75 3000 75");
            Assert.Contains("active at 1010,61 900x520", session.Show().State);
        }

        /// <summary>
        /// Thirty stars with three planets each give 90 planet rows, more than the window shows at
        /// once.
        /// </summary>
        [Fact]
        public void MouseWheelScrollsToRowsFurtherDown()
        {
            using Session session = new Session(Session.Generated("game", 30, 3));
            Screen top = session.Open().Show();
            Assert.True(top.Has("Star 01-1"));
            Assert.False(top.Has("Star 30-3"));

            // Scrolling 1000 over the list brings the last planet into view and pushes the first
            // out.
            session.Run("scroll 900 600 1000");
            Screen bottom = session.Show();
            Assert.True(bottom.Has("Star 30-3"));
            Assert.False(bottom.Has("Star 01-1"));
        }
    }
}
