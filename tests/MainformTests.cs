using System.Windows.Forms;
using SSDP.Stubs;
using Xunit;

// One TV stand-in owns UDP 1900 and its HTTP port at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSDP.Tests
{
    /// <summary>
    /// Drives the window through its own buttons against the TV stand-in.
    /// </summary>
    public class MainformTests
    {
        /// <summary>
        /// Creates the window as Program does, shows it and clicks Scan, which returns when the
        /// scan has ended.
        /// </summary>
        private static Mainform Scan()
        {
            Mainform form = new Mainform();
            form.Show();
            Click(form, "buttonScan");
            return form;
        }

        private static void Click(Form form, string name)
        {
            ((Button)form.Controls.Find(name, true)[0]).PerformClick();
        }

        private static string Text(Form form, string name)
        {
            return form.Controls.Find(name, true)[0].Text;
        }

        [Fact]
        public void Scan2011AsksForKeyAndLogsDescription()
        {
            TvStandIn tv = new TvStandIn("2011");
            tv.Start();
            try
            {
                using (Mainform form = Scan())
                {
                    Assert.NotNull(tv.ShownKey);
                    Assert.Contains("LGE", Text(form, "textBoxLogging"));
                    Assert.Contains("<friendlyName>TV stand-in</friendlyName>", Text(form, "textBoxLogging"));
                    Assert.Contains(":8080/hdcp/api/auth", Text(form, "textBoxLogging"));
                }
            }
            finally
            {
                tv.Stop();
            }
        }

        [Fact]
        public void ScanUdapAsksForKeyThroughUdapPath()
        {
            TvStandIn tv = new TvStandIn("udap");
            tv.Start();
            try
            {
                using (Mainform form = Scan())
                {
                    Assert.NotNull(tv.ShownKey);
                    Assert.Contains(":6767/udap/api/pairing", Text(form, "textBoxLogging"));
                }
            }
            finally
            {
                tv.Stop();
            }
        }
    }
}
