// Stand-in for the Silverlight runtime (the browser plug-in): the members that App, MainPage and their
// generated page code call, holding state; nothing is drawn. The members marked "host side" are for
// stubs/SilverlightHost and the tests, which play the browser's part.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public bool IsRunningOutOfBrowser => false;

        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public event EventHandler<CheckAndDownloadUpdateCompletedEventArgs> CheckAndDownloadUpdateCompleted;

        /// <summary>
        /// There is no update server: the answer is that no update is available.
        /// </summary>
        public void CheckAndDownloadUpdateAsync()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => CheckAndDownloadUpdateCompleted?.Invoke(this, new CheckAndDownloadUpdateCompletedEventArgs()));
        }

        /// <summary>
        /// Host side: starts the application as the plug-in does for the page at source.
        /// </summary>
        public void Start(Uri source)
        {
            Host.Source = source;
            Deployment.Current.Dispatcher.Invoke(() => Startup?.Invoke(this, new StartupEventArgs()));
        }

        /// <summary>
        /// Host side: the page is closed.
        /// </summary>
        public void Stop()
        {
            Deployment.Current.Dispatcher.Invoke(() => Exit?.Invoke(this, EventArgs.Empty));
        }

        internal void OnUnhandledException(ApplicationUnhandledExceptionEventArgs e)
        {
            UnhandledException?.Invoke(this, e);
        }

        /// <summary>
        /// Builds the component from its embedded XAML: elements the stand-ins hold are created and
        /// named, events joined to the component's methods, properties set and bindings kept.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(";component/");
            XDocument doc = XDocument.Load(Assembly.Load(parts[0]).GetManifestResourceStream(parts[1]));
            FrameworkElement root = component as FrameworkElement ?? new FrameworkElement();
            List<Action> bindings = new List<Action>();

            foreach (XElement e in doc.Root.DescendantsAndSelf())
            {
                object element = e == doc.Root ? component : Create(e.Name);
                if (element == null)
                    continue;
                if (element != component)
                    root.Elements.Add(element);

                foreach (XAttribute a in e.Attributes().Where(a => !a.IsNamespaceDeclaration))
                {
                    string name = a.Name.LocalName;
                    if (a.Name == x + "Name")
                        root.Names[a.Value] = element;
                    else if (a.Name.Namespace != XNamespace.None)
                        continue;
                    else if (a.Value.StartsWith("{Binding "))
                        bindings.Add(() => Bind(element, element.GetType().GetProperty(name), a.Value, root));
                    else if (element.GetType().GetEvent(name) is EventInfo ev)
                        ev.AddEventHandler(element, Delegate.CreateDelegate(ev.EventHandlerType, component, a.Value));
                    else if (element.GetType().GetProperty(name) is PropertyInfo p && p.CanWrite)
                        Set(element, p, a.Value);
                }
            }
            bindings.ForEach(b => b());
        }

        static object Create(XName name)
        {
            string ns = name.NamespaceName;
            Assembly own = typeof(Application).Assembly;
            Type type = ns.StartsWith("clr-namespace:")
                ? Type.GetType(ns.Substring(14).Replace(";assembly=", "." + name.LocalName + ", "))
                : own.GetType("System.Windows.Controls." + name.LocalName) ?? own.GetType("System.Windows." + name.LocalName);
            return type == null ? null : Activator.CreateInstance(type);
        }

        /// <summary>
        /// {Binding Path, ElementName=N}: sets the target from the named element's path, and again on
        /// each PropertyChanged of that element.
        /// </summary>
        static void Bind(object target, PropertyInfo property, string binding, FrameworkElement root)
        {
            string[] parts = binding.Substring(9).TrimEnd('}').Split(',').Select(s => s.Trim()).ToArray();
            object source = root.Names[parts.First(s => s.StartsWith("ElementName=")).Substring(12)];
            void Update() => Set(target, property, PathValue(source, parts[0]));
            Update();
            if (source is INotifyPropertyChanged notifying)
                notifying.PropertyChanged += (s, e) => Update();
        }

        static void Set(object target, PropertyInfo property, object value)
        {
            Type type = property.PropertyType;
            property.SetValue(target, type.IsEnum ? Enum.Parse(type, (string)value) : type == typeof(string) ? value?.ToString() : value);
        }

        internal static object PathValue(object item, string path)
        {
            foreach (string part in path.Split('.'))
                item = item?.GetType().GetProperty(part).GetValue(item);
            return item;
        }
    }

    public class SilverlightHost
    {
        public Uri Source { get; set; }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class StartupEventArgs : EventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception exception)
        {
            ExceptionObject = exception;
        }

        public Exception ExceptionObject { get; }
        public bool Handled { get; set; }
    }

    public class CheckAndDownloadUpdateCompletedEventArgs : EventArgs
    {
        public bool UpdateAvailable { get; }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> Names { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Host side: the elements loaded from this component's XAML, in document order.
        /// </summary>
        public List<object> Elements { get; } = new List<object>();

        public Dispatcher Dispatcher => Deployment.Current.Dispatcher;

        public object FindName(string name)
        {
            return Names.GetValueOrDefault(name);
        }
    }

    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.WriteLine("[message box] " + messageBoxText);
        }
    }

    public static class Clipboard
    {
        static string text;

        public static void SetText(string text)
        {
            Clipboard.text = text;
        }

        /// <summary>
        /// Host side: the text last set.
        /// </summary>
        public static string GetText()
        {
            return text;
        }
    }
}

