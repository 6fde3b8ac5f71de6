using System;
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
        /// Starts the stand-in, creates the window as Program does, shows it, clicks Scan (which
        /// returns when the scan has ended) and hands both to check.
        /// </summary>
        private static void AfterScan(string protocol, Action<TvStandIn, Mainform> check)
        {
            TvStandIn tv = new TvStandIn(protocol);
            tv.Start();
            try
            {
                using (Mainform form = new Mainform())
                {
                    // PerformClick raises Click only when the button can be selected, which needs
                    // the window to be shown.
                    form.Show();
                    Click(form, "buttonScan");
                    check(tv, form);
                }
            }
            finally
            {
                tv.Stop();
            }
        }

        private static Control Find(Form form, string name)
        {
            // Searches nested containers too; indexing [0] throws when no control has that name,
            // so a renamed control fails here.
            return form.Controls.Find(name, true)[0];
        }

        private static void Click(Form form, string name)
        {
            ((Button)Find(form, name)).PerformClick();
        }

        private static void SendKey(Form form, string key)
        {
            // The key goes in through the text box, as a user would type it.
            Find(form, "textBoxKey").Text = key;
            Click(form, "buttonKey");
        }

        [Fact]
        public void Scan2011AsksForKeyAndLogsDescription()
        {
            AfterScan("2011", (tv, form) =>
            {
                Assert.NotNull(tv.ShownKey);
                Assert.Contains("LGE", Find(form, "textBoxLogging").Text);
                Assert.Contains("<friendlyName>TV stand-in</friendlyName>", Find(form, "textBoxLogging").Text);
                Assert.Contains(":8080/hdcp/api/auth", Find(form, "textBoxLogging").Text);
            });
        }

        [Fact]
        public void ScanUdapAsksForKeyThroughUdapPath()
        {
            AfterScan("udap", (tv, form) =>
            {
                Assert.NotNull(tv.ShownKey);
                Assert.Contains(":6767/udap/api/pairing", Find(form, "textBoxLogging").Text);
            });
        }

        [Fact]
        public void SendKey2011RefusesWrongKeyThenPairsWithShownKey()
        {
            AfterScan("2011", (tv, form) =>
            {
                // Taken before any key is sent: a refused key must leave the channel at this
                // value.
                int channel = tv.Channel;
                SendKey(form, "wrong");
                Click(form, "buttonChannelUp");
                Assert.Equal(channel, tv.Channel);
                Assert.DoesNotContain("<session>", Find(form, "textBoxLogging").Text);

                // ShownKey was set by the TV during the scan.
                SendKey(form, tv.ShownKey);
                Assert.Contains("<session>", Find(form, "textBoxLogging").Text);
            });
        }

        [Fact]
        public void ChannelUp2011MovesChannelUpOnEachClick()
        {
            AfterScan("2011", (tv, form) =>
            {
                int channel = tv.Channel;
                SendKey(form, tv.ShownKey);
                Click(form, "buttonChannelUp");
                Click(form, "buttonChannelUp");
                Assert.Equal(channel + 2, tv.Channel);

                // A TV that is switched off refuses the connection: the click must return, not throw.
                tv.Stop();
                Click(form, "buttonChannelUp");
                // Still two above the start: the refused click changed nothing.
                Assert.Equal(channel + 2, tv.Channel);
            });
        }

        [Fact]
        public void UdapPairsWithShownKeyAndMovesChannelUp()
        {
            AfterScan("udap", (tv, form) =>
            {
                int channel = tv.Channel;
                SendKey(form, tv.ShownKey);
                Click(form, "buttonChannelUp");
                Assert.Equal(channel + 1, tv.Channel);
                Assert.Contains(":6767/udap/api/command", Find(form, "textBoxLogging").Text);
            });
        }
    }
}
