using System.Diagnostics;
using Xunit;

// Each test runs the built bridge as a user does: mono <exe> <args>, reading its output and exit code,
// with the stand-ins in stubs/ on LD_LIBRARY_PATH.
public class BridgeTests
{
  static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
  static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/ExtIOBridge.exe");
  static readonly string Stubs = Path.Combine(Root, "stubs");

  static (int code, string stdout, string stderr) Run(params string[] args)
  {
    var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
    psi.Environment["LD_LIBRARY_PATH"] = Stubs;
    psi.ArgumentList.Add(Exe);
    foreach (var a in args) psi.ArgumentList.Add(a);
    using var p = Process.Start(psi)!;
    var err = p.StandardError.ReadToEndAsync();
    string output = p.StandardOutput.ReadToEnd();
    Assert.True(p.WaitForExit(30000), "bridge did not exit");
    return (p.ExitCode, output, err.Result);
  }

  [Fact]
  public void SelfTestChecksSampleFormats()
  {
    var r = Run("--self-test");
    Assert.Contains("ExtIO sample formats OK", r.stdout);
    Assert.Equal(0, r.code);
  }

  [Fact]
  public void WrongArgumentCountIsAnError()
  {
    var r = Run("only-one");
    Assert.Contains("[error]", r.stderr);
    Assert.Contains("ExtIO DLL, center Hz", r.stderr);
    Assert.Equal(1, r.code);
  }

  [Theory]
  [InlineData("/nonexistent/driver.dll", "LoadLibrary (126)")]
  [InlineData("libkernel32.so", "ExtIO export: InitHW")]
  public void DriverLoadErrors(string driver, string error)
  {
    var r = Run(Path.Combine(Stubs, driver), "14090000");
    Assert.Contains("[error]", r.stderr);
    Assert.Contains(error, r.stderr);
    Assert.Equal(1, r.code);
  }
}
