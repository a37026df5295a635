// Does the host service's part, so that the add-in can be tried: MEF discovery over the folder
// this program runs from, then Install or Uninstall on each exported add-in installation.
using System;
using System.ComponentModel.Composition.Hosting;

using Evritra.Vantage.Addin;

namespace Evritra.Vantage.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : null;
            if (command != "install" && command != "uninstall")
            {
                Console.Error.WriteLine("usage: AddinHost install [previousVersion] | uninstall");
                return 2;
            }

            using (var catalog = new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory))
            using (var container = new CompositionContainer(catalog))
            {
                foreach (var installation in container.GetExportedValues<IAddinInstallation>())
                {
                    if (command == "install")
                    {
                        installation.Install(args.Length > 1 ? args[1] : null);
                    }
                    else
                    {
                        installation.Uninstall();
                    }
                }
            }

            return 0;
        }
    }
}
