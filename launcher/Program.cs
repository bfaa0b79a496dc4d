// Started by MSFS through the client's exe.xml entry (a copy in the data directory, so the path stays
// the same), with the client's path as its argument: starts the client in its own folder.
using System.Diagnostics;

if (args.Length > 0)
    Process.Start(new ProcessStartInfo(args[0])
    {
        UseShellExecute = true,
        WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(args[0]))
    });
