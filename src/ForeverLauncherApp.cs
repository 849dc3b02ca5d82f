/*
 * Declares shared enums for message categories and the phases a patch run passes through.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO.Compression;

namespace ForeverLauncher
{
    public enum MsgKind { Info, Good, Warn, Error, Dim }
    public enum PatchPhase { Starting, WaitingLogin, Ready, Closed, Failed }
}
