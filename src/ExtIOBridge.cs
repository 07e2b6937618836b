/*
 * Bridges an ExtIO receiver DLL to standard output as a stream of framed float IQ packets. Main
 * loads the DLL, resolves its exports, runs InitHW, SetCallback, OpenHW and StartHW in that order,
 * then pumps window messages until quit is set. The native callback Receive converts each block to
 * interleaved 32-bit floats and queues it in a bounded queue, and a writer thread drains that
 * queue to stdout. A stdin reader, a writer failure or a conversion error sets quit, which ends
 * the loop and triggers StopHW and CloseHW.
 */
using System;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

class ExtIOBridge
{
  /// <summary>
  /// One converted block: Bytes holds Count I/Q float pairs (Count*8 bytes), tagged with the rate
  /// and center current at capture and with the sample index of its first pair.
  /// </summary>
  class Packet
  {
    public byte[] Bytes;
    public int Count, Rate, Center;
    public long Position;
  }

  static IntPtr lib;
  static volatile bool quit;
  /// <summary>
  /// Set to 1 by Receive on status codes 100, 101 or 104 and cleared by the main loop, which then
  /// rereads rate and LO.
  /// </summary>
  static int change;
  static int sampleType;
  static volatile int rate;
  static volatile int center;
  static volatile bool swap;
  /// <summary>
  /// Capacity 8: TryAdd returns false at once when full, so the packet is dropped while position
  /// has already advanced, leaving a gap in later Position values.
  /// </summary>
  static BlockingCollection<Packet> packets = new BlockingCollection<Packet>(8);
  /// <summary>
  /// Kept in a static field so the delegate handed to native code is not collected while the DLL
  /// may still call it.
  /// </summary>
  static Callback callback;
  static GetInt getRate, getLO;
  static long position;

  [DllImport("kernel32", CharSet=CharSet.Unicode, SetLastError=true)]
  static extern IntPtr LoadLibrary(string name);

  [DllImport("kernel32", CharSet=CharSet.Ansi)]
  static extern IntPtr GetProcAddress(IntPtr h, string name);

  [DllImport("kernel32", CharSet=CharSet.Unicode)]
  static extern bool SetDllDirectory(string name);

  /// <summary>
  /// Tries the undecorated export first, then stdcall-decorated forms _name@0 to _name@12; a
  /// missing required export throws, a missing optional one returns null.
  /// </summary>
  static T Fn<T>(string name, bool required=true) where T : class
  {
    IntPtr h=GetProcAddress(lib,name);
    if (h==IntPtr.Zero)
      foreach (int o in new[]{0,4,8,12})
      {
        h=GetProcAddress(lib,"_"+name+"@"+o);
        if (h!=IntPtr.Zero) break;
      }
    if (h==IntPtr.Zero)
    {
      if (required) throw new Exception("ExtIO export: "+name);
      return null;
    }
    return Marshal.GetDelegateForFunctionPointer(h,typeof(T)) as T;
  }

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate int Callback(int count,int status,float offset,IntPtr data);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  [return:MarshalAs(UnmanagedType.I1)]
  delegate bool Init(StringBuilder name,StringBuilder model,ref int type);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  [return:MarshalAs(UnmanagedType.I1)]
  delegate bool Open();

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  delegate void VoidFn();

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  delegate int Start(int hz);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  delegate int GetInt();

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  delegate void SetCallback(Callback callback);

