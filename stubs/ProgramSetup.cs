// Stand-in for a remote-play program's setup (host program's installer), built by build.sh once per program:
// each embedded resource is one file of the program, named by the Windows path it installs to (the manifest's
// detect_path). Mono starts a program by its path with '\' turned into '/', so the file goes to that form of the
// path, runnable, and the Windows form (a file of that literal name in the working directory) links to it.
using System;
using System.IO;
using System.Reflection;
using Mono.Unix.Native;

static class ProgramSetup
{
    static int Main(string[] args)
    {
        var asm = Assembly.GetExecutingAssembly();
        foreach (string target in asm.GetManifestResourceNames())
        {
            string unixPath = target.Replace('\\', '/');
            Directory.CreateDirectory(Path.GetDirectoryName(unixPath));
            using (var src = asm.GetManifestResourceStream(target))
            using (var dst = File.Create(unixPath))
                src.CopyTo(dst);
            Syscall.chmod(unixPath, (FilePermissions)0x1ED); // 0755
            if (!File.Exists(target)) Syscall.symlink(unixPath, target);
            Console.WriteLine("installed " + target + " (" + string.Join(" ", args) + ")");
        }
        return 0;
    }
}
