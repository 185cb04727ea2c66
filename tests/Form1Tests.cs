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
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string devices;
    readonly Form1 form;

    public Form1Tests()
    {
      Directory.CreateDirectory(folder);
      new Bitmap(16, 16).Save(Path.Combine(folder, "icon.png"), ImageFormat.Png);
      devices = Path.Combine(folder, "devices.txt");
      File.WriteAllText(devices,
        "# test devices\nKeyboard|1|Port_1|Maker A|KEY1|icon.png|a.traffic\nSerial|0|Port_2|Maker B|KEY2||b.traffic\n");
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
      File.WriteAllText(devices, "Mouse|1|Port_3|Maker C|KEY3||c.traffic\n");
      ListView list = Field<ListView>("listView1");
      Assert.True(PumpUntil(() => list.Items.Count == 1 && list.Items[0].Text == "Mouse"));
    }
  }
}
