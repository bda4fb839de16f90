// Does the host's part that Visual Studio does when it reads a package's registration: loads the package
// assembly, finds the package and its options pages, and names each page from the package's resources.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Microsoft.VisualStudio.Shell;

class Program
{
    static void Main(string[] args)
    {
        var path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VSTestConsoleDebugger.dll");
        var assembly = Assembly.LoadFrom(path);
        var resources = new ResourceManager("VSPackage", assembly);
        foreach (var package in assembly.GetExportedTypes().Where(t => typeof(Package).IsAssignableFrom(t) && t.IsDefined(typeof(PackageRegistrationAttribute), false)))
        {
            foreach (var page in package.GetCustomAttributes<ProvideOptionPageAttribute>())
            {
                var category = resources.GetString(page.CategoryResourceID.ToString());
                var name = resources.GetString(page.PageNameResourceId.TrimStart('#'));
                Console.WriteLine($"Tools > Options > {category} > {name}");
                Console.WriteLine($"  page:    {page.PageType.FullName} {{{page.PageType.GUID}}}");
                Console.WriteLine($"  package: {package.FullName} {{{package.GUID}}}");
            }
        }
    }
}
