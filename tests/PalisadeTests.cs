/*
 * Builds a throwaway folder holding the host executable, the Palisade_C assembly and a proxy
 * template, runs the host under Mono there, and checks its exit code, standard output and standard
 * error. Each test starts from Folder and may call Run several times on one folder, so files
 * written by an earlier run, such as the proxy DLL, carry into later runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class PalisadeTests
{
    private const string Proxy = "084afd8aa0f84a7c9c3b1d1b9595cb07_Proxy.dll";
    /// <summary>
    /// {0} is filled with the same text on each of the four lines, which follow the host's call
    /// order.
    /// </summary>
    private const string Calls = "GetLogicalNames {0}\nGetInputParameters {0}\nGetOutputParameters {0}\nDraw {0}\n";
    private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Read once from the test output directory; tests copy it unchanged or write edited copies
    /// into their own folders.
    /// </summary>
    private static readonly string Template = File.ReadAllText(Path.Combine(Output, "ProxyDllTemplate.tpl"));

    // A fresh folder with the host, the assembly and the given template, as Civil 3D would lay them out.
    private static string Folder(string template)
    {
        // A GUID in "N" form (32 hex digits, no dashes) gives each Folder call its own directory,
        // so one test's proxy never reaches another.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(Output, "CivilHost.exe"), Path.Combine(folder, "CivilHost.exe"));
        File.Copy(Path.Combine(Output, "Palisade_C.dll"), Path.Combine(folder, "Palisade_C.dll"));
        File.WriteAllText(Path.Combine(folder, "ProxyDllTemplate.tpl"), template);
        return folder;
    }

    // Runs the host under Mono there; returns its exit code, output and errors.
    private static Tuple<int, string, string> Run(string folder)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "CivilHost.exe")
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using (Process host = Process.Start(start))
        {
            string errors = host.StandardError.ReadToEndAsync().Result;
            string output = host.StandardOutput.ReadToEnd();
            // The exit code is read only after the process has ended.
            host.WaitForExit();
            return Tuple.Create(host.ExitCode, output, errors);
        }
    }

    [Fact]
    public void FirstLoadCompilesTemplateAndForwardsEachCall()
    {
        string folder = Folder(Template);
        Tuple<int, string, string> run = Run(folder);
        Assert.Equal(0, run.Item1);
        Assert.Equal(string.Format(Calls, "084afd8aa0f84a7c9c3b1d1b9595cb07.xaml 10.5.604.0"), run.Item2);
        Assert.True(File.Exists(Path.Combine(folder, Proxy)));
    }

    [Fact]
    public void OnlyTemplateNewerThanProxyIsCompiledAgain()
    {
        string folder = Folder(Template);
        string template = Path.Combine(folder, "ProxyDllTemplate.tpl");
        string proxy = Path.Combine(folder, Proxy);
        Run(folder);

        File.WriteAllText(template, Template.Replace("%Version_Proxy%", "newer"));
        // One minute after the proxy's write time, so the "newer" version text is expected in the
        // output.
        File.SetLastWriteTime(template, File.GetLastWriteTime(proxy).AddMinutes(1));
        Assert.Equal(string.Format(Calls, "084afd8aa0f84a7c9c3b1d1b9595cb07.xaml newer"), Run(folder).Item2);

        File.WriteAllText(template, Template.Replace("%Version_Proxy%", "older"));
        // One minute before the proxy's write time, so the output is expected to keep the "newer"
        // text.
        File.SetLastWriteTime(template, File.GetLastWriteTime(proxy).AddMinutes(-1));
        Assert.Equal(string.Format(Calls, "084afd8aa0f84a7c9c3b1d1b9595cb07.xaml newer"), Run(folder).Item2);

        // With no template at all, the proxy already on disk is expected to serve the calls.
        File.Delete(template);
        Assert.Equal(string.Format(Calls, "084afd8aa0f84a7c9c3b1d1b9595cb07.xaml newer"), Run(folder).Item2);
    }

    [Fact]
    public void TemplateWithoutTheRuntimeClassFailsTheLoad()
    {
        Tuple<int, string, string> run = Run(Folder("not C#"));
        Assert.NotEqual(0, run.Item1);
        Assert.Contains("Failed to compile assembly from source!", run.Item3);

        // This source compiles but is expected to fail at a later step, with its own error text.
        run = Run(Folder("public class %SubassemblyClassName_Proxy% { }"));
        Assert.NotEqual(0, run.Item1);
        Assert.Contains("Failed to load the proxy from ", run.Item3);
    }
}
