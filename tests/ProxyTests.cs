/*
 * Runs the host executable under mono in a scratch folder and checks how a plug-in's proxy
 * assembly is built from a template file and reused. The constructor copies the host, the template
 * and the plug-in from the build output into separate host and plugin folders. Run starts one host
 * process and returns its exit code, standard output and standard error. Each test calls Run
 * several times, and later runs depend on the proxy file an earlier run left behind, so the order
 * of steps inside a test matters.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test starts the host stand-in under mono in a fresh process, since the plug-in's static
// constructor runs once per process. The host and the plug-in lie in separate folders, as they do
// beside the real host.
public class ProxyTests : IDisposable
{
    /// <summary>
    /// Build is the parent of the test's base directory, and its folder name is taken as the
    /// configuration. For example, tests/bin/Debug/net8.0/ gives Build tests/bin/Debug,
    /// Configuration Debug and Root three levels up, so the other projects must be built under the
    /// same configuration name.
    /// </summary>
    static readonly string Build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    static readonly string Root = Path.GetFullPath(Path.Combine(Build, "../../.."));
    static readonly string Configuration = Path.GetFileName(Build);
    const string Placeholders = " Rahmenbruecke_1 763171cc51c545379a1a4efb13203bf2.xaml 11.0.659.0";
    /// <summary>
    /// The exact expected output is one line per entry point, in the order the host calls them,
    /// each line being the method name followed by Placeholders.
    /// </summary>
    static readonly string Printed = string.Join("", Array.ConvertAll(
        new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" }, m => m + Placeholders + "\n"));

    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes recursively.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory().FullName;
    readonly string hostDir, template, plugin, proxy;

    public ProxyTests()
    {
        hostDir = Directory.CreateDirectory(Path.Combine(temp, "host")).FullName;
        string pluginDir = Directory.CreateDirectory(Path.Combine(temp, "plugin")).FullName;
        string hostBuild = Path.Combine(Root, "stubs/Host/bin", Configuration, "net48");
        File.Copy(Path.Combine(hostBuild, "Host.exe"), Path.Combine(hostDir, "Host.exe"));
        template = Path.Combine(hostDir, "ProxyDllTemplate.tpl");
        File.Copy(Path.Combine(hostBuild, "ProxyDllTemplate.tpl"), template);
        plugin = Path.Combine(pluginDir, "Rahmenbruecke_1.dll");
        File.Copy(Path.Combine(Root, "src/bin", Configuration, "net48/Rahmenbruecke_1.dll"), plugin);
        // Only the path is set here; the tests expect the host run to create this file beside the
        // plug-in.
        proxy = Path.Combine(pluginDir, "763171cc51c545379a1a4efb13203bf2_Proxy.dll");
    }

    public void Dispose() => Directory.Delete(temp, true);

    (int exitCode, string output, string errors) Run()
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = hostDir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in new[] { "Host.exe", plugin, "Subassembly.Rahmenbruecke_1" }) start.ArgumentList.Add(argument);
        using var host = Process.Start(start);
        // Standard error is read asynchronously while standard output is read to the end, so a
        // child that fills one pipe cannot block on the other.
        var errors = host.StandardError.ReadToEndAsync();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return (host.ExitCode, output, errors.Result);
    }

    // Writes the template anew, dated after the proxy, as an edit after the last load would be.
    void EditTemplate(string text)
    {
        File.WriteAllText(template, text);
        // Dating the template one second past the proxy makes it newer even when both writes fall
        // within the file system's timestamp resolution.
        File.SetLastWriteTimeUtc(template, File.GetLastWriteTimeUtc(proxy).AddSeconds(1));
    }

    [Fact]
    public void FirstLoadCompilesProxyBesidePluginAndEachEntryPointReachesItsMethod()
    {
        Assert.Equal((0, Printed, ""), Run());
        Assert.True(File.Exists(proxy));
        Assert.False(File.Exists(Path.Combine(hostDir, Path.GetFileName(proxy))));
    }

    [Fact]
    public void ProxyIsReusedWhileTemplateIsOlderAndCompiledAgainAfterAnEdit()
    {
        Run();
        DateTime compiled = File.GetLastWriteTimeUtc(proxy);
        Assert.Equal((0, Printed, ""), Run());
        Assert.Equal(compiled, File.GetLastWriteTimeUtc(proxy));

        // Each printed method name gains the prefix "edited ", so the new output shows that the
        // proxy was rebuilt from the changed text.
        EditTemplate(File.ReadAllText(template).Replace("(method + \"", "(\"edited \" + method + \""));
        string edited = Printed.Replace("Get", "edited Get").Replace("Draw", "edited Draw");
        Assert.Equal((0, edited, ""), Run());
        Assert.NotEqual(compiled, File.GetLastWriteTimeUtc(proxy));

        // With the template gone, the proxy already compiled still serves.
        File.Delete(template);
        Assert.Equal((0, edited, ""), Run());
    }

    [Fact]
    public void TemplateThatDoesNotCompileOrLacksTheProxyClassFailsTheLoad()
    {
        Run();
        string good = File.ReadAllText(template);
        // Misspelling the keyword makes compilation fail, so the run prints nothing and leaves no
        // proxy file.
        EditTemplate(good.Replace("public class", "public clas"));
        var (exitCode, output, errors) = Run();
        Assert.NotEqual(0, exitCode);
        Assert.Equal("", output);
        Assert.Contains("Failed to compile assembly from source!", errors);
        Assert.False(File.Exists(proxy));

        // This skips EditTemplate, yet a rebuild still happens because the failed run left no
        // proxy.
        File.WriteAllText(template, good);
        Assert.Equal((0, Printed, ""), Run());
        Assert.True(File.Exists(proxy));

        // After this rename the load no longer finds the class it needs, so the run fails with a
        // TypeLoadException.
        EditTemplate(good.Replace("CivilRuntime", "Other"));
        (exitCode, output, errors) = Run();
        Assert.NotEqual(0, exitCode);
        Assert.Equal("", output);
        Assert.Contains("TypeLoadException", errors);
    }
}
