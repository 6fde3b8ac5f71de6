using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;

namespace SSDP
{
    /// <summary>
    /// The scan handler runs on the UI thread and blocks it until a device answers or the scan
    /// times out.
    /// </summary>
    public class Mainform : Form
    {
        /// <summary>
        /// Shared between the UI thread and the ScanTimeout pool thread. Null means no scan is
        /// listening, and both scan loops treat null as their stop signal.
        /// </summary>
        private UdpClient _ssdpSocket = null;
        private System.ComponentModel.IContainer components;
        private Button buttonScan;
        private TextBox textBoxLogging;
        private TextBox textBoxKey;
        private Button buttonKey;
        private Button buttonChannelUp;
        /// <summary>
        /// "6767" selects the envelope/udap format; any other value, "8080" after a scan, selects
        /// the auth/command format under /hdcp/api.
        /// </summary>
        private string _port = "";
        private string _ip = "";
        /// <summary>
        /// Filled only by the non-6767 pairing path in buttonKey_Click and sent with every non-6767
        /// key command.
        /// </summary>
        private string _sessionID = "";

        public Mainform()
        {
            InitializeComponent();
            // Key entry and commands stay disabled until a scan has set _ip and _port.
            textBoxKey.Enabled = false;
            buttonKey.Enabled = false;
            buttonChannelUp.Enabled = false;
        }

        /// <summary>
        /// Returns the text between the first opening tag and the first closing tag. For example,
        /// "&lt;session&gt;42&lt;/session&gt;" with tag "session" gives xStart 9 and xEnd 11, so it
        /// returns "42". Both tags must be present in that order, or Substring throws.
        /// </summary>
        private string GetXMLTag(string buffer, string tag)
        {
            string StartTag = "<" + tag + ">";
            string EndTag = "</" + tag + ">";
            int xStart = buffer.IndexOf(StartTag) + StartTag.Length;
            int xEnd = buffer.IndexOf(EndTag);
            return (buffer.Substring(xStart, xEnd - xStart));
        }

        /// <summary>
        /// Runs on a pool thread and closes the listener after 10 seconds. Nulling _ssdpSocket
        /// makes the receive loops in buttonScan_Click stop, and an in-flight call on the closed
        /// socket ends up in its catch. listener is the scan's own: the field is cleared in one
        /// step and only while it still holds that listener, so a later scan's is left alone.
        /// </summary>
        private void ScanTimeout(object listener)
        {
            Thread.Sleep(10000);
            if (Interlocked.CompareExchange(ref _ssdpSocket, null, (UdpClient)listener) == listener)
            {
                ((UdpClient)listener).Close();
            }
        }


