// Stand-in for the Windows COM USB-monitoring component whose type library the program imports as
// hhdusbmcLib. The real component needs a Windows driver and can't be had here. This one reads its
// devices from the text file named by USB_DEVICES_FILE, reports a change of that file as a device
// change, and raises each monitored device's events from the device's traffic file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace hhdusbmcLib
{
  /// <summary>
  /// Event sink of UsbMonitor: OnChange is called when the device set changes.
  /// </summary>
  [Guid("6f0b7f52-3c1e-4a8d-9e2b-5d4c3b2a1f07")]
  public interface _IUsbMonitorEvents
  {
    void OnChange();
  }

  public interface UsbMonitor
  {
    Device[] Devices { get; }
    Monitoring CreateMonitor();
  }

  public enum ConnectionState
  {
    Connected,
    Disconnected
  }

  /// <summary>
  /// One line of the devices file: Name|Present|Port|Manufacturer|Key|Icon|Traffic.
  /// </summary>
  public class Device
  {
    public string Name;
    public bool Present;
    public string Location;
    public string Manufacturer;
    public string Key;
    public IntPtr Icon;
    internal string Traffic;
  }

  /// <summary>
  /// Monitors one device.
  /// </summary>
  public class Monitoring
  {
    public Device ConnectedDevice;

    // The second argument is a connection option that the stand-in ignores.
    public void Connect(Device device, bool option)
    {
      ConnectedDevice = device;
    }

    public void Disconnect()
    {
      ConnectedDevice = null;
    }
  }

  public class UsbMonitorClass : UsbMonitor, IConnectionPointContainer, IConnectionPoint
  {
    string file;                      // full path of the devices file
    FileSystemWatcher watcher;        // reports changes of the devices file
    List<_IUsbMonitorEvents> sinks = new List<_IUsbMonitorEvents>();

    public UsbMonitorClass()
    {
      string name = Environment.GetEnvironmentVariable("USB_DEVICES_FILE");
      if (name == null || !File.Exists(name))
        throw new FileNotFoundException("USB_DEVICES_FILE names no devices file", name);
      file = Path.GetFullPath(name);

      watcher = new FileSystemWatcher(Path.GetDirectoryName(file), Path.GetFileName(file));
      FileSystemEventHandler changed = (sender, e) => Notify();
      watcher.Changed += changed;
      watcher.Created += changed;
      watcher.Renamed += (sender, e) => Notify();
      watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Reads the devices file anew, in its order.
    /// </summary>
    public Device[] Devices
    {
      get
      {
        string folder = Path.GetDirectoryName(file);
        List<Device> devices = new List<Device>();
        foreach (string line in File.ReadAllLines(file))
        {
          if (line.Trim().Length == 0 || line.StartsWith("#"))
            continue;
          string[] f = line.Split('|');
          Device d = new Device();
          d.Name = f[0];
          d.Present = f[1] == "1";
          d.Location = f[2];
          d.Manufacturer = f[3];
          d.Key = f[4];
          d.Icon = f[5].Length == 0 ? IntPtr.Zero
            : new Bitmap(new Bitmap(Path.Combine(folder, f[5])), 16, 16).GetHicon();
          d.Traffic = Path.Combine(folder, f[6]);
          devices.Add(d);
        }
        return devices.ToArray();
      }
    }

    public Monitoring CreateMonitor()
    {
      return new Monitoring();
    }

    /// <summary>
    /// Calls every sink from the watcher's thread; a failing sink is reported and passed over,
    /// as a COM event source ignores it.
    /// </summary>
    void Notify()
    {
      foreach (_IUsbMonitorEvents sink in sinks.ToArray())
      {
        try
        {
          sink.OnChange();
        }
        catch (Exception e)
        {
          Console.Error.WriteLine(e);
        }
      }
    }

    public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
    {
      if (riid != typeof(_IUsbMonitorEvents).GUID)
        throw new ArgumentException("No such connection point");
      ppCP = this;
    }

    public void Advise(object pUnkSink, out int pdwCookie)
    {
      sinks.Add((_IUsbMonitorEvents)pUnkSink);
      pdwCookie = sinks.Count;
    }

    public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotImplementedException(); }
    public void GetConnectionInterface(out Guid pIID) { throw new NotImplementedException(); }
    public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { throw new NotImplementedException(); }
    public void Unadvise(int dwCookie) { throw new NotImplementedException(); }
    public void EnumConnections(out IEnumConnections ppEnum) { throw new NotImplementedException(); }
  }
}
