/*
 * MainPage is a Silverlight page that talks to an archive web service over HTTP. It lists sensors
 * as XML, fetches one sensor's statistics or its data series, and uploads, replaces or deletes
 * files. Each handler builds a request path; when the page's base address is a file URL, the
 * request goes to a fixed local server instead of a path relative to the host. Downloaded series
 * arrive as Base64 inside XML and are split into timestamp and value arrays, then shown both as
 * text and as a line chart. listBox1's selected value names the sensor for data and statistics
 * requests, and a file must be picked through button4_Click before createButton_Click sends
 * anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Linq;
using System.Xml.Linq;
using System.Net.Browser;
using System.Net;
using System.IO;
using System.Text;
using Telerik.Windows.Controls.Charting;
using System.ComponentModel;
using LanraTix.DataArchiving;

namespace ENLIGHT_Silverlight_Application
{
    public partial class MainPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by button4_Click. createButton_Click reads the chosen file from it and returns early
        /// while it is null or holds no file.
        /// </summary>
        OpenFileDialog openFileDialog;

        public MainPage()
        {
            InitializeComponent();

            System.Diagnostics.Debug.WriteLine(WebRequest.RegisterPrefix("http://",
                  System.Net.Browser.WebRequestCreator.ClientHttp));
        }

        private Sensor mSensor;
        /// <summary>
        /// Raises PropertyChanged so the statistics TextBlocks, bound through ElementName=mainPage,
        /// refresh when a new sensor is set.
        /// </summary>
        public Sensor Sensor
        {
            get { return mSensor; }
            set
            {
                if (value != mSensor)
                {
                    mSensor = value;
                    RaisePropertyChanged("Sensor");
                }
            }
        }

        /// <summary>
        /// Asks the archive for the sensor list and binds it to listBox1. The list is cleared
        /// first, and the loading text stays visible until the reply arrives.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            loadingTextBlock.Visibility = System.Windows.Visibility.Visible;
            listBox1.ItemsSource = null;

            WebClient client = new WebClient();

            client.DownloadStringCompleted += (s, ev) =>
            {
                loadingTextBlock.Visibility = System.Windows.Visibility.Collapsed;

                // ev.Result throws if the download failed, and this handler has no catch, so such
                // an error or a missing element escapes to the application's unhandled-exception
                // handler.
                var doc = XDocument.Parse(ev.Result);

                // The query is deferred, so the Sensor objects are built only when the list box
                // enumerates ItemsSource, and a parse error surfaces then.
                listBox1.ItemsSource = from n in doc.Descendants("Sensor")
                                       select new Sensor
                                       {
                                           Name = n.Element("Name").Value,
                                           MinimumTimestamp = DateTime.Parse(n.Element("MinimumTimestamp").Value),
                                           MaximumTimestamp = DateTime.Parse(n.Element("MaximumTimestamp").Value),
                                           MinimumValue = Convert.ToDouble(n.Element("MinimumValue").Value),
                                           MaximumValue = Convert.ToDouble(n.Element("MaximumValue").Value), 
                                           NumberOfPoints = Convert.ToInt32(n.Element("NumberOfPoints").Value)
                                       };
            };

            // Example: filter text "a b" gives "Archive/Sensors?summary=false&filter=a%20b", while
            // an empty filter leaves only the summary flag.
            string requestString = "Archive/Sensors?summary=false" + (string.IsNullOrEmpty(filterTextBox.Text) ? "" : "&filter=" + Uri.EscapeDataString(filterTextBox.Text));

            // BaseAddress is the page's source address. When the page is opened from disk it
            // starts with "file", and the request goes to the local server under /ENLIGHT/.
            if (client.BaseAddress.StartsWith("file"))
                client.DownloadStringAsync(new Uri("http://127.0.0.1/ENLIGHT/" + requestString, UriKind.Absolute));
            else
                client.DownloadStringAsync(new Uri(requestString, UriKind.Relative));
        }

        /// <summary>
        /// Downloads the selected sensor's data between optional start and stop dates at the delta
        /// in dividerTextBox. It then fills the text box with one line per point and replaces the
        /// chart's series. Nothing happens when no sensor is selected.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            if (listBox1.SelectedItem != null)
            {
                loadingTextBlock.Visibility = System.Windows.Visibility.Visible;
                textBox1.Text = string.Empty;
                // The reply is labelled with the sensor asked for, even if the selection changes.
                object sensorName = listBox1.SelectedValue;

                WebClient client = new WebClient();

                client.DownloadStringCompleted += (s, ev) =>
                {
                    loadingTextBlock.Visibility = System.Windows.Visibility.Collapsed;

                    var doc = XDocument.Parse(ev.Result);

                    // The first descendant element's text is read as Base64 of the packed series:
                    // all timestamps first, then all values, each 8 bytes.
                    byte[] contents = Convert.FromBase64String(doc.Descendants().First().Value);

                    // Example: 160 bytes give a pairLength of 80 and an arrayLength of 10, which
                    // is ten Int64 tick counts followed by ten doubles.
                    int pairLength = contents.Length / 2;
                    int arrayLength = pairLength / 8;

                    long[] timestamps = new long[arrayLength];
                    double[] values = new double[arrayLength];

                    // Buffer.BlockCopy copies raw bytes in the platform's byte order, so the longs
                    // become DateTime ticks and the doubles become the measured values.
                    Buffer.BlockCopy(contents, 0, timestamps, 0, pairLength);
                    Buffer.BlockCopy(contents, pairLength, values, 0, pairLength);

                    // This is only a capacity estimate; the builder grows as needed.
                    StringBuilder sb = new StringBuilder(timestamps.Length / 5 * 30);

                    DataSeries series1 = new DataSeries();
                    LineSeriesDefinition seriesDef1 = new LineSeriesDefinition();
                    series1.Definition = seriesDef1;
                    seriesDef1.ShowItemLabels = false;
                    // NaN values are flagged IsEmpty below, and this setting draws them as gaps in
                    // the line.
                    seriesDef1.EmptyPointBehavior = EmptyPointBehavior.ShowAsBlankSpace;
                    seriesDef1.ShowItemToolTips = false;
                    seriesDef1.ShowPointMarks = false;
                    radChart.DefaultView.ChartArea.AxisX.IsDateTime = true;
                    radChart.DefaultView.ChartArea.AxisX.DefaultLabelFormat = "MM/dd";
                    radChart.DefaultView.ChartArea.EnableAnimations = false;
                    radChart.DefaultView.ChartArea.AxisY.DefaultLabelFormat = "F";

                    for (int i = 0; i < timestamps.Length; i++)
                    {
                        // Each long is read as DateTime ticks. The "G" and "F3" formats use the
                        // current culture, so a value of 2.5 prints as "2.500".
                        DateTime timestamp = new DateTime(timestamps[i]);
                        sb.AppendLine(timestamp.ToString("G") + ", " + values[i].ToString("F3"));

                        series1.Add(new DataPoint(timestamp) { YValue = values[i], IsEmpty = double.IsNaN(values[i]) });
                    }

                    // Clearing first keeps only the latest sensor on the chart.
                    radChart.DefaultView.ChartArea.DataSeries.Clear();
                    radChart.DefaultView.ChartArea.DataSeries.Add(series1);

                    textBox1.Text = sb.ToString();

                    textBlock1.Text = sensorName.ToString();

                    series1.LegendLabel = sensorName.ToString();
                };

                client.Encoding = Encoding.UTF8;

                // Dates that fail to parse are left out of the query, but the delta is always
                // sent.
                DateTime start, stop;
                string timestampFilter = string.Empty;

                // string.Format writes the parsed DateTime in the current culture's default
                // format, not the raw text that was typed.
                if (DateTime.TryParse(startTextBox.Text, out start))
                    timestampFilter = string.Format("&start={0}", start);
                if (DateTime.TryParse(stopTextBox.Text, out stop))
                    timestampFilter += string.Format("&stop={0}", stop);

                double divider;

                // Example: an empty or non-numeric divider gives "&delta=1", while "0.5" gives
                // "&delta=0.5".
                if (!(double.TryParse(dividerTextBox.Text, out divider)))
                    divider = 1;

                timestampFilter += string.Format("&delta={0}", divider);

                // The path uses listBox1.SelectedValue at send time, while the reply is labelled
                // with the sensorName captured above.
                if (client.BaseAddress.StartsWith("file"))
                    client.DownloadStringAsync(new Uri("http://localhost/ENLIGHT/Archive/Sensors/" + listBox1.SelectedValue + "/data?local=true" + timestampFilter, UriKind.Absolute));
                else
                    client.DownloadStringAsync(new Uri("Archive/Sensors/" + listBox1.SelectedValue + "/data?local=true" + timestampFilter, UriKind.Relative));
            }
        }

        /// <summary>
        /// Only an out-of-browser install checks for updates. The result is shown by the handler
        /// App attaches to CheckAndDownloadUpdateCompleted.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            if (App.Current.IsRunningOutOfBrowser)
                App.Current.CheckAndDownloadUpdateAsync();
        }

        private void button3_Click_1(object sender, RoutedEventArgs e)
        {
            // Copies the text dump of the last downloaded series.
            Clipboard.SetText(textBox1.Text);
        }

        /// <summary>
        /// A fresh dialog is created each time. Only the file name goes to fileTextBox, and that
        /// text, not the dialog, names the server-side file.
        /// </summary>
        private void button4_Click(object sender, RoutedEventArgs e)
        {
            openFileDialog = new OpenFileDialog();

            if (openFileDialog.ShowDialog() == true)
            {
                fileTextBox.Text = openFileDialog.File.Name;
            }
        }

        /// <summary>
        /// Handles the create, update and delete buttons: the sender selects the HTTP method, and
        /// the request targets Files/ followed by the name in fileTextBox.
        /// </summary>
        private void createButton_Click(object sender, RoutedEventArgs e)
        {
            // A file must have been chosen even for DELETE, because the file is read before the
            // method is known.
            if (openFileDialog == null || openFileDialog.File == null)
                return;

            loadingTextBlock.Visibility = System.Windows.Visibility.Visible;

            byte[] data;

            // The whole file is read into memory before the request is built.
            using (FileStream reader = openFileDialog.File.OpenRead())
            {
                data = new byte[reader.Length];

                reader.Read(data, 0, (int)reader.Length);

                reader.Close();
            }

            HttpWebRequest request;

            Uri host = App.Current.Host.Source;

            // A page loaded from a file URL sends requests to a fixed local server; otherwise the
            // path is resolved against the host.
            if (host.IsFile)
                request = WebRequest.Create("http://127.0.0.1/ENLIGHT/Files/" + fileTextBox.Text) as HttpWebRequest;
            else
                request = WebRequest.Create(new Uri(host, "Files/" + fileTextBox.Text)) as HttpWebRequest;

            // The clicked button decides the HTTP method: POST to create, PUT to update, DELETE to
            // delete.
            if (sender == createButton)
                request.Method = "POST";
            else if (sender == updateButton)
                request.Method = "PUT";
            else if (sender == deleteButton)
                request.Method = "DELETE";

            if (request.Method != string.Empty)
            {
                request.ContentType = "application/octet-stream";
                if (request.Method != "DELETE")
                    request.ContentLength = data.Length;

                // ContentLength comes from the file, and the body is written, only for POST and PUT.
                request.BeginGetRequestStream((requestAsyncResult) =>
                {
                    HttpWebRequest req = requestAsyncResult.AsyncState as HttpWebRequest;

                    // The request stream is opened for every method and closed by the using block
                    // before the response is requested.
                    using (Stream stream = req.EndGetRequestStream(requestAsyncResult))
                    {
                        if (req.Method != "DELETE")
                            stream.Write(data, 0, data.Length);
                    }

                    // The response is requested only after the body is written. Both callbacks run
                    // off the UI thread, so UI changes go through Dispatcher.
                    request.BeginGetResponse((responseAsyncResult) =>
                    {
                        HttpWebRequest req2 = responseAsyncResult.AsyncState as HttpWebRequest;

                        try
                        {
                            WebResponse response = req2.EndGetResponse(responseAsyncResult);
                            response.Close();
                        }
                        catch (WebException ex)
                        {
                            // The failure is thrown again on the UI thread, where App reports it.
                            Dispatcher.BeginInvoke(() => { throw ex; });
                        }

                        // Runs after a success or a caught WebException, so the loading text is
                        // hidden in either case.
                        Dispatcher.BeginInvoke(() => loadingTextBlock.Visibility = System.Windows.Visibility.Collapsed);
                    }, req);

                }, request);
            }
        }

        // Implement INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so a listener removed between the null check and
        /// the call cannot cause a null reference.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler eventHandler = PropertyChanged;
            if (eventHandler != null)
            {
                eventHandler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Fetches the summary for the selected sensor and sets Sensor, from which the bound
        /// statistics text refreshes. Sensor is cleared first so stale figures disappear.
        /// </summary>
        private void getStatisticsButton_Click(object sender, RoutedEventArgs e)
        {
            loadingTextBlock.Visibility = System.Windows.Visibility.Visible;
            Sensor = null;

            WebClient client = new WebClient();

            client.DownloadStringCompleted += (s, ev) =>
            {
                try
                {
                    var doc = XDocument.Parse(ev.Result);

                    // The root element is expected to be Sensor. Any parse or conversion failure
                    // is swallowed and leaves Sensor null.
                    var data = doc.Element("Sensor");

                    Sensor = new Sensor
                    {
                        Name = data.Element("Name").Value,
                        MinimumTimestamp = DateTime.Parse(data.Element("MinimumTimestamp").Value),
                        MaximumTimestamp = DateTime.Parse(data.Element("MaximumTimestamp").Value),
                        MinimumValue = Convert.ToDouble(data.Element("MinimumValue").Value),
                        MaximumValue = Convert.ToDouble(data.Element("MaximumValue").Value),
                        NumberOfPoints = Convert.ToInt32(data.Element("NumberOfPoints").Value)
                    };
                }
                catch { }

                loadingTextBlock.Visibility = System.Windows.Visibility.Collapsed;
            };
     
            // With no selection, SelectedValue is null and the path becomes
            // "Archive/Sensors/?local=true".
            string requestString = "Archive/Sensors/" + listBox1.SelectedValue + "?local=true";

            if (client.BaseAddress.StartsWith("file"))
                client.DownloadStringAsync(new Uri("http://127.0.0.1/ENLIGHT/" + requestString, UriKind.Absolute));
            else
                client.DownloadStringAsync(new Uri(requestString, UriKind.Relative));
        }
    }
}
