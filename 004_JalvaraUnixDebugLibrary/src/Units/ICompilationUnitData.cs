using Jalvara.Unix.DebugLibrary.DebugInfos;

namespace Jalvara.Unix.DebugLibrary.Units
{
    /// <summary>
    /// A unit whose entries can be walked.
    /// </summary>
    internal interface ICompilationUnitData
    {
        IEnumerable<DebugInformationEntry> GetEntries();
    }
}
