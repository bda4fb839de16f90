/*
 * Maps Visual Studio command group GUIDs to the enum types that name their command IDs, so a
 * (group, id) pair can be turned into readable names. Both lookups scan the s_Commands table in
 * order and stop at the first matching GUID. TryGetCommandName first checks the group through
 * TryGetCommandType, then scans again to fill in the group and command names.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;

namespace Jalvara.VisualStudio.Utils
{
    public static class DebugHelper
    {
        internal static bool TryGetCommandType(Guid commandGroup, out Type type)
        {
            type = null;

            foreach (var (Identifier, Name, CommandType) in s_Commands)
            {
                if (commandGroup == Identifier)
                {
                    type = CommandType;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fails with all outputs null when the group is unknown. For a known group, commandName
        /// comes from Enum.GetName and is null when the ID has no member in that enum, yet the
        /// method still returns true.
        /// </summary>
        public static bool TryGetCommandName(Guid commandGroup, in uint command, out Type type, out string groupName, out string commandName)
        {
            groupName = null;
            commandName = null;

            if (!TryGetCommandType(commandGroup, out type))
                return false;

            foreach (var (Identifier, Name, CommandType) in s_Commands)
            {
                if (commandGroup == Identifier)
                {
                    type = CommandType;
                    groupName = Name;
                    commandName = Enum.GetName(type, command);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The group name stored is the nameof text of each entry, so the editor entry reports
        /// "EditorCommandID" rather than the name of its GUID field. GUIDs for the VSStd11 and
        /// later sets come from Type.GUID on each enum type.
        /// </summary>
        private static (Guid Identifier, string Name, Type CommandType)[] s_Commands =
        {
            (VsMenus.guidStandardCommandSet97, nameof(VsMenus.guidStandardCommandSet97), typeof(VSConstants.VSStd97CmdID)),
            (VsMenus.guidStandardCommandSet2K, nameof(VsMenus.guidStandardCommandSet2K), typeof(VSConstants.VSStd2KCmdID)),
            (VsMenus.guidVsUIHierarchyWindowCmds, nameof(VsMenus.guidVsUIHierarchyWindowCmds), typeof(VSConstants.VsUIHierarchyWindowCmdIds)),
            (typeof(VSConstants.VSStd11CmdID).GUID, nameof(VSConstants.VSStd11CmdID), typeof(VSConstants.VSStd11CmdID)),
            (typeof(VSConstants.VSStd12CmdID).GUID, nameof(VSConstants.VSStd12CmdID), typeof(VSConstants.VSStd12CmdID)),
            (typeof(VSConstants.VSStd14CmdID).GUID, nameof(VSConstants.VSStd14CmdID), typeof(VSConstants.VSStd14CmdID)),
            (typeof(VSConstants.VSStd15CmdID).GUID, nameof(VSConstants.VSStd15CmdID), typeof(VSConstants.VSStd15CmdID)),
            (typeof(VSConstants.VSStd16CmdID).GUID, nameof(VSConstants.VSStd16CmdID), typeof(VSConstants.VSStd16CmdID)),
            (typeof(VSConstants.VSStd2010CmdID).GUID, nameof(VSConstants.VSStd2010CmdID), typeof(VSConstants.VSStd2010CmdID)),
            (EditorConstants.EditorCommandSet, nameof(EditorConstants.EditorCommandID), typeof(EditorConstants.EditorCommandID)),
        };
    }
}
