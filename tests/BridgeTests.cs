/*
 * Runs the built bridge under mono as a child process, with LD_LIBRARY_PATH set to the stubs
 * directory, and checks its exit code, its stderr messages and the binary frames it writes to
 * stdout. Start launches the process, and Run waits for it to exit and collects its output. Read
 * parses one frame, ReadUntil skips frames until a condition holds, and Tone compares a frame's
 * samples with the expected 1000 Hz tone. The streaming tests keep the process running and close
 * its stdin to make it exit.
 */
using System.Diagnostics;
using Xunit;

// Each test runs the built bridge as a user does: mono <exe> <args>, reading its output and exit code,
// with the stand-ins in stubs/ on LD_LIBRARY_PATH.
public class BridgeTests
{
  /// <summary>
  /// Goes four directories up from the test assembly's directory, and every other path is built
  /// from here, so changing how deep the test output sits breaks all of the tests.
  /// </summary>
  static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
  static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/ExtIOBridge.exe");
  static readonly string Stubs = Path.Combine(Root, "stubs");
  static readonly string Driver = Path.Combine(Stubs, "extio.so");

  /// <summary>
  /// The extra variables are set after LD_LIBRARY_PATH, so a caller could override it; stdin is
  /// redirected so that a test can close it to stop the bridge.
  /// </summary>
  static Process Start(string[] args, params (string name, string value)[] env)
  {
    var psi = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    psi.ArgumentList.Add(Exe);
    foreach (var a in args) psi.ArgumentList.Add(a);
    psi.Environment["LD_LIBRARY_PATH"] = Stubs;
    foreach (var (name, value) in env) psi.Environment[name] = value;
    return Process.Start(psi)!;
  }

  static (int code, string stdout, string stderr) Run(string[] args, params (string, string)[] env)
  {
    using var p = Start(args, env);
    // Stderr is read asynchronously while stdout is read to the end, so a child that fills the
    // stderr pipe cannot deadlock against this blocking stdout read.
    var err = p.StandardError.ReadToEndAsync();
    string output = p.StandardOutput.ReadToEnd();
    Assert.True(p.WaitForExit(30000), "bridge did not exit");
    return (p.ExitCode, output, err.Result);
  }

  record Frame(int Count, int Rate, double Center, long Position, float[] IQ);

  static Frame Read(Stream s)
  {
    var r = new BinaryReader(s);
    // Each frame has a 28-byte little-endian header: a 4-byte tag, then int32 count, int32 rate,
    // double center and int64 position. Interleaved float I/Q pairs follow, so a count of 512
    // means 1024 floats, or 4096 bytes.
    Assert.Equal("RYIQ", new string(r.ReadChars(4)));
    int count = r.ReadInt32(), rate = r.ReadInt32();
    double center = r.ReadDouble();
    long position = r.ReadInt64();
    var iq = new float[count * 2];
    for (int i = 0; i < iq.Length; i++) iq[i] = r.ReadSingle();
    return new Frame(count, rate, center, position, iq);
  }

  static Frame ReadUntil(Stream s, Func<Frame, bool> done)
  {
    // Gives up after 100 frames, so a condition that never comes true fails the test instead of
    // reading forever.
    for (int i = 0; i < 100; i++)
    {
      var f = Read(s);
      if (done(f)) return f;
    }
    throw new Xunit.Sdk.XunitException("no such frame in 100");
  }

  // The stand-in radio's tone: I = 0.5 cos, Q = 0.5 sin of 2 pi 1000 n / rate; swapped, I and Q trade places.
  static bool Tone(Frame f, bool swapped = false)
  {
    for (int k = 0; k < f.Count; k++)
    {
      // Position is the absolute sample index, so the phase must carry on across frames: at 48000
      // Hz, sample 512 has an angle of 2π·1000·512/48000 ≈ 67.02 rad.
      double a = 2 * Math.PI * 1000 * (f.Position + k) / f.Rate;
      // The 1e-3 tolerance allows for float32 rounding, and swapped switches which slot of each
      // pair holds I.
      if (Math.Abs(0.5 * Math.Cos(a) - f.IQ[2 * k + (swapped ? 1 : 0)]) > 1e-3) return false;
      if (Math.Abs(0.5 * Math.Sin(a) - f.IQ[2 * k + (swapped ? 0 : 1)]) > 1e-3) return false;
    }
    return true;
  }

