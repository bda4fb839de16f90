namespace Jalvara.VisualStudio {
    /// <summary>
    /// Context ids paired with the frame and project levels.
    /// </summary>
    public enum SPContext {
        /// <summary>
        /// These are negative values, matched exactly where used.
        /// </summary>
        Frame = -3002,
        Project = -3003
    }
}
