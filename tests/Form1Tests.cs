/*
 * Tests Form1 against the hhdusbmcLib monitor. Each test gets a fresh temp folder holding a
 * devices file with two devices, points USB_DEVICES_FILE at it, and shows a new form. Private
 * controls are read by reflection through Field. Device changes and monitor events arrive from the
 * file watcher's thread and the background follow thread, so tests pump the message loop with
 * PumpUntil before asserting. Dispose closes the form before deleting the folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CsharpSampleUsb.Tests
{
  /// <summary>
  /// Drives Form1 as Program.Main does, on a devices file of its own.
  /// </summary>
  public class Form1Tests : IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so this random name keeps every test's files
    /// apart.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string devices;
    readonly Form1 form;

    public Form1Tests()
    {
      Directory.CreateDirectory(folder);
      // Only the first device names this icon. The second leaves the field empty, which is why
      // ListsEveryDevice expects a single image.
      new Bitmap(16, 16).Save(Path.Combine(folder, "icon.png"), ImageFormat.Png);
      devices = Path.Combine(folder, "devices.txt");
      // The file must exist because Follow opens it with FileMode.Open once monitoring starts.
      // b.traffic is never created because the second device is never monitored here.
      File.WriteAllText(Path.Combine(folder, "a.traffic"), "");
      // The Devices getter skips the "#" line, leaving two rows.
      File.WriteAllText(devices,
        "# test devices\nKeyboard|1|Port_1|Maker A|KEY1|icon.png|a.traffic\nSerial|0|Port_2|Maker B|KEY2||b.traffic\n");
      // This has to be set before Form1 is built, since UsbMonitorClass reads it in its
      // constructor and throws FileNotFoundException when it names no existing file.
      Environment.SetEnvironmentVariable("USB_DEVICES_FILE", devices);
      form = new Form1();
      form.Show();
      Application.DoEvents();
    }

    public void Dispose()
    {
      form.Dispose();
      Directory.Delete(folder, true);
    }

    T Field<T>(string name)
    {
      return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    static bool PumpUntil(Func<bool> done)
    {
      // The loop waits at most five seconds. The final done() call lets the caller assert on the
      // outcome instead of on a timeout.
      DateTime end = DateTime.Now.AddSeconds(5);
      while (!done() && DateTime.Now < end)
      {
        Application.DoEvents();
        Thread.Sleep(20);
      }
      return done();
    }

    static string[] Texts(ListViewItem item)
    {
      return item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
    }

    [Fact]
    public void ListsEveryDevice()
    {
      ListView list = Field<ListView>("listView1");
      Assert.Equal(2, list.Items.Count);
      Assert.Equal(new[] { "Keyboard", "1", "Port_1", "Maker A", "KEY1" }, Texts(list.Items[0]));
      Assert.Equal(new[] { "Serial", "0", "Port_2", "Maker B", "KEY2" }, Texts(list.Items[1]));
      Assert.Single(list.SmallImageList.Images);
    }

    [Fact]
    public void DeviceChangeRebuildsTheList()
    {
      // Overwriting the file fires the watcher's Changed event, which reaches the form through
      // Notify and the sink's OnChange.
      File.WriteAllText(devices, "Mouse|1|Port_3|Maker C|KEY3||c.traffic\n");
      ListView list = Field<ListView>("listView1");
      Assert.True(PumpUntil(() => list.Items.Count == 1 && list.Items[0].Text == "Mouse"));
    }

    [Fact]
    public void DeviceChangeKeepsAMonitoredRowMonitored()
    {
      StartFirst();
      // Keyboard moves to the second row, so its true Tag and bold font show the form matched it
      // by content and not by position.
      File.WriteAllText(devices, "Mouse|1|Port_3|Maker C|KEY3||c.traffic\nKeyboard|1|Port_1|Maker A|KEY1|icon.png|a.traffic\n");
      ListView list = Field<ListView>("listView1");
      Assert.True(PumpUntil(() => list.Items.Count == 2 && list.Items[0].Text == "Mouse"));
      Assert.False((bool)list.Items[0].Tag);
      Assert.True((bool)list.Items[1].Tag);
      Assert.True(list.Items[1].Font.Bold);
    }

    /// <summary>
    /// Selects the first row, presses Start Monitoring and waits for the OnConnection line.
    /// </summary>
    ListBox StartFirst()
    {
      Field<ListView>("listView1").Items[0].Selected = true;
      Field<Button>("StartMon").PerformClick();
      ListBox log = (ListBox)Field<TabControl>("tabControl1").TabPages[0].Controls[0];
      // The first line is always OnConnection, which Follow raises before it reads the traffic
      // file.
      Assert.True(PumpUntil(() => log.Items.Count >= 1));
      return log;
    }

    [Fact]
    public void StartMonitoringLogsEachEvent()
    {
      string traffic = Path.Combine(folder, "a.traffic");
      // Argument parses this word two hex digits at a time into the byte array that OnUrb
      // receives.
      string header = "00C083ED8A49DA0124000000000000000000000000000000010000000000000000000000";
      // Every line ends in "\n", so Follow raises each one instead of holding it back as pending.
      // The three words after the name become OnGetDescriptorFromDevice's Index, DescriptorType
      // and LanguageId. OnBulkOrInterruptTransfer takes only the time.
      File.WriteAllText(traffic, "OnGetDescriptorFromDevice 0 1 0\nOnUrb 0011\nOnUrb " + header + "\nOnBulkOrInterruptTransfer\n");
      ListBox log = StartFirst();

      TabControl tabs = Field<TabControl>("tabControl1");
      Assert.Equal("Keyboard", tabs.TabPages[0].Text);
      Assert.True(Field<ListView>("listView1").Items[0].Font.Bold);
      Assert.True(PumpUntil(() => log.Items.Count >= 4));
      // Follow polls with ReadToEnd every 100 ms while connected, so an appended line arrives as a
      // later event.
      File.AppendAllText(traffic, "OnResetPipe 7\n");
      Assert.True(PumpUntil(() => log.Items.Count >= 5));
      Assert.Equal(log.Items.Count - 1, log.SelectedIndex);
      string[] lines = log.Items.Cast<string>().ToArray();
      // Each line is a date, a time to hundredths, "| " and the event name. \D accepts whichever
      // date and time separators the current culture uses.
      Assert.All(lines, line => Assert.Matches(@"^\d\d\D\d\d\D\d{4} \d\d:\d\d:\d\d\.\d\d\| On\w+$", line));
      Assert.Equal(new[] { "OnConnection", "OnGetDescriptorFromDevice", "OnUrb", "OnBulkOrInterruptTransfer", "OnResetPipe" },
        lines.Select(line => line.Substring(line.IndexOf("| ") + 2)));
    }

    [Fact]
    public void StartMonitoringWithoutSelectionOpensNoTab()
    {
      Field<Button>("StartMon").PerformClick();
      Assert.Empty(Field<TabControl>("tabControl1").TabPages);
    }

    [Fact]
    public void StopMonitoringDisconnectsAndClosesTheTab()
    {
      StartFirst();
      object entry = Field<System.Collections.ArrayList>("CurrentMonitors")[0];
      hhdusbmcLib.Monitoring monitor = (hhdusbmcLib.Monitoring)entry.GetType().GetField("monitor").GetValue(entry);

      Field<Button>("StopMon").PerformClick();
      Assert.Empty(Field<TabControl>("tabControl1").TabPages);
      Assert.False(Field<ListView>("listView1").Items[0].Font.Bold);
      // Disconnect only clears ConnectedDevice; the follow thread notices on its next check and
      // stops.
      Assert.Null(monitor.ConnectedDevice);
    }

    [Fact]
    public void ClearLogEmptiesTheTabsLog()
    {
      ListBox log = StartFirst();
      Field<Button>("ClearLog").PerformClick();
      Assert.Empty(log.Items);
    }

    [Fact]
    public void LayoutFollowsTheWindowSize()
    {
      ListBox log = StartFirst();
      form.Size = new Size(form.Width + 200, form.Height + 100);
      Application.DoEvents();

      TabControl tabs = Field<TabControl>("tabControl1");
      Assert.Equal(form.ClientSize.Width - 16, Field<ListView>("listView1").Width);
      Assert.Equal(form.ClientSize.Width - 16, tabs.Width);
      Assert.Equal(tabs.TabPages[0].ClientSize.Width - 4, log.Width);
      Assert.Equal(tabs.TabPages[0].ClientSize.Height - 4, log.Height);
      Assert.Equal(new Point(form.ClientSize.Width - 86, tabs.Bottom + 8), Field<Button>("CloseButton").Location);
    }

    [Fact]
    public void CloseEndsTheProgram()
    {
      Field<Button>("CloseButton").PerformClick();
      Assert.True(form.IsDisposed);
    }
  }
}
