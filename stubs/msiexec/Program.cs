// Stands in for Windows Installer (msiexec), the host that loads DriverInstaller.dll and calls its
// custom actions: `mono msiexec.exe <CustomAction> [CustomActionData]`, in a folder that stands for the Windows machine.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using DriverInstallation;
using WixToolset.Dtf.WindowsInstaller;

namespace Msiexec
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            MethodInfo action = args.Length == 0 ? null : typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
            if (action == null || !action.IsDefined(typeof(CustomActionAttribute)))
            {
                Console.Error.WriteLine("usage: mono msiexec.exe <CustomAction> [CustomActionData]");
                return 1;
            }
            PrepareMachine();
            ActionResult result;
            try
            {
                result = (ActionResult)action.Invoke(null, new object[] { new Session(args.Length > 1 ? args[1] : "") });
            }
            catch (TargetInvocationException ex)
            {
                // An exception thrown by the action counts as Failure, as it does under Windows
                // Installer, though the real host logs it differently.
                Console.WriteLine(ex.InnerException);
                result = ActionResult.Failure;
            }
            Console.WriteLine("Action ended: {0}. Return value {1}.", action.Name, result);
            return result == ActionResult.Success ? 0 : 1;
        }

        // The current folder stands for the Windows machine: windir where unset, its INF store,
        // and this pnputil stand-in at the path that CustomActions starts pnputil from.
        public static void PrepareMachine()
        {
            if (Environment.GetEnvironmentVariable("windir") == null)
            {
                Environment.SetEnvironmentVariable("windir", Environment.CurrentDirectory);
            }
            Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("windir"), "INF"));
            string pnputil = string.Format("\"{0}\"", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "pnputil.exe"));
            Directory.CreateDirectory(Path.GetDirectoryName(pnputil));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pnputil.exe"), pnputil, true);
            chmod(pnputil, Convert.ToInt32("755", 8)); // Mono starts a program at a relative path only when it is executable.
        }

        [DllImport("libc")]
        static extern int chmod(string path, int mode);
    }
}
