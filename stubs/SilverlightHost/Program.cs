// Stands in for the browser and its Silverlight plug-in: starts App for the page at SOURCE, prints the
// page, then takes the person's commands a line each until the end of input:
// type NAME TEXT, click NAME, select NAME VALUE, show, wait.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls;

ENLIGHT_Silverlight_Application.App app = new ENLIGHT_Silverlight_Application.App();
app.Start(new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1/ENLIGHT/ENLIGHT_Silverlight_Application.xap"));
FrameworkElement page = (FrameworkElement)app.RootVisual;
Dispatcher ui = Deployment.Current.Dispatcher;
Show();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', 3);
    object element = words.Length > 1 ? page.FindName(words[1]) : null;
    switch (words[0])
    {
        case "type":
            ui.Invoke(() => ((TextBox)element).Text = words.Length > 2 ? words[2] : "");
            break;
        case "click":
            ui.Invoke(((Button)element).RaiseClick);
            break;
        case "select":
            ListBox listBox = (ListBox)element;
            ui.Invoke(() => listBox.SelectedItem = listBox.Items.FirstOrDefault(i => $"{Property(i, listBox.SelectedValuePath)}" == words[2]));
            break;
        case "show":
            Show();
            break;
        case "wait":
            ui.WaitIdle();
            break;
        default:
            Console.WriteLine("commands: type NAME TEXT, click NAME, select NAME VALUE, show, wait");
            break;
    }
}
app.Stop();

// Each shown element in XAML order, as the page would show it.
void Show() => ui.Invoke(() =>
{
    foreach (object element in page.Elements.Where(e => (e as UIElement)?.Visibility != Visibility.Collapsed))
    {
        switch (element)
        {
            case TextBlock textBlock:
                Console.WriteLine(textBlock.Text);
                break;
            case TextBox textBox:
                Console.WriteLine("[" + textBox.Text + "]");
                break;
            case Button button:
                Console.WriteLine("<" + button.Content + ">");
                break;
            case ListBox listBox:
                foreach (object item in listBox.Items)
                    Console.WriteLine((item == listBox.SelectedItem ? " * " : "   ") + Property(item, listBox.DisplayMemberPath));
                break;
            case RadChart chart:
                foreach (var series in chart.DefaultView.ChartArea.DataSeries)
                    Console.WriteLine("chart " + series.LegendLabel + ": " + string.Join(" ", series.Select(p => p.IsEmpty ? "(empty)" : $"{p.X:G}={p.YValue}")));
                break;
        }
    }
});

static object Property(object item, string name) => item.GetType().GetProperty(name).GetValue(item);
