using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OblaZa.Tests
{
    public class MainWindowTests
    {
        static IEnumerable<Control> All(Control parent) { foreach (Control child in parent.Controls) { yield return child; foreach (var inner in All(child)) yield return inner; } }

        [Fact]
        public void MainWindowOpensWithItsPagesAndOneRowPerRule()
        {
            using (var form = new MainForm())
            {
                form.Show(); Application.DoEvents();
                var grid = All(form).OfType<DataGridView>().Single(g => g.Columns.Contains("eligible"));
                Assert.Equal(Catalog.Create().Select(r => r.Id), grid.Rows.Cast<DataGridViewRow>().Select(r => ((CleanupRule)r.Tag).Id));
                var pages = All(form).OfType<MaintenancePage>().ToList();
                Assert.Equal(new[] { typeof(SpaceAnalysisPage), typeof(RegistryPage), typeof(DiskPage), typeof(SoftwarePage) }, pages.Select(p => p.GetType()));
                Assert.True(grid.Visible); Assert.DoesNotContain(pages, p => p.Visible);

                var rail = All(form).OfType<SideRail>().Single();
                rail.Controls.OfType<Button>().Single(b => b.Text == "软件管理").PerformClick(); Application.DoEvents();
                Assert.False(grid.Visible); Assert.Equal(new[] { typeof(SoftwarePage) }, pages.Where(p => p.Visible).Select(p => p.GetType()));
                rail.Controls.OfType<Button>().Single(b => b.Text == "缓存清理").PerformClick(); Application.DoEvents();
                Assert.True(grid.Visible); Assert.DoesNotContain(pages, p => p.Visible);
                form.Close();
            }
        }
    }
}