  static int Receive(int count,int status,float offset,IntPtr ptr)
  {
    // A negative count carries a status notification rather than samples.
    if (count<0)
    {
      if (status==100 || status==101 || status==104) Interlocked.Exchange(ref change,1);
      if (status==116) swap=true;
      if (status==117) swap=false;
      return 0;
    }
    if (quit || count<=0 || count>1048576 || ptr==IntPtr.Zero) return 0;
    // Reserves count samples atomically and keeps the old total, e.g. position 512 and count 256
    // give p=512 and leave 768.
    long p=Interlocked.Add(ref position,count)-count;
    try
    {
      // Bytes per component: 2 for type 3, 3 for type 5, 1 for types 9 and 10, 4 otherwise; each
      // sample has two components.
      int size=(sampleType==3?2:(sampleType==5?3:((sampleType==9 || sampleType==10)?1:4)));
      byte[] raw=new byte[count*2*size];
      Marshal.Copy(ptr,raw,0,raw.Length);
      float[] iq=new float[count*2];
      for (int i=0;i<iq.Length;i++)
      {
        int j=i*size; float v;
        switch (sampleType)
        {
          case 3: v=BitConverter.ToInt16(raw,j)/32768f; break;
          case 5:
            // Assembles a little-endian 24-bit value and sign-extends it, e.g. 00 00 80 becomes
            // 0xFF800000 = -8388608, giving -1.
            int x=raw[j]|(raw[j+1]<<8)|(raw[j+2]<<16);
            if ((x&0x800000)!=0) x|=unchecked((int)0xff000000);
            v=x/8388608f; break;
          case 6: v=BitConverter.ToInt32(raw,j)/8388608f; break;
          case 7: v=BitConverter.ToSingle(raw,j); break;
          // Unsigned bytes are centered on 127.5, so 0 maps to -1+1/256 and 255 to 1-1/256.
          case 9: v=(raw[j]-127.5f)/128f; break;
          case 10: v=((sbyte)raw[j])/128f; break;
          case 11: v=BitConverter.ToInt32(raw,j)/(float)int.MaxValue; break;
          default: return 0;
        }
        // With swap set, i^1 exchanges the two slots of each pair, e.g. index 0 goes to 1.
        iq[swap?(i^1):i]=v;
      }
      byte[] u=new byte[iq.Length*4]; Buffer.BlockCopy(iq,0,u,0,u.Length);
      packets.TryAdd(new Packet {Bytes=u,Count=count,Rate=rate,Center=center,Position=p});
    }
    catch (Exception ex) { Console.Error.WriteLine(ex.Message); quit=true; }
    return 0;
  }

  static int SelfTest()
  {
    // Cover every accepted input format and both pair orders without requiring radio hardware.
    int[] formats={3,5,6,7,9,10,11};
    byte[][] raw={new byte[]{0,0x80,0,0x40},
                  new byte[]{0,0,0x80,0,0,0x40},
                  new byte[]{0,0,0x80,0xFF,0,0,0x40,0},
                  new byte[]{0,0,0x80,0xBF,0,0,0,0x3F},
                  new byte[]{0,0xFF},
                  new byte[]{0x80,0x40},
                  new byte[]{0,0,0,0x80,0,0,0,0x40}};
    for (int format=0;format<formats.Length;format++)
    {
      sampleType=formats[format]; rate=48000; center=14090000;
      IntPtr pointer=Marshal.AllocHGlobal(raw[format].Length);
      try
      {
        Marshal.Copy(raw[format],0,pointer,raw[format].Length);
        foreach (bool swapped in new[] {false,true})
        {
          swap=swapped; Receive(1,0,0,pointer);
          Packet p; if (!packets.TryTake(out p)) throw new Exception("No IQ packet");
          float i=BitConverter.ToSingle(p.Bytes,swapped?4:0), q=BitConverter.ToSingle(p.Bytes,swapped?0:4);
          float expectI=sampleType==9?-1+1/256f:-1, expectQ=sampleType==9?1-1/256f:.5f;
          if (i!=expectI || q!=expectQ || p.Count!=1 || p.Rate!=48000 || p.Center!=14090000)
            throw new Exception("IQ format "+sampleType);
        }
      }
      finally { Marshal.FreeHGlobal(pointer); }
    }
    Console.WriteLine("ExtIO sample formats OK (16/24/24-in-32/float/U8/S8/32, IQ swap)");
    return 0;
  }

