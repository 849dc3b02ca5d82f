/*
 * Runs the launcher as a single instance guarded by a named mutex, then starts the WPF application
 * on the launcher window. Crashes from any thread go to Crash, which appends them to a log file
 * and shows a message. Render failures also save a software-rendering setting, which Main reads
 * before creating the Application, so it applies on the next start.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace ForeverLauncher {
  /// <summary>Single-instance Forever Launcher.</summary>
  public static class App {
    public const string Version = "2.3.10";
    public const string Title = "Forever Launcher";
    public const string ReleasesUrl = "https://github.com/example-publisher/foreverlauncher-releases/releases/latest";
    public const string DiscordUrl = "https://discord.gg/example-invite";
    // Set when launched by auto-update so a still-closing old window doesn't block this one.
    public static string UpdatedTo = null;

    [STAThread]
    public static void Main() {
      string[] cmd = Environment.GetCommandLineArgs();
      int updatedAt = Array.IndexOf(cmd, Updater.UpdatedArg);
      // Index 0 is the executable path, so the flag only counts after it: "--updated 2.4.0" sets
      // UpdatedTo to "2.4.0", and a trailing "--updated" falls back to Version.
      if (updatedAt > 0) UpdatedTo = updatedAt + 1 < cmd.Length ? cmd[updatedAt + 1] : Version;

      bool created;
      using (var mutex = new Mutex(true, "ForeverLauncher-single", out created)) {
        if (!created && UpdatedTo != null) {
          // After an update, waits up to 30 seconds for the old copy to release the mutex; an
          // abandoned mutex still grants ownership, so it counts as acquired.
          try { created = mutex.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { created = true; }
        }
        if (!created) { L.Load(); MessageBox.Show(L.Get("app.already"), Title); return; }
        L.Load();
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        AppDomain.CurrentDomain.UnhandledException +=
          delegate(object s, UnhandledExceptionEventArgs e) { Crash(e.ExceptionObject as Exception); };
        if (Settings.LoadSoftwareRendering())
          RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException +=
          delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            Crash(e.Exception); e.Handled = true; app.Shutdown();
          };
        var launcher = new LauncherWindow(app);
        // Exceptions that are not render failures are rethrown and reach the UnhandledException
        // handler above.
        try { app.Run(launcher.Window); }
        catch (Exception ex) {
          if (!IsRenderFailure(ex)) throw;
          // Hardware-rendering (WPF D3D) failure: log it and persist software rendering so
          // the next launch comes up cleanly.
          Log(ex);
          // A render failure here is only logged and saved, with no message, and the process then
          // exits.
          Settings.SaveSoftwareRendering(true);
        }
      }
    }

    private static bool IsRenderFailure(Exception ex) {
      // Walks the InnerException chain, since the render error may be wrapped.
      for (Exception e = ex; e != null; e = e.InnerException) {
        string st = e.StackTrace ?? "";
        if ((e is OutOfMemoryException || e is System.Runtime.InteropServices.COMException)
            && st.Contains("System.Windows.Media.MediaContext")) return true;
        if (e.Message.Contains("UCEERR_RENDERTHREADFAILURE")) return true;
      }
      return false;
    }

    private static void Log(Exception ex) {
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(CrashFile));
        File.AppendAllText(CrashFile,
          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " v" + Version +
          Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
      } catch { }
    }
    public static string CrashFile {
      get { return Path.Combine(Settings.Dir, "crash.txt"); }
    }
    private static void Crash(Exception ex) {
      Log(ex);
      try {
        if (IsRenderFailure(ex)) {
          // True means software rendering was already saved, so the generic crash text is shown;
          // otherwise the render-failure text is shown.
          bool alreadySaved = Settings.LoadSoftwareRendering();
          Settings.SaveSoftwareRendering(true);
          MessageBox.Show(L.Get(alreadySaved ? "app.crash" : "app.renderfail", CrashFile),
            Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        } else {
          MessageBox.Show(L.Get("app.crash", CrashFile), Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
      } catch { }
    }
  }
}
