using System;

namespace Jalvara;

/// <summary>
/// The constraint limits T to EventArgs or a subclass, matching EventHandler&lt;T&gt; arguments.
/// </summary>
public interface IWeakEventListener<T> where T : EventArgs
{
    /// <summary>
    ///     A constraint that must invoke the target</summary>
    /// <param name="managerType">The type of the manager invoking the sender.</param>
    /// <param name="sender">The sender origin</param>
    /// <param name="e">The target event</param>
    /// <returns>
    ///     True if event was managed successfully; otherwise False.
    /// </returns>
    bool ReceiveWeakEvent(Type managerType, object sender, T e);
}
