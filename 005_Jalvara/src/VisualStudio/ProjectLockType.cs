namespace Jalvara.VisualStudio {
    /// <summary>
    /// The types of project locks allowed by ProjectSystem.
    /// </summary>
    /// <remarks>
    /// When making desired changes to the <see cref="EnvDTE.Project"/> simply calling CheckForChanges
    /// or calling permissions.DemandProject would not work because of missing lock levels set by the
    /// DemandLock method of the permissions object.  This adds support to edit project files without
    /// triggering the entire project file system to be evaluated.
    /// </remarks>
    public enum ProjectLockType {
        /// <summary>
        /// No special project lock to be used.
        /// </summary>
        None,

        /// <summary>
        /// Instructs ProjectSystem to skip initial evaluation for a project after project file change.
        /// </summary>
        SkipInitialEvaluation = 1 << 12,

        /// <summary>
        /// Instructs ProjectSystem to skip re-evaluation for a project after project file change.
        /// </summary>
        SkipReevaluation = 1 << 13,
    }
}
