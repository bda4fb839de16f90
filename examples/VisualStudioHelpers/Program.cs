// Hands the Visual Studio stand-in (stubs/VisualStudio) to two jobs of Jalvara.VisualStudio: the MSBuild
// logger writes a build to a stand-in output pane, and a local project directory is mapped to a remote one.
using System;
using Jalvara.VisualStudio.Logging;
using Jalvara.VisualStudio.Utils;
using Microsoft.Build.Framework;
using Stubs.VisualStudio;

class Program
{
    static void Main()
    {
        var pane = new StubOutputPane("Build");
        var build = new StubEventSource();
        using (var logger = new OutputWindowBuildLogger(pane, new StubProject("App")))
        {
            logger.Initialize(build);
            var start = DateTime.Now;
            build.Raise(new BuildStartedEventArgs("Build started.", null, start));
            build.Raise(new BuildMessageEventArgs("Compiling 3 files", null, "Csc", MessageImportance.High));
            build.Raise(new BuildFinishedEventArgs("Build succeeded.", null, true, start.AddMilliseconds(1250)));
        }
        Console.Write(pane.Text);

        var map = RemotePathHelper.MapProjectDirectory("/src/repo/app", "/home/u/proj", new[] { "/src/repo/lib" });
        Console.WriteLine($"project {map.RemoteProjectDirectory}, deployment {map.RemoteDeploymentDirectory}");
        foreach (var shared in map.SharedItemsMappings)
            Console.WriteLine($"  {shared.Local} -> {shared.Remote}");
    }
}
