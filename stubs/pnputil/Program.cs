// Stands in for Windows' pnputil.exe, the driver store tool: the store is the files in %windir%\INF.
using System;
using System.IO;

namespace Pnputil
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string store = Path.Combine(Environment.GetEnvironmentVariable("windir"), "INF");
            if (args.Length == 3 && args[0] == "/add-driver" && args[2] == "/install")
            {
                if (!File.Exists(args[1]))
                {
                    Console.Error.WriteLine("Failed to add driver package: {0} does not exist.", args[1]);
                    return 2;
                }
                int n = 0;
                while (File.Exists(Path.Combine(store, "oem" + n + ".inf")))
                {
                    n++;
                }
                string published = "oem" + n + ".inf";
                // Copies the INF alone into %windir%\INF, while Windows' pnputil stages the whole
                // driver package in the driver store.
                File.Copy(args[1], Path.Combine(store, published));
                Console.WriteLine("Driver package added successfully.\nPublished Name: {0}", published);
                return 0;
            }
            if (args.Length == 3 && args[0] == "/delete-driver" && args[2] == "/uninstall")
            {
                string published = Path.Combine(store, args[1]);
                if (!File.Exists(published))
                {
                    Console.Error.WriteLine("Failed to delete driver package: {0} is not in the driver store.", args[1]);
                    return 2;
                }
                File.Delete(published);
                Console.WriteLine("Driver package deleted successfully.");
                return 0;
            }
            Console.Error.WriteLine("usage: pnputil /add-driver <inf> /install | /delete-driver oem<N>.inf /uninstall");
            return 87;
        }
    }
}
