using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using hhdusbmcLib;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CsharpSampleUsb
{
  internal static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      // Must run before any window or control is created, or Windows Forms throws.
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new Form1());
    }
  }

  /// <summary>
  /// Summary description for Form1.
  /// </summary>
  public class Form1 : System.Windows.Forms.Form, _IUsbMonitorEvents
  {
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.TabControl tabControl1;
    private System.Windows.Forms.Button StartMon;
    private System.Windows.Forms.ListView listView1;
    private System.Windows.Forms.ColumnHeader ColName;
    private System.Windows.Forms.ColumnHeader Present;
    private System.Windows.Forms.ColumnHeader ColLocation;
    private System.Windows.Forms.ColumnHeader Manufacturer;
    private System.Windows.Forms.ColumnHeader Key;
    private System.Windows.Forms.Button StopMon;
    private System.Windows.Forms.Button ClearLog;
    private System.Windows.Forms.Button CloseButton;
    private UsbMonitor mc = null;          // UsbMonitor object
    private ArrayList CurrentMonitors;    // Array of current monitors
    private IConnectionPoint cp;          // where this form is advised as the event sink
    private int cookie;                   // the advise cookie, for Unadvise
    private delegate void RefreshDevicesInMainThreadDelegate();

    /// <summary>
    /// Pairs a component monitor with the Listener that logs its events. This struct hides the
    /// library type of the same name, so that type is written fully qualified in this class.
    /// Entries sit boxed in CurrentMonitors, so each cast back yields a copy.
    /// </summary>
    private struct Monitoring
    {
      public hhdusbmcLib.Monitoring monitor;
      public Listener listener;
    }

    public Form1()
    {
      InitializeComponent();  // GUI initialization


      try
      {
        // Create the UsbMonitor object
        mc = new hhdusbmcLib.UsbMonitorClass();
      }
      catch (Exception)
      {
        System.Windows.Forms.MessageBox.Show("Can not create UsbMonitor");
        // Leaves mc and CurrentMonitors null, with no device list filled and no event sink
        // registered.
        return;
      }

      CurrentMonitors = new ArrayList();

      // Refill the list with device information
      RefreshDevices();
      IConnectionPointContainer cpc = (IConnectionPointContainer)mc;
      Guid guid = typeof(hhdusbmcLib._IUsbMonitorEvents).GUID;
      cpc.FindConnectionPoint(ref guid, out cp);
      // Registers this form as the _IUsbMonitorEvents sink, so the component calls OnChange when
      // the device set changes.
      cp.Advise(this, out cookie);
    }

    /// <summary>
    /// handler for _IUsbMonitorEvents.OnChange 
    /// </summary>
    public void OnChange()
    {

      // Must use main thread to update GUI

      this.Invoke(new RefreshDevicesInMainThreadDelegate(RefreshDevices));

    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Stops the component calling OnChange on the disposed form.
        if (cp != null)
          cp.Unadvise(cookie);
        if (components != null)
        {
          components.Dispose();
        }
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
      this.tabControl1 = new System.Windows.Forms.TabControl();
      this.StartMon = new System.Windows.Forms.Button();
      this.listView1 = new System.Windows.Forms.ListView();
      this.ColName = new System.Windows.Forms.ColumnHeader();
      this.Present = new System.Windows.Forms.ColumnHeader();
      this.ColLocation = new System.Windows.Forms.ColumnHeader();
      this.Manufacturer = new System.Windows.Forms.ColumnHeader();
      this.Key = new System.Windows.Forms.ColumnHeader();
      this.StopMon = new System.Windows.Forms.Button();
      this.ClearLog = new System.Windows.Forms.Button();
      this.CloseButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // tabControl1
      // 
      this.tabControl1.Location = new System.Drawing.Point(3, 285);
      this.tabControl1.Name = "tabControl1";
      this.tabControl1.SelectedIndex = 0;
      this.tabControl1.Size = new System.Drawing.Size(408, 200);
      this.tabControl1.TabIndex = 8;
      this.tabControl1.Layout += new System.Windows.Forms.LayoutEventHandler(this.tabControl1_Layout);
      // 
      // StartMon
      // 
      this.StartMon.Location = new System.Drawing.Point(3, 253);
      this.StartMon.Name = "StartMon";
      this.StartMon.Size = new System.Drawing.Size(96, 23);
      this.StartMon.TabIndex = 7;
      this.StartMon.Text = "Start Monitoring";
      this.StartMon.Click += new System.EventHandler(this.StartMon_Click);
      // 
      // listView1
      // 
      this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ColName,
            this.Present,
            this.ColLocation,
            this.Manufacturer,
            this.Key});
      this.listView1.FullRowSelect = true;
      this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
      this.listView1.HideSelection = false;
      this.listView1.Location = new System.Drawing.Point(3, 5);
      this.listView1.MultiSelect = false;
      this.listView1.Name = "listView1";
      this.listView1.Size = new System.Drawing.Size(408, 240);
      this.listView1.TabIndex = 4;
      this.listView1.UseCompatibleStateImageBehavior = false;
      this.listView1.View = System.Windows.Forms.View.Details;
      // 
      // ColName
      // 
      this.ColName.Text = "Name";
      // 
      // Present
      // 
      this.Present.Text = "Connected";
      // 
      // ColLocation
      // 
      this.ColLocation.Text = "Port";
      // 
      // Manufacturer
      // 
      this.Manufacturer.Text = "Manufacturer";
      // 
      // Key
      // 
      this.Key.Text = "Device Key";
      // 
      // StopMon
      // 
      this.StopMon.Location = new System.Drawing.Point(115, 253);
      this.StopMon.Name = "StopMon";
      this.StopMon.Size = new System.Drawing.Size(96, 23);
      this.StopMon.TabIndex = 5;
      this.StopMon.Text = "Stop Monitoring";
      this.StopMon.Click += new System.EventHandler(this.StopMon_Click);
      // 
      // ClearLog
      // 
      this.ClearLog.Location = new System.Drawing.Point(227, 253);
      this.ClearLog.Name = "ClearLog";
      this.ClearLog.Size = new System.Drawing.Size(96, 23);
      this.ClearLog.TabIndex = 6;
      this.ClearLog.Text = "Clear Log";
      this.ClearLog.Click += new System.EventHandler(this.ClearLog_Click);
      // 
      // CloseButton
      // 
      this.CloseButton.Location = new System.Drawing.Point(331, 493);
      this.CloseButton.Name = "CloseButton";
      this.CloseButton.Size = new System.Drawing.Size(80, 23);
      this.CloseButton.TabIndex = 9;
      this.CloseButton.Text = "Close";
      this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(417, 521);
      this.Controls.Add(this.tabControl1);
      this.Controls.Add(this.StartMon);
      this.Controls.Add(this.listView1);
      this.Controls.Add(this.StopMon);
      this.Controls.Add(this.ClearLog);
      this.Controls.Add(this.CloseButton);
      this.Name = "Form1";
      this.Text = "Form1";
      this.Layout += new System.Windows.Forms.LayoutEventHandler(this.MainForm_Layout);
      this.ResumeLayout(false);

    }
    #endregion

    /// <summary>
    /// Size column header
    /// </summary>
    private void OnRefresh()
    {
      // Width -1 sizes each column to its longest item.
      foreach (ColumnHeader header in listView1.Columns)
        header.Width = -1;

      // Width -2 on the last column stretches it over the remaining width of the list.
      listView1.Columns[listView1.Columns.Count - 1].Width = -2;
    }

    /// <summary>
    /// Called when the parent form is layed out.
    /// </summary>
    private void MainForm_Layout(object sender, LayoutEventArgs e)
    {

      listView1.Width = ClientSize.Width - 16;
      tabControl1.Width = ClientSize.Width - 16;
      // Height is the outer window height, so the 64 also covers the caption, the borders and the
      // Close button row.
      tabControl1.Height = Height - tabControl1.Top - 64;
      // Mono sizes the tab pages after the tab control's Layout event, so lay their logs out again.
      tabControl1.PerformLayout();
      
      // Right-aligns Close: its 80 pixel width plus a 6 pixel margin gives 86, and it sits 8
      // pixels under the tab control.
      CloseButton.Location = new Point(ClientSize.Width - 86, tabControl1.Bottom + 8);

      OnRefresh();
    }

    /// <summary>
    /// Start monitoring click.
    /// </summary>
    private void StartMon_Click(object sender, System.EventArgs e)
    {
      // Tag holds a bool that is true while the row's device has a monitor.
      if (listView1.SelectedItems.Count == 1)
      {
        // Only one item must be selected
        if (!(bool)listView1.SelectedItems[0].Tag)
        {
          // Monitoring not started yet

          hhdusbmcLib.Monitoring m = mc.CreateMonitor();

          // The row index doubles as the index into mc.Devices, which holds only while rows keep
          // the order RefreshDevices built them in.
          hhdusbmcLib.Device d = mc.Devices[listView1.SelectedIndices[0]];

          string name = d.Name;

          // Create a new page in the tab control
          TabPage page = new TabPage(name);
          tabControl1.Controls.Add(page);

          // Create the listener
          Listener listener = new Listener(page, m);

          // connect to a device
          m.Connect(d, false);

          Monitoring monitoring = new Monitoring();
          monitoring.listener = listener;
          monitoring.monitor = m;
          CurrentMonitors.Add(monitoring);
          ListViewItem item = listView1.SelectedItems[0];
          item.Tag = true;
          item.Font = new Font(item.Font, item.Font.Style | FontStyle.Bold);
        }
        else
        {
          MessageBox.Show(this, "This device is already monitored");
        }

      }
    }

    /// <summary>
    /// Stop monitoring click.
    /// </summary>
    private void StopMon_Click(object sender, System.EventArgs e)
    {
      //Get selected tab
      TabPage page = tabControl1.SelectedTab;

      // A monitor tab holds exactly its one ListBox, and any other tab is ignored.
      if (page != null && page.Controls.Count == 1)
      {
        // Find the listener connected with the selected page control

        int i;
        for (i = 0; i < CurrentMonitors.Count; i++)
        {
          Monitoring m = (Monitoring)CurrentMonitors[i];

          // Reference comparison: the ListBox object identifies which monitor owns this tab.
          if (m.listener.list == page.Controls[0])
            break;
        }

        // No monitor owns this tab, so nothing is disconnected or removed.
        if (i == CurrentMonitors.Count)
          return;


        // Unbold the device and remove the listener
        Monitoring monitoring = (Monitoring)CurrentMonitors[i];
        hhdusbmcLib.Device device = monitoring.monitor.ConnectedDevice;
        if (device != null)
        {
          string key = device.Key;

          foreach (ListViewItem item in listView1.Items)
          {
            // Matches on the Device Key column, which tells apart devices of the same name.
            if (item.SubItems[4].Text == key)
            {
              item.Tag = false;
              item.Font = DefaultFont;
              break;
            }
          }
        }
        monitoring.monitor.Disconnect();
        CurrentMonitors.RemoveAt(i);

        tabControl1.Controls.Remove(page);
      }
    }


    /// <summary>
    /// Refreshes device list.
    /// </summary>
    private void RefreshDevices()
    {
      // Rebuilt rows are bold with Tag true for devices that still have a monitor open.
      listView1.Items.Clear();

      ImageList imageList = new ImageList();

      foreach (hhdusbmcLib.Device d in mc.Devices)
      {
        IntPtr iconHandle = d.Icon;
        // A zero handle means the device has no icon, and none is added.
        if (iconHandle.ToInt32() != 0)
          imageList.Images.Add(Icon.FromHandle(d.Icon));

        string[] strs = {
          d.Name,
          d.Present ? "1" : "0",
          d.Location,
          d.Manufacturer,
          d.Key
                        };

        // Count - 1 is this device's icon, just added; -1 shows none.
        ListViewItem item = new ListViewItem(strs, iconHandle.ToInt32() != 0 ? imageList.Images.Count - 1 : -1);
        item.Tag = false; // monitoring not started
        foreach (Monitoring m in CurrentMonitors)
        {
          hhdusbmcLib.Device connected = m.monitor.ConnectedDevice;
          if (connected != null && connected.Key == d.Key)
          {
            item.Tag = true;
            item.Font = new Font(item.Font, item.Font.Style | FontStyle.Bold);
          }
        }
        listView1.Items.Add(item);
      }

      ImageList oldImageList = listView1.SmallImageList;
      listView1.SmallImageList = imageList;
      if (oldImageList != null)
        oldImageList.Dispose();

      OnRefresh();
    }

    /// <summary>
    /// Clear log button click
    /// </summary>
    private void ClearLog_Click(object sender, System.EventArgs e)
    {
      //Get selected tab
      TabPage page = tabControl1.SelectedTab;

      if (page != null && page.Controls.Count == 1)
      {
        // Find the listener connected with the selected page control

        ListBox list = null;
        int i;
        for (i = 0; i < CurrentMonitors.Count; i++)
        {
          Monitoring m = (Monitoring)CurrentMonitors[i];

          if (m.listener.list == page.Controls[0])
          {
            list = m.listener.list;
            break;
          }
        }

        if (list != null)
        {
          list.Items.Clear();
        }
      }
    }

    /// <summary>
    /// Close button click.
    /// </summary>
    private void CloseButton_Click(object sender, System.EventArgs e)
    {
      // Disposing the main form destroys its window, which ends Application.Run in Main.
      this.Dispose();
    }

    private void tabControl1_Layout(object sender, LayoutEventArgs e)
    {
      foreach (TabPage page in tabControl1.Controls)
      {
        if (page.Controls.Count > 0)
        {
          Control c = page.Controls[0];
          // Keeps the same 4 pixel margin the listener uses when it creates the list.
          c.Width = page.ClientSize.Width - 4;
          c.Height = page.ClientSize.Height - 4;
        }
      }
    }
  }
}
