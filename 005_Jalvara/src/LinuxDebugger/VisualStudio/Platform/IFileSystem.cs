namespace LinuxDebugger.VisualStudio.Platform
{
    /// <summary>
    /// Wraps file writes so they can be replaced, for example in tests.
    /// </summary>
    interface IFileSystem
    {
        /// <summary>
        /// Writes a file.
        /// </summary>
        /// <param name="jsonPath"></param>
        /// <param name="json"></param>
        void WriteAllText(string jsonPath, string json);
    }
}
