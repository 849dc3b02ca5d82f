/*
 * Declares shared enums for message categories and the phases a patch run passes through.
 */

namespace ForeverLauncher
{
    public enum MsgKind { Info, Good, Warn, Error, Dim }
    public enum PatchPhase { Starting, WaitingLogin, Ready, Closed, Failed }
}