namespace System.Windows.Controls
{
    public class UserControl : FrameworkElement
    {
    }

    public class Grid : FrameworkElement
    {
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class TextBox : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Button : FrameworkElement
    {
        public object Content { get; set; }
        public event EventHandler<RoutedEventArgs> Click;

        /// <summary>
        /// Host side: the person clicks the button.
        /// </summary>
        public void RaiseClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class ListBox : FrameworkElement
    {
        IEnumerable itemsSource;

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                Items = value == null ? new List<object>() : value.Cast<object>().ToList();
                SelectedItem = null;
            }
        }

        /// <summary>
        /// Host side: the items as listed; SelectedItem is set to one of them.
        /// </summary>
        public List<object> Items { get; private set; } = new List<object>();
        public object SelectedItem { get; set; }
        public object SelectedValue => Application.PathValue(SelectedItem, SelectedValuePath);
        public string DisplayMemberPath { get; set; }
        public string SelectedValuePath { get; set; }
    }

    /// <summary>
    /// Asks on the console for the path of the file, as the person choosing it.
    /// </summary>
    public class OpenFileDialog
    {
        public FileInfo File { get; private set; }

        public bool? ShowDialog()
        {
            Console.Write("[open file] path: ");
            string path = Console.ReadLine();
            if (string.IsNullOrEmpty(path))
                return false;
            File = new FileInfo(path);
            return true;
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// The one UI thread. An exception there goes to Application.UnhandledException and is thrown on
    /// unless the handler marks it handled.
    /// </summary>
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            new Thread(Run) { IsBackground = true, Name = "UI" }.Start();
        }

        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        /// <summary>
        /// Host side: runs the action on the UI thread and waits for it.
        /// </summary>
        public void Invoke(Action a)
        {
            using ManualResetEventSlim done = new ManualResetEventSlim();
            BeginInvoke(() => { try { a(); } finally { done.Set(); } });
            done.Wait();
        }

        /// <summary>
        /// Host side: waits until no download of a WebClient is pending and the UI thread is idle.
        /// </summary>
        public void WaitIdle()
        {
            do
            {
                while (System.Net.WebClient.Pending > 0)
                    Thread.Sleep(10);
                Invoke(() => { });
            }
            while (System.Net.WebClient.Pending > 0 || queue.Count > 0);
        }

        void Run()
        {
            foreach (Action a in queue.GetConsumingEnumerable())
            {
                try
                {
                    a();
                }
                catch (Exception ex)
                {
                    ApplicationUnhandledExceptionEventArgs e = new ApplicationUnhandledExceptionEventArgs(ex);
                    Application.Current.OnUnhandledException(e);
                    if (!e.Handled)
                        throw;
                }
            }
        }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    /// <summary>
    /// The browser's window: script given to Eval is written to the console, as the page would show it.
    /// </summary>
    public class HtmlWindow
    {
        public object Eval(string code)
        {
            Console.WriteLine("[browser script] " + code);
            return null;
        }
    }
}

namespace System.Windows.Ink
{
    public class Stroke
    {
    }
}

namespace System.Windows.Media.Animation
{
    public class Storyboard
    {
    }
}
