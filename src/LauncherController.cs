/*
 * Drives a settings window that prepares, configures and launches a game installation and manages
 * its save data. The constructor builds the graphics controls, snapshots their defaults, picks an
 * install folder and wires every button, ending with Refresh, which decides whether the folder
 * holds a finished installation. Settings flow between the combo boxes and check boxes (keyed by
 * config name), a string dictionary from Selected, and TOML lines written by Apply or handed to a
 * PowerShell script by Prepare. The fields installed, working and loading are shared state that
 * most methods read: installed gates saving and playing, working blocks closing, and loading stops
 * programmatic changes from marking the profile as custom.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace MclaBrFsrSetup
{
    /// <summary>
    /// Holds no state of its own beyond the window it was given; every visible element is looked up
    /// by name through Find, so a renamed element in the window markup makes Find return null and
    /// the caller fail.
    /// </summary>
    internal sealed class LauncherController
    {
        private readonly Window ui;
        /// <summary>
        /// Graphics combo boxes keyed by the exact config key they write, such as "mcla_fps";
        /// filled by Choice and read by Value, Set and Selected.
        /// </summary>
        private readonly Dictionary<string, ComboBox> choices =
            new Dictionary<string, ComboBox>();

        /// <summary>
        /// Check boxes keyed by config key, filled by Toggle; "frame_generation" is the one toggle
        /// whose stored value is "fsr"/"off" rather than "true"/"false".
        /// </summary>
        private readonly Dictionary<string, CheckBox> toggles =
            new Dictionary<string, CheckBox>();

        private readonly JavaScriptSerializer json =
            new JavaScriptSerializer();

        /// <summary>
        /// Per-user JSON file remembering only the last recognized installation folder; its
        /// directory also receives last-install.log after each Prepare run.
        /// </summary>
        private readonly string preferences = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MCLA_LA_Recompiled",
            "launcher.json");

        /// <summary>
        /// Full path of the recognized installation, or null when the path box does not point at a
        /// folder that Owned accepts; GameExe, Play, Apply and the save methods all depend on it.
        /// </summary>
        private string installed;
        /// <summary>
        /// Snapshot of the control defaults taken right after BuildGraphics, used by Refresh to
        /// reset every control when a previously recognized installation is no longer recognized.
        /// </summary>
        private Dictionary<string, string> firstRun;
        /// <summary>
        /// True only while Prepare runs its script; the Closing handler uses it to cancel closing,
        /// and Prepare's catch uses it to tell a failed run from a failed pre-check.
        /// </summary>
        private bool working;
        /// <summary>
        /// Raised around programmatic changes (building, presets, loading the file, resetting) so
        /// the change handlers do not relabel the profile as "Personalizado".
        /// </summary>
        private bool loading;
        /// <summary>
        /// The PowerShell process of the current Prepare run, kept in a field so the finally block
        /// can dispose it.
        /// </summary>
        private Process worker;

        /// <summary>
        /// Order matters here: the graphics controls must exist before firstRun is taken, and the
        /// install path is chosen in rising priority, first a default subfolder, then the saved
        /// preference, then the launcher's own folder.
        /// </summary>
        public LauncherController(Window window)
        {
            ui = window;
            ui.Icon = ImageResource("setup.ico");
            Find<Image>("SideLogo").Source = ImageResource("logo.png");
            Find<Image>("HeroArt").Source = ImageResource("banner.png");

            foreach (string id in new[] {
                "Home", "Graphics", "Profile", "Saves", "Logs", "Credits"
            })
                Find<RadioButton>("Nav" + id).Checked += (sender, e) => Navigate(id);
            BuildGraphics();
            // Selecting the first prompt style before Selected runs gives Selected a ComboBoxItem
            // whose Tag it can read; with nothing selected that read would throw.
            Find<ComboBox>("ButtonPrompts").SelectedIndex = 0;
            // Selected also validates the player name, so the name box must already hold a valid
            // default when the window is built.
            firstRun = Selected();

            Find<TextBox>("InstallPath").Text = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "MCLA_LA_Recompiled");

            try
            {
                if (File.Exists(preferences))
                {
                    var saved = json.Deserialize<Dictionary<string, string>>(
                        File.ReadAllText(preferences));
                    // The saved folder is used only if it still passes Owned; a moved or
                    // half-prepared folder leaves the default path in place.
                    if (saved.ContainsKey("installation") && Owned(saved["installation"]))
                        Find<TextBox>("InstallPath").Text = saved["installation"];
                }
            }
            catch (Exception error) { Log("Preferências: " + error.Message); }

            // Prepare copies this executable into the installation it creates, so when launched
            // from there the launcher's own folder wins over any saved preference.
            if (Owned(AppDomain.CurrentDomain.BaseDirectory))
                Find<TextBox>("InstallPath").Text = Path.GetFullPath(
                    AppDomain.CurrentDomain.BaseDirectory);

            // Without the embedded bundle the window is a configurator only: the ISO, prepare,
            // translate and shortcut controls are hidden and the home text explains the reduced
            // role.
            if (!HasBundle)
            {
                Find<FrameworkElement>("IsoLabel").Visibility = Find<FrameworkElement>("IsoRow").Visibility = Visibility.Collapsed;
                Find<Button>("PrepareButton").Visibility =
                    Find<CheckBox>("DesktopShortcut").Visibility =
                    Find<FrameworkElement>("TranslateCard").Visibility =
                    Visibility.Collapsed;
                Find<TextBlock>("HomeInfo").Text = "Use as abas para ajustar os gráficos, os controles e fazer backup dos seus dados. O atalho da Área de Trabalho abre o jogo diretamente.";
            }

            // Leaving the path box re-runs recognition, so typing a folder by hand has the same
            // effect as choosing it with the browser.
            Find<TextBox>("InstallPath").LostKeyboardFocus += (sender, e) => Refresh(true);
            Click("BrowseIso", () => {
                var dialog = new OpenFileDialog {
                    Title = "Sua ISO de Midnight Club: Los Angeles Complete Edition",
                    Filter = "Imagem de disco (*.iso)|*.iso",
                    CheckFileExists = true
                };
                if (dialog.ShowDialog(ui) == true) Find<TextBox>("IsoPath").Text = dialog.FileName;
            });
            // With no bundle there is nothing to prepare, so browsing requires an existing
            // finished installation, the same as the Locate button.
            Click("BrowseInstall", () => ChooseFolder(!HasBundle));
            Click("LocateButton", () => ChooseFolder(true));
            Click("PlayButton", Play);
            // Falls back to the typed folder when no installation is recognized; OpenDirectory
            // still throws if that folder does not exist.
            Click("OpenGameFolder", () => OpenDirectory(installed ?? Folder));
            // Prepare is wired directly rather than through Click because it is asynchronous and
            // handles its own errors.
            Find<Button>("PrepareButton").Click += async (sender, e) => await Prepare();
            Click("PresetLight", () => Preset("Leve"));
            Click("PresetBalanced", () => Preset("Equilibrado"));
            Click("PresetNative", () => Preset("Native AA"));
            Click("ApplyGraphics", Apply);
            Click("ApplyProfile", Apply);
            Click("OpenSaves", () => OpenDirectory(SaveDirectory()));
            Click("BackupSaves", Backup);
            Click("CopyLogs", () => { Clipboard.SetText(Find<TextBox>("LogText").Text); Status("Registro copiado."); });
            Click("OpenLogs", () => { if (installed != null) OpenDirectory(Path.Combine(installed, "logs")); });
            Click("OpenLicenses", () => { if (installed != null) OpenDirectory(Path.Combine(installed, "licenses")); else Status("Os créditos e as licenças acompanham a instalação do jogo."); });
            // Closing is refused while the script runs, because the finally block of Prepare still
            // has to restore the UI, dispose the process and delete the script.
            ui.Closing += (sender, e) => {
                if (working) {
                    e.Cancel = true;
                    Status("A preparação está em andamento. Aguarde o término para fechar.");
                }
            };

            // Runs recognition once at startup so the status texts, buttons and loaded settings
            // match the chosen folder before the user acts.
            Refresh(true);
            Log("Configurador pronto. Use sua própria ISO ou localize uma instalação preparada por este programa.");
        }

        /// <summary>
        /// Checked on every access by scanning the manifest resource names; the bundle's presence
        /// is what separates the full installer from the configurator-only build.
        /// </summary>
        private bool HasBundle =>
            Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .Contains("MclaSetup.offline.bundle.zip");

        private BitmapSource ImageResource(string name)
        {
            // Images come from resources named with the "MclaSetup." prefix, matching how the
            // other embedded files are looked up.
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("MclaSetup." + name))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, which is what allows the stream
                // to be disposed when the using block ends; Freeze then makes the bitmap
                // read-only.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Returns null when no element has that name or it is not of type T, so callers fail at
        /// their first member access rather than here.
        /// </summary>
        private T Find<T>(string name) where T : class { return ui.FindName(name) as T; }
        /// <summary>
        /// Throws for an empty or malformed path, which Refresh catches; a relative entry resolves
        /// against the process's current directory.
        /// </summary>
        private string Folder { get { return Path.GetFullPath(Find<TextBox>("InstallPath").Text.Trim()); } }
        private string GameExe { get { return installed == null ? null : Path.Combine(installed, "mcla.exe"); } }

        /// <summary>
        /// Every button wired this way reports its exceptions through Error, so the IOExceptions
        /// thrown as user messages elsewhere reach a dialog instead of ending the application.
        /// </summary>
        private void Click(string id, Action action)
        {
            Find<Button>(id).Click += (sender, e) => {
                try { action(); } catch (Exception error) { Error(error); }
            };
        }

        /// <summary>
        /// Shows exactly one page by toggling the visibility of each Page element, and recounts the
        /// save files whenever the Saves page opens.
        /// </summary>
        private void Navigate(string id)
        {
            foreach (string page in new[] { "Home", "Graphics", "Profile", "Saves", "Logs", "Credits" })
                Find<FrameworkElement>("Page" + page).Visibility = page == id ?
                    Visibility.Visible : Visibility.Collapsed;
            if (id == "Saves") RefreshSaves();
        }

        /// <summary>
        /// Checking the radio button fires Navigate through its Checked handler, but not when it is
        /// already checked, so Navigate is called again to make sure the page shows.
        /// </summary>
        private void Go(string id)
        {
            Find<RadioButton>("Nav" + id).IsChecked = true;
            Navigate(id);
        }

        private void Status(string text) { Find<TextBlock>("StatusText").Text = text; }

        /// <summary>
        /// Safe to call from the script's output threads: off the UI thread it re-posts itself to
        /// the dispatcher; null or empty text, as sent when a redirected stream closes, is dropped.
        /// </summary>
        private void Log(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (!ui.Dispatcher.CheckAccess()) {
                ui.Dispatcher.BeginInvoke(new Action<string>(Log), text);
                return;
            }
            Find<TextBox>("LogText").AppendText(text + Environment.NewLine);
            Find<TextBox>("LogText").ScrollToEnd();
            // Script lines that begin with "[ETAPA" double as progress messages in the status bar.
            if (text.StartsWith("[ETAPA")) Status(text);
        }

        private void Error(Exception error)
        {
            Log("ERRO: " + error.Message);
            Status(error.Message);
            MessageBox.Show(ui, error.Message, "Midnight Club L.A. Recompiled",
                MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// An installation counts as finished only when mcla.exe exists and the marker JSON has
        /// identity "mcla-la-recompiled" and phase "ready"; a missing key or unreadable JSON throws
        /// inside the try and yields false.
        /// </summary>
        private bool Owned(string folder)
        {
            try {
                string marker = Path.Combine(folder, ".mcla-br-install.json");
                string executable = Path.Combine(folder, "mcla.exe");
                if (!File.Exists(marker) || !File.Exists(executable)) return false;
                var data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(marker));
                return Convert.ToString(data["identity"]) == "mcla-la-recompiled" && Convert.ToString(data["phase"]) == "ready";
            } catch { return false; }
        }

        /// <summary>
        /// With mustExist the chosen folder must already pass Owned, otherwise the dialog offers a
        /// new-folder button so a fresh target can be created.
        /// </summary>
        private void ChooseFolder(bool mustExist)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog {
                ShowNewFolderButton = !mustExist,
                Description = mustExist ?
                    "Escolha a pasta que contém mcla.exe e a instalação preparada" :
                    "Escolha uma subpasta para o jogo"
            }) {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // The exception is shown through Click's handler and leaves the path box
                // unchanged.
                if (mustExist && !Owned(dialog.SelectedPath))
                    throw new IOException("Essa pasta não é uma instalação pronta deste configurador. Selecione a pasta que contém mcla.exe.");
                Find<TextBox>("InstallPath").Text = dialog.SelectedPath;
                Refresh(true);
            }
        }

        /// <summary>
        /// read controls whether the settings file is loaded back into the controls; every call in
        /// this class passes true.
        /// </summary>
        private void Refresh(bool read)
        {
            string candidate;
            // An unusable path becomes an empty candidate, which Owned rejects, so the state
            // simply becomes "not installed".
            try { candidate = Folder; } catch { candidate = ""; }
            string previous = installed;
            installed = Owned(candidate) ? candidate : null;
            // Resetting happens only on the change from recognized to not recognized, so edits
            // made before any installation is found are kept.
            if (installed == null && previous != null) {
                loading = true;
                // firstRun stores the window size as separate width and height keys that match no
                // control, so Set ignores them and the next line rebuilds the "width,height" tag,
                // for example "0,0".
                foreach (var item in firstRun) Set(item.Key, item.Value);
                Set("window_size", firstRun["window_width"] + "," + firstRun["window_height"]);
                // The name box is reset explicitly because the player name has no entry in the
                // choices or toggles that Set could use.
                Find<TextBox>("PlayerName").Text = "User";
                Find<ComboBox>("ButtonPrompts").SelectedIndex = 0;
                loading = false;
                Find<TextBlock>("PresetLabel").Text = "Perfil: Padrão do jogo";
            }
            Find<TextBlock>("InstallStatus").Text = installed == null ? "Prepare seu jogo" : "Tudo pronto";
            Find<TextBlock>("HomeActionHint").Text = installed == null ? "Sua ISO será necessária apenas na preparação." : "Configurações e saves desta instalação reconhecidos.";
            // ShowMode overwrites the two texts just set when the bundle is present, adding the
            // update case.
            ShowMode();
            Find<Button>("PlayButton").IsEnabled = installed != null && !working;
            Find<Button>("ApplyGraphics").Content = installed == null ? "USAR ESTAS OPÇÕES NA PREPARAÇÃO" : "SALVAR CONFIGURAÇÕES";
            Find<Button>("ApplyProfile").Content = installed == null ? "USAR ESTE PERFIL NA PREPARAÇÃO" : "SALVAR PERFIL E CONTROLES";
            // SavePreferences runs on every successful recognition, so the last folder found is
            // the one offered next time.
            if (installed != null) {
                if (read) LoadSettings();
                SavePreferences();
                Status("Instalação reconhecida. Você já pode jogar.");
            }
            RefreshSaves();
        }

        /// <summary>
        /// Switches the home page between install, reinstall and update wording; an update hides
        /// the ISO, translate and shortcut controls because the script reuses the existing
        /// installation.
        /// </summary>
        private void ShowMode()
        {
            if (!HasBundle) return;
            bool update = UpdateAvailable;
            Find<TextBlock>("InstallStatus").Text = update ? "Atualização disponível" :
                installed == null ? "Prepare seu jogo" : "Tudo pronto";
            Find<TextBlock>("HomeActionHint").Text = update ?
                "v" + InstalledRelease() + " → v1.0.2. Seus saves e configurações serão mantidos; a ISO não é necessária." :
                installed == null ? "Sua ISO será necessária apenas na preparação." :
                "Configurações e saves desta instalação reconhecidos.";
            Find<Button>("PrepareButton").Content = update ? "ATUALIZAR PARA A v1.0.2" :
                installed != null ? "REINSTALAR COM A ISO" : "PREPARAR MEU JOGO";
            var install = update ? Visibility.Collapsed : Visibility.Visible;
            Find<FrameworkElement>("IsoLabel").Visibility = Find<FrameworkElement>("IsoRow").Visibility = Find<FrameworkElement>("TranslateCard").Visibility = Find<CheckBox>("DesktopShortcut").Visibility = install;
            // The translate box mirrors whether a translation marker file exists in the game
            // folder of the recognized installation.
            if (installed != null && !update)
                Find<CheckBox>("TranslateGame").IsChecked =
                    File.Exists(Path.Combine(installed, "game", ".mcla-ptbr.json"));
            Find<TextBlock>("HomeInfo").Text = update ?
                "Esta atualização troca os arquivos do jogo e acrescenta as traduções novas sobre as que você já tem. Seus saves e o mcla.toml não são alterados; uma cópia dos saves e dos arquivos anteriores fica na pasta backups." :
                "Use sua própria ISO de Midnight Club: Los Angeles Complete Edition para Xbox 360.";
        }

        /// <summary>
        /// Writes only the installation path; nothing is written while no installation is
        /// recognized.
        /// </summary>
        private void SavePreferences()
        {
            if (installed == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(preferences));
            File.WriteAllText(preferences, json.Serialize(new Dictionary<string, string> {
                { "installation", installed }
            }), Encoding.UTF8);
        }

        /// <summary>
        /// Wraps a titled panel in a card using the window's "Card" and "Accent" resources and
        /// appends it to GraphicsGroups, returning the inner panel for Choice and Toggle to fill.
        /// </summary>
        private StackPanel Group(string title)
        {
            var border = new Border { Style = (Style)ui.Resources["Card"], Margin = new Thickness(0, 0, 0, 18) };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Foreground = (Brush)ui.Resources["Accent"], Margin = new Thickness(0, 0, 0, 16) });
            border.Child = panel;
            Find<StackPanel>("GraphicsGroups").Children.Add(border);
            return panel;
        }

        /// <summary>
        /// labels and values are parallel arrays: the label is shown and the value becomes the
        /// item's Tag, which is what Selected writes and Set matches, so both arrays must have the
        /// same length.
        /// </summary>
        private void Choice(StackPanel parent, string label, string key, string[] labels, string[] values, int selected)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 13) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 16, 0) });
            var combo = new ComboBox { MinWidth = 200 };
            for (int index = 0; index < labels.Length; ++index) combo.Items.Add(new ComboBoxItem { Content = labels[index], Tag = values[index] });
            combo.SelectedIndex = selected;
            AutomationProperties.SetName(combo, label);
            Grid.SetColumn(combo, 1);
            grid.Children.Add(combo);
            parent.Children.Add(grid);
            // Registering by key means a later Choice with the same key would replace the earlier
            // one in the dictionary.
            choices[key] = combo;
            // Any user change marks the profile as custom; changes made while loading is set leave
            // the label alone.
            combo.SelectionChanged += (sender, e) => { if (!loading) Find<TextBlock>("PresetLabel").Text = "Perfil: Personalizado"; };
        }

        private void Toggle(StackPanel parent, string label, string key, bool initial)
        {
            var check = new CheckBox { Content = label, IsChecked = initial, Margin = new Thickness(0, 0, 0, 17) };
            parent.Children.Add(check);
            toggles[key] = check;
            check.Checked += (sender, e) => { if (!loading) Find<TextBlock>("PresetLabel").Text = "Perfil: Personalizado"; };
            check.Unchecked += (sender, e) => { if (!loading) Find<TextBlock>("PresetLabel").Text = "Perfil: Personalizado"; };
        }

        /// <summary>
        /// Builds every graphics control from code in a fixed order; the default index passed to
        /// each Choice is what firstRun later captures.
        /// </summary>
        private void BuildGraphics()
        {
            loading = true;
            var screen = Group("TELA E APRESENTAÇÃO");
            Choice(screen, "Modo de exibição", "fullscreen", new[] { "Tela cheia (resolução do monitor)", "Janela" }, new[] { "true", "false" }, 0);
            Choice(screen, "Tamanho da janela", "window_size", new[] { "Automático", "1280 × 720", "1920 × 1080", "2560 × 1440", "3440 × 1440", "3840 × 2160" }, new[] { "0,0", "1280,720", "1920,1080", "2560,1440", "3440,1440", "3840,2160" }, 0);
            Choice(screen, "Proporção", "mcla_aspect_ratio", new[] { "Automático", "16:9", "21:9" }, new[] { "auto", "16:9", "43:18" }, 0);
            Choice(screen, "Resolução de renderização", "resolution_scale", new[] { "720p (1×)", "1440p (2×)", "2160p (3×)" }, new[] { "1", "2", "3" }, 0);
            Choice(screen, "API gráfica", "mcla_gpu_backend", new[] { "Automático", "DirectX 12", "Vulkan" }, new[] { "any", "d3d12", "vulkan" }, 0);
            Choice(screen, "Sincronização vertical", "vsync", new[] { "Não", "Sim" }, new[] { "false", "true" }, 1);
            Choice(screen, "Limite de FPS", "mcla_fps", new[] { "Sem limite", "30", "60", "90", "120", "144" }, new[] { "0", "30", "60", "90", "120", "144" }, 1);
            Choice(screen, "HDR", "hdr", new[] { "Desligado", "Automático", "Ligado" }, new[] { "off", "auto", "on" }, 0);
            Choice(screen, "Gama de exibição", "mcla_display_gamma", new[] { "Monitor de PC", "TV" }, new[] { "pc", "tv" }, 1);

            var upscaling = Group("AMD FIDELITYFX");
            Choice(upscaling, "Antisserrilhado", "mcla_anti_aliasing", new[] { "FSR 4.1.2", "MSAA 2×", "Desligado" }, new[] { "fsr", "msaa", "off" }, 1);
            Choice(upscaling, "Modo FSR", "temporal_aa_quality", new[] { "Native AA", "Qualidade", "Equilibrado", "Desempenho" }, new[] { "native", "quality", "balanced", "performance" }, 0);
            Choice(upscaling, "Nitidez FSR", "temporal_aa_sharpness", new[] { "Desligada", "0,2", "0,4", "0,6", "0,8", "1,0" }, new[] { "0", "0.2", "0.4", "0.6", "0.8", "1.0" }, 1);
            Toggle(upscaling, "FRAME GENERATION 4.0.2", "frame_generation", false);
            upscaling.Children.Add(new TextBlock { Text = "FSR 4.1.2 e Frame Generation por IA só funcionam no DirectX 12 com hardware compatível; em Vulkan o FSR é o 3.1 e a Frame Generation não gera quadros (deixe desligada). Em tela cheia, a saída acompanha a resolução do monitor.", Style = (Style)ui.Resources["Hint"], FontSize = 11 });

            var renderer = Group("SOMBRAS E EFEITOS");
            foreach (var item in new[] { new[] { "Sombras", "mcla_shadows" }, new[] { "Sombras nas corridas", "mcla_race_shadows" }, new[] { "Sombras da vegetação", "mcla_foliage_shadows" }, new[] { "Árvores distantes", "mcla_foliage_impostors" } }) Toggle(renderer, item[0], item[1], true);
            // Same toggles as above except that fast car shadows start unchecked while the blur
            // and depth effects start checked.
            foreach (var item in new[] { new[] { "Sombras simples dos carros", "mcla_fast_car_shadows" }, new[] { "Desfoque de movimento", "mcla_motion_blur" }, new[] { "Profundidade de campo", "mcla_depth_of_field" }, new[] { "Desfoque de tela", "mcla_fullscreen_blur" } }) Toggle(renderer, item[0], item[1], item[1] != "mcla_fast_car_shadows");

            var lod = Group("CIDADE E TRÁFEGO");
            foreach (var item in new[] { new[] { "Detalhe da cidade", "mcla_city_lod" }, new[] { "Detalhe do tráfego", "mcla_traffic_lod" }, new[] { "Pedestres", "mcla_pedestrians" }, new[] { "Carros estacionados", "mcla_parked_cars" } }) Choice(lod, item[0], item[1], new[] { "100%", "75%", "50%", "25%" }, new[] { "1.0", "0.75", "0.5", "0.25" }, 0);
            // Frame generation is usable only with the "d3d12" backend; switching away also
            // unchecks it, and Selected forces it "off" again as a second guard.
            choices["mcla_gpu_backend"].SelectionChanged += (sender, e) => { bool d3d12 = Value("mcla_gpu_backend") == "d3d12"; toggles["frame_generation"].IsEnabled = d3d12; if (!d3d12) toggles["frame_generation"].IsChecked = false; };
            // Quality and sharpness matter only when anti-aliasing is "fsr", so both boxes follow
            // that choice.
            choices["mcla_anti_aliasing"].SelectionChanged += (sender, e) => { bool fsr = Value("mcla_anti_aliasing") == "fsr"; choices["temporal_aa_quality"].IsEnabled = choices["temporal_aa_sharpness"].IsEnabled = fsr; };
            // The handlers above only fire on later changes, so the starting states are set here
            // to match the defaults: backend "any" and anti-aliasing "msaa".
            toggles["frame_generation"].IsEnabled = false;
            choices["temporal_aa_quality"].IsEnabled = choices["temporal_aa_sharpness"].IsEnabled = false;
            loading = false;
        }

        /// <summary>
        /// Returns the selected item's Tag as text, or an empty string when nothing is selected.
        /// </summary>
        private string Value(string key) { var item = choices[key].SelectedItem as ComboBoxItem; return item == null ? "" : Convert.ToString(item.Tag); }
        /// <summary>
        /// For a combo box the value must equal an item's Tag exactly, otherwise the selection
        /// stays as it was; for toggles "true" checks the box, except frame_generation, which
        /// checks only on "fsr". Keys with no control are ignored.
        /// </summary>
        private void Set(string key, string value)
        {
            if (choices.ContainsKey(key))
                foreach (ComboBoxItem item in choices[key].Items)
                    if (Convert.ToString(item.Tag) == value) { choices[key].SelectedItem = item; return; }
            if (toggles.ContainsKey(key)) toggles[key].IsChecked = key == "frame_generation" ? value == "fsr" : value == "true";
        }

        /// <summary>
        /// Changes only resolution scale, anti-aliasing, shadows, detail levels and effects;
        /// display mode, window size, FPS, backend and HDR keep their current values.
        /// </summary>
        private void Preset(string name)
        {
            loading = true;
            // Worked case for "Leve": scale "1", FSR mode "performance", the three shadow toggles
            // off, fast car shadows on and all four detail levels "0.5"; the other presets use
            // scale "2" and detail "1.0".
            bool light = name == "Leve";
            Set("resolution_scale", light ? "1" : "2");
            // Selecting "fsr" here fires the anti-aliasing handler, which enables the mode and
            // sharpness boxes before they are set.
            Set("mcla_anti_aliasing", "fsr");
            Set("temporal_aa_quality", light ? "performance" : name == "Native AA" ? "native" : "quality");
            Set("temporal_aa_sharpness", "0.2");
            foreach (var key in new[] { "mcla_shadows", "mcla_race_shadows", "mcla_foliage_shadows" }) Set(key, light ? "false" : "true");
            Set("mcla_fast_car_shadows", light ? "true" : "false");
            foreach (var key in new[] { "mcla_city_lod", "mcla_traffic_lod", "mcla_pedestrians", "mcla_parked_cars" }) Set(key, light ? "0.5" : "1.0");
            foreach (var key in new[] { "mcla_motion_blur", "mcla_depth_of_field", "mcla_fullscreen_blur" }) Set(key, "false");
            loading = false;
            Find<TextBlock>("PresetLabel").Text = "Perfil: " + name;
            Status("Perfil selecionado. Salve as configurações ou prepare o jogo para aplicar.");
        }

        /// <summary>
        /// Keys whose values are written as quoted JSON strings in the TOML output; every other key
        /// is written bare, as a number or true/false.
        /// </summary>
        private bool StringKey(string key) { return new[] { "mcla_gpu_backend", "mcla_aspect_ratio", "mcla_anti_aliasing", "temporal_aa_quality", "frame_generation", "hdr", "mcla_display_gamma", "mcla_player_name", "mcla_button_prompts" }.Contains(key); }

        /// <summary>
        /// Collects the current controls into the flat key-to-text map that both Toml and firstRun
        /// use; it throws after switching to the Profile page when the name is invalid.
        /// </summary>
        private Dictionary<string, string> Selected()
        {
            string name = Find<TextBox>("PlayerName").Text.Trim();
            // Accepts 1 to 15 characters of ASCII letters, digits, underscore or space, after
            // trimming; "Ana_2" passes, an accented name or an empty box does not.
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_ ]{1,15}$")) {
                Go("Profile");
                throw new IOException("Escolha um nome de até 15 letras sem acento, números, espaço ou sublinhado.");
            }
            var result = new Dictionary<string, string>();
            foreach (var item in choices) {
                string value = Value(item.Key);
                // The window size tag is split into two keys: "1920,1080" gives window_width
                // "1920" and window_height "1080", and "Automático" gives "0" and "0".
                if (item.Key == "window_size") {
                    string[] size = value.Split(',');
                    result["window_width"] = size[0];
                    result["window_height"] = size[1];
                } else result[item.Key] = value;
            }
            foreach (var item in toggles) result[item.Key] = item.Key == "frame_generation" ? (item.Value.IsChecked == true ? "fsr" : "off") : item.Value.IsChecked == true ? "true" : "false";
            // Overrides the toggle whenever the backend is not "d3d12", so a checked box left from
            // earlier is never written as "fsr".
            if (Value("mcla_gpu_backend") != "d3d12") result["frame_generation"] = "off";
            result["mcla_player_name"] = name;
            result["mcla_button_prompts"] = Convert.ToString(((ComboBoxItem)Find<ComboBox>("ButtonPrompts").SelectedItem).Tag);
            return result;
        }

        /// <summary>
        /// Produces one "key = value" line per entry, for example mcla_gpu_backend = "d3d12" for a
        /// string key and mcla_fps = 60 for the rest.
        /// </summary>
        private string Toml(Dictionary<string, string> values)
        {
            var lines = new StringBuilder();
            foreach (var item in values) lines.AppendLine(item.Key + " = " + (StringKey(item.Key) ? json.Serialize(item.Value) : item.Value));
            return lines.ToString();
        }

        /// <summary>
        /// Parses only simple "name = value" lines; section headers, blank lines and comments do
        /// not match. Returns an empty map when no installation is recognized or the file is
        /// missing.
        /// </summary>
        private Dictionary<string, string> ReadConfig()
        {
            var result = new Dictionary<string, string>();
            if (installed == null) return result;
            string file = Path.Combine(installed, "mcla.toml");
            if (!File.Exists(file)) return result;
            foreach (string line in File.ReadAllLines(file)) {
                Match match = Regex.Match(line, "^\\s*([A-Za-z_][A-Za-z0-9_]*)\\s*=\\s*(.*?)\\s*$");
                if (match.Success) {
                    string value = match.Groups[2].Value;
                    try {
                        // A quoted value is decoded as a JSON string; a bare one is cut at the
                        // first "#" and trimmed, so "mcla_fps = 60 # cap" reads as "60". Lines
                        // whose quoted value fails to decode are skipped, and a repeated key keeps
                        // its last value.
                        if (value.StartsWith("\"")) value = json.Deserialize<string>(value); else value = value.Split('#')[0].Trim();
                        result[match.Groups[1].Value] = value;
                    } catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Pushes the installation's file values into the controls with loading set, then labels
        /// the profile as coming from the installation.
        /// </summary>
        private void LoadSettings()
        {
            loading = true;
            Dictionary<string, string> values = ReadConfig();
            foreach (var item in values) Set(item.Key, item.Value);
            if (values.ContainsKey("window_width") && values.ContainsKey("window_height")) Set("window_size", values["window_width"] + "," + values["window_height"]);
            if (values.ContainsKey("mcla_player_name")) Find<TextBox>("PlayerName").Text = values["mcla_player_name"];
            if (values.ContainsKey("mcla_button_prompts"))
                foreach (ComboBoxItem item in Find<ComboBox>("ButtonPrompts").Items)
                    if (Convert.ToString(item.Tag) == values["mcla_button_prompts"]) Find<ComboBox>("ButtonPrompts").SelectedItem = item;
            loading = false;
            Find<TextBlock>("PresetLabel").Text = "Perfil: Configurações da instalação";
        }

        /// <summary>
        /// Matches running "mcla" processes by full executable path, ignoring case, so a game
        /// started from another folder does not count; processes whose module cannot be read are
        /// skipped and each one is disposed.
        /// </summary>
        private bool GameRunning()
        {
            if (installed == null) return false;
            foreach (var process in Process.GetProcessesByName("mcla")) {
                try {
                    if (string.Equals(process.MainModule.FileName, GameExe, StringComparison.OrdinalIgnoreCase)) return true;
                } catch { } finally { process.Dispose(); }
            }
            return false;
        }

        /// <summary>
        /// Without an installation the choices are only validated, since Prepare will pass them to
        /// the script; with one, the TOML file is rewritten.
        /// </summary>
        private void Apply()
        {
            var selected = Selected();
            if (installed == null) {
                Status("Opções selecionadas. Elas serão aplicadas ao preparar o jogo.");
                return;
            }
            // Writing is refused while the game runs from this installation.
            if (GameRunning()) throw new IOException("Feche o jogo antes de salvar as configurações no configurador.");
            string file = Path.Combine(installed, "mcla.toml");
            string existing = File.Exists(file) ? File.ReadAllText(file) : "";
            // Deletes every existing line for each key about to be written, including repeats, so
            // the appended block is the only definition; unrelated lines such as user_data_root
            // stay in place.
            foreach (string key in selected.Keys) existing = Regex.Replace(existing, "^\\s*" + Regex.Escape(key) + "\\s*=.*(?:\\r?\\n|$)", "", RegexOptions.Multiline);
            string temporary = file + ".new";
            // Written to a side file first without a byte-order mark, so an interrupted write
            // never leaves the real file half written.
            File.WriteAllText(temporary, existing + Environment.NewLine + "# Configurações do launcher" + Environment.NewLine + Toml(selected), new UTF8Encoding(false));
            if (File.Exists(file)) {
                string backups = Path.Combine(installed, "config-backups");
                Directory.CreateDirectory(backups);
                // File.Replace swaps the new file in and moves the previous one into
                // config-backups under a time-stamped name; a first save simply renames the side
                // file.
                File.Replace(temporary, file, Path.Combine(backups, DateTime.Now.ToString("yyyyMMdd-HHmmss-ffff") + ".toml"));
            } else File.Move(temporary, file);
            Status("Configurações salvas. Valem na próxima abertura do jogo.");
            Log("Configurações salvas em " + file);
        }

        private void Play()
        {
            // Owned is checked again because the folder may have changed since it was recognized.
            if (installed == null || !Owned(installed)) throw new IOException("Localize uma instalação pronta antes de jogar.");
            if (GameRunning()) { Status("O jogo já está aberto."); return; }
            // Started through the shell with the installation as working directory, so the game
            // resolves its relative files against its own folder.
            Process.Start(new ProcessStartInfo(GameExe) { WorkingDirectory = installed, UseShellExecute = true });
            Status("Jogo iniciado. Divirta-se!");
        }

        private void OpenDirectory(string path)
        {
            // A null path comes from a missing installation and is reported the same way as a
            // folder not yet created.
            if (path == null || !Directory.Exists(path)) throw new IOException("Essa pasta ainda não existe. Inicie ou prepare o jogo primeiro.");
            // Quote keeps paths with spaces as a single argument to Explorer.
            Process.Start("explorer.exe", Quote(path));
        }

        /// <summary>
        /// Uses user_data_root from the TOML when present, resolving a relative value against the
        /// installation folder; otherwise the "userdata" subfolder.
        /// </summary>
        private string SaveDirectory()
        {
            if (installed == null) return null;
            Dictionary<string, string> config = ReadConfig();
            string root = config.ContainsKey("user_data_root") ? config["user_data_root"] : Path.Combine(installed, "userdata");
            return Path.IsPathRooted(root) ? root : Path.Combine(installed, root);
        }

        /// <summary>
        /// Shows the save folder and a file count with total size, for example 3 files of 2,621,440
        /// bytes shown as 2.5 MB in the current culture's number format; any error text replaces
        /// the summary.
        /// </summary>
        private void RefreshSaves()
        {
            try {
                string folder = SaveDirectory();
                Find<TextBlock>("SavePath").Text = folder ?? "Prepare ou localize uma instalação.";
                if (folder != null && Directory.Exists(folder)) {
                    FileInfo[] files = new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories);
                    Find<TextBlock>("SaveSummary").Text = files.Length + " arquivos · " + (files.Sum(f => f.Length) / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
                } else Find<TextBlock>("SaveSummary").Text = "Os dados serão criados ao iniciar e salvar o jogo.";
            } catch (Exception error) { Find<TextBlock>("SaveSummary").Text = error.Message; }
        }

        /// <summary>
        /// Zips the whole save folder to a file the user picks after checking that the game is
        /// closed and that there is data to export.
        /// </summary>
        private void Backup()
        {
            if (GameRunning()) throw new IOException("Feche o jogo antes de exportar o backup.");
            string folder = SaveDirectory();
            if (folder == null || !Directory.Exists(folder)) throw new IOException("Ainda não há dados de usuário para exportar.");
            var dialog = new SaveFileDialog { Title = "Exportar backup dos dados", Filter = "Arquivo ZIP (*.zip)|*.zip", FileName = "MCLA-save-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
            if (dialog.ShowDialog(ui) != true) return;
            string target = Path.GetFullPath(dialog.FileName);
            // The trailing separator makes the inside-the-folder check exact: a data folder
            // "C:\data" does not match a target under "C:\data2".
            string source = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A zip inside the folder being zipped would be written while its directory is read,
            // so such targets are refused.
            if (target.StartsWith(source, StringComparison.OrdinalIgnoreCase)) throw new IOException("Salve o backup fora da pasta dos dados.");
            // The save dialog has already asked before an existing file is replaced.
            if (File.Exists(target)) File.Delete(target);
            // includeBaseDirectory false stores entries relative to the save folder, without the
            // folder name itself as a top level.
            ZipFile.CreateFromDirectory(folder, target, CompressionLevel.Optimal, false);
            Status("Backup exportado: " + target);
        }

        /// <summary>
        /// Embedded double quotes are removed rather than escaped, so the value cannot end the
        /// quoted argument early. Trailing backslashes are doubled, because a backslash right
        /// before the closing quote would escape it, as in a drive root such as "D:\".
        /// </summary>
        private static string Quote(string value) { return "\"" + Regex.Replace(value.Replace("\"", ""), "(\\\\+)$", "$1$1") + "\""; }

        /// <summary>
        /// Reads "release" from the install marker; a missing key or unreadable marker counts as
        /// "1.0.0".
        /// </summary>
        private string InstalledRelease()
        {
            try {
                var data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(installed, ".mcla-br-install.json")));
                return data.ContainsKey("release") ? Convert.ToString(data["release"]) : "1.0.0";
            } catch { return "1.0.0"; }
        }

        /// <summary>
        /// True only when both strings parse as System.Version and a is greater, so "1.0.2" against
        /// "1.0.0" is true; a string that does not parse, such as "1", gives false.
        /// </summary>
        private static bool Newer(string a, string b)
        {
            try { return new Version(a).CompareTo(new Version(b)) > 0; } catch { return false; }
        }

        /// <summary>
        /// An update is offered only with the bundle present, an installation recognized, and a
        /// bundled version newer than the installed release.
        /// </summary>
        private bool UpdateAvailable => HasBundle && installed != null && Newer(EmbeddedPayload.Version, InstalledRelease());

        /// <summary>
        /// Runs the install or update in stages: validate inputs, lock the UI, extract the bundle,
        /// write the script to a temporary file, run it through PowerShell while logging its
        /// output, then check the result and register the installation.
        /// </summary>
        private async Task Prepare()
        {
            string script = null;
            try {
                // Returning here still passes through the finally block.
                if (working) return;
                if (!HasBundle) throw new IOException("Use o instalador completo para preparar uma ISO.");
                bool update = UpdateAvailable;
                // An update keeps the installation's existing settings, so no choices are
                // collected and no ISO is required.
                Dictionary<string, string> chosen = update ? null : Selected();
                bool translate = Find<CheckBox>("TranslateGame").IsChecked == true;
                string target = Folder;
                string iso = update ? "" : Find<TextBox>("IsoPath").Text.Trim();
                if (!update && (!File.Exists(iso) || !string.Equals(Path.GetExtension(iso), ".iso", StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("Selecione uma ISO existente pelo botão Procurar ISO.");
                string installerFolder = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
                // The target must differ from the installer's own folder, compared without
                // trailing separators and ignoring case.
                if (string.Equals(target.TrimEnd(Path.DirectorySeparatorChar), installerFolder, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Escolha uma subpasta para o jogo. O destino não pode ser a própria pasta do instalador.");
                if (GameRunning()) throw new IOException("Feche o jogo antes de preparar ou atualizar essa instalação.");
                Go("Logs");
                Log(update ? "Iniciando a atualização…" : "Iniciando preparação do jogo…");
                // working is set only after all checks pass, so a validation failure leaves the
                // current page open, as the comment at the catch describes.
                working = true;
                Find<Button>("PrepareButton").IsEnabled = Find<Button>("PlayButton").IsEnabled = false;
                Find<StackPanel>("Navigation").IsEnabled = false;
                Find<TextBox>("InstallPath").IsEnabled = Find<TextBox>("IsoPath").IsEnabled = false;
                Find<Button>("BrowseInstall").IsEnabled = Find<Button>("BrowseIso").IsEnabled = false;
                Find<ProgressBar>("WorkProgress").IsIndeterminate = true;
                Status("Verificando e extraindo o pacote interno…");
                // Extraction runs on a worker thread so the window stays responsive.
                string bundle = await Task.Run(() => EmbeddedPayload.Extract(null));
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MCLA_LA_Recompiled", "Setup");
                Directory.CreateDirectory(data);
                // A fresh GUID name keeps the script from clashing with a leftover or concurrent
                // file; it is deleted in the finally block.
                script = Path.Combine(data, "bootstrap-" + Guid.NewGuid().ToString("N") + ".ps1");
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("MclaSetup.bootstrap.ps1"))
                using (FileStream output = File.Create(script)) source.CopyTo(output);
                string arguments = " -InstallDirectory " + Quote(target) + " -InstallerDirectory " + Quote(installerFolder) + " -BundleDirectory " + Quote(bundle);
                string updateArgument;
                if (update) updateArgument = " -Update";
                else updateArgument = " -Iso " + Quote(Path.GetFullPath(iso)) +
                    " -GraphicsSettings " + Quote(Convert.ToBase64String(Encoding.UTF8.GetBytes(Toml(chosen)))) +
                    " -Translate " + (translate ? "1" : "0");
                var start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script) + arguments + updateArgument) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                worker = new Process { StartInfo = start };
                // Both streams feed Log, which marshals each line to the UI thread.
                worker.OutputDataReceived += (sender, e) => Log(e.Data);
                worker.ErrorDataReceived += (sender, e) => Log(e.Data);
                worker.Start();
                worker.BeginOutputReadLine(); worker.BeginErrorReadLine();
                // Waiting on a worker thread keeps the dispatcher free to show the output lines as
                // they arrive.
                await Task.Run(() => worker.WaitForExit());
                // Success needs both a zero exit code and a marker in the "ready" phase at the
                // target.
                if (worker.ExitCode != 0 || !Owned(target)) throw new IOException("A preparação não terminou. Veja as mensagens na aba Registro.");
                string executable = Path.Combine(target, "Midnight Club L.A. Recompiled.exe");
                string running = Assembly.GetExecutingAssembly().Location;
                // The launcher copies itself into the installation under a fixed name unless it is
                // already running from that exact file, which could not be overwritten while in
                // use.
                if (!string.Equals(Path.GetFullPath(running), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase)) {
                    File.Copy(running, executable, true);
                    Log("Instalador e configurador disponíveis no mesmo executável: " + executable);
                }
                installed = target;
                SavePreferences();
                if (Find<CheckBox>("DesktopShortcut").IsChecked == true) {
                    // A shortcut failure is only logged, because the installation itself is
                    // already complete.
                    try { GameShortcut.Create(target, null); Log("Atalho direto criado na Área de Trabalho."); } catch (Exception error) { Log("Jogo pronto; não foi possível criar o atalho: " + error.Message); }
                }
                // Recognizes the target and loads the written settings back into the controls.
                Refresh(true);
                Status(update ? "Atualizado. Seus saves e configurações foram mantidos." : "Tudo pronto. Seu jogo já pode ser iniciado.");
            // A check that fails before the run leaves the tab that holds the field to correct,
            // such as Profile for the player name; a failed run shows its log.
            } catch (Exception error) { Error(error); if (working) Go("Logs"); }
            finally {
                working = false;
                Find<Button>("PrepareButton").IsEnabled = true;
                Find<StackPanel>("Navigation").IsEnabled = true;
                Find<TextBox>("InstallPath").IsEnabled = Find<TextBox>("IsoPath").IsEnabled = true;
                Find<Button>("BrowseInstall").IsEnabled = Find<Button>("BrowseIso").IsEnabled = true;
                Find<ProgressBar>("WorkProgress").IsIndeterminate = false;
                // The bar shows 100 only when an installation is recognized after the run.
                Find<ProgressBar>("WorkProgress").Value = installed == null ? 0 : 100;
                Find<Button>("PlayButton").IsEnabled = installed != null;
                if (worker != null) { worker.Dispose(); worker = null; }
                if (script != null && File.Exists(script)) File.Delete(script);
                try {
                    string folder = Path.GetDirectoryName(preferences);
                    Directory.CreateDirectory(folder);
                    // The full log text is saved on every run, successful or not; a failure to
                    // write it is ignored.
                    File.WriteAllText(Path.Combine(folder, "last-install.log"), Find<TextBox>("LogText").Text);
                } catch { }
            }
        }
    }
}
