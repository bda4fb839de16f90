using Microsoft.Internal.VisualStudio.PlatformUI;
using System.Windows.Media;

namespace Jalvara.VisualStudio.Packages.NamespaceManager {
    /// <summary>
    /// Extend <see cref="ITreeDisplayItem"/> to gain additional icon options. Use value converter to switch
    /// ogvc/icon state rendering to switch between icons.  ie: change namespace to folder by expanding compilation
    /// node.
    /// </summary>
    interface ITreeDisplayItem2 : ITreeDisplayItem {
        /// <summary>
        /// Icons that an expanded node or its state can swap to through a value converter.
        /// </summary>
        ImageSource ExpandedIcon { get; }
        /// <summary>
        /// Drawn over the base icon rather than replacing it.
        /// </summary>
        ImageSource OverlayIcon { get; }
        ImageSource StateIcon { get; }
        /// <summary>
        /// Redeclared here so bindings can reach every icon through this one interface.
        /// </summary>
        ImageSource Icon { get; }
    }

}
