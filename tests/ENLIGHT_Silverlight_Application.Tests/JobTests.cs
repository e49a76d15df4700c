/*
 * Runs MainPage end to end against the in-process archive server replacement, driving its controls
 * through the stub UI thread the way stubs/SilverlightHost does. Every test shares one Started
 * fixture, so the page, its text boxes, the console streams and Host.Source carry over between
 * tests, and each test first sets the fields it relies on. Click waits for downloads and for
 * Loading... to be hidden before any assertion reads the page.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using LanraTix.DataArchiving;
using Telerik.Windows.Controls;
using Xunit;

namespace ENLIGHT_Silverlight_Application.Tests
{
    /// <summary>
    /// Starts the archive server replacement with a new files folder, then App as stubs/SilverlightHost
    /// does. App is one per process, so the tests share it.
    /// </summary>
    public class Started
    {
        /// <summary>
        /// A new empty temp folder, given to the server as its Files folder, so the stored files
        /// can be checked here.
        /// </summary>
        public readonly string Files = Directory.CreateTempSubdirectory().FullName;
        public readonly App App = new App();

        public Started()
        {
            new Thread(() => Assembly.Load("ArchiveServer").EntryPoint.Invoke(null, new object[] { new[] { "--Files", Files } })) { IsBackground = true }.Start();
            using HttpClient http = new HttpClient();
            // Retries until the server answers: tries 0 to 99 that fail sleep 100 ms, and a
            // failure at i == 100 escapes the filter and fails the fixture after about ten
            // seconds.
            for (int i = 0; ; i++)
            {
                try { http.GetStringAsync("http://127.0.0.1/ENLIGHT/Archive/Sensors").Wait(); break; }
                catch when (i < 100) { Thread.Sleep(100); }
            }
            // Startup runs synchronously on the UI thread, so RootVisual is set once this returns.
            App.Start(new Uri("http://127.0.0.1/ENLIGHT/ENLIGHT_Silverlight_Application.xap"));
        }
    }

    /// <summary>
    /// xUnit runs the tests of one class one after another, so they never touch the shared page at
    /// the same time.
    /// </summary>
    public class JobTests : IClassFixture<Started>
    {
        readonly Started started;
        readonly MainPage page;

        public JobTests(Started started)
        {
            this.started = started;
            page = (MainPage)started.App.RootVisual;
        }

        T Find<T>(string name) => (T)page.FindName(name);

        /// <summary>
        /// Invoke blocks until the action has run, so control state is changed on the thread
        /// MainPage uses.
        /// </summary>
        static void OnUI(Action action) => Deployment.Current.Dispatcher.Invoke(action);

        void Type(string name, string text) => OnUI(() => Find<TextBox>(name).Text = text);

        /// <summary>
        /// Clicks, then waits for the downloads, or else for Loading... to be hidden.
        /// </summary>
        void Click(string name)
        {
            // WaitIdle covers the WebClient downloads and their handlers; SpinUntil covers other
            // work, and on its 10 s timeout it only returns false, leaving the failure to the
            // assertions.
            OnUI(Find<Button>(name).RaiseClick);
            Deployment.Current.Dispatcher.WaitIdle();
            SpinWait.SpinUntil(() => Find<TextBlock>("loadingTextBlock").Visibility == Visibility.Collapsed, 10000);
        }

        string[] Listed => Find<ListBox>("listBox1").Items.Cast<Sensor>().Select(s => s.Name).ToArray();

        void Select(string sensor)
        {
            // Clears the filter so the full list is fetched; Single throws if the sensor is
            // missing or listed twice.
            Type("filterTextBox", "");
            Click("button1");
            ListBox listBox = Find<ListBox>("listBox1");
            // The stub ListBox raises no selection event, so this only sets the item MainPage
            // reads later.
            OnUI(() => listBox.SelectedItem = listBox.Items.Cast<Sensor>().Single(s => s.Name == sensor));
        }

        void GetData(string sensor, string start, string stop, string delta)
        {
            Select(sensor);
            Type("startTextBox", start);
            Type("stopTextBox", stop);
            Type("dividerTextBox", delta);
            Click("button2");
        }

        /// <summary>
        /// RemoveEmptyEntries drops the empty entry after a trailing newline, so the count equals
        /// the number of points.
        /// </summary>
        string[] DataLines => Find<TextBox>("textBox1").Text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        [Fact]
        public void StartShowsMainPageFromItsXaml()
        {
            Assert.IsType<MainPage>(started.App.RootVisual);
            Assert.Equal("Get Sensors", Find<Button>("button1").Content);
            Assert.Equal("1", Find<TextBox>("dividerTextBox").Text);
            Assert.Equal("Loading...", Find<TextBlock>("loadingTextBlock").Text);
            Assert.IsType<RadChart>(page.FindName("radChart"));
        }

        [Fact]
        public void GetSensorsListsTheSummariesAllOrFiltered()
        {
            Type("filterTextBox", "");
            Click("button1");
            // GroupBy keeps the order in which names first appear in the archive file.
            Assert.Equal(new[] { "Temperature", "Humidity", "OutdoorTemperature" }, Listed);
            Sensor humidity = Find<ListBox>("listBox1").Items.Cast<Sensor>().ElementAt(1);
            // All 10 Humidity points count, but the server leaves the NaN point out of the minimum
            // and maximum.
            Assert.Equal((55.0, 66.2, 10), (humidity.MinimumValue, humidity.MaximumValue, humidity.NumberOfPoints));

            Type("filterTextBox", "TEMP");
            Click("button1");
            Assert.Equal(new[] { "Temperature", "OutdoorTemperature" }, Listed);
            Assert.Equal(Visibility.Collapsed, Find<TextBlock>("loadingTextBlock").Visibility);
        }

        [Fact]
        public void GetDataShowsTheTextAndTheChartWithNaNEmpty()
        {
            GetData("Humidity", "", "", "1");

            Assert.Equal(10, DataLines.Length);
            // Expected text is built with the current culture, as the page formats it, so the test
            // holds in any culture.
            Assert.Equal(new DateTime(2026, 1, 1).ToString("G") + ", " + 61.0.ToString("F3"), DataLines[0]);
            Assert.Equal(new DateTime(2026, 1, 1, 3, 0, 0).ToString("G") + ", NaN", DataLines[3]);
            var series = Assert.Single(Find<RadChart>("radChart").DefaultView.ChartArea.DataSeries);
            Assert.Equal("Humidity", series.LegendLabel);
            Assert.Equal("Humidity", Find<TextBlock>("textBlock1").Text);
            // The NaN point at index 3 is the only empty chart point.
            Assert.Equal(new[] { 3 }, Enumerable.Range(0, series.Count).Where(i => series[i].IsEmpty));
            Assert.Equal((new DateTime(2026, 1, 1, 9, 0, 0), 55.0), (series[9].X, series[9].YValue));
        }

        [Theory]
        [InlineData("1/1/2026 2:00", "1/1/2026 5:00", "1", 4)]
        [InlineData("soon", "later", "x", 10)]
        [InlineData("", "", "2", 5)]
        public void GetDataSendsStartAndStopWhenTheyParseAndDeltaOrOne(string start, string stop, string delta, int points)
        {
            // Points are an hour apart: 2:00 to 5:00 inclusive gives 4; unparsable dates and delta
            // x give all 10; delta 2 keeps indices 0, 2, 4, 6, 8, which is 5.
            GetData("Temperature", start, stop, delta);

            Assert.Equal(points, DataLines.Length);
        }

        [Fact]
        public void GetStatisticsFillsTheBoundFieldsOrLeavesThemBlank()
        {
            // The six TextBlocks after getStatisticsButton in XAML order, found once; bindings
            // update these same objects.
            var fields = page.Elements.SkipWhile(e => e != page.FindName("getStatisticsButton")).OfType<TextBlock>().Take(6).ToArray();

            Select("Temperature");
            Click("getStatisticsButton");
            // The stub's binding sets string properties through ToString, hence the
            // current-culture text.
            Assert.Equal(new[] { "Temperature", new DateTime(2026, 1, 1).ToString(), new DateTime(2026, 1, 1, 9, 0, 0).ToString(), 18.9.ToString(), 24.2.ToString(), "10" },
                fields.Select(f => f.Text));

            // Reloading the list sets ItemsSource, which clears SelectedItem in the stub, so
            // statistics run with no sensor.
            Click("button1");
            Click("getStatisticsButton");
            Assert.Null(page.Sensor);
            Assert.All(fields, f => Assert.True(string.IsNullOrEmpty(f.Text)));
            Assert.Equal(Visibility.Collapsed, Find<TextBlock>("loadingTextBlock").Visibility);
        }

        [Fact]
        public void CopyPutsTheDataTextOnTheClipboard()
        {
            GetData("OutdoorTemperature", "", "", "1");
            Click("button3");

            Assert.Equal(Find<TextBox>("textBox1").Text, Clipboard.GetText());
        }

        [Fact]
        public void BrowsedFileIsCreatedUpdatedAndDeletedOnTheServer()
        {
            string local = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.txt");
            string stored = Path.Combine(started.Files, "notes.txt");
            File.WriteAllText(local, "first");
            // The stub OpenFileDialog reads the chosen path from Console.In.
            Console.SetIn(new StringReader(local + "\n"));
            Click("button4");
            Assert.Equal("notes.txt", Find<TextBox>("fileTextBox").Text);

            // started.Files starts empty, so each step finds the file as the step before left it.
            Click("createButton");
            Assert.Equal("first", File.ReadAllText(stored));
            File.WriteAllText(local, "second");
            Click("updateButton");
            Assert.Equal("second", File.ReadAllText(stored));
            Click("deleteButton");
            Assert.False(File.Exists(stored));
            Assert.Equal(Visibility.Collapsed, Find<TextBlock>("loadingTextBlock").Visibility);
        }

        /// <summary>
        /// Clicks and gives what the page printed, once Loading... is hidden.
        /// </summary>
        string Printed(string name)
        {
            // MessageBox and HtmlWindow.Eval write to Console.Out; it is restored in finally even
            // when Click throws.
            StringWriter console = new StringWriter();
            TextWriter output = Console.Out;
            Console.SetOut(console);
            try
            {
                Click(name);
                Deployment.Current.Dispatcher.WaitIdle();
            }
            finally
            {
                Console.SetOut(output);
            }
            Assert.Equal(Visibility.Collapsed, Find<TextBlock>("loadingTextBlock").Visibility);
            return console.ToString();
        }

        [Fact]
        public void UnhandledErrorIsReportedThroughTheBrowser()
        {
            // Browse is cancelled, so Create has no file and sends nothing.
            Console.SetIn(new StringReader("\n"));
            Click("button4");
            Assert.DoesNotContain("[browser script]", Printed("createButton"));

            Select("Temperature");
            // The App assembly file serves as any file that exists, so Create has something to
            // send.
            Console.SetIn(new StringReader(typeof(App).Assembly.Location + "\n"));
            Click("button4");
            Uri source = started.App.Host.Source;
            // No server runs where this page now comes from.
            started.App.Host.Source = new Uri("http://127.0.0.1:1/ENLIGHT/ENLIGHT_Silverlight_Application.xap");
            try
            {
                // Each failure has to reach HtmlWindow.Eval, which the stub prints with this
                // prefix.
                foreach (string button in new[] { "button2", "createButton", "button1" })
                    Assert.Contains("[browser script] throw new Error(\"Unhandled Error in Silverlight Application ", Printed(button));
            }
            finally
            {
                // Restored so later tests, sharing this App, reach the server again.
                started.App.Host.Source = source;
            }
        }
    }
}
