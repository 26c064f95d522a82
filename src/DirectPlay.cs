/*
 * Starts a setup helper in play mode and reads its standard output as one JSON event per line.
 * From those events it tracks language, errors, cancellation, shader preparation and a final ready
 * result. Preparation progress goes to an optional callback, and cancellation or failure becomes
 * an exception. Main runs this on a worker thread under a WPF application and opens a preparation
 * window on the UI thread only when progress first arrives. The window's cancel action writes the
 * cancel file whose path was given to the helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace DarkwatchDarkerEdition {
  public static class DirectPlay {
    public static void Run(string package, string installRoot, Action<Dictionary<string, object>> progress = null, string cancelFile = null) {
      var parser = new JavaScriptSerializer();
      string error = null;
      string language = "en";
      bool ready = false;
      bool cancelled = false;
      bool preparing = false;
      using (var process = new Process { StartInfo = SetupProcess.Create(package, installRoot, "--play", null, cancelFile) }) {
        if (!process.Start()) throw new IOException("The game setup helper could not start.");
        // Standard error is drained asynchronously while standard output is read, so a full error
        // pipe cannot stall the helper.
        var errorTask = process.StandardError.ReadToEndAsync();
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null) {
          Dictionary<string, object> item;
          try { item = parser.Deserialize<Dictionary<string, object>>(line); }
          catch (ArgumentException) { continue; }
          object kind, value;
          if (item == null || !item.TryGetValue("event", out kind)) continue;
          // Any language value other than "es" maps to "en"; the last one seen wins.
          if (item.TryGetValue("language", out value)) language = Equals(value, "es") ? "es" : "en";
          if (Equals(kind, "error") && item.TryGetValue("message", out value)) error = Convert.ToString(value);
          if (Equals(kind, "error") && item.TryGetValue("cancelled", out value) && Equals(value, true)) cancelled = true;
          // Once set, preparing stays true for the rest of the stream.
          if (Equals(kind, "shader_prepare") || (Equals(kind, "progress") && item.TryGetValue("preparing", out value) && Equals(value, true))) preparing = true;
          // While preparing, shader_prepare events and progress events with a message are
          // forwarded with the current language and skip the result check below.
          if (preparing && (Equals(kind, "shader_prepare") || (Equals(kind, "progress") && item.ContainsKey("message")))) {
            if (progress != null) {
              item["language"] = language;
              progress(item);
            }
            continue;
          }
          // The pid must deserialize as an int greater than zero, so a pid of 0 or another numeric
          // type does not count as ready.
          if (Equals(kind, "result") && item.TryGetValue("ready", out value) && Equals(value, true) && item.TryGetValue("pid", out value) && value is int && (int)value > 0) ready = true;
        }
        process.WaitForExit();
        string details = errorTask.Result;
        // Cancellation is checked first, so it wins over a nonzero exit code or a reported error.
        if (cancelled) throw new OperationCanceledException(language == "es" ? "Se canceló la preparación del juego. Se conserva tu instalación anterior." : "Game preparation was canceled. Your previous installation is kept.");
        if (process.ExitCode != 0 || !ready || error != null) {
          // The message falls back from the reported error, to the error output, to a generic
          // line. Text over 500 characters is cut to its first 500 before the repair hint is
          // added.
          if (String.IsNullOrWhiteSpace(error)) error = String.IsNullOrWhiteSpace(details) ? (language == "es" ? "No se pudo iniciar Darkwatch." : "Darkwatch could not start.") : details;
          error = Launcher.Localize(error, language);
          throw new IOException((error.Length > 500 ? error.Substring(0, 500) : error) + (language == "es" ? "\n\nAbre Darkwatch Darker Edition.exe para importar o reparar el juego." : "\n\nOpen Darkwatch Darker Edition.exe to import or repair your game."));
        }
      }
    }

    [STAThread]
    public static int Main() {
      try {
        var package = AppDomain.CurrentDomain.BaseDirectory;
        if (SetupProcess.TryRecover(package)) return 0;
        var installRoot = SetupProcess.InstallRoot(package);
        Directory.CreateDirectory(installRoot);
        var cancelFile = Path.Combine(installRoot, ".cancel-" + Guid.NewGuid().ToString("N"));
        // The app stays alive without windows until Shutdown is called in the finally block, and
        // Run then returns that code.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Launcher preparation = null;
        app.Startup += async (s, e) => {
          int code = 0;
          try {
            // Progress is marshalled to the UI thread. The window is created on the first call
            // only, so no window appears if nothing is prepared.
            await Task.Run(() => Run(package, installRoot, item => app.Dispatcher.Invoke(() => {
              if (preparation == null) {
                preparation = Launcher.Preparing(() => File.WriteAllText(cancelFile, "cancel"));
                preparation.Window.Show();
              }
              preparation.UpdatePreparation(item);
            }), cancelFile));
          } catch (OperationCanceledException) {
            code = 1;
          } catch (Exception ex) {
            code = 1;
            MessageBox.Show(ex.Message, "Darkwatch: Darker Edition", MessageBoxButton.OK, MessageBoxImage.Error);
          } finally {
            if (preparation != null) preparation.FinishPreparation();
            // Failures to delete the cancel file are ignored so shutdown still happens.
            try { if (File.Exists(cancelFile)) File.Delete(cancelFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            app.Shutdown(code);
          }
        };
        return app.Run();
      } catch (Exception ex) { MessageBox.Show(ex.Message, "Darkwatch: Darker Edition", MessageBoxButton.OK, MessageBoxImage.Error); return 1; }
    }
  }
}
