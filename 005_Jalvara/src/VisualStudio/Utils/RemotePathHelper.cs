/*
 * Works out remote directories for a project whose shared items may lie above the project folder.
 * MapProjectDirectory finds the shared item that climbs the most parent levels from the project
 * and treats the local directory that many levels up as a common root. Every shared item and the
 * project itself are then mapped under the remote project directory, relative to that root. The
 * result carries the original remote directory, the shifted remote project directory and one
 * local-to-remote pair per shared item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.PlatformUI;
using Jalvara.IO;
using static Jalvara.IO.PathUtils;

namespace Jalvara.VisualStudio.Utils
{
    public static class RemotePathHelper
    {
        public static ProjectMappingResponse MapProjectDirectory(string localProjectDir, string remoteProjectDir, IEnumerable<string> sharedItemsMappings)
        {
            // Starts below any possible count, so the first item always sets the root. With no
            // shared items, the root stays the project directory.
            int highestHops = int.MinValue;

            localProjectDir = localProjectDir.EnsureTrailing(Path.DirectorySeparatorChar);

            var remoteDeploymentDirectory = remoteProjectDir;
            string currentProjDir = localProjectDir;

            var mappedItems = sharedItemsMappings.ToArray();

            foreach (var item in mappedItems)
            {
                var relResult = PathUtil.MakeRelative(localProjectDir, item.RemoveTrailing(Path.DirectorySeparatorChar));
                var currentHops = getHops(relResult);
                if (currentHops > highestHops)
                {
                    // Only a strictly higher count moves the root, so among items that tie, the
                    // first one decides.
                    highestHops = currentHops;
                    // Example: 2 hops gives "../.." (on Windows "..\..") and resolves to the project's grandparent.
                    var rel = string.Join(Path.DirectorySeparatorChar.ToString(), Enumerable.Range(0, currentHops).Select(x => ".."));
                    currentProjDir = Path.GetFullPath(Path.Combine(localProjectDir, rel));
                }
            }

            //for each directory ensure the remote is properly mapped
            var remoteMappings = mappedItems.Select(x => new DirectoryMapping(x, Unix.Combine(remoteProjectDir, Unix.ConvertWindowsPathToUnixPath(PathUtil.MakeRelative(currentProjDir, x))).RemoveTrailingSlash())).ToList();

            //ensure the remote deployment directory is one level back
            var prefix = Unix.ConvertWindowsPathToUnixPath(PathUtil.MakeRelative(currentProjDir, localProjectDir));
            // prefix is the path from the root down to the project, in Unix form. For example, if
            // prefix is a/b, the remote project directory becomes remote/a/b.
            remoteProjectDir = Unix.Combine(remoteProjectDir, prefix);

            // RemoteDeploymentDirectory keeps the caller's remoteProjectDir with only the trailing
            // slash removed, while RemoteProjectDirectory is the shifted one.
            return new ProjectMappingResponse(remoteDeploymentDirectory.RemoveTrailingSlash(), remoteProjectDir.RemoveTrailingSlash(), remoteMappings);
        }

        /// <summary>
        /// Counts leading ".." segments. Tracing the loop, "..\..\lib" gives 2 and "lib" gives 0.
        /// </summary>
        private static int getHops(string path)
        {
            int count = 0;
            int index = 0;
            while (skipParentSegment(path, ref index))
            {
                // Steps past the separator that follows each "..".
                index++;
                count++;
            }
            return count;
        }

        /// <summary>
        /// A ".." counts when at least two characters remain from index, so "..\x", "..\" and ".."
        /// each give 1.
        /// </summary>
        internal static bool skipParentSegment(string path, ref int index)
        {
            var ok = index <= path.Length - 2 && path[index] == '.' && path[index + 1] == '.';
            index = ok ? index + 2 : index;
            return ok;
        }

        public readonly struct ProjectMappingResponse
        {
            /// <summary>
            /// Only the deployment directory may be null; the other two arguments throw
            /// ArgumentNullException.
            /// </summary>
            public ProjectMappingResponse(string remoteDeploymentDirectory, string remoteProjectDirectory, IReadOnlyList<DirectoryMapping> sharedItemsMappings)
            {
                RemoteDeploymentDirectory = remoteDeploymentDirectory;
                RemoteProjectDirectory = remoteProjectDirectory ?? throw new ArgumentNullException(nameof(remoteProjectDirectory));
                SharedItemsMappings = sharedItemsMappings ?? throw new ArgumentNullException(nameof(sharedItemsMappings));
            }

            public string RemoteDeploymentDirectory { get; }

            public string RemoteProjectDirectory { get; }

            public IReadOnlyList<DirectoryMapping> SharedItemsMappings { get; }
        }

        public record DirectoryMapping(
            string Local,
            string Remote);
    }
}