  [Fact]
  public void SelfTestChecksSampleFormats()
  {
    var r = Run(new[] { "--self-test" });
    Assert.Contains("ExtIO sample formats OK", r.stdout);
    Assert.Equal(0, r.code);
  }

  [Fact]
  public void WrongArgumentCountIsAnError()
  {
    var r = Run(new[] { "only-one" });
    Assert.Contains("[error]", r.stderr);
    Assert.Contains("ExtIO DLL, center Hz", r.stderr);
    Assert.Equal(1, r.code);
  }

  [Theory]
  [InlineData("/nonexistent/driver.dll", "LoadLibrary (126)")]
  [InlineData("libkernel32.so", "ExtIO export: InitHW")]
  public void DriverLoadErrors(string driver, string error)
  {
    var r = Run(new[] { Path.Combine(Stubs, driver), "14090000" });
    Assert.Contains("[error]", r.stderr);
    Assert.Contains(error, r.stderr);
    Assert.Equal(1, r.code);
  }

  [Theory]
  [InlineData("EXTIO_TYPE", "4", "ExtIO IQ sample type: 4")]
  [InlineData("EXTIO_RATE", "1000", "ExtIO sample rate: 1000")]
  public void DriverChecks(string name, string value, string error)
  {
    var r = Run(new[] { Driver, "14090000" }, (name, value));
    Assert.Contains("[error]", r.stderr);
    Assert.Contains(error, r.stderr);
    Assert.Equal(1, r.code);
  }

  [Fact]
  public void StreamsFramesUntilStdinCloses()
  {
    using var p = Start(new[] { Driver, "14090123" });
    // Stderr is drained in the background so the bridge never stalls on a full stderr pipe while
    // stdout frames are being read.
    _ = p.StandardError.ReadToEndAsync();
    var s = p.StandardOutput.BaseStream;
    // Expects consecutive 512-sample frames at positions 0, 512, 1024 and 1536.
    for (long position = 0; position < 4 * 512; position += 512)
    {
      var f = Read(s);
      // Although 14090123 was passed, the frame's center must read exactly 14090000.0.
      Assert.Equal((512, 48000, 14090000.0, position), (f.Count, f.Rate, f.Center, f.Position));
      Assert.True(Tone(f));
    }
    p.StandardInput.Close();
    Assert.True(p.WaitForExit(30000), "bridge did not exit");
    Assert.Equal(0, p.ExitCode);
  }

  [Fact]
  public void DriverEventsChangeRateCenterAndSwap()
  {
    // A fresh GUID keeps concurrent runs from sharing a control file.
    string control = Path.Combine(Path.GetTempPath(), "extio-control-" + Guid.NewGuid());
    // Written under another name, then renamed, so that the driver never reads half a file.
    void Control(string text)
    {
      File.WriteAllText(control + ".new", text);
      File.Move(control + ".new", control);
    }
    using var p = Start(new[] { Driver, "14090000" }, ("EXTIO_CONTROL", control), ("EXTIO_TYPE", "7"));
    _ = p.StandardError.ReadToEndAsync();
    var s = p.StandardOutput.BaseStream;
    Assert.True(Tone(Read(s)));
    // The bridge re-reads the rate and LO on its main loop, so a few frames may still carry the old ones.
    Control("lo 7100000\n");
    Assert.Equal(48000, ReadUntil(s, f => f.Center == 7100000).Rate);
    // An LO of zero or less, as at start, keeps the last center.
    Control("lo 0\nrate 96000\nswap 1\n");
    var f = ReadUntil(s, f => f.Rate == 96000);
    Assert.Equal(7100000, f.Center);
    Assert.True(Tone(f, swapped: true));
    Control("swap 0\n");
    // Passes once a frame carries the unswapped tone again, and fails if none does within 100
    // frames.
    ReadUntil(s, f => Tone(f));
    // Only the exit itself is checked here, not the exit code.
    p.StandardInput.Close();
    Assert.True(p.WaitForExit(30000), "bridge did not exit");
  }
}
