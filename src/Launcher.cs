/*
 * Runs a WPF launcher window loaded from embedded XAML and turns most user actions into one run of
 * a child setup process, built by SetupProcess.Create with an action flag and an optional
 * argument. Each run streams one JSON object per stdout line. ApplyState folds those objects into
 * the boolean and string fields below, and SetButtons then derives every panel, label and enabled
 * flag from those fields, so the screen always follows the stored state. The busy flag allows only
 * one run at a time. Cancellation goes through a marker file for each run, or through a callback
 * given to Preparing. A separate probe run checks for a newer release alongside the startup status
 * run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace DarkwatchDarkerEdition {
    public sealed class Launcher {
        /// <summary>
        /// Each filter is a "description|patterns" pair for the file dialogs. The texture filter
        /// also accepts "*.zip.001", so the first part of a split archive can be picked instead of
        /// a complete ZIP.
        /// </summary>
        public const string DiscImageFilter = "Xbox disc images (*.iso;*.xiso)|*.iso;*.xiso";
        public const string TexturePackFilter = "Darker Edition HD texture pack (*.zip;*.zip.001)|*.zip;*.zip.001";
        public const string Ps2DiscImageFilter = "PS2 Darkwatch disc image (*.iso)|*.iso";

        /// <summary>
        /// Translation only happens when the language is "es" and the message is not empty; every
        /// other language gets the English text back unchanged. Exact messages are matched first,
        /// then two prefix rules, then one shader-progress pattern. A message that matches none of
        /// them comes back unchanged, because Regex.Replace returns its input when nothing matches.
        /// </summary>
        static internal string Localize(string message, string selectedLanguage) {
            if (selectedLanguage != "es" || string.IsNullOrEmpty(message)) return message;
            switch (message) {
                case "Import your own supported Darkwatch ISO to begin.":
                    return "Importa tu propia ISO compatible de Darkwatch para empezar.";
                case "Import once, or select Use Existing Install to reuse a previous installation without the ISO.":
                    return "Importa una vez o elige Usar instalación existente para reutilizar una instalación anterior sin la ISO.";
                case "Select Game to use your Xbox ISO directly, import it once, or reuse an existing installation.":
                    return "Elige Seleccionar juego para usar tu ISO de Xbox directamente, importarla una vez o reutilizar una instalación existente.";
                case "The game ISO is unavailable. Reconnect its drive or select its new location with Use ISO directly.":
                    return "La ISO del juego no está disponible. Conecta su unidad o selecciona su nueva ubicación en Usar ISO directamente.";
                case "The game ISO changed. Select it again with Use ISO directly to verify it; your saves are kept.":
                    return "La ISO del juego ha cambiado. Selecciónala de nuevo en Usar ISO directamente para verificarla; se conservan tus partidas.";
                case "The ISO source record needs repair. Select your ISO again with Use ISO directly.":
                    return "El registro de la ISO necesita reparación. Selecciónala de nuevo en Usar ISO directamente.";
                case "The ISO source record differs. Select your ISO again with Use ISO directly.":
                    return "El registro de la ISO no coincide. Selecciónala de nuevo en Usar ISO directamente.";
                case "Update available. Your retained ISO, prepared game data, saves and add-ons will be reused.":
                    return "Hay una actualización. Se reutilizarán tu ISO, los archivos preparados, las partidas y los complementos.";
                case "Game updated. Your ISO, prepared resources, saves, settings and add-ons were reused.":
                    return "Juego actualizado. Se reutilizaron tu ISO, los recursos preparados, las partidas, los ajustes y los complementos.";
                case "Darkwatch is ready. Keep the selected ISO available; only prepared resources were copied.":
                    return "Darkwatch está listo. Conserva la ISO seleccionada; solo se han copiado los recursos preparados.";
                case "Update available. Choose Update Game; your installed data, saves and add-ons will be reused without the ISO.":
                    return "Hay una actualización. Elige Actualizar juego para reutilizar tus archivos, partidas y complementos sin la ISO.";
                case "This older installation needs one final ISO import for the content update. Future updates will reuse its installed data; saves and settings are kept.":
                    return "Esta instalación antigua necesita importar la ISO una última vez. Las siguientes actualizaciones reutilizarán sus archivos; se conservan partidas y ajustes.";
                case "Game updated. Your installed data, saves, settings and add-ons were reused; no ISO was needed.":
                    return "Juego actualizado. Se reutilizaron tus archivos, partidas, ajustes y complementos sin necesitar la ISO.";
                case "Checking installed game data for update":
                    return "Comprobando los archivos instalados para actualizar";
                case "Preparing update from installed game data":
                    return "Preparando la actualización desde los archivos instalados";
                case "Updating HD interface":
                    return "Actualizando la interfaz HD";
                case "Applying update; saves and add-ons stay in place":
                    return "Aplicando la actualización; se conservan las partidas y los complementos";
                case "The saved installation location is invalid. Select your existing installation again.":
                    return "La ubicación guardada de la instalación no es válida. Selecciona de nuevo tu instalación existente.";
                // Two English wordings of the same instruction share one Spanish translation, so
                // either wording from the child process is localized.
                case "Select the original GameData folder, not another linked launcher.":
                case "Choose the original GameData folder, not another linked launcher.":
                    return "Selecciona la carpeta GameData original, no otro lanzador vinculado.";
                case "Choose the previous Darkwatch folder or its GameData folder.":
                    return "Selecciona la carpeta anterior de Darkwatch o su carpeta GameData.";
                case "Existing game folders were found, but the active installation record is missing. Choose Use Existing Install and select the folder inside GameData/versions that you want to keep using. No files were changed.":
                    return "Hay archivos del juego, pero falta el registro de instalación activa. Elige Usar instalación existente y selecciona la carpeta dentro de GameData/versions que quieras seguir usando. No se modificó ningún archivo.";
                case "The selected installation uses a different disc revision.":
                    return "La instalación seleccionada usa una versión diferente del disco.";
                case "The selected installation is incomplete. Keep its saves and repair it from your disc.":
                    return "La instalación seleccionada está incompleta. Conserva sus partidas y repárala desde tu disco.";
                case "Choose Use Existing Install or import your Xbox ISO once.":
                    return "Elige Usar instalación existente o importa tu ISO de Xbox una vez.";
                case "The installed disc revision does not match this update.":
                    return "La versión del disco instalado no es compatible con esta actualización.";
                case "This installation needs the character content update. Choose Update Game in the launcher.":
                    return "Esta instalación necesita actualizar los personajes. Elige Actualizar juego en el lanzador.";
                case "Updated character data failed verification; no installed files were changed.":
                    return "Los personajes actualizados no superaron la verificación. No se modificó ningún archivo instalado.";
                case "Runtime changed during update; no installed files were changed.":
                    return "El ejecutable cambió durante la actualización. No se modificó ningún archivo instalado.";
                case "Checking the latest official release...":
                    return "Comprobando la última versión oficial…";
                case "Downloading the new release...":
                    return "Descargando la nueva versión…";
                case "Extracting the verified release...":
                    return "Extrayendo la versión verificada…";
                case "Verifying every new release file...":
                    return "Verificando todos los archivos de la nueva versión…";
                case "The new release is verified and ready to apply.":
                    return "La nueva versión está verificada y lista para instalar.";
                case "Download verified. Restarting the launcher to apply the update.":
                    return "Descarga verificada. Reiniciando el lanzador para instalar la actualización.";
                case "A launcher update is in progress. Close and reopen the launcher to finish recovery before playing or installing.":
                    return "Hay una actualización del lanzador en curso. Ciérralo y vuelve a abrirlo para completar la recuperación antes de jugar o instalar.";
                case "A previous update needs recovery. Restart the launcher first.":
                    return "Es necesario recuperar una actualización anterior. Reinicia primero el lanzador.";
                case "Start the update using the launcher Update button.":
                    return "Inicia la actualización con el botón de actualización del lanzador.";
                case "Ready to play. Use Verify Files for a full check.":
                    return "Listo para jugar. Usa Verificar archivos para una comprobación completa.";
                case "All installed files verified.":
                    return "Todos los archivos instalados están verificados.";
                case "Installed files verified":
                    return "Archivos instalados verificados";
                case "Checking launcher files": return "Comprobando los archivos del lanzador";
                case "Preparing HD artwork from your disc": return "Preparando la interfaz HD a partir de tu disco";
                case "Preparing selectable characters...": return "Preparando los personajes seleccionables…";
                case "Preparing character resources...": return "Preparando los recursos de los personajes…";
                case "Preserving saves, controls, and shader cache": return "Conservando partidas, controles y caché de shaders";
                case "Copying prior launcher saves into this portable folder": return "Copiando las partidas anteriores a esta carpeta portátil";
                case "Shaders are ready": return "Shaders preparados";
                case "Verifying optional HD textures": return "Verificando las texturas HD opcionales";
                case "Installing optional HD textures": return "Instalando las texturas HD opcionales";
                case "Installing Spanish resources": return "Instalando los recursos en español";
                case "HD gameplay textures installed. Enable HD Textures in Graphics.": return "Texturas HD instaladas. Actívalas en Gráficos.";
                case "Spanish installed. Choose Español before starting the game.": return "Español instalado. Selecciona Español antes de iniciar el juego.";
                case "Spanish needs a supported PS2 ISO import. Import Spanish again or choose English; previous files are kept.": return "Importa de nuevo tu ISO compatible de PS2 o elige English. Se conservan los archivos anteriores.";
                case "Previous Spanish files were kept in the old installation. Import your PS2 ISO or choose English.": return "Se conserva el español anterior en la instalación antigua. Importa tu ISO de PS2 o elige English.";
                case "Darkwatch: Darker Edition is installed. Your original ISO was not changed.": return "Darkwatch: Darker Edition está instalado. Tu ISO original no se ha modificado.";
                case "Darkwatch: Darker Edition started.": return "Darkwatch: Darker Edition se ha iniciado.";
                case "Another setup or launch is already in progress.": return "Ya hay otra instalación o inicio en curso.";
                case "Close Darkwatch before installing, repairing, or starting another copy.": return "Cierra Darkwatch antes de instalar, reparar o iniciar otra copia.";
                case "This launcher package is incomplete or incompatible. Extract a fresh complete package.": return "El paquete del lanzador está incompleto o no es compatible. Extrae de nuevo el paquete completo.";
                case "Shader preparation made no progress for too long. Close other applications and try again.": return "La preparación de shaders lleva demasiado tiempo sin avanzar. Cierra otras aplicaciones e inténtalo de nuevo.";
                case "Shader preparation failed. Please try again.": return "Falló la preparación de shaders. Inténtalo de nuevo.";
                case "Shader preparation did not finish. Please try again.": return "No se completó la preparación de shaders. Inténtalo de nuevo.";
            }
            // Both "Verifying " and "Importing " are exactly ten characters long, so Substring(10)
            // keeps only the tail. For example, "Verifying textures" becomes "Verificando
            // textures": the tail stays in English.
            if (message.StartsWith("Verifying ", StringComparison.Ordinal)) return "Verificando " + message.Substring(10);
            if (message.StartsWith("Importing ", StringComparison.Ordinal)) return "Importando " + message.Substring(10);
            // The pattern is anchored at both ends, so only a whole progress message is rewritten.
            // For example, "Preparing shaders — 12 of 40" becomes "Preparando shaders — 12 de 40",
            // while text with anything added before or after passes through unchanged.
            return Regex.Replace(message, "^Preparing shaders — (\\d+) of (\\d+)$", "Preparando shaders — $1 de $2");
        }
        private readonly Window window;
        /// <summary>
        /// The package folder is the running application's base directory. The install root is
        /// derived from it once, and both values are passed to every child run and probe.
        /// </summary>
        private readonly string package = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string installRoot = SetupProcess.InstallRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Only Run deserializes with this shared instance. The release probe creates its own
        /// serializer inside its pool-thread delegate.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// True while a child run is in progress. A preparation instance sets it in the constructor
        /// and keeps it until FinishPreparation. While it is set, new runs, panel switches and
        /// closing without confirmation are all refused.
        /// </summary>
        private bool busy;
        private bool installed;
        private bool ready;
        private bool updateAvailable;
        /// <summary>
        /// Set when the user confirms closing during a run; the finally block in Run closes the
        /// window once the child has exited.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Marks that cancellation was requested for the current run. It disables the Cancel button
        /// and makes progress events show the cancelling text; Run resets it at both start and end.
        /// </summary>
        private bool cancelRequested;
        private bool hdTexturesInstalled;
        private bool spanishInstalled;
        private bool spanishAudioInstalled;
        private bool portugueseInstalled;
        private bool frenchInstalled;
        private bool germanInstalled;
        private bool italianInstalled;
        /// <summary>
        /// Always one of "en", "es", "pt-BR", "fr", "de" or "it", because ApplyState maps any other
        /// reported value to "en".
        /// </summary>
        private string language = "en";
        /// <summary>
        /// Either "iso" (play straight from the disc image) or "extracted"; it only changes the
        /// ready description text.
        /// </summary>
        private string sourceMode = "extracted";
        /// <summary>
        /// Raised while SetButtons writes the combo box selection, so the SelectionChanged handler
        /// does not take that change as a user request.
        /// </summary>
        private bool updatingLanguage;
        private bool diagnosticLogging;
        private bool skipIntro;
        /// <summary>
        /// Path of the marker file for the active run; it is null between runs and during
        /// "--status" runs, and Cancel does nothing while it is null.
        /// </summary>
        private string cancelFile;
        private string gameDirectory;
        private string diagnosticsDirectory;
        /// <summary>
        /// Non-null only for an instance built by Preparing. It switches the window into
        /// preparation mode: no startup, no panels, and cancellation goes through this callback
        /// instead of a file.
        /// </summary>
        private readonly Action cancelPreparation;
        private bool checkingRelease;
        /// <summary>
        /// Holds "idle", "available", "current" or "unavailable"; SetReleaseStatus picks its label
        /// and button visibility from this value.
        /// </summary>
        private string releaseStatus = "idle";
        /// <summary>
        /// Guards against a second Loaded event running the startup sequence twice.
        /// </summary>
        private bool startupStarted;
        /// <summary>
        /// Set once the window has closed, so pending async continuations stop starting runs or
        /// updating release state.
        /// </summary>
        private bool windowClosed;
        private bool completeUpdate;
        private bool manageOpen;
        /// <summary>
        /// Whether the source (game selection) panel is open; when both flags are set, it takes
        /// precedence over the manage panel.
        /// </summary>
        private bool sourceOpen;
        /// <summary>
        /// Set once the user asks for a release check, so the result text stays visible outside the
        /// manage panel.
        /// </summary>
        private bool releaseRequested;
        /// <summary>
        /// True only when the latest "status" event reported installed as false; Startup uses it to
        /// decide whether to look for an ISO in the assets folder.
        /// </summary>
        private bool freshStatus;
        private string latestRelease;
        private string releaseUrl;

        /// <summary>
        /// Finds a named XAML element and casts it. A missing name gives null, which fails at the
        /// first member access; an element of another type throws InvalidCastException.
        /// </summary>
        private T Get<T>(string name) where T : FrameworkElement { return (T)window.FindName(name); }

        /// <summary>
        /// Picks Spanish only for "es"; Portuguese, French, German and Italian game languages still
        /// get English launcher text.
        /// </summary>
        private string Copy(string english, string spanish) {
            return language == "es" ? spanish : english;
        }

        public Window Window { get { return window; } }

        /// <summary>
        /// Normal launcher: not a preview and no cancel callback, so the startup sequence runs once
        /// the window has loaded.
        /// </summary>
        public Launcher() : this(false, null) { }

        /// <summary>
        /// Shared constructor. When preview is true, the Loaded handler is not attached. When
        /// cancel is non-null, the window opens in preparation mode.
        /// </summary>
        private Launcher(bool preview, Action cancel) {
            cancelPreparation = cancel;
            var assembly = Assembly.GetExecutingAssembly();
            // The XAML comes from a manifest resource, and all later control access goes through
            // Get by element name.
            using (var stream = assembly.GetManifestResourceStream("Darkwatch.MainWindow.xaml"))
                window = (Window)System.Windows.Markup.XamlReader.Load(stream);
            // One frozen bitmap serves as the window icon and both insignia images.
            var icon = LoadImage("Darkwatch.Insignia.png");
            Get<Image>("Cover").Source = LoadImage("Darkwatch.Cover.png");
            Get<Image>("Insignia").Source = icon;
            Get<Image>("SmallInsignia").Source = icon;
            window.Icon = icon;

            // Clicks that start on a button are skipped, so the minimize and close buttons in the
            // title bar do not start a drag. DragMove is called only while the left button is
            // held, because WPF throws otherwise.
            Get<Border>("TitleBar").MouseLeftButtonDown += (sender, e) => {
                if (e.OriginalSource is Button) return;
                if (e.LeftButton == MouseButtonState.Pressed) window.DragMove();
            };
            Get<Button>("MinimizeButton").Click += (sender, e) => window.WindowState = WindowState.Minimized;
            Get<Button>("CloseButton").Click += (sender, e) => window.Close();
            Get<Button>("ManageButton").Click += (sender, e) => ShowManage(true);
            Get<Button>("BackButton").Click += (sender, e) => ShowManage(false);
            // Each Escape press closes only one layer, in this order: the open language drop-down,
            // then the source panel, then the manage panel. Panels stay open while a run is busy.
            window.PreviewKeyDown += delegate (object sender, KeyEventArgs e) {
                if (e.Key != Key.Escape) return;
                if (Get<ComboBox>("LanguageChoice").IsDropDownOpen) {
                    Get<ComboBox>("LanguageChoice").IsDropDownOpen = false;
                    e.Handled = true;
                } else if (sourceOpen && !busy) {
                    ShowSource(false);
                    e.Handled = true;
                } else if (manageOpen && !busy) {
                    ShowManage(false);
                    e.Handled = true;
                }
            };
            // The release check runs as a separate probe, not through Run, so it does not set
            // busy; it is only refused while a run or another check is active.
            Get<Button>("CheckUpdatesButton").Click += async delegate {
                if (busy || checkingRelease) return;
                releaseRequested = true;
                await CheckForUpdates();
            };
            Get<Button>("ReleaseButton").Click += async delegate {
                // The download is offered only for an "available" result, and the stored address
                // is checked again here. If the check fails, the status drops to "unavailable" and
                // nothing is started.
                if (busy || checkingRelease || releaseStatus != "available") return;
                if (!ValidReleaseUrl(releaseUrl, latestRelease)) {
                    releaseStatus = "unavailable"; releaseUrl = null; SetReleaseStatus(); return;
                }
                await Run("--download-update", null);
            };
            // This button has two roles: it runs "--update" when an installed copy has an update
            // waiting, and otherwise it opens the game selection panel. This matches the label
            // that SetButtons gives it.
            Get<Button>("ImportButton").Click += async delegate {
                if (installed && updateAvailable) await Run("--update", null); else ShowSource(true);
            };
            Get<Button>("RepairIsoButton").Click += delegate { ShowSource(true); };
            Get<Button>("SourceBackButton").Click += delegate { ShowSource(false); };
            Get<Button>("UseIsoButton").Click += async delegate {
                await SelectIso("--use-iso");
            };
            Get<Button>("ExtractIsoButton").Click += async delegate {
                await SelectIso("--import-iso");
            };
            Get<Button>("ExistingInstallButton").Click += async delegate {
                await UseExistingInstall();
            };
            Get<Button>("HomeExistingButton").Click += async delegate {
                await UseExistingInstall();
            };
            Get<Button>("TextureButton").Click += async delegate {
                var dialog = new Microsoft.Win32.OpenFileDialog {
                    Title = Copy("Select the HD texture ZIP or its first part (.001)", "Selecciona el ZIP de texturas HD o su primera parte (.001)"),
                    Filter = TexturePackFilter,
                    CheckFileExists = true, Multiselect = false
                };
                if (dialog.ShowDialog(window) == true) await Run("--install-hd-textures", dialog.FileName);
            };
            // Builds one context menu for the PS2 disc languages. Each item carries the action
            // flag that Run will pass to the child process.
            var discLanguages = new ContextMenu {
                Background = new SolidColorBrush(Color.FromRgb(21, 24, 29)),
                Foreground = window.Foreground
            };
            foreach (var option in new[] {
                new[] {"Español", "--install-spanish"}, new[] {"Français", "--install-french"},
                new[] {"Deutsch", "--install-german"}, new[] {"Italiano", "--install-italian"}
            }) {
                // These per-iteration locals are what each item's click handler captures, so every
                // item opens its own dialog title and runs its own action.
                string languageName = option[0];
                string action = option[1];
                var item = new MenuItem { Header = languageName, Tag = action };
                item.Click += async delegate {
                    var dialog = new Microsoft.Win32.OpenFileDialog {
                        Title = Copy("Select your PS2 Darkwatch ISO (SLES-53564)", "Selecciona tu ISO de Darkwatch para PS2 (SLES-53564)") + " — " + languageName,
                        Filter = Ps2DiscImageFilter,
                        CheckFileExists = true, Multiselect = false
                    };
                    // The PS2 image chosen here becomes the argument of the matching "--install-…"
                    // run.
                    if (dialog.ShowDialog(window) == true) await Run(action, dialog.FileName);
                };
                discLanguages.Items.Add(item);
            }
            Get<Button>("SpanishButton").ContextMenu = discLanguages;
            // Opening the menu from a left click needs the placement target set by hand; the menu
            // is ignored while busy or before the game is ready.
            Get<Button>("SpanishButton").Click += delegate {
                if (busy || !ready) return;
                discLanguages.PlacementTarget = Get<Button>("SpanishButton");
                discLanguages.IsOpen = true;
            };
            Get<Button>("PortugueseButton").Click += async delegate {
                await Run("--install-portuguese", null);
            };
            Get<ComboBox>("LanguageChoice").SelectionChanged += async delegate {
                if (updatingLanguage || busy || !installed) return;
                var selected = Get<ComboBox>("LanguageChoice").SelectedItem as ComboBoxItem;
                string requestedLanguage = selected == null ? null : selected.Tag as string;
                // Ignored when the choice is unchanged, or when its tag is not one of the six
                // supported language codes.
                if (requestedLanguage == language || (requestedLanguage != "en" && requestedLanguage != "es" && requestedLanguage != "pt-BR" && requestedLanguage != "fr" && requestedLanguage != "de" && requestedLanguage != "it")) return;
                // Because && binds tighter than ||, the first test reads as (es requested and
                // Spanish not installed). If the requested language is not installed, SetButtons
                // puts the selection back on the current language and no run starts.
                if (requestedLanguage == "es" && !spanishInstalled || (requestedLanguage == "pt-BR" && !portugueseInstalled) || (requestedLanguage == "fr" && !frenchInstalled) || (requestedLanguage == "de" && !germanInstalled) || (requestedLanguage == "it" && !italianInstalled)) {
                    SetButtons();
                    return;
                }
                // The child's reply updates the language through ApplyState, so the combo box
                // follows what was actually applied.
                await Run("--set-language", requestedLanguage);
            };
            Get<Button>("VerifyButton").Click += async delegate { await Run("--verify", null); };
            Get<Button>("PlayButton").Click += async delegate { await Run("--play", null); };
            // Both toggles send the opposite of the current value; the field only changes when the
            // child reports the new setting.
            Get<Button>("SkipIntroButton").Click += async delegate { await Run("--set-skip-intro", skipIntro ? "off" : "on"); };
            Get<Button>("DiagnosticsButton").Click += async delegate { await Run("--set-diagnostics", diagnosticLogging ? "off" : "on"); };
            // Opens the log folder the child reported, or the logs folder under the install root.
            // If that folder does not exist it falls back to the install root. Any failure is
            // shown through Error and not thrown.
            Get<Button>("LogsButton").Click += delegate {
                try {
                    string logFolder = diagnosticsDirectory ?? Path.Combine(installRoot, "logs");
                    Process.Start(new ProcessStartInfo {
                        FileName = Directory.Exists(logFolder) ? logFolder : installRoot,
                        UseShellExecute = true
                    });
                } catch (Exception ex) { Error(ex.Message); }
            };
            Get<Button>("CancelButton").Click += delegate { Cancel(); };
            Get<Button>("FolderButton").Click += delegate {
                // Opens the reported game folder through the shell, falling back to the install
                // root while no folder is known or it is missing.
                try { Process.Start(new ProcessStartInfo { FileName = Directory.Exists(gameDirectory) ? gameDirectory : installRoot, UseShellExecute = true }); }
                catch (Exception ex) { Error(ex.Message); }
            };
            // Closing is always blocked while a run is busy. In preparation mode it cancels at
            // once. Otherwise it asks first, and a Yes sets closing, so that Run closes the window
            // after the child process has exited.
            window.Closing += (sender, e) => {
                if (!busy) return;
                e.Cancel = true;
                if (cancelPreparation != null) {
                    Cancel();
                } else if (MessageBox.Show(window, Copy("Cancel the current operation and close the launcher? Your existing installation will be kept.", "¿Cancelar la operación actual y cerrar el lanzador? Se conservará tu instalación."), "Darkwatch: Darker Edition", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes) {
                    closing = true;
                    Cancel();
                }
            };
            // Late async work checks this flag, so it does not act on a window that has already
            // closed.
            window.Closed += delegate { windowClosed = true; };
            if (!preview && cancelPreparation == null) window.Loaded += async delegate { await Startup(); };
            FitToWorkArea(SystemParameters.WorkArea);
            // A preparation window starts busy, so every action stays disabled and only progress
            // and Cancel are shown until FinishPreparation.
            if (cancelPreparation != null) busy = true;
            SetButtons();
        }

        /// <summary>
        /// Panel changes are refused during a run or in preparation mode. Focus moves to the toggle
        /// button that is now visible, so keyboard users stay on a control they can see.
        /// </summary>
        private void ShowManage(bool show) {
            if (busy || cancelPreparation != null) return;
            manageOpen = show;
            SetButtons();
            if (show) Get<ScrollViewer>("ManageScroll").ScrollToTop();
            Get<Button>(show ? "BackButton" : "ManageButton").Focus();
        }

        private void ShowSource(bool show) {
            if (busy || cancelPreparation != null) return;
            sourceOpen = show;
            SetButtons();
            // When the panel opens, focus goes to its back button. When it closes, focus returns
            // to whichever button opened it: the repair button in the manage panel, or the import
            // button on the home panel.
            Get<Button>(show ? "SourceBackButton" : (manageOpen ? "RepairIsoButton" : "ImportButton")).Focus();
        }

        private async Task UseExistingInstall() {
            // The Windows Forms folder picker needs an IWin32Window owner, so FolderDialogOwner
            // wraps the WPF window handle to make the dialog modal to the launcher.
            using (var dialog = new Forms.FolderBrowserDialog {
                Description = Copy("Select your previous Darkwatch folder, GameData, or a specific folder inside GameData/versions. Files stay in place.", "Selecciona tu carpeta anterior de Darkwatch, GameData o una carpeta concreta dentro de GameData/versions. Los archivos permanecerán allí."),
                ShowNewFolderButton = false
            }) {
                if (dialog.ShowDialog(new FolderDialogOwner(window)) == Forms.DialogResult.OK)
                    await Run("--use-installation", dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Factory for the preparation window. The callback is what Cancel and the Closing handler
        /// call, and progress is then pushed in through UpdatePreparation.
        /// </summary>
        public static Launcher Preparing(Action cancel) { return new Launcher(false, cancel); }

        public void UpdatePreparation(Dictionary<string, object> item) { ApplyState(item); }

        /// <summary>
        /// Busy is cleared before Close, so the Closing handler lets the window close instead of
        /// treating it as a cancel request.
        /// </summary>
        public void FinishPreparation() {
            busy = false;
            window.Close();
        }

        /// <summary>
        /// The release probe starts first without being awaited, so it runs alongside the status
        /// run. The assets folder is scanned only when that status reported no installation. The
        /// probe task is awaited last.
        /// </summary>
        private async Task Startup() {
            if (startupStarted || cancelPreparation != null || windowClosed) return;
            startupStarted = true;
            var releaseCheck = CheckForUpdates();
            await Run("--status", null);
            if (freshStatus && !windowClosed && !installed) await DetectAssetsIso();
            if (completeUpdate && !windowClosed && installed && updateAvailable) await Run("--update", null);
            await releaseCheck;
        }

        /// <summary>
        /// Looks only at the top level of the assets folder, comparing extensions without regard to
        /// case. With exactly one .iso or .xiso, the source panel opens with a hint. With two or
        /// more, it asks the user to choose. With none, nothing happens. The found path is only
        /// used for that choice and is not passed on.
        /// </summary>
        private async Task DetectAssetsIso() {
            try {
                // Yielding returns control to Startup before the folder scan begins.
                await Task.Yield();
                string assets = Path.Combine(package, "assets");
                if (!Directory.Exists(assets)) return;
                string found = null;
                foreach (string path in Directory.EnumerateFiles(assets)) {
                    string extension = Path.GetExtension(path);
                    if (!string.Equals(extension, ".iso", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".xiso", StringComparison.OrdinalIgnoreCase)) continue;
                    // A second disc image ends the scan at once, so a folder with, for example,
                    // three images gives the same prompt as one with two.
                    if (found != null) {
                        ShowSource(true);
                        Get<TextBlock>("StatusText").Text = Copy("Several disc images are in assets. Select the Xbox ISO you want to use.", "Hay varias imágenes de disco en assets. Selecciona la ISO de Xbox que quieres usar.");
                        return;
                    }
                    found = path;
                }
                if (found == null) return;
                ShowSource(true);
                Get<TextBlock>("StatusText").Text = Copy("Xbox ISO found. Choose your content below, then select Use ISO Directly.", "ISO de Xbox encontrada. Elige el contenido y selecciona Usar ISO directamente.");
            } catch (IOException ex) { Error(ex.Message); }
            catch (UnauthorizedAccessException ex) { Error(ex.Message); }
        }

        /// <summary>
        /// The version must be 2 to 4 dot-separated digit groups and at most 40 characters; \A and
        /// \z also reject a trailing newline. For example, "1.4.2" passes, while "1", "1.2.3.4.5"
        /// and "v1.4" fail. The address must equal the fixed release-tag address plus "v" and that
        /// version, compared ordinally.
        /// </summary>
        internal static bool ValidReleaseUrl(string url, string version) {
            return version != null && version.Length <= 40
                && Regex.IsMatch(version, "\\A[0-9]+(?:\\.[0-9]+){1,3}\\z")
                && string.Equals(url, "https://github.com/evvevex/DarkwatchDarkerEdition/releases/tag/v" + version, StringComparison.Ordinal);
        }

        private void SetReleaseStatus() {
            // Release controls are hidden during runs and in preparation mode. The status line
            // also appears after a requested check, or while the manage panel is open.
            Get<Grid>("ReleaseActions").Visibility = cancelPreparation == null && !busy && releaseStatus == "available" ? Visibility.Visible : Visibility.Collapsed;
            Get<TextBlock>("ReleaseStatus").Visibility = cancelPreparation == null && !busy && (releaseStatus == "available" || releaseRequested || manageOpen) ? Visibility.Visible : Visibility.Collapsed;
            Get<Button>("ReleaseButton").IsEnabled = !checkingRelease && !busy;
            Get<Button>("ReleaseButton").Content = Copy("INSTALL UPDATE", "INSTALAR ACTUALIZACIÓN");
            Get<Button>("ReleaseButton").ToolTip = Copy("Download this release and update the current folder. Your game data, saves and settings are kept. The launcher restarts to finish.", "Descarga esta versión y actualiza la carpeta actual. Se conservan tus archivos, partidas y ajustes. El lanzador se reiniciará para terminar.");
            Get<Button>("CheckUpdatesButton").IsEnabled = !checkingRelease && !busy;
            Get<Button>("CheckUpdatesButton").Content = checkingRelease ? Copy("CHECKING…", "BUSCANDO…") : Copy("CHECK FOR UPDATES", "BUSCAR ACTUALIZACIONES");
            Get<Button>("CheckUpdatesButton").ToolTip = Copy("Check GitHub for a newer Windows release. This does not change your installation.", "Busca una versión más reciente para Windows en GitHub. No modifica tu instalación.");
            // The label is chosen in this order: checking first, then available with its version,
            // then current, then unavailable, and finally the idle prompt.
            Get<TextBlock>("ReleaseStatus").Text = checkingRelease ? Copy("Checking for updates…", "Buscando actualizaciones…")
                : releaseStatus == "available" ? Copy("Version " + latestRelease + " available", "Versión " + latestRelease + " disponible")
                : releaseStatus == "current" ? Copy("No newer release", "No hay versión más reciente")
                : releaseStatus == "unavailable" ? Copy("Could not check for updates", "No se pudo comprobar")
                : Copy("Check GitHub for updates", "Buscar actualizaciones en GitHub");
        }

        /// <summary>
        /// Runs a "--check-updates" probe with no cancel file and no HD mode. Any start failure,
        /// timeout, non-zero exit, exception or missing reply leaves the result as "unavailable".
        /// </summary>
        private async Task CheckForUpdates() {
            if (checkingRelease || cancelPreparation != null || windowClosed) return;
            checkingRelease = true;
            SetReleaseStatus();
            Dictionary<string, object> item = null;
            try {
                var info = SetupProcess.Create(package, installRoot, "--check-updates", null, null, null);
                item = await Task.Run(delegate {
                    var probe = new Process { StartInfo = info };
                    try {
                        if (!probe.Start()) return null;
                        // Both pipes are read asynchronously before waiting, so a child that
                        // writes a lot of output cannot stall on a full pipe buffer.
                        var stdout = probe.StandardOutput.ReadToEndAsync();
                        var stderr = probe.StandardError.ReadToEndAsync();
                        // After 15 seconds the probe is killed, and its exit is awaited before the
                        // method returns null.
                        if (!probe.WaitForExit(15000)) {
                            probe.Kill(); probe.WaitForExit(); return null;
                        }
                        if (probe.ExitCode != 0) return null;
                        // Standard error is drained only so the read completes; its content is not
                        // used.
                        stderr.GetAwaiter().GetResult();
                        using (var reader = new StringReader(stdout.GetAwaiter().GetResult())) {
                            string line;
                            // Lines that are not JSON are skipped, and the first line whose
                            // "event" is "release_check" is the reply.
                            while ((line = reader.ReadLine()) != null) {
                                Dictionary<string, object> message;
                                try { message = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line); }
                                catch (ArgumentException) { continue; }
                                object kind;
                                if (message != null && message.TryGetValue("event", out kind) && object.Equals(kind, "release_check"))
                                    return message;
                            }
                        }
                        return null;
                    } finally {
                        probe.Dispose();
                    }
                });
            } catch (Exception) {
                item = null;
            } finally {
                // Cleared in finally so a failed probe does not leave the check button disabled.
                checkingRelease = false;
            }
            if (windowClosed) return;
            // Everything is reset to "unavailable" first. Only a "current" reply, or an
            // "available" reply with a valid version and matching address, changes it. An
            // "available" reply with a mismatched address stays unavailable.
            releaseStatus = "unavailable"; releaseUrl = null; latestRelease = null;
            object status, version, url;
            if (item != null && item.TryGetValue("status", out status)) {
                if (object.Equals(status, "current")) {
                    releaseStatus = "current";
                } else if (object.Equals(status, "available") && item.TryGetValue("latest_version", out version) && item.TryGetValue("release_url", out url)
                           && ValidReleaseUrl(url as string, version as string)) {
                    releaseStatus = "available"; latestRelease = (string)version; releaseUrl = (string)url;
                }
            }
            SetReleaseStatus();
        }

        /// <summary>
        /// The action is either "--use-iso" or "--import-iso"; the chosen image path becomes the
        /// run argument.
        /// </summary>
        private async Task SelectIso(string action) {
            var dialog = new Microsoft.Win32.OpenFileDialog {
                Title = Copy("Select your original Xbox Darkwatch disc image", "Selecciona la imagen de tu disco original de Darkwatch para Xbox"),
                Filter = DiscImageFilter,
                CheckFileExists = true, Multiselect = false
            };
            if (dialog.ShowDialog(window) == true) await Run(action, dialog.FileName);
        }

        private void FitToWorkArea(Rect area) {
            // Keeps the 1060×720 ratio with a 12-pixel margin on each side and never enlarges
            // beyond 1. For example, a 1000×700 work area gives min(976/1060, 676/720) = 0.921, so
            // the window is about 976×663. Max(1, …) keeps the scale positive on very small work
            // areas.
            double scale = Math.Min(1, Math.Min(Math.Max(1, area.Width - 24) / 1060, Math.Max(1, area.Height - 24) / 720));
            window.Width = 1060 * scale; window.Height = 720 * scale;
        }

        private static BitmapImage LoadImage(string name) {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                var bitmap = new BitmapImage();
                // OnLoad reads the whole stream during EndInit, so the using block can dispose it;
                // Freeze makes the bitmap read-only and shareable.
                bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// Recomputes every label, visibility and enabled state from the fields, so it can be
        /// called after any change. ApplyState, Run and the panel methods all end with it, and it
        /// finishes by refreshing the release controls.
        /// </summary>
        private void SetButtons() {
            Get<Button>("SkipIntroButton").IsEnabled = !busy; Get<Button>("SkipIntroButton").Content = Copy("SKIP INTRO: ", "OMITIR INTRO: ") + (skipIntro ? "ON" : "OFF"); Get<Button>("SkipIntroButton").ToolTip = Copy("Start at profile selection. Campaign cutscenes are unchanged.", "Inicia en la selección de perfil. Las escenas de campaña no cambian.");
            Get<Button>("DiagnosticsButton").IsEnabled = !busy; Get<Button>("DiagnosticsButton").Content = Copy("DIAGNOSTIC LOGGING: ", "REGISTRO DIAGNÓSTICO: ") + (diagnosticLogging ? "ON" : "OFF"); Get<Button>("DiagnosticsButton").ToolTip = Copy("For the next session. Saves local logs for troubleshooting; nothing is uploaded. May reduce performance. Turn off afterward.", "Para la próxima sesión. Guarda registros locales; no se suben. Puede reducir el rendimiento. Desactívalo después."); Get<Button>("LogsButton").IsEnabled = !busy; Get<Button>("LogsButton").Content = Copy("OPEN LOGS", "ABRIR REGISTROS");
            bool preparing = cancelPreparation != null;
            // The home, manage and source panels and the launch actions only appear when no run is
            // busy and the window is not in preparation mode; otherwise only the home panel with
            // progress remains.
            bool mainPresented = !busy && !preparing;
            bool managingPresented = mainPresented && manageOpen && !sourceOpen;
            bool sourcePresented = mainPresented && sourceOpen;
            Get<StackPanel>("HomePanel").Visibility = managingPresented || sourcePresented ? Visibility.Collapsed : Visibility.Visible;
            Get<Grid>("ManageContainer").Visibility = managingPresented ? Visibility.Visible : Visibility.Collapsed;
            Get<StackPanel>("ManagePanel").Visibility = managingPresented ? Visibility.Visible : Visibility.Collapsed;
            Get<StackPanel>("SourcePanel").Visibility = sourcePresented ? Visibility.Visible : Visibility.Collapsed;
            Get<Grid>("LaunchActions").Visibility = mainPresented ? Visibility.Visible : Visibility.Collapsed;
            Get<Button>("SkipIntroButton").Visibility = mainPresented ? Visibility.Visible : Visibility.Collapsed;
            Get<Button>("ManageButton").Visibility = mainPresented ? Visibility.Visible : Visibility.Collapsed;
            // The import and play buttons are mutually exclusive: which one shows depends only on
            // ready.
            Get<Button>("ImportButton").Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            Get<Button>("PlayButton").Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
            Get<ProgressBar>("Progress").Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            Get<Button>("ManageButton").Content = Copy("MANAGE", "ADMINISTRAR"); Get<Button>("ManageButton").ToolTip = Copy("Game files, HD textures, language and updates", "Archivos del juego, texturas HD, idioma y actualizaciones");
            Get<Button>("BackButton").Content = Copy("← BACK", "← VOLVER");
            Get<TextBlock>("ManageTitle").Text = Copy("MANAGE GAME", "ADMINISTRAR JUEGO");
            Get<TextBlock>("FilesTitle").Text = Copy("GAME FILES", "ARCHIVOS DEL JUEGO");
            Get<TextBlock>("ContentTitle").Text = Copy("TEXTURES & LANGUAGES", "TEXTURAS E IDIOMAS");
            Get<TextBlock>("LanguageTitle").Text = Copy("GAME LANGUAGE", "IDIOMA DEL JUEGO");
            Get<TextBlock>("SupportTitle").Text = Copy("UPDATES & SUPPORT", "ACTUALIZACIONES Y AYUDA");
            Get<Button>("ImportButton").IsEnabled = !busy; Get<Button>("HomeExistingButton").IsEnabled = !busy;
            Get<CheckBox>("EnhancedContent").Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
            Get<CheckBox>("EnhancedContent").IsEnabled = !busy;
            Get<Button>("UseIsoButton").IsEnabled = !busy; Get<Button>("ExtractIsoButton").IsEnabled = !busy; Get<Button>("ExistingInstallButton").IsEnabled = !busy; Get<Button>("RepairIsoButton").IsEnabled = !busy;
            Get<Button>("PlayButton").IsEnabled = !busy && ready; Get<Button>("VerifyButton").IsEnabled = !busy && installed; Get<Button>("FolderButton").IsEnabled = !busy && installed;
            Get<Button>("TextureButton").IsEnabled = !busy && ready;
            Get<Button>("TextureButton").Content = hdTexturesInstalled ? Copy("REINSTALL HD TEXTURES", "REINSTALAR TEXTURAS HD") : Copy("INSTALL HD TEXTURES", "INSTALAR TEXTURAS HD");
            Get<TextBlock>("TextureStatus").Text = hdTexturesInstalled ? Copy("Gameplay textures installed · Toggle in Graphics", "Texturas instaladas · Actívalas en Gráficos") : Copy("Optional download · Gameplay textures not installed", "Descarga opcional · Texturas del juego no instaladas");
            Get<Button>("SpanishButton").IsEnabled = !busy && ready;
            Get<Button>("SpanishButton").Content = Copy("INSTALL PS2 LANGUAGE", "INSTALAR IDIOMA DE PS2");
            Get<Button>("PortugueseButton").IsEnabled = !busy && ready;
            Get<Button>("PortugueseButton").Content = portugueseInstalled ? Copy("REINSTALL PORTUGUESE TRANSLATION", "REINSTALAR TRADUCCIÓN AL PORTUGUÉS") : Copy("INSTALL PORTUGUESE TRANSLATION", "INSTALAR TRADUCCIÓN AL PORTUGUÉS");
            // The translation button works once the game is ready. The language drop-down only
            // needs an installed copy, and its items are enabled per installed language.
            Get<Button>("PortugueseButton").ToolTip = "Portuguese text and subtitles by SYDEVAN, adapted for Darker Edition. Optional Spanish voices require your European PS2 ISO; otherwise voices remain English.";            Get<ComboBox>("LanguageChoice").IsEnabled = !busy && installed;
            Get<ComboBoxItem>("SpanishChoice").IsEnabled = spanishInstalled;
            Get<ComboBoxItem>("PortugueseChoice").IsEnabled = portugueseInstalled;
            Get<ComboBoxItem>("FrenchChoice").IsEnabled = frenchInstalled;
            Get<ComboBoxItem>("GermanChoice").IsEnabled = germanInstalled;
            Get<ComboBoxItem>("ItalianChoice").IsEnabled = italianInstalled;
            // The guard flag covers the index write, so SelectionChanged sees it and does not
            // start a run; the finally block clears it even if the write throws. Index 0 to 5 maps
            // to en, es, pt-BR, fr, de, it, the same order the drop-down items must have.
            updatingLanguage = true;
            try { Get<ComboBox>("LanguageChoice").SelectedIndex = language == "es" ? 1 : (language == "pt-BR" ? 2 : (language == "fr" ? 3 : (language == "de" ? 4 : (language == "it" ? 5 : 0)))); }
            finally { updatingLanguage = false; }
            // The default text depends only on Spanish being installed. Portuguese, French, German
            // and Italian then replace it with their own line.
            Get<TextBlock>("LanguageStatus").Text = spanishInstalled ? Copy("Game language · Spanish installed · Next launch", "Idioma del juego · Español instalado · Próximo inicio") : Copy("Game language · Disc languages require your PS2 ISO", "Idioma del juego · Los idiomas del disco requieren tu ISO de PS2");
            if (language == "pt-BR") Get<TextBlock>("LanguageStatus").Text = "Português (Brasil) · SYDEVAN · " + (spanishAudioInstalled ? "Vozes em espanhol" : "Vozes em inglês; espanhol opcional com ISO de PS2");
            else if (language == "fr" || language == "de" || language == "it") Get<TextBlock>("LanguageStatus").Text = (language == "fr" ? "Français" : (language == "de" ? "Deutsch" : "Italiano")) + " · Text, subtitles and voices · Next launch";
            AutomationProperties.SetName(Get<ComboBox>("LanguageChoice"), Copy("Game language", "Idioma del juego"));
            Get<ComboBox>("LanguageChoice").ToolTip = Copy("Choose an installed language, then start the game. Close the game before changing languages.", "Elige un idioma instalado e inicia el juego. Cierra el juego antes de cambiar de idioma.");
            Get<Button>("SpanishButton").ToolTip = Copy("Choose Español, Français, Deutsch or Italiano, then import text, subtitles and voices from your European PS2 Darkwatch ISO (SLES-53564). Set up the Xbox game first. Your disc, saves and settings are kept.", "Elige Español, Français, Deutsch o Italiano e importa textos, subtítulos y voces de tu ISO europea de Darkwatch para PS2 (SLES-53564). Se conservan tu disco, partidas y ajustes.");
            // Cancel only appears when there is a way to cancel. Status runs have no cancel file,
            // so their cancel button stays hidden.
            Get<Button>("CancelButton").Visibility = busy && (cancelFile != null || cancelPreparation != null) ? Visibility.Visible : Visibility.Collapsed;
            Get<Button>("CancelButton").IsEnabled = busy && !cancelRequested;
            Get<Button>("CancelButton").Content = Copy("CANCEL", "CANCELAR");
            bool showUpdate = installed && updateAvailable;
            Get<Button>("ImportButton").Content = showUpdate ? Copy("UPDATE GAME", "ACTUALIZAR JUEGO") : Copy("SELECT GAME", "SELECCIONAR JUEGO");
            Get<TextBlock>("SourceTitle").Text = Copy("SELECT GAME", "SELECCIONAR JUEGO");
            Get<Button>("SourceBackButton").Content = Copy("← BACK", "← VOLVER");
            Get<Button>("UseIsoButton").Content = Copy("USE ISO DIRECTLY", "USAR ISO DIRECTAMENTE");
            Get<Button>("ExtractIsoButton").Content = Copy("IMPORT ONCE", "IMPORTAR UNA VEZ");
            Get<TextBlock>("UseIsoHint").Text = Copy("Play from your Xbox ISO. Keep the ISO in place for future launches.", "Juega desde tu ISO de Xbox. Consérvala en su ubicación para iniciar el juego.");
            Get<TextBlock>("ExtractIsoHint").Text = Copy("Copy the game files once. The ISO can be removed after setup.", "Copia los archivos del juego una vez. Puedes eliminar la ISO después de la instalación.");
            Get<TextBlock>("ExistingHint").Text = Copy("Reuse game files, saves and add-ons from a previous installation.", "Reutiliza los archivos, partidas y complementos de una instalación anterior.");
            Get<Button>("ExistingInstallButton").Content = Copy("USE EXISTING INSTALL", "USAR INSTALACIÓN EXISTENTE");
            Get<Button>("ExistingInstallButton").ToolTip = Copy("Select a previous Darkwatch folder or GameData. Reuse its game files, saves and settings in place without importing your ISO again.", "Selecciona una carpeta anterior de Darkwatch o GameData. Reutiliza sus archivos, partidas y ajustes sin copiarlos ni importar de nuevo tu ISO.");
            Get<Button>("HomeExistingButton").Content = Get<Button>("ExistingInstallButton").Content;
            Get<Button>("HomeExistingButton").ToolTip = Get<Button>("ExistingInstallButton").ToolTip;
            Get<Button>("RepairIsoButton").Content = Copy("SELECT GAME", "SELECCIONAR JUEGO");
            Get<Button>("PlayButton").Content = Copy("PLAY", "JUGAR");
            Get<Button>("VerifyButton").Content = Copy("VERIFY FILES", "VERIFICAR ARCHIVOS");
            Get<Button>("FolderButton").Content = Copy("OPEN GAME FOLDER", "ABRIR CARPETA DEL JUEGO");
            Get<Button>("MinimizeButton").ToolTip = Copy("Minimize", "Minimizar");
            Get<Button>("CloseButton").ToolTip = Copy("Close launcher", "Cerrar el lanzador");
            Get<Button>("TextureButton").ToolTip = Copy("Set up your game first. Download all HD pack parts into one folder, then select the .001 file. A complete ZIP also works.", "Prepara tu juego primero. Descarga todas las partes HD en una carpeta y selecciona el archivo .001. También puedes usar el ZIP completo.");
            // The colours swap with ready, so the red highlight always sits on the action the user
            // should take next.
            Get<Button>("ImportButton").Background = (Brush)new BrushConverter().ConvertFromString(ready ? "#20232A" : "#701C25");
            Get<Button>("PlayButton").Background = (Brush)new BrushConverter().ConvertFromString(ready ? "#701C25" : "#20232A");
            SetReleaseStatus();
        }

        /// <summary>
        /// Every key is optional: an absent key leaves its field unchanged. Values are converted
        /// with Convert, and language and source mode are normalized to their allowed sets. When
        /// the copy is not installed, every add-on and update flag is cleared, even if the same
        /// message reported them.
        /// </summary>
        private void ApplyState(Dictionary<string, object> item) {
            object value, eventName;
            if (item.TryGetValue("event", out eventName) && object.Equals(eventName, "status")) {
                // Set only by "status" events: it is true only when "installed" is present and
                // equals false, so a missing key also counts as not fresh.
                freshStatus = item.TryGetValue("installed", out value) && object.Equals(value, false);
            }
            if (item.TryGetValue("installed", out value)) installed = Convert.ToBoolean(value);
            if (item.TryGetValue("skip_intro", out value)) skipIntro = Convert.ToBoolean(value);
            if (item.TryGetValue("diagnostic_logging", out value)) diagnosticLogging = Convert.ToBoolean(value);
            if (item.TryGetValue("diagnostics_dir", out value)) diagnosticsDirectory = Convert.ToString(value);
            if (item.TryGetValue("ready", out value)) ready = Convert.ToBoolean(value);
            if (item.TryGetValue("update_available", out value)) updateAvailable = Convert.ToBoolean(value);
            if (item.TryGetValue("hd_textures_installed", out value)) hdTexturesInstalled = Convert.ToBoolean(value);
            if (item.TryGetValue("spanish_installed", out value)) spanishInstalled = Convert.ToBoolean(value);
            if (item.TryGetValue("spanish_audio_installed", out value)) spanishAudioInstalled = Convert.ToBoolean(value);
            if (item.TryGetValue("portuguese_installed", out value)) portugueseInstalled = Convert.ToBoolean(value);
            if (item.TryGetValue("french_installed", out value)) frenchInstalled = Convert.ToBoolean(value);
            if (item.TryGetValue("german_installed", out value)) germanInstalled = Convert.ToBoolean(value);
            if (item.TryGetValue("italian_installed", out value)) italianInstalled = Convert.ToBoolean(value);
            if (item.TryGetValue("language", out value)) language = object.Equals(value, "es") ? "es" : (object.Equals(value, "pt-BR") ? "pt-BR" : (object.Equals(value, "fr") ? "fr" : (object.Equals(value, "de") ? "de" : (object.Equals(value, "it") ? "it" : "en"))));
            if (item.TryGetValue("source_mode", out value)) sourceMode = object.Equals(value, "iso") ? "iso" : "extracted";
            // Runs after "installed" has been applied, so a message that reports installed false
            // together with add-on flags still ends with all of those flags false.
            if (!installed) { updateAvailable = false; hdTexturesInstalled = false; spanishInstalled = false; spanishAudioInstalled = false; portugueseInstalled = false; frenchInstalled = false; germanInstalled = false; italianInstalled = false; }
            if (item.TryGetValue("install_dir", out value)) gameDirectory = Convert.ToString(value);
            // The message is localized with the language this same message may just have set.
            if (item.TryGetValue("message", out value)) Get<TextBlock>("StatusText").Text = Localize(Convert.ToString(value), language);
            // The first numeric percent switches the bar from indeterminate to a value, clamped to
            // 0–100; for example, 130 shows as 100 and -5 as 0.
            if (item.TryGetValue("percent", out value) && value != null) {
                Get<ProgressBar>("Progress").IsIndeterminate = false;
                Get<ProgressBar>("Progress").Value = Math.Max(0, Math.Min(100, Convert.ToDouble(value)));
            }
            Get<TextBlock>("StateTitle").Text = ready ? Copy("THE NIGHT AWAITS", "LA NOCHE TE ESPERA") : (installed ? Copy("PREPARE YOUR HUNT", "PREPARA TU CACERÍA") : Copy("PREPARE YOUR HUNT", "PREPARA TU CACERÍA"));
            Get<TextBlock>("StateDescription").Text = ready ? (sourceMode == "iso" ? Copy("Ready to play from your ISO. Keep it in place for future launches.", "Listo para jugar desde tu ISO. Consérvala en su ubicación para iniciar el juego.") : Copy("Your copy is ready. Enter the hunt.", "Tu copia está lista. Empieza la cacería.")) :
                (installed && updateAvailable ? Copy("Update your installed copy for this release. Your game files, saves and settings stay in the same location.", "Actualiza tu copia instalada para esta versión. Tus archivos, partidas y ajustes permanecen en la misma ubicación.") : (installed ? Copy("Your installation needs attention. Verify files in Manage, or select your Xbox ISO again.", "Tu instalación requiere atención. Verifica los archivos en Administrar o selecciona de nuevo tu ISO de Xbox.") : Copy("Put your Xbox ISO in assets and restart, or choose Select Game.", "Pon tu ISO de Xbox en assets y reinicia, o elige Seleccionar juego.")));
            // Shader preparation and preparation mode replace the title and description derived
            // above.
            if (object.Equals(eventName, "shader_prepare")) {
                Get<TextBlock>("StateTitle").Text = Copy("PREPARING SHADERS", "PREPARANDO SHADERS");
                Get<TextBlock>("StateDescription").Text = Copy("Preparing Darkwatch’s graphics before the hunt. This only runs when shaders need preparation. Prepared shaders are reused on later launches.", "Preparando los gráficos de Darkwatch antes de la cacería. Solo se realiza cuando es necesario. Los shaders preparados se reutilizan en las siguientes partidas.");
            } else if (cancelPreparation != null) {
                Get<TextBlock>("StateTitle").Text = Copy("PREPARING YOUR GAME", "PREPARANDO EL JUEGO");
                Get<TextBlock>("StateDescription").Text = Copy("Checking and updating your installed copy before launch. Your saves and settings are preserved.", "Comprobando y actualizando tu copia instalada antes de iniciar. Se conservan tus partidas y ajustes.");
            }
            // After a cancel request, progress messages from the child are shown as the cancelling
            // text, so the request stays visible until the run ends.
            if (cancelRequested && (object.Equals(eventName, "progress") || object.Equals(eventName, "shader_prepare"))) Get<TextBlock>("StatusText").Text = Copy("Canceling safely…", "Cancelando de forma segura…");
            SetButtons();
        }

        private void Error(string message) {
            // Best-effort; the failed operation must not close because of logging,
            // and no user-selected path is ever deleted or moved here.
            try {
                // Writing to the log needs the marker file in the install root. The append stops
                // once the log reaches 4 × 1024 × 1024 = 4,194,304 bytes. Each entry starts with a
                // UTC timestamp in round-trip format.
                if (File.Exists(Path.Combine(installRoot, ".diagnostic-logging"))) {
                    string logFolder = Path.Combine(installRoot, "logs");
                    Directory.CreateDirectory(logFolder);
                    string logFile = Path.Combine(logFolder, "launcher-ui.log");
                    if (!File.Exists(logFile) || new FileInfo(logFile).Length < 4 * 1024 * 1024)
                        File.AppendAllText(logFile, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // The message is shown in a warning colour; Run sets the normal grey again at the
            // start of the next run.
            Get<TextBlock>("StatusText").Text = Localize(message, language);
            Get<TextBlock>("StatusText").Foreground = new SolidColorBrush(Color.FromRgb(229, 153, 139));
        }

        /// <summary>
        /// Gives the Windows Forms dialog the WPF window's native handle as its owner. The handle
        /// is read once, when this wrapper is built.
        /// </summary>
        private sealed class FolderDialogOwner : Forms.IWin32Window {
            public IntPtr Handle { get; private set; }
            public FolderDialogOwner(Window owner) { Handle = new System.Windows.Interop.WindowInteropHelper(owner).Handle; }
        }

        /// <summary>
        /// In preparation mode the callback is invoked, and cancelRequested is set only if it does
        /// not throw. Otherwise the word "cancel" is written into the current run's marker file.
        /// Without a marker file, nothing happens.
        /// </summary>
        private void Cancel() {
            if (cancelPreparation != null) {
                try { cancelPreparation(); cancelRequested = true; Get<TextBlock>("StatusText").Text = Copy("Canceling safely…", "Cancelando de forma segura…"); Get<Button>("CancelButton").IsEnabled = false; }
                catch (Exception ex) { Error(Copy("Could not request cancellation: ", "No se pudo solicitar la cancelación: ") + ex.Message); }
                return;
            }
            if (cancelFile == null) return;
            try { File.WriteAllText(cancelFile, "cancel"); cancelRequested = true; Get<TextBlock>("StatusText").Text = Copy("Canceling safely…", "Cancelando de forma segura…"); Get<Button>("CancelButton").IsEnabled = false; }
            catch (Exception ex) { Error(Copy("Could not request cancellation: ", "No se pudo solicitar la cancelación: ") + ex.Message); closing = false; }
        }

        /// <summary>
        /// Only one run at a time: a second call while busy returns at once. The run starts the
        /// child process, applies its events in order, decides whether it failed, and always cleans
        /// up, clearing busy in finally. It may then close the window after a prepared release or
        /// for a confirmed close, or minimize after play.
        /// </summary>
        private async Task Run(string action, string argument) {
            if (busy) return;
            busy = true;
            cancelRequested = false;
            bool wasError = false;
            bool releasePrepared = false;
            // Before a release download, the visible state is saved, so if the download fails the
            // fields are restored from the saved copy, whatever the child reported along the way.
            var before = action == "--download-update" ? new Dictionary<string, object> {
                {"installed", installed}, {"ready", ready}, {"update_available", updateAvailable},
                {"hd_textures_installed", hdTexturesInstalled}, {"spanish_installed", spanishInstalled},
                {"spanish_audio_installed", spanishAudioInstalled}, {"portuguese_installed", portugueseInstalled},
                {"french_installed", frenchInstalled}, {"german_installed", germanInstalled}, {"italian_installed", italianInstalled},
                {"language", language}, {"install_dir", gameDirectory}, {"source_mode", sourceMode}
            } : null;
            Get<TextBlock>("StatusText").Foreground = new SolidColorBrush(Color.FromRgb(184, 183, 181));
            // The first status line depends on the action and is shown until the child sends its
            // own messages.
            Get<TextBlock>("StatusText").Text = action == "--play" ? Copy("Verifying your copy before launch…", "Verificando tu copia antes de iniciar…") :
                action == "--import-iso" || action == "--use-iso" ? Copy("Checking your disc image…", "Comprobando la imagen del disco…") :
                action == "--update" ? Copy("Updating your installed game…", "Actualizando tu juego instalado…") :
                action == "--download-update" ? Copy("Downloading and preparing the update…", "Descargando y preparando la actualización…") :
                action == "--use-installation" ? Copy("Checking the selected installation…", "Comprobando la instalación seleccionada…") :
                action == "--install-hd-textures" ? Copy("Checking your HD texture pack…", "Comprobando el paquete de texturas HD…") :
                (action == "--install-spanish" || action == "--install-french" || action == "--install-german" || action == "--install-italian" ? Copy("Checking your PS2 disc…", "Comprobando tu disco de PS2…") :
                (action == "--set-language" ? Copy("Changing language…", "Cambiando el idioma…") :
                Copy("Checking installation…", "Comprobando la instalación…")));
            Get<ProgressBar>("Progress").Value = 0;
            Get<ProgressBar>("Progress").IsIndeterminate = true;
            try {
                if (action != "--status") Directory.CreateDirectory(installRoot);
                // Each run gets its own marker name built from a GUID in "N" format (32 hex
                // digits), so a stale file from an earlier run cannot cancel a new one. Status
                // runs get none.
                cancelFile = action == "--status" ? null : Path.Combine(installRoot, ".cancel-" + Guid.NewGuid().ToString("N"));
                // The HD mode is only sent for a first-time ISO run: "enhanced" when the checkbox
                // is ticked, "original" otherwise. Any run on an installed copy, or any other
                // action, sends null.
                string hdMode = !installed && (action == "--use-iso" || action == "--import-iso") && Get<CheckBox>("EnhancedContent").IsChecked == true ? "enhanced" : (!installed && (action == "--use-iso" || action == "--import-iso") ? "original" : null);
                var info = SetupProcess.Create(package, installRoot, action, argument, cancelFile, hdMode);
                SetButtons();
                string errorText = "";
                // The child process is driven on a pool thread. Standard error is read
                // asynchronously while stdout is read line by line, so neither pipe can stall the
                // child.
                int exitCode = await Task.Run(delegate {
                    using (var process = new Process { StartInfo = info }) {
                        // A failed start throws IOException, which the outer catch turns into an
                        // error message.
                        if (!process.Start()) throw new IOException(Copy("The setup helper could not start.", "No se pudo iniciar el asistente de instalación."));
                        var stderr = process.StandardError.ReadToEndAsync();
                        string line;
                        while ((line = process.StandardOutput.ReadLine()) != null) {
                            Dictionary<string, object> item;
                            try {
                                item = json.Deserialize<Dictionary<string, object>>(line);
                            } catch (ArgumentException) { continue; }
                            if (item == null) continue;
                            object candidateEvent;
                            // A "release_ready" event is the only sign that a release download
                            // succeeded; a clean exit without it still counts as failure.
                            if (action == "--download-update" && item.TryGetValue("event", out candidateEvent) && object.Equals(candidateEvent, "release_ready")) releasePrepared = true;
                            // This work runs on a pool thread, but ApplyState touches WPF
                            // controls, so it is marshalled to the UI thread. Invoke waits for it
                            // to finish, so events are applied in the order they arrive.
                            window.Dispatcher.Invoke(() => ApplyState(item));
                        }
                        process.WaitForExit();
                        // Standard error is collected only after stdout has closed and the process
                        // has exited.
                        errorText = stderr.Result;
                        return process.ExitCode;
                    }
                });
                // A run fails on any non-zero exit code, or on a download that ended cleanly but
                // never reported its release as ready.
                wasError = exitCode != 0 || (action == "--download-update" && !releasePrepared);
                if (wasError) {
                    // Child stderr text is preferred and cut to 500 characters. Without it, a
                    // download gets its own message, and other failures reuse the last status text
                    // so it is logged and shown in the warning colour.
                    if (!string.IsNullOrWhiteSpace(errorText)) Error(errorText.Length > 500 ? errorText.Substring(0, 500) : errorText);
                    else if (exitCode == 0 && action == "--download-update") Error(Copy("The update was not prepared. Your installed game has not been changed.", "La actualización no se preparó. No se modificó tu juego instalado."));
                    else Error(Get<TextBlock>("StatusText").Text);
                }
            } catch (Exception ex) {
                wasError = true;
                Error(ex.Message);
            } finally {
                // Removing the marker file is best-effort; failures are ignored so cleanup always
                // continues.
                try { if (cancelFile != null && File.Exists(cancelFile)) File.Delete(cancelFile); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                cancelFile = null; busy = false; cancelRequested = false;
                // A failed status run clears freshStatus, so Startup does not scan the assets
                // folder based on an incomplete result.
                if (wasError && action == "--status") freshStatus = false;
                Get<ProgressBar>("Progress").IsIndeterminate = false;
                // Restores the state saved before a failed download, and SetButtons below then
                // refreshes the screen from it.
                if (wasError && before != null) ApplyState(before);
                // A successful game selection closes both panels, so the home screen with its new
                // ready state is shown.
                if (!wasError && (action == "--use-iso" || action == "--import-iso" || action == "--use-installation")) { sourceOpen = false; manageOpen = false; }
                SetButtons();
                // A close confirmed during the run happens here, after busy is cleared, so the
                // Closing handler no longer blocks it.
                if (closing) window.Close();
            }
            // A verified release download closes the launcher.
            if (!wasError && releasePrepared) window.Close();
            // After a successful play run the launcher minimizes and stays open.
            if (!wasError && action == "--play") window.WindowState = WindowState.Minimized;
        }
    }
}