        /// <summary>
        /// Posts the envelope and returns the response body, or the exception message if the
        /// response fails. Callers cannot tell the two apart, so buttonKey_Click only looks for
        /// "session" in the text. Errors while connecting or writing the request are caught too.
        /// </summary>
        public string HttpPost(string ip, string port, string path, string envelope)
        {
            string url = "http://" + ip + ":" + port + path;
            // The URL is logged before the request, so a failed call still shows where it was
            // sent.
            textBoxLogging.Text += "\r\n\r\n" + url + "\r\n\r\n";
            textBoxLogging.Refresh();
            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            webRequest.Method = "POST";
            // Port 6767 gets a SOAPAction header and an XML content type; every other port gets
            // neither the header nor that type.
            if (port == "6767")
            {
                webRequest.Headers.Add("SOAPAction", "urn:schemas-udap:service:netrcu:1");
            }
            if (port == "6767")
            {
                webRequest.ContentType = "text/xml; charset=UTF-8";
            }
            else
            {
                webRequest.ContentType = "application/atom+xml"; /* must be application/atom+xml for 2011 model */
            }

            webRequest.UserAgent = "UDAP/2.0";

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(envelope);
            // The length is the UTF-8 byte count rather than the string length, so it stays right
            // when the key text holds non-ASCII characters.
            webRequest.ContentLength = bytes.Length;

            try
            {
                // The body must be written and its stream closed before GetResponse sends the
                // request.
                using (Stream os = webRequest.GetRequestStream())
                {
                    os.Write(bytes, 0, bytes.Length);
                }

                using (WebResponse webResponse = webRequest.GetResponse())
                using (Stream stream = webResponse.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    string resultString = reader.ReadToEnd();

                    textBoxLogging.Text += "\r\n\r\n" + resultString + "\r\n\r\n";
                    textBoxLogging.Refresh();

                    return resultString;
                }


            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private string RequestPairingKey()
        {
            // Builds the 6767-format request that asks the device to show its pairing key.
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            envelope.AppendLine("<envelope>");
            envelope.AppendLine("<api type=\"pairing\">");
            envelope.AppendLine("<name>showKey</name>");
            envelope.AppendLine("</api>");
            envelope.AppendLine("</envelope>");
            return (envelope.ToString());
        }

        private string RequestPairingKey2011()
        {
            // Builds the key-display request for the non-6767 format, posted to /hdcp/api/auth.
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            envelope.AppendLine("<auth>");
            envelope.AppendLine("<type>AuthKeyReq</type>");
            envelope.AppendLine("</auth>");
            return (envelope.ToString());
        }

        private string RequestPairing(string key)
        {
            // The key typed by the user goes into <value> as is. The fixed <port> element is sent
            // with it.
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            envelope.AppendLine("<envelope>");
            envelope.AppendLine("<api type=\"pairing\">");
            envelope.AppendLine("<name>hello</name>");
            envelope.AppendLine("<value>" + key + "</value>");
            envelope.AppendLine("<port>6767</port>");
            envelope.AppendLine("</api>");
            envelope.AppendLine("</envelope>");
            return (envelope.ToString());
        }

        private string RequestPairing2011(string key)
        {
            // Pairing for the non-6767 format. A reply containing a <session> element gives the ID
            // that HandleKeyInput2011 needs.
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            envelope.AppendLine("<auth>");
            envelope.AppendLine("<type>AuthReq</type>");
            envelope.AppendLine("<value>" + key + "</value>");
            envelope.AppendLine("</auth>");
            return (envelope.ToString());
        }

        private string HandleKeyInput(string key)
        {
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            envelope.AppendLine("<envelope>");
            envelope.AppendLine("<api type=\"command\">");
            envelope.AppendLine("<name>HandleKeyInput</name>");
            envelope.AppendLine("<value>" + key + "</value>");
            envelope.AppendLine("</api>");
            envelope.AppendLine("</envelope>");
            return (envelope.ToString());
        }

        /// <summary>
        /// Unlike the 6767 command, this one carries the session ID from pairing. Before Send key
        /// succeeds it is an empty string.
        /// </summary>
        private string HandleKeyInput2011(string sessionID, string key)
        {
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            envelope.AppendLine("<command>");
            envelope.AppendLine("<session>" + sessionID + "</session>");
            envelope.AppendLine("<type>HandleKeyInput</type>");
            envelope.AppendLine("<value>" + key + "</value>");
            envelope.AppendLine("</command>");
            return (envelope.ToString());
        }

        private void buttonScan_Click(object sender, EventArgs e)
        {
            // All controls stay off during the scan so no request is made with a stale or empty
            // _ip.
            buttonScan.Enabled = false;
            textBoxKey.Enabled = false;
            buttonKey.Enabled = false;
            buttonChannelUp.Enabled = false;

            IPAddress IP_MULTICAST = IPAddress.Parse("239.255.255.250");
            int MULTICAST_PORT = 1900;

            // The scan uses only the first address of the host, both as the bind address and as
            // the multicast interface.
            IPAddress[] addressList = Dns.GetHostByName(Dns.GetHostName()).AddressList;

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the system choose a free port. Replies to the M-SEARCH come back to that
            // port.
            IPEndPoint endPoint = new IPEndPoint(addressList[0], 0);

            socket.Bind(endPoint);
            socket.EnableBroadcast = true;

            MulticastOption option = new MulticastOption(IP_MULTICAST, addressList[0]);

            socket.SetSocketOption(SocketOptionLevel.IP,
                                        SocketOptionName.AddMembership, option);

            IPEndPoint multicastEndPoint = new IPEndPoint(IP_MULTICAST, MULTICAST_PORT);

            String dataToSend = "M-SEARCH * HTTP/1.1\r\n";
            dataToSend += "HOST: 239.255.255.250:1900\r\n";
            dataToSend += "MAN: \"ssdp:discover\"\r\n";
            dataToSend += "ST: urn:schemas-udap:service:netrcu:1\r\n";
            dataToSend += "MX: 3\r\n";
            dataToSend += "USER-AGENT: UDAP/2.0\r\n\r\n";

            Byte[] send_buffer = Encoding.ASCII.GetBytes(dataToSend);

            // Multicast the M-SEARCH...3 times
            socket.SendTo(send_buffer, multicastEndPoint);
            socket.SendTo(send_buffer, multicastEndPoint);
            socket.SendTo(send_buffer, multicastEndPoint);

            // Read before Close, so the UdpClient below can bind the same address and port and
            // receive the replies.
            IPEndPoint localEndPoint = (IPEndPoint)socket.LocalEndPoint;
            // Close off the socket so it can be reused by the listener for detection of replies

            socket.Close();

            _ssdpSocket = new UdpClient(localEndPoint);
            // The listener is passed in so ScanTimeout closes only this scan's socket.
            ThreadPool.QueueUserWorkItem(ScanTimeout, _ssdpSocket);
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            String url = "";

            int timeout;
            byte[] buffer;
            // The outer loop resumes polling after any exception is logged. It ends once
            // ScanTimeout has set the field to null.
            while (_ssdpSocket != null)
            {
                remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    timeout = 0;
                    while (_ssdpSocket != null)
                    {
                        // Available is polled instead of calling a blocking Receive, so the 50 ms
                        // sleep and tick count below can end the wait.
                        if (_ssdpSocket.Available > 0)
                        {
                            buffer = _ssdpSocket.Receive(ref remoteEndPoint);
                            String recv_data = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
                            textBoxLogging.Text += recv_data + "\r\n";
                            // The handler blocks the message loop, so Refresh forces each log
                            // update to paint during the scan.
                            textBoxLogging.Refresh();

                            int httpIndex = recv_data.IndexOf("http://");
                            if (httpIndex == -1)
                            {
                                // Replies without a URL are skipped. timeout is not reset, so they
                                // do not extend the scan.
                                continue;
                            }

                            // Searches from the URL to the end of the reply. If there is no CRLF,
                            // eolIndex is -1, Substring throws, and the catch logs the error.
                            int eolIndex = recv_data.IndexOf("\r\n", httpIndex, (recv_data.Length - httpIndex - 1));
                            // "LGE" is checked first, so a reply containing both markers gets port
                            // 8080. A reply with neither leaves url empty and the loop keeps
                            // waiting.
                            if (recv_data.Contains("LGE") || recv_data.Contains("netrcu"))
                            {
                                url = recv_data.Substring(httpIndex, eolIndex - httpIndex);
                                if (recv_data.Contains("LGE"))
                                {
                                    _port = "8080";
                                }
                                else
                                {
                                    _port = "6767";
                                }
                            }
                            textBoxLogging.Text += url + "\r\n\r\n";
                            textBoxLogging.Refresh();


                            if (url.Length > 0)
                            {
                                // The description document at the reply's URL is fetched only so
                                // it can be logged.
                                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(url);
                                wr.UserAgent = "UDAP/2.0";
                                using (WebResponse wresp = wr.GetResponse())
                                using (Stream s = wresp.GetResponseStream())
                                using (StreamReader sr = new StreamReader(s, System.Text.Encoding.UTF8))
                                {
                                    string xml = sr.ReadToEnd();
                                    textBoxLogging.Text += xml + "\r\n\r\n";
                                    textBoxLogging.Refresh();
                                }
                                string[] urlArray = url.Substring(7).Split(':');
                                _ip = urlArray[0];
                                if (_port == "6767")
                                {
                                    // The response is ignored here; the request only makes the
                                    // device show the key the user must type.
                                    HttpPost(_ip, _port, "/udap/api/pairing", RequestPairingKey());
                                }
                                else
                                {
                                    HttpPost(_ip, _port, "/hdcp/api/auth", RequestPairingKey2011());
                                }
                                buttonScan.Enabled = true;
                                textBoxKey.Enabled = true;
                                buttonKey.Enabled = true;
                                buttonChannelUp.Enabled = true;
                                // The field is cleared here, so ScanTimeout's compare fails and
                                // the socket is not closed a second time.
                                if (_ssdpSocket != null)
                                {
                                    _ssdpSocket.Close();
                                    _ssdpSocket = null;
                                }
                                return;
                            }
                            continue;
                        }
                        Thread.Sleep(50);

                        // Ticks of 50 ms, so 201 of them give about 10 s, the same span
                        // ScanTimeout waits. Only Scan is re-enabled, because no device was found.
                        if (++timeout > 200)
                        {
                            if (_ssdpSocket != null)
                            {
                                _ssdpSocket.Close();
                                _ssdpSocket = null;
                            }
                            buttonScan.Enabled = true;
                            textBoxLogging.Text += "\r\n\r\nTimeout in Loop!!!\r\n\r\n";
                            textBoxLogging.Refresh();
                            return;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Errors from the description fetch or from a socket closed by ScanTimeout
                    // land here. The scan then continues, or the outer loop ends if the field is
                    // null.
                    textBoxLogging.Text += "\r\n\r\n" + exception.Message + "\r\n\r\n";
                    textBoxLogging.Refresh();
                }
            }

            if (_ssdpSocket != null)
            {
                _ssdpSocket.Close();
                _ssdpSocket = null;
            }
            // Reached when ScanTimeout closed the listener before any matching reply arrived.
            buttonScan.Enabled = true;
            textBoxLogging.Text += "\r\n\r\nExit 2!!!\r\n\r\n";
            textBoxLogging.Refresh();
        }


        private void buttonKey_Click(object sender, EventArgs e)
        {
            // _ip and _port come from the last successful scan. On the 6767 path the response is
            // not examined.
            if (_port == "6767")
            {
                HttpPost(_ip, _port, "/udap/api/pairing", RequestPairing(textBoxKey.Text));
            }
            else
            {
                string resultString = HttpPost(_ip, _port, "/hdcp/api/auth", RequestPairing2011(textBoxKey.Text));
                // The body is searched for "session" before GetXMLTag is called; a body without it
                // leaves _sessionID unchanged.
                if (resultString.Contains("session"))
                {
                    _sessionID = GetXMLTag(resultString, "session");
                }
            }
        }

        private void buttonChannelUp_Click(object sender, EventArgs e)
        {
            // On the non-6767 path the command uses _sessionID, so Send key must have stored it
            // first.
            if (_port == "6767")
            {
                HttpPost(_ip, _port, "/udap/api/command", HandleKeyInput("27")); /* channel up 27 */
            }
            else
            {
                HttpPost(_ip, _port, "/hdcp/api/dtv_wifirc", HandleKeyInput2011(_sessionID, "0")); /* channel up 0 */
            }

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose, not from a finalizer. The base
            // Form then releases its controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonScan = new System.Windows.Forms.Button();
            this.textBoxLogging = new System.Windows.Forms.TextBox();
            this.textBoxKey = new System.Windows.Forms.TextBox();
            this.buttonKey = new System.Windows.Forms.Button();
            this.buttonChannelUp = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonScan
            // 
            this.buttonScan.Location = new System.Drawing.Point(10, 14);
            this.buttonScan.Name = "buttonScan";
            this.buttonScan.Size = new System.Drawing.Size(98, 23);
            this.buttonScan.TabIndex = 0;
            this.buttonScan.Text = "Scan";
            this.buttonScan.UseVisualStyleBackColor = true;
            this.buttonScan.Click += new System.EventHandler(this.buttonScan_Click);
            // 
            // textBoxLogging
            // 
            this.textBoxLogging.AcceptsReturn = true;
            this.textBoxLogging.Location = new System.Drawing.Point(116, 14);
            this.textBoxLogging.Multiline = true;
            this.textBoxLogging.Name = "textBoxLogging";
            this.textBoxLogging.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxLogging.Size = new System.Drawing.Size(805, 588);
            this.textBoxLogging.TabIndex = 1;
            // 
            // textBoxKey
            // 
            this.textBoxKey.Location = new System.Drawing.Point(10, 59);
            this.textBoxKey.Name = "textBoxKey";
            this.textBoxKey.Size = new System.Drawing.Size(98, 20);
            this.textBoxKey.TabIndex = 2;
            // 
            // buttonKey
            // 
            this.buttonKey.Location = new System.Drawing.Point(12, 85);
            this.buttonKey.Name = "buttonKey";
            this.buttonKey.Size = new System.Drawing.Size(98, 23);
            this.buttonKey.TabIndex = 3;
            this.buttonKey.Text = "Send key";
            this.buttonKey.UseVisualStyleBackColor = true;
            this.buttonKey.Click += new System.EventHandler(this.buttonKey_Click);
            // 
            // buttonChannelUp
            // 
            this.buttonChannelUp.Location = new System.Drawing.Point(12, 114);
            this.buttonChannelUp.Name = "buttonChannelUp";
            this.buttonChannelUp.Size = new System.Drawing.Size(98, 23);
            this.buttonChannelUp.TabIndex = 4;
            this.buttonChannelUp.Text = "Cannel Up";
            this.buttonChannelUp.UseVisualStyleBackColor = true;
            this.buttonChannelUp.Click += new System.EventHandler(this.buttonChannelUp_Click);
            // 
            // Mainform
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(948, 624);
            this.Controls.Add(this.buttonChannelUp);
            this.Controls.Add(this.buttonKey);
            this.Controls.Add(this.textBoxKey);
            this.Controls.Add(this.textBoxLogging);
            this.Controls.Add(this.buttonScan);
            this.Name = "Mainform";
            this.Text = "Form1";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion



    }
}
