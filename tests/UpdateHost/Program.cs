// Updates itself to the release at args[1] (relative to the manifest URL args[0]) with SHA-1 args[2].
using Launcher.Core;

var manifest = new Manifest { Launcher = new LauncherRelease { Version = "99.0", Url = args[1], Sha1 = args[2] } };
try
{
    await SelfUpdater.Apply(new HttpClient(), manifest, args[0], new Progress<LaunchProgress>());
    Console.WriteLine("restarted");
}
catch (Exception e)
{
    Console.WriteLine($"{e.GetType().Name}: {e.Message}");
}
