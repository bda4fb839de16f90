/*
 * Checks the extension's standalone helpers, each with inputs built in the test and results
 * asserted directly. Hierarchy walks run over a StubHierarchy tree, and path mapping is traced
 * through concrete local and remote directories. The UI-thread glue is run through a
 * StubThreadHelper installed in the process-wide PlatformServices.ThreadService, which is reset to
 * null in finally. Conversions and lookups are checked on both their success and failure paths.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Jalvara.VisualStudio.Hierarchy;
using Jalvara.VisualStudio.Platform;
using Jalvara.VisualStudio.Utils;
using LinuxDebugger.VisualStudio.Platform;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Stubs.VisualStudio;
using Xunit;

namespace Jalvara.VisualStudio.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void HierarchyWalkFollowsChildrenAndSiblings()
        {
            var hierarchy = new StubHierarchy();
            uint root = VSConstants.VSITEMID_ROOT;
            uint a = hierarchy.Add(root, "a");
            // The hidden item sits between a and c, so the visibleOnly filter is seen skipping it
            // inside a sibling chain.
            hierarchy.Add(root, "hidden", visible: false);
            uint c = hierarchy.Add(root, "c");
            hierarchy.Add(c, "c1");

            string name(HierarchyItem item)
            {
                item.Hierarchy.GetProperty(item.ItemId, (int)__VSHPROPID.VSHPROPID_Name, out object value);
                return (string)value;
            }

            // The recursive visible walk is depth-first: a, c, then c's child c1, with hidden
            // skipped.
            Assert.Equal(new[] { "a", "c", "c1" }, hierarchy.EnumerateChildren(root, visibleOnly: true, recurse: true).Select(name));
            Assert.Equal(new[] { "a", "hidden", "c" }, hierarchy.EnumerateChildren(root, visibleOnly: false).Select(name));
            // Siblings start after a and do not include it.
            Assert.Equal(new[] { "hidden", "c" }, hierarchy.EnumerateSiblings(a, visibleOnly: false).Select(name));
            Assert.Null(hierarchy.GetFirstChild(a));
        }

        [Fact]
        public void MapsTheProjectAndSharedItemsUnderTheRemoteRoot()
        {
            // /src/repo/lib lies outside the project, so the common ancestor /src/repo maps onto
            // /home/u/proj and the project lands at its app subdirectory.
            var result = RemotePathHelper.MapProjectDirectory("/src/repo/app", "/home/u/proj", new[] { "/src/repo/lib" });

            Assert.Equal("/home/u/proj/app", result.RemoteProjectDirectory);
            Assert.Equal("/home/u/proj", result.RemoteDeploymentDirectory);
            Assert.Equal(new RemotePathHelper.DirectoryMapping("/src/repo/lib", "/home/u/proj/lib"), result.SharedItemsMappings.Single());

            // Here the common ancestor is /w/a, so b/app keeps its relative place under /r.
            result = RemotePathHelper.MapProjectDirectory("/w/a/b/app", "/r", new[] { "/w/a/lib" });

            Assert.Equal("/r/b/app", result.RemoteProjectDirectory);
            Assert.Equal("/r/lib", result.SharedItemsMappings.Single().Remote);
        }

        [Fact]
        public void WithoutSharedItemsTheProjectIsTheRoot()
        {
            var result = RemotePathHelper.MapProjectDirectory("/home/u/proj/app", "/r", new string[0]);

            Assert.Equal("/r", result.RemoteProjectDirectory);
            Assert.Equal("/r", result.RemoteDeploymentDirectory);
            Assert.Empty(result.SharedItemsMappings);
        }

        [Fact]
        public void AParentDirectoryAsSharedItemMovesTheRootUp()
        {
            // MakeRelative gives a bare ".." for the parent: one level up, like "../x".
            var result = RemotePathHelper.MapProjectDirectory("/home/u/proj/app", "/r", new[] { "/home/u/proj/app/inc", "/home/u/proj" });

            // The parent directory moves the mapped root up one level, so the project becomes
            // /r/app and the item inside it becomes /r/app/inc.
            Assert.Equal("/r/app", result.RemoteProjectDirectory);
            Assert.Equal(new[] { "/r/app/inc", "/r" }, result.SharedItemsMappings.Select(m => m.Remote));
        }

        [Fact]
        public void UiThreadGlueRunsWorkOnTheMainThread()
        {
            using (var helper = new StubThreadHelper()) {
                // Installs the process-wide service; the finally resets it so later tests do not
                // inherit it.
                PlatformServices.ThreadService = helper;
                try {
                    // Each path must end with CheckAccess true: VS.Run directly, VS.Run nested in
                    // RunOnUiThread, and an awaited SwitchToMainThreadAsync inside Factory.Run.
                    Assert.True(VS.Run(() => helper.CheckAccess()));
                    Assert.True(helper.RunOnUiThread(() => VS.Run(() => helper.CheckAccess())));
                    Assert.True(helper.Factory.Run(async () => {
                        await new MainThreadAwaitableWrapper(helper.SwitchToMainThreadAsync());
                        return helper.CheckAccess();
                    }));
                } finally {
                    PlatformServices.ThreadService = null;
                }
            }
        }

        [Fact]
        public async Task WithCancellationTokenEndsTheWaitNotTheTask()
        {
            var pending = new TaskCompletionSource<int>();
            using (var cts = new CancellationTokenSource()) {
                var wait = pending.Task.WithCancellationToken(cts.Token);
                cts.Cancel();

                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
                // Cancelling ends only the wrapper, which throws OperationCanceledException, while
                // the source task stays incomplete.
                Assert.False(pending.Task.IsCompleted);
            }
        }

        /// <summary>
        /// Exposes the protected GetPropertyValue; the abstract members are given inert bodies.
        /// </summary>
        private sealed class Extender : ExtenderProviderBase
        {
            public override object GetExtender(string ExtenderCATID, string ExtenderName, object ExtendeeObject, IExtenderSite ExtenderSite, int Cookie) => null;

            public override bool CanExtend(string ExtenderCATID, string ExtenderName, object ExtendeeObject) => false;

            public T Get<T>(object source, string propertyName) => GetPropertyValue<T>(source, propertyName);
        }

        public sealed class Settings
        {
            public string Day { get; set; } = "Monday";

            public int Count { get; set; } = 5;
        }

        [Fact]
        public void GetPropertyValueConvertsThroughTheTypeConverter()
        {
            var extender = new Extender();
            var settings = new Settings();

            // The lookup ignores case, so "day" finds Day, and its string value converts to
            // DayOfWeek.Monday.
            Assert.Equal(DayOfWeek.Monday, extender.Get<DayOfWeek>(settings, "day"));
            Assert.Equal(5, extender.Get<int>(settings, "Count"));
            // A missing property yields default(T), here 0.
            Assert.Equal(0, extender.Get<int>(settings, "Missing"));
            // The two failures differ in kind: a string that is not a number read as int throws
            // InvalidOperationException, and an int read as Guid throws InvalidCastException.
            Assert.Throws<InvalidOperationException>(() => extender.Get<int>(settings, "Day"));
            Assert.Throws<InvalidCastException>(() => extender.Get<Guid>(settings, "Count"));
        }

        [Fact]
        public void NamesAndConstants()
        {
            Assert.True(ProjectCapabilities.IsValidProjectCapabilityName(ProjectCapabilities.CSharp));
            Assert.False(ProjectCapabilities.IsValidProjectCapabilityName("C#-Web"));
            // Passing AlwaysApplicable throws an ArgumentException instead of returning false.
            Assert.ThrowsAny<ArgumentException>(() => ProjectCapabilities.IsValidProjectCapabilityName(ProjectCapabilities.AlwaysApplicable));

            // Copy in the standard 97 command set resolves to its enum type, group name and member
            // name. An unknown group returns false and leaves the type null.
            Assert.True(DebugHelper.TryGetCommandName(VSConstants.GUID_VSStandardCommandSet97, (uint)VSConstants.VSStd97CmdID.Copy, out var type, out var group, out var command));
            Assert.Equal((typeof(VSConstants.VSStd97CmdID), "guidStandardCommandSet97", "Copy"), (type, group, command));
            Assert.False(DebugHelper.TryGetCommandName(Guid.NewGuid(), 1, out type, out group, out command));
            Assert.Null(type);

            // C counts as C++ for IsCpp.
            Assert.True(new StubCodeContext(LanguageIds.C).IsCpp());
            // CorSym's CorSym_LanguageType_MCPlusPlus, the documented GUID of Managed C++.
            Assert.True(new StubCodeContext(new Guid("4B35FDE8-07C6-11D3-9053-00C04FA302A1")).IsCpp());
            // The empty GUID does not count as C++.
            Assert.False(new StubCodeContext(Guid.Empty).IsCpp());
        }

        [Fact]
        public void LocalizedStringsComeFromTheEmbeddedResources()
        {
            var resources = typeof(Properties.Resources);

            // The key is looked up in the embedded resources; an unknown key gives null rather
            // than throwing.
            Assert.StartsWith("The calling thread must be the UI thread", VS.GetLocalizedString(resources, "ThreadHelper_MustBeCalledOnUIThread"));
            Assert.StartsWith("The calling thread must not be the UI thread", Properties.Resources.ThreadHelper_MustNOTBeCalledOnUIThread);
            Assert.Null(VS.GetLocalizedString(resources, "Missing"));
        }
    }
}
