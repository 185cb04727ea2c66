/*
 * Receives the events of one hhdusbmcLib monitoring session and logs each one as a timestamped
 * line in a ListBox on a tab page. Form1 creates one Listener per monitored device, passing it the
 * new TabPage and the Monitoring object before calling Connect. The constructor builds the ListBox
 * first and then attaches a handler to every monitor event. Each handler passes the event time and
 * name to Dump, which uses Invoke to append the line on the ListBox's thread. The URB handler also
 * parses a fixed 36-byte header from the raw packet into USBPACKET, whose fields and the
 * UsbEventType values lay out that header.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using hhdusbmcLib;
using System.IO;


namespace CsharpSampleUsb
{
  /// <summary>
  /// USB packet definition
  /// </summary>
  public class USBPACKET
  {
    // Time in 100 nsec resolution:
    public UInt64 TimeMark;
    
    // Size of this structure plus data following in Buffer
    public UInt32 Size;
    
    // Indicator for the use of the Buffer
    public UsbEventType EventType;
    
    // time mark of the last packet with the same Identifier
    // 0 if there is no such a packet
    public UInt64 LastTimeMark;
    
    // Packet ordering signature
    public UInt64 Ordinal;
    
    // Read/Write Info 
    public UInt32 Flags; 

  };

  /// <summary>
  /// USB event type enumerator
  /// </summary>
  public enum UsbEventType
  {
    /// <summary>
    /// The members take the implicit values 0 to 7. monitor_OnUrb casts a raw UInt32 read from the
    /// packet to this type, so a value outside that range gives an unnamed enum value rather than
    /// an exception.
    /// </summary>
    EVENT_URB,      
    EVENT_DEVICECONNECTED,    
    EVENT_DEVICEDISCONNECTED, 
    EVENT_DEVICESURPRISEREMOVAL,   
    EVENT_DEVICEQUERYID,   
    EVENT_DEVICEQUERYTEXT,    
    EVENT_PIPEINFO,   
    EVENT_QUERYINTERFACE 
  };

  /// <summary>
  /// Holds the state of one monitored device: its monitoring object, its tab page and its log list.
  /// Form1 finds a device's listener by comparing list with the first control on the selected tab
  /// page.
  /// </summary>
  public class Listener
  {
    /// <summary>
    /// Set once in the constructor, which subscribes to all of its events.
    /// </summary>
    Monitoring monitor;  // Monitoring object
    /// <summary>
    /// The page the ListBox is added to; the page's size also sets the list's starting size.
    /// </summary>
    TabPage page;        // The tapcontrol page
    /// <summary>
    /// Public because Form1 compares it with page.Controls[0] to find the listener for the selected
    /// tab, and clears its Items for the Clear Log button.
    /// </summary>
    public ListBox list;      // The Listbox control
    /// <summary>
    /// Guards CreateList so that a repeated call cannot add a second ListBox. Form1's Stop and
    /// Clear Log handlers only act on pages that hold exactly one control.
    /// </summary>
    bool created_list;  // indicator whether the Listbox is created so far

    public Listener(TabPage page, Monitoring monitor)
    {
      this.page = page;
      this.monitor = monitor;
      // The list must exist before any handler is attached, because every handler ends in Dump,
      // which uses list.
      CreateList();

      // Every subscription below routes to a handler that only logs the event name with its time.
      // The event arguments are never written to the log.
      monitor.OnGetCurrentFrameNumber += new FrameNumberEventHandler(monitor_OnGetCurrentFrameNumber);
      monitor.OnSetFrameLength += new FrameLengthDeltaEventHandler(monitor_OnSetFrameLength);
      monitor.OnGetFrameLength += new FrameLengthEventHandler(monitor_OnGetFrameLength);
      monitor.OnReleaseFrameLengthControl += new WordEventHandler(monitor_OnReleaseFrameLengthControl);
      monitor.OnTakeFrameLengthControl += new WordEventHandler(monitor_OnTakeFrameLengthControl);
      monitor.OnGetInterface += new WordEventHandler(monitor_OnGetInterface);
      monitor.OnClassOther += new RequestEventHandler(monitor_OnClassOther);
      monitor.OnClassEndpoint += new RequestEventHandler(monitor_OnClassEndpoint);
      monitor.OnClassInterface += new RequestEventHandler(monitor_OnClassInterface);
      monitor.OnClassDevice += new RequestEventHandler(monitor_OnClassDevice);
      monitor.OnVendorOther += new RequestEventHandler(monitor_OnVendorOther);
      monitor.OnVendorEndpoint += new RequestEventHandler(monitor_OnVendorEndpoint);
      monitor.OnVendorInterface += new RequestEventHandler(monitor_OnVendorInterface);
      monitor.OnVendorDevice += new RequestEventHandler(monitor_OnVendorDevice);
      monitor.OnClearFeatureToOther += new FeatureEventHandler(monitor_OnClearFeatureToOther);
      monitor.OnClearFeatureToEndpoint += new FeatureEventHandler(monitor_OnClearFeatureToEndpoint);
      monitor.OnClearFeatureToInterface += new FeatureEventHandler(monitor_OnClearFeatureToInterface);
      monitor.OnClearFeatureToDevice += new FeatureEventHandler(monitor_OnClearFeatureToDevice);
      monitor.OnSetFeatureToOther += new FeatureEventHandler(monitor_OnSetFeatureToOther);
      monitor.OnSetFeatureToEndpoint += new FeatureEventHandler(monitor_OnSetFeatureToEndpoint);
      monitor.OnSetFeatureToInterface += new FeatureEventHandler(monitor_OnSetFeatureToInterface);
      monitor.OnSetFeatureToDevice += new FeatureEventHandler(monitor_OnSetFeatureToDevice);
      monitor.OnGetStatusFromOther += new WordEventHandler(monitor_OnGetStatusFromOther);
      monitor.OnGetStatusFromInterface += new WordEventHandler(monitor_OnGetStatusFromInterface);
      monitor.OnGetStatusFromEndpoint += new WordEventHandler(monitor_OnGetStatusFromEndpoint);
      monitor.OnGetStatusFromDevice += new WordEventHandler(monitor_OnGetStatusFromDevice);
      monitor.OnResetPipe += new PipeEventHandler(monitor_OnResetPipe);
      monitor.OnAbortPipe += new PipeEventHandler(monitor_OnAbortPipe);
      monitor.OnSelectInterface += new SelectInterfaceEventHandler(monitor_OnSelectInterface);
      monitor.OnSelectConfiguration += new MonitorEventHandler(monitor_OnSelectConfiguration);
      monitor.OnControlTransfer += new MonitorEventHandler(monitor_OnControlTransfer);
      monitor.OnIsochTransfer += new IsochTransferEventHandler(monitor_OnIsochTransfer);
      monitor.OnGetConfiguration += new MonitorEventHandler(monitor_OnGetConfiguration);
      monitor.OnBulkOrInterruptTransfer += new MonitorEventHandler(monitor_OnBulkOrInterruptTransfer);
      monitor.OnSetDescriptorToInterface += new DescriptorEventHandler(monitor_OnSetDescriptorToInterface);
      monitor.OnSetDescriptorToEndpoint += new DescriptorEventHandler(monitor_OnSetDescriptorToEndpoint);
      monitor.OnSetDescriptorToDevice += new DescriptorEventHandler(monitor_OnSetDescriptorToDevice);
      monitor.OnGetDescriptorFromInterface += new DescriptorEventHandler(monitor_OnGetDescriptorFromInterface);
      monitor.OnGetDescriptorFromEndpoint += new DescriptorEventHandler(monitor_OnGetDescriptorFromEndpoint);
      monitor.OnGetDescriptorFromDevice += new DescriptorEventHandler(monitor_OnGetDescriptorFromDevice);
      monitor.OnQueryInterface += new MonitorEventHandler(monitor_OnQueryInterface);
      monitor.OnQueryText += new MonitorEventHandler(monitor_OnQueryText);
      monitor.OnQueryID += new MonitorEventHandler(monitor_OnQueryID);
      monitor.OnSurpriseRemoval += new MonitorEventHandler(monitor_OnSurpriseRemoval);
      monitor.OnUrb += new PacketEventHandler(monitor_OnUrb);
      monitor.OnPacketDown += new PacketEventHandler(monitor_OnPacketDown);
      monitor.OnPacketUp += new PacketEventHandler(monitor_OnPacketUp);
      monitor.OnConnection += new ConnectionEventHandler(monitor_OnConnection);
    }

    /// <summary>
    /// Create List control
    /// </summary>
    void CreateList()
    {
      if (!created_list)
      {
        list = new ListBox();
        // False lets the ListBox take any height instead of being rounded down to whole rows. This
        // lets it fill the page when Form1's tab layout handler resizes it to the page's client
        // area minus 4.
        list.IntegralHeight = false;
        list.SelectionMode = SelectionMode.One;
        page.Controls.Add(list);
        list.Location = new System.Drawing.Point(2, 4);
        // This starting size comes from the page's outer size. Form1.tabControl1_Layout later
        // resets it from the page's client size.
        list.Width = page.Width - 4;
        list.Height = page.Height - 5;
        created_list = true;
      }
    }

    /*********************************************************************************************
     * *******************************************************************************************
     * Events
     * *******************************************************************************************
     *********************************************************************************************/
    
    private void monitor_OnGetCurrentFrameNumber(DateTime time, uint FrameNumber)
    {
      // Like every handler in this block, this one drops its event arguments and logs only the
      // name and the time.
      Dump(time, "OnGetCurrentFrameNumber");
    }

    private void monitor_OnSetFrameLength(DateTime time, int FrameLengthDelta)
    {
      Dump(time, "OnSetFrameLength");
    }

    private void monitor_OnGetFrameLength(DateTime time, uint FrameLength, uint FrameNumber)
    {
      Dump(time, "OnGetFrameLength");
    }    

    private void monitor_OnReleaseFrameLengthControl(DateTime time, ushort Interface)
    {
      Dump(time, "OnReleaseFrameLengthControl");
    }

    private void monitor_OnTakeFrameLengthControl(DateTime time, ushort Interface)
    {
      Dump(time, "OnTakeFrameLengthControl");
    }

    private void monitor_OnGetInterface(DateTime time, ushort Interface)
    {
      Dump(time, "OnGetInterface");
    }

    private void monitor_OnClassOther(DateTime time, byte RequestTypeReservedBits,
      byte Request, ushort Value, ushort Index)
    {
      Dump(time, "OnClassOther");
    }

    private void monitor_OnClassEndpoint(DateTime time, byte RequestTypeReservedBits,
      byte Request, ushort Value, ushort Index)
    {
      Dump(time, "OnClassEndpoint");
    }

    private void monitor_OnClassInterface(DateTime time, byte RequestTypeReservedBits,
      byte Request, ushort Value, ushort Index)
    {
      Dump(time, "OnClassInterface");
    }

    private void monitor_OnClassDevice(DateTime time, byte RequestTypeReservedBits,
      byte Request, ushort Value, ushort Index)
    {
      Dump(time, "OnClassDevice");
    }

    private void monitor_OnVendorOther(DateTime time, byte RequestTypeReservedBits,
      byte Request, ushort Value, ushort Index)
    {
      Dump(time, "OnVendorOther");
    }

    private void monitor_OnVendorEndpoint(DateTime time, byte RequestTypeReservedBits,
      byte Request, ushort Value, ushort Index)
    {
      Dump(time, "OnVendorEndpoint");
    }

    private void monitor_OnVendorInterface(DateTime time, byte RequestTypeReservedBits,
      byte Request, ushort Value, ushort Index)
    {
      Dump(time, "OnVendorInterface");
    }

    private void monitor_OnVendorDevice(DateTime time, byte RequestTypeReservedBits,
      byte Request, ushort Value, ushort Index)
    {
      Dump(time, "OnVendorDevice");
    }

    private void monitor_OnClearFeatureToOther(DateTime time, ushort FeatureSelector, ushort Index)
    {
      Dump(time, "OnClearFeatureToOther");
    }

    private void monitor_OnClearFeatureToEndpoint(DateTime time, ushort FeatureSelector, ushort Index)
    {
      Dump(time, "OnClearFeatureToEndpoint");
    }

    private void monitor_OnClearFeatureToInterface(DateTime time, ushort FeatureSelector, ushort Index)
    {
      Dump(time, "OnClearFeatureToInterface");
    }

    private void monitor_OnClearFeatureToDevice(DateTime time, ushort FeatureSelector, ushort Index)
    {
      Dump(time, "OnClearFeatureToDevice");
    }

    private void monitor_OnSetFeatureToOther(DateTime time, ushort FeatureSelector, ushort Index)
    {
      Dump(time, "OnSetFeatureToOther");
    }

    private void monitor_OnSetFeatureToEndpoint(DateTime time, ushort FeatureSelector, ushort Index)
    {
      Dump(time, "OnSetFeatureToEndpoint");
    }

    private void monitor_OnSetFeatureToInterface(DateTime time, ushort FeatureSelector, ushort Index)
    {
      Dump(time, "OnSetFeatureToInterface");
    }

    private void monitor_OnSetFeatureToDevice(DateTime time, ushort FeatureSelector, ushort Index)
    {
      Dump(time, "OnSetFeatureToDevice");
    }

    private void monitor_OnGetStatusFromOther(DateTime time, ushort Index)
    {
      Dump(time, "OnGetStatusFromOther");
    }

    private void monitor_OnGetStatusFromInterface(DateTime time, ushort Index)
    {
      Dump(time, "OnGetStatusFromInterface");
    }

    private void monitor_OnGetStatusFromEndpoint(DateTime time, ushort Index)
    {
      Dump(time, "OnGetStatusFromEndpoint");
    }

    private void monitor_OnGetStatusFromDevice(DateTime time, ushort Index)
    {
      Dump(time, "OnGetStatusFromDevice");
    }

    private void monitor_OnResetPipe(DateTime time, ulong PipeHandle)
    {
      Dump(time, "OnResetPipe");
    }

    private void monitor_OnAbortPipe(DateTime time, ulong PipeHandle)
    {
      Dump(time, "OnAbortPipe");
    }

    private void monitor_OnSelectInterface(DateTime time, uint InterfaceNumber, byte AlternateSetting)
    {
      Dump(time, "OnSelectInterface");
    }

    private void monitor_OnSelectConfiguration(DateTime time)
    {
      Dump(time, "OnSelectConfiguration");
    }

    private void monitor_OnControlTransfer(DateTime time)
    {
      Dump(time, "OnControlTransfer");
    }

    private void monitor_OnIsochTransfer(DateTime time,
      uint nTransferFlags, uint StartFrame, uint NumberOfPackets, uint ErrorCount)
    {
      Dump(time, "OnIsochTransfer");
    }

    private void monitor_OnGetConfiguration(DateTime time)
    {
      Dump(time, "OnGetConfiguration");
    }

    private void monitor_OnBulkOrInterruptTransfer(DateTime time)
    {
      Dump(time, "OnBulkOrInterruptTransfer");
    }

    private void monitor_OnSetDescriptorToInterface(DateTime time, byte Index, byte DescriptorType,
      ushort LanguageId)
    {
      Dump(time, "OnSetDescriptorToInterface");
    }

    private void monitor_OnSetDescriptorToEndpoint(DateTime time, byte Index, byte DescriptorType,
      ushort LanguageId)
    {
      Dump(time, "OnSetDescriptorToEndpoint");
    }

    private void monitor_OnSetDescriptorToDevice(DateTime time, byte Index, byte DescriptorType,
      ushort LanguageId)
    {
      Dump(time, "OnSetDescriptorToDevice");
    }

    private void monitor_OnGetDescriptorFromInterface(DateTime time, byte Index, byte DescriptorType, 
      ushort LanguageId)
    {
      Dump(time, "OnGetDescriptorFromInterface");
    }

    private void monitor_OnGetDescriptorFromEndpoint(DateTime time, byte Index, byte DescriptorType,
      ushort LanguageId)
    {
      Dump(time, "OnGetDescriptorFromEndpoint");
    }

    private void monitor_OnGetDescriptorFromDevice(DateTime time, byte Index, byte DescriptorType,
      ushort LanguageId)
    {
      Dump(time, "OnGetDescriptorFromDevice");
    }

    private void monitor_OnQueryInterface(DateTime time)
    {
      Dump(time, "OnQueryInterface");
    }

    private void monitor_OnQueryText(DateTime time)
    {
      Dump(time, "OnQueryText");
    }

    private void monitor_OnQueryID(DateTime time)
    {
      Dump(time, "OnQueryID");
    }

    private void monitor_OnSurpriseRemoval(DateTime time)
    {
      Dump(time, "OnSurpriseRemoval");
    }

    /// <summary>
    /// The only event with indecators
    /// </summary>
    private void monitor_OnUrb(DateTime time, Array array)
    {
      // The cast throws InvalidCastException if the component passes anything other than a byte
      // array.
      byte[] b = (byte[])array;
      
      // BinaryReader reads little-endian. The six reads below take 8+4+4+8+8+4 = 36 bytes, in the
      // order of the USBPACKET fields. A buffer shorter than 36 bytes makes a read throw
      // EndOfStreamException before anything is logged.
      MemoryStream m = new MemoryStream(b, 0, array.Length);
      BinaryReader r = new BinaryReader(m);
      USBPACKET p = new USBPACKET();

      p.TimeMark = r.ReadUInt64();
      p.Size = r.ReadUInt32();
      // EventType is read as a 4-byte integer and cast, so raw 0 maps to EVENT_URB, 1 to
      // EVENT_DEVICECONNECTED, and so on through 7.
      p.EventType = (UsbEventType)r.ReadUInt32();
      p.LastTimeMark = r.ReadUInt64();
      p.Ordinal = r.ReadUInt64();
      p.Flags = r.ReadUInt32();


      if (p.EventType == UsbEventType.EVENT_URB)
      {
      }

      // Dump 
      Dump(time, "OnUrb");
    }

    private void monitor_OnPacketDown(DateTime time, Array array)
    {
      Dump(time, "OnPacketDown");
    }

    private void monitor_OnPacketUp(DateTime time, Array array)
    {
      Dump(time, "OnPacketUp");
    }

    private void monitor_OnConnection(DateTime time, hhdusbmcLib.ConnectionState cs, string Name)
    {      
      Dump(time, "OnConnection");
    }

    private delegate void DumpDelegate(string str);
    /// <summary>
    /// Runs on the thread that owns list. Add returns the new item's index, and selecting that item
    /// scrolls the ListBox so the newest line stays in view. With SelectionMode.One, this also
    /// clears the previous selection.
    /// </summary>
    private void DumpInternal(string str)
    {
      list.SelectedIndex = list.Items.Add(str);
    }

    /// <summary>
    /// Dump strings
    /// </summary>
    private void Dump(DateTime time, string text)
    {
      // Converts the event time to local time and formats it month first, ending in hundredths of
      // a second, then joins it to the event name with a bar. For example, a time of 14:03:09.5
      // ends in "14:03:09.50| OnUrb".
      string s = time.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss.ff") + "| " + text;
      // Invoke runs DumpInternal on the ListBox's thread and blocks the caller until it returns,
      // so handlers can be raised from any thread without touching the control directly.
      list.Invoke(new DumpDelegate(DumpInternal), s);
    }

    /// <summary>
    /// Char to representation
    /// </summary>
    char Char(byte val)
    {
      // Byte values 32 to 127 pass through unchanged, and any other value becomes a dot: 65 gives
      // 'A', and 10 gives '.'. The int result of the conditional is then cast back to char.
      int res = (val >= 32 && val <= 127) ? val : '.';

      return (char) res;
    }

    string SmartRenderData(Array array)
    {
      // At most the first 32 elements are rendered, so an array of 40 bytes shows only the first
      // 32 of them.
      int min = Math.Min(array.Length, 32);

      string s = "";

      // Each element's ToString is appended with no separator, so bytes 1, 2 and 255 give "12255".
      // An empty array gives an empty string.
      for (int i = 0; i < min; i++)
        s += array.GetValue(i).ToString();

      return s;
    }
  }
}
