/*
 * Checks by reflection how the Visual Studio package registers its options page: the package GUID,
 * managed-only resources, and the category and page names with their resource IDs. It then loads
 * the "VSPackage" resources from the package assembly to confirm that those IDs resolve to the
 * same display strings.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using Launcher.Settings;
using Microsoft.VisualStudio.Shell;
using VSTestConsoleDebugger;
using Xunit;

namespace Jalvara.VisualStudio.Tests
{
    public class PackageTests
    {
        [Fact]
        public void PackageRegistersTheOptionsPageWithItsResourceNames()
        {
            var package = typeof(MsTestAdapterDebuggerPackage);
            // With managed resources only, the resource IDs below are looked up in the assembly's
            // managed resources.
            Assert.True(package.GetCustomAttribute<PackageRegistrationAttribute>().UseManagedResourcesOnly);
            Assert.Equal(new Guid("2b335ceb-bb9b-4eaa-bee1-9b178047909f"), package.GUID);

            var page = package.GetCustomAttributes<ProvideOptionPageAttribute>().Single();
            Assert.Equal(typeof(MsTestAdapterDebuggerOptionPage), page.PageType);
            Assert.True(typeof(DialogPage).IsAssignableFrom(page.PageType));
            Assert.NotNull(page.PageType.GetCustomAttribute<GuidAttribute>());
            Assert.Equal("Debugger", page.CategoryName);
            Assert.Equal("MSTest Adapter", page.PageName);
            // The category ID is a number, but the page name ID is a string starting with "#", so
            // the two are converted differently when looked up.
            Assert.Equal(113, (int)page.CategoryResourceID);
            Assert.Equal("#114", page.PageNameResourceId);

            var resources = new ResourceManager("VSPackage", package.Assembly);
            Assert.Equal("Debugger", resources.GetString(page.CategoryResourceID.ToString()));
            // The "#" is removed because the resource key is the bare number.
            Assert.Equal("MSTest Adapter", resources.GetString(page.PageNameResourceId.TrimStart('#')));
        }
    }
}