  [STAThread]
  static int Main(string[] args)
  {
    // Tracked so the finally block only calls StopHW after StartHW and CloseHW after a successful
    // OpenHW.
    VoidFn stop=null, close=null;
    bool open=false, streaming=false;
    try
    {
      if (args.Length==1 && args[0]=="--self-test") return SelfTest();
      if (args.Length!=2) throw new Exception("ExtIO DLL, center Hz");
      string path=Path.GetFullPath(args[0]); center=int.Parse(args[1]);
      Console.Error.WriteLine("[phase] DLL load: "+path);
      // Lets dependencies placed beside the ExtIO DLL resolve during LoadLibrary.
      SetDllDirectory(Path.GetDirectoryName(path));
      lib=LoadLibrary(path);
      if (lib==IntPtr.Zero) { int e=Marshal.GetLastWin32Error(); throw new Win32Exception(e,"LoadLibrary ("+e+"): "+new Win32Exception(e).Message+"; DLL or dependent driver/runtime"); }
      var init=Fn<Init>("InitHW"); var open_=Fn<Open>("OpenHW");
      stop=Fn<VoidFn>("StopHW"); close=Fn<VoidFn>("CloseHW");
      getRate=Fn<GetInt>("GetHWSR"); getLO=Fn<GetInt>("GetHWLO");
      StringBuilder name=new StringBuilder(256), model=new StringBuilder(256);
      Console.Error.WriteLine("[phase] InitHW");
      if (!init(name,model,ref sampleType)) throw new Exception("InitHW");
      // Only types Receive can convert are accepted, so the default case there is not reached in
      // normal operation.
      if (Array.IndexOf(new[]{3,5,6,7,9,10,11},sampleType)<0) throw new Exception("ExtIO IQ sample type: "+sampleType);
      callback=Receive;
      Fn<SetCallback>("SetCallback")(callback);
      Console.Error.WriteLine("[phase] OpenHW");
      if (!open_()) throw new Exception("OpenHW");
      open=true;
      Console.Error.WriteLine("[phase] Hardware open: "+name+" / "+model+" type="+sampleType);
      var show=Fn<VoidFn>("ShowGUI",false); if (show!=null) show();
      rate=getRate();
      Console.Error.WriteLine("[phase] StartHW center="+center);
      // A non-positive return is still treated as started so StopHW runs during cleanup.
      int block=Fn<Start>("StartHW")(center);
      streaming=true;
      if (block<=0) throw new Exception("StartHW: "+block);
      // A positive LO from the hardware replaces the requested center.
      rate=getRate(); int hardwareCenter=getLO(); if (hardwareCenter>0) center=hardwareCenter;
      if (rate<6000 || rate>8000000) throw new Exception("ExtIO sample rate: "+rate);
      Console.Error.WriteLine("[phase] IQ receive start rate="+rate+" block="+block+" center="+center);
      // Each frame is four marker bytes, int32 count, int32 rate, double center, int64 position,
      // then the float data, little-endian via BinaryWriter.
      new Thread(delegate() {
        try { using (BinaryWriter w=new BinaryWriter(Console.OpenStandardOutput()))
          foreach (Packet p in packets.GetConsumingEnumerable())
            { w.Write(new byte[] {82,89,73,81}); w.Write(p.Count); w.Write(p.Rate); w.Write((double)p.Center); w.Write(p.Position); w.Write(p.Bytes); w.Flush(); } }
        catch { quit=true; }
      }) {IsBackground=true}.Start();
      // End of stdin stops the bridge, so the parent can shut it down by closing the pipe.
      new Thread(delegate() { try { while (Console.Read()!=-1); } catch {} quit=true; }) {IsBackground=true}.Start();
      while (!quit)
      {
        // Pumps messages on this STA thread for any plugin GUI; the 10 ms sleep bounds how quickly
        // changes and quit are noticed.
        Application.DoEvents();
        if (Interlocked.Exchange(ref change,0)!=0)
        {
          rate=getRate(); hardwareCenter=getLO(); if (hardwareCenter>0) center=hardwareCenter;
        }
        Thread.Sleep(10);
      }
      return 0;
    }
    catch (Exception ex) { Console.Error.WriteLine("[error] "+ex.ToString()); return 1; }
    finally { quit=true; if (streaming && stop!=null) stop(); if (open && close!=null) close(); GC.KeepAlive(callback); }
  }
}
