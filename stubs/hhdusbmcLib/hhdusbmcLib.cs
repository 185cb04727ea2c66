// Stand-in for the Windows COM USB-monitoring component whose type library the program imports as
// hhdusbmcLib. The real component needs a Windows driver and can't be had here. This one reads its
// devices from the text file named by USB_DEVICES_FILE, reports a change of that file as a device
// change, and raises each monitored device's events from the device's traffic file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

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

  public delegate void MonitorEventHandler(DateTime time);
  public delegate void FrameNumberEventHandler(DateTime time, uint FrameNumber);
  public delegate void FrameLengthDeltaEventHandler(DateTime time, int FrameLengthDelta);
  public delegate void FrameLengthEventHandler(DateTime time, uint FrameLength, uint FrameNumber);
  public delegate void WordEventHandler(DateTime time, ushort Value);
  public delegate void RequestEventHandler(DateTime time, byte RequestTypeReservedBits,
    byte Request, ushort Value, ushort Index);
  public delegate void FeatureEventHandler(DateTime time, ushort FeatureSelector, ushort Index);
  public delegate void PipeEventHandler(DateTime time, ulong PipeHandle);
  public delegate void SelectInterfaceEventHandler(DateTime time, uint InterfaceNumber, byte AlternateSetting);
  public delegate void IsochTransferEventHandler(DateTime time,
    uint nTransferFlags, uint StartFrame, uint NumberOfPackets, uint ErrorCount);
  public delegate void DescriptorEventHandler(DateTime time, byte Index, byte DescriptorType,
    ushort LanguageId);
  public delegate void PacketEventHandler(DateTime time, Array array);
  public delegate void ConnectionEventHandler(DateTime time, ConnectionState cs, string Name);

  /// <summary>
  /// Monitors one device: raises one event for each line of the device's traffic file,
  /// "EventName arg1 arg2 ...", following the file as tail -f does while the device is connected.
  /// </summary>
  public class Monitoring
  {
#pragma warning disable 0067 // raised by name in RaiseLine
    public event FrameNumberEventHandler OnGetCurrentFrameNumber;
    public event FrameLengthDeltaEventHandler OnSetFrameLength;
    public event FrameLengthEventHandler OnGetFrameLength;
    public event WordEventHandler OnReleaseFrameLengthControl, OnTakeFrameLengthControl, OnGetInterface,
      OnGetStatusFromOther, OnGetStatusFromInterface, OnGetStatusFromEndpoint, OnGetStatusFromDevice;
    public event RequestEventHandler OnClassOther, OnClassEndpoint, OnClassInterface, OnClassDevice,
      OnVendorOther, OnVendorEndpoint, OnVendorInterface, OnVendorDevice;
    public event FeatureEventHandler OnClearFeatureToOther, OnClearFeatureToEndpoint,
      OnClearFeatureToInterface, OnClearFeatureToDevice, OnSetFeatureToOther, OnSetFeatureToEndpoint,
      OnSetFeatureToInterface, OnSetFeatureToDevice;
    public event PipeEventHandler OnResetPipe, OnAbortPipe;
    public event SelectInterfaceEventHandler OnSelectInterface;
    public event MonitorEventHandler OnSelectConfiguration, OnControlTransfer, OnGetConfiguration,
      OnBulkOrInterruptTransfer, OnQueryInterface, OnQueryText, OnQueryID, OnSurpriseRemoval;
    public event IsochTransferEventHandler OnIsochTransfer;
    public event DescriptorEventHandler OnSetDescriptorToInterface, OnSetDescriptorToEndpoint,
      OnSetDescriptorToDevice, OnGetDescriptorFromInterface, OnGetDescriptorFromEndpoint,
      OnGetDescriptorFromDevice;
    public event PacketEventHandler OnUrb, OnPacketDown, OnPacketUp;
#pragma warning restore 0067
    public event ConnectionEventHandler OnConnection;

    public volatile Device ConnectedDevice;

    // The second argument is a connection option that the stand-in ignores.
    public void Connect(Device device, bool option)
    {
      ConnectedDevice = device;
      Thread thread = new Thread(() => Report(device.Traffic, () => Follow(device)));
      thread.IsBackground = true;
      thread.Start();
    }

    /// <summary>
    /// Stops the following without waiting for it: the handlers may be waiting on the caller's thread.
    /// </summary>
    public void Disconnect()
    {
      ConnectedDevice = null;
    }

    void Follow(Device device)
    {
      Report("OnConnection", () => OnConnection?.Invoke(DateTime.UtcNow, ConnectionState.Connected, device.Name));
      using (StreamReader reader = new StreamReader(new FileStream(device.Traffic, FileMode.Open,
        FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
      {
        string pending = "";  // a last line not ended yet
        while (ConnectedDevice == device)
        {
          string text = reader.ReadToEnd();
          if (text.Length == 0)
          {
            Thread.Sleep(100);
            continue;
          }
          string[] lines = (pending + text).Split('\n');
          pending = lines[lines.Length - 1];
          for (int i = 0; i < lines.Length - 1 && ConnectedDevice == device; i++)
          {
            string line = lines[i];
            Report(line, () => RaiseLine(line));
          }
        }
      }
    }

    /// <summary>
    /// Raises the event that the line names, with its words as the handler's arguments.
    /// </summary>
    void RaiseLine(string line)
    {
      string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
      if (words.Length == 0)
        return;
      FieldInfo field = typeof(Monitoring).GetField(words[0], BindingFlags.NonPublic | BindingFlags.Instance);
      if (field == null)
        throw new ArgumentException("no such event");
      ParameterInfo[] parameters = field.FieldType.GetMethod("Invoke").GetParameters();
      object[] args = new object[parameters.Length];
      args[0] = DateTime.UtcNow;
      for (int i = 1; i < args.Length; i++)
        args[i] = Argument(words[i], parameters[i].ParameterType);
      ((Delegate)field.GetValue(this))?.DynamicInvoke(args);
    }

    static object Argument(string word, Type type)
    {
      if (type == typeof(Array))
      {
        byte[] bytes = new byte[word.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
          bytes[i] = byte.Parse(word.Substring(2 * i, 2), NumberStyles.HexNumber);
        return bytes;
      }
      if (type.IsEnum)
        return Enum.Parse(type, word);
      return Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A failure ends that one event only, as a COM event source ignores a sink's failure.
    /// </summary>
    internal static void Report(string what, Action raise)
    {
      try
      {
        raise();
      }
      catch (Exception e)
      {
        Console.Error.WriteLine(what + ": " + e.GetBaseException().Message);
      }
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
    /// Calls every sink from the watcher's thread.
    /// </summary>
    void Notify()
    {
      foreach (_IUsbMonitorEvents sink in sinks.ToArray())
        if (sink != null)
          Monitoring.Report("OnChange", sink.OnChange);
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
    public void Unadvise(int dwCookie) { sinks[dwCookie - 1] = null; }  // keeps the other cookies' places
    public void EnumConnections(out IEnumConnections ppEnum) { throw new NotImplementedException(); }
  }
}
