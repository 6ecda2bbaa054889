/*
 * Tests the Windows Forms helpers: ColorChangeSystem, whose pushed background colours ParseList
 * reverts once they age, and RxIntegration, which adds a tab to a host form's ToolStrip and opens
 * a page in that host. The integration test builds a small MDI host with ExampleHost and sets the
 * static RxIntegration.LiveViewForm. It resets that to null afterwards because
 * WithoutAHostNoTabIsAdded expects no host.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using NorvoRo.Misc;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>ColorChangeSystem and RxIntegration (Windows Forms: run under Xvfb)</summary>
    public class FormsJobsTests
    {
        [Fact]
        public void ColourChangesShowAndRevertWhenAged()
        {
            var ccs = new ColorChangeSystem();
            using (var button = new Button())
            using (var grid = new DataGridView())
            {
                // The grid needs a column and a row before Cells[0] exists.
                grid.Columns.Add("v", "v");
                grid.Rows.Add("1");
                DataGridViewCell cell = grid.Rows[0].Cells[0];

                ccs.PushColorChange(button, Color.White);                                          // green for a second
                ccs.ExplicitSetColorChange(cell, DateTime.Now.AddSeconds(-1), Color.Yellow, Color.Red);  // already aged
                ccs.PushColorChange("no BackColor here");                                          // neither kind: ignored
                // A push shows its colour at once: the button turns green although White was
                // passed, and the cell takes Red, the last of its two colours, with Yellow held
                // for the revert.
                Assert.Equal(Color.Green, button.BackColor);
                Assert.Equal(Color.Red, cell.Style.BackColor);

                // ParseList reverts only aged entries: the cell, dated a second back, returns to
                // Yellow. The button's entry is younger than a second, so the next assertion
                // relies on reaching it within that second.
                ccs.ParseList();
                Assert.Equal(Color.Yellow, cell.Style.BackColor);
                Assert.Equal(Color.Green, button.BackColor);

                ccs.ClearList();
                // Pushed with only a time, the cell reverts to SystemColors.Control rather than to
                // a given colour.
                ccs.PushColorChange(cell, DateTime.Now.AddSeconds(-1));
                ccs.ParseList();
                Assert.Equal(SystemColors.Control, cell.Style.BackColor);
                Assert.Equal(Color.Green, button.BackColor);   // dropped by ClearList: never reverted
            }
        }

        // Stands in for the host's (Live-View's) main form: an MDI form whose ContainerControl holds a UserControl with the tab ToolStrip
        static Form ExampleHost(out ToolStrip strip, out Control above)
        {
            var host = new Form { IsMdiContainer = true };
            var tabs = new UserControl { Height = 60 };
            above = new Panel { Height = 20 };
            // The strip sits at Top 20, just under the 20-high panel, so the test can see both
            // shift when a tab is added.
            strip = new ToolStrip { Top = 20 };
            strip.Items.Add("Sites");
            strip.Items.Add("Live");
            strip.Items.Add("Trends");
            tabs.Controls.Add(above);
            tabs.Controls.Add(strip);
            var container = new ContainerControl();
            container.Controls.Add(tabs);
            host.Controls.Add(container);
            return host;
        }

        [Fact]
        public void RxIntegrationAddsATabThatOpensThePageInTheHost()
        {
            ToolStrip strip;
            Control above;
            using (Form host = ExampleHost(out strip, out above))
            using (var page = new Form())
            {
                host.Show();
                // Set before the constructor runs so it finds this host; the finally resets it for
                // the other tests.
                RxIntegration.LiveViewForm = host;
                try
                {
                    // Positions are taken before the tab is added so growth can be compared.
                    int top = above.Top, height = strip.Height;
                    new RxIntegration(page, "Rx Probes", false);
                    // The new tab is inserted at index 2, between Live and Trends, not appended.
                    Assert.Equal(new[] { "Sites", "Live", "Rx Probes", "Trends" }, new[] { 0, 1, 2, 3 }.Select(i => strip.Items[i].Text));
                    // The message prints all four numbers when the assertion fails.
                    Assert.True(strip.Height > height && above.Top > top, strip.Height + " " + height + " " + above.Top + " " + top);

                    // Clicking the added tab must open the page as an MDI child of the host, shown
                    // and filling it.
                    strip.Items[2].PerformClick();
                    Assert.Same(host, page.MdiParent);
                    Assert.True(page.Visible);
                    Assert.Equal(DockStyle.Fill, page.Dock);
                }
                finally { RxIntegration.LiveViewForm = null; }
            }
        }

        [Fact]
        public void WithoutAHostNoTabIsAdded()
        {
            using (var page = new Form())
            {
                var rx = new RxIntegration(page, "Rx Probes", true);   // no U-View open nor installed
                Assert.Null(rx.RxParentForm);
                // A path that does not exist gives null rather than an exception.
                Assert.Null(RxIntegration.LoadAllLiveViewAssemblies(AppDomain.CurrentDomain, "/nowhere/U-View.exe", true));
            }
        }
    }
}
