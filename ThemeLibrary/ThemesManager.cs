/*
 * Singleton that swaps the application's theme ResourceDictionary and follows Windows theme and
 * accent settings. A theme is read from the first .xaml file in a folder, parsed with XamlReader
 * and frozen. It is then inserted into Application.Current.Resources.MergedDictionaries at the
 * position of the dictionary it replaces, and ThemeChanged is raised. A FileChangeMonitor reloads
 * the same theme when its file is saved. System preference changes are debounced with an immediate
 * leading call plus a trailing DispatcherTimer call. ThemeChangedWeakEventManager lets listeners
 * subscribe to ThemeChanged without the singleton keeping them alive.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using ThemeLibrary.Markup;
using Wpf.Ui.Extensions;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Microsoft.Win32;

namespace ThemeLibrary
{
    /// <summary>
    /// Provides theme management.
    /// 
    /// User's system theme can be Taken into account, and user's own theme files can be loaded from some designated theme folder.
    /// </summary>
    public sealed class ThemesManager : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first reads of Instance build only one
        /// manager.
        /// </summary>
        private static readonly Lazy<ThemesManager> _instance = new(() => new ThemesManager());
        /// <summary>
        /// A DispatcherTimer binds to the dispatcher of the thread that constructs it. Touching
        /// Instance first from the UI thread therefore makes Tick run there.
        /// </summary>
        private readonly DispatcherTimer _trailingTimer;
        /// <summary>
        /// Time of the last leading call. MinValue makes the first system event qualify.
        /// </summary>
        private DateTime _lastLeadingFire = DateTime.MinValue;
        private readonly TimeSpan _trailingDelay = TimeSpan.FromMilliseconds(1000);

        private string themeDir = null;
        /// <summary>
        /// Created on the first monitored load and retargeted later with SetFile, so this field
        /// holds a single monitor.
        /// </summary>
        FileChangeMonitor monitor = null;
        /// <summary>
        /// Empty until a theme loads. Path.Combine with an empty name yields the theme directory
        /// itself.
        /// </summary>
        private string _currentThemeName = ""; // Loaded theme name
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetColorizationColor")]
        public static extern void DwmGetColorizationColor(out uint pcrColorization, out bool pfOpaqueBlend);

        /// <summary>
        /// Folder names used when following the system theme. Each is passed to ApplyThemeFromDisk
        /// just like a manually chosen theme name.
        /// </summary>
        public string DarkThemeName = "Dark";
        public string LightThemeName = "Light";

        public static ThemesManager Instance => _instance.Value;
        /// <summary>
        /// When set and returning non-null, its result replaces the combination of directory and
        /// name as the theme folder path. A null result falls back to that combination.
        /// </summary>
        public Func<string, string> ThemeDirectoryResolver { get; set; }

        private ThemesManager()
        {
            // The static SystemEvents subscription keeps the singleton reachable until Unload or
            // Dispose removes it.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnSystemPreferenceChanged;
            _trailingTimer = new DispatcherTimer
            {
                Interval = _trailingDelay
            };
            _trailingTimer.Tick += (s, e) => HandleTrailing();
        }

        public void Unload()
        {
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
        }

        private void OnSystemPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            if (UseSystemAccent || UseSystemTheme)
            {
                if (e.Category == UserPreferenceCategory.General || e.Category == UserPreferenceCategory.VisualStyle)
                {
                    var now = DateTime.UtcNow;
                    // Leading-plus-trailing debounce. For two events 5 ms apart, changes are
                    // applied immediately on the first, skipped on the second, and applied again
                    // by HandleTrailing 1 s after the last.
                    if (now - _lastLeadingFire > _trailingDelay)
                    {
                        // Leading callback, first time only (usually two callbacks within ms separared)
                        _lastLeadingFire = now;
                        HandleChangeNow();
                    }

                    // reset trailing timer so HandleChange is called only after things settle down
                    _trailingTimer.Stop();
                    // Restarting the timer pushes the trailing call back on every qualifying
                    // event.
                    _trailingTimer.Start();
                }
            }
        }
        private void HandleChangeNow()
        {
            // Make sure we execute on the UI thread
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Invoke blocks this thread until the UI thread has run the re-entered call.
                Application.Current.Dispatcher.Invoke(HandleChangeNow);
                return;
            }

            ApplySystemChanges();
        }

        private void ApplySystemChanges()
        {
            // Apply now
            if (UseSystemAccent)
            {
                SetSystemAccentColor();
            }
            if (UseSystemTheme)
            {
                // With the system theme on, the light or dark folder is loaded. Otherwise the
                // current theme is reloaded from disk.
                ApplySystemTheme();
            }
            else
            {
                // Restore current theme file
                ReloadCurrentTheme();
            }
        }

        private void HandleTrailing()
        {
            // Stopping here makes the repeating timer fire once per burst.
            _trailingTimer.Stop();
            ApplySystemChanges();
       }

        public event EventHandler ThemeChanged;

        private void RaiseThemeChanged()
        {
            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetThemeManually(string theme)
        {
            UseSystemTheme = false;
            // Turning the system theme off first means later preference events reload this theme
            // instead of switching to the system one.
            ApplyThemeFromDisk(ThemeDir, theme, true);
        }

        private void ApplyThemeFromRes(string theme)
        {
            var uri = new Uri($"Themes/{theme}.xaml", UriKind.Relative);

            // Darkness is taken from the name here, with a case-sensitive match. The disk path
            // measures the background color instead.
            IsCurrentThemeDark = theme.Contains("Dark");

            int oldIndex = 0;
            if (CurrentTheme != null)
            {
                oldIndex = Application.Current.Resources.MergedDictionaries.IndexOf(CurrentTheme);
                Application.Current.Resources.MergedDictionaries.Remove(CurrentTheme);
            }
            else
            {
                // With no current theme, the dictionary at index 1 is replaced. Fewer than two
                // merged dictionaries makes RemoveAt throw.
                Application.Current.Resources.MergedDictionaries.RemoveAt(1);
                oldIndex = 1;
            }

            CurrentTheme = new ResourceDictionary
            {
                Source = uri
            };
            _currentThemeName = theme;
            // Reinserting at the old index keeps the theme's precedence, because later merged
            // dictionaries win key lookups over earlier ones.
            Application.Current.Resources.MergedDictionaries.Insert(oldIndex, CurrentTheme);
            RaiseThemeChanged();
        }

        #region xml theme file
        ResourceDictionary _currentTheme;
        public string ThemeDir
        {
            get
            {
                if (themeDir == null)
                {
                    var dllDir = AppDomain.CurrentDomain.BaseDirectory;
                    // Computed lazily. Assigning null restores this default on the next read.
                    themeDir =  Path.Combine(dllDir, "Themes"); // Default: '.\\Themes
                }
                return themeDir; 
            }
            set
            {
                themeDir = value;
            }
        }

        public ResourceDictionary CurrentTheme
        {
            get
            {
                return _currentTheme;
            }
            private set
            {
                if (_currentTheme != value)
                {
                    _currentTheme = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _isCurrentThemeDark;
        public bool IsCurrentThemeDark
        {
            get
            {
                return _isCurrentThemeDark;
            }
            private set
            {
                if (_isCurrentThemeDark != value)
                {
                    _isCurrentThemeDark = value;
                    OnPropertyChanged();
                }
            }
        }

        internal void ApplyThemeFromDisk(string themeName)
        {
            ApplyThemeFromDisk(ThemeDir, themeName, true);
        }

        internal void ApplyThemeFromDisk(string themesDir, string themeName, bool startMonitoring = true)
        {
            var themePath = ThemeDirectoryResolver?.Invoke(themeName) ?? Path.Combine(themesDir, themeName);

            // A missing folder, or one with no .xaml files, returns silently and leaves the
            // current theme active.
            if (!Directory.Exists(themePath))
            {
                return;
            }

            var xamlFiles = Directory.GetFiles(themePath, "*.xaml");
            if (xamlFiles.Length == 0)
                return;
            // Only the first file that GetFiles returns is used.
            string themeFilePath = xamlFiles[0];

            ResourceDictionary newDict;
            try
            {
                string rawXml = LoadThemeAsRawXml(themeFilePath);
                // A plain text search for this key serves as the compatibility check. Files
                // without it are rejected before parsing.
                if (rawXml.IndexOf("IconButton.Background.Disabled") == -1)
                {
                    throw new Exception("This theme file is missing some of the new brushes. V3 themes are not compatible with V4. If you are a theme designer, load your V3 theme next to new LightMica in something like WinMerge and ensure all keys are migrated/added.");
                }
                newDict = ParseThemeXaml(rawXml);
            }
            catch (Exception ex)
            {
                // Show only the first line of the error
                var firstLineLength = ex.ToString().IndexOf(Environment.NewLine);
                if (firstLineLength == -1)
                {
                    firstLineLength = ex.ToString().Length;
                }
                // Shows ex.ToString() only up to its first newline, which drops the stack trace.
                // Read, key-check and parse failures all end here, and the old theme stays in
                // place.
                MessageBox.Show(ex.ToString().Substring(0, firstLineLength));

                return;
            }
            // Freezing before insertion makes the theme's freezable resources read-only and usable
            // from any thread.
            FreezeFreezables(newDict);
            // Replace the current theme
            int oldIndex = 0;
            if (CurrentTheme != null)
            {
                oldIndex = Application.Current.Resources.MergedDictionaries.IndexOf(CurrentTheme);
                Application.Current.Resources.MergedDictionaries.Remove(CurrentTheme);
            }
            else
            {
                // On the first load nothing is removed; the new dictionary is inserted at index 1,
                // ahead of whatever was there.
                oldIndex = 1;
            }

            CurrentTheme = newDict;
            _currentThemeName = themeName;
            Application.Current.Resources.MergedDictionaries.Insert(oldIndex, CurrentTheme);

            // A missing key or a non-Color value falls back to Transparent. Its zero channels give
            // luminance 0, so the theme counts as dark.
            IsCurrentThemeDark = IsDark(CurrentTheme["Base.Background.Color"] as Color? ?? Colors.Transparent);

            RaiseThemeChanged();

            // Reloads pass false, so a file-triggered reload neither recreates nor retargets the
            // watcher.
            if (startMonitoring)
            {
                if (monitor == null)
                {
                    monitor = new FileChangeMonitor(themeFilePath)
                    {
                        DebounceDelay = 300 // wait 300 ms after last file save before applying
                    };

                    monitor.FileChanged += (s) =>
                    {
                        // The reported path is ignored; the theme is reloaded by name, which
                        // resolves the same folder again.
                        ReloadCurrentTheme();
                    };
                }
                else
                {
                    monitor.SetFile(themeFilePath);
                }
            }

        }

        /// <summary>
        /// Read theme from file path
        /// </summary>
        /// <param name="themeFilePath"></param>
        /// <returns></returns>
        public static string LoadThemeAsRawXml(string themeFilePath)
        {
            return File.ReadAllText(themeFilePath);
        }

        /// <summary>
        /// Read from raw xaml
        /// </summary>
        /// <param name="rawXml"></param>
        /// <returns></returns>
        public static ResourceDictionary ParseThemeXaml(string rawXml)
        {
            using (var stringReader = new StringReader(rawXml))
            using (var xmlReader = XmlReader.Create(stringReader))
            {
                return (ResourceDictionary)XamlReader.Load(xmlReader);
            }
        }

        /// <summary>
        /// Reloads the current theme from disk
        /// </summary>
        public void ReloadCurrentTheme()
        {
            // Uses ThemeDir rather than any directory a caller passed earlier, and does not start
            // monitoring.
            ApplyThemeFromDisk(ThemeDir, _currentThemeName, false);
        }
        #endregion

        #region SystemTheme
        public bool UseSystemAccent
        {
            get => useSystemAccent;
            set
            {
                // Equal values return early, so setting true again does not re-read the system
                // accent.
                if (useSystemAccent == value)
                    return;

                useSystemAccent = value;
                // Turning the flag off leaves the current accent in place.
                if (useSystemAccent)
                {
                    SetSystemAccentColor();
                }
            }
        }

        public bool UseSystemTheme
        {
            get => useSystemTheme;
            set
            {
                if (useSystemTheme == value)
                    return;

                useSystemTheme = value;
                // Turning the flag off keeps the loaded theme; only a change to true loads the
                // system theme.
                if (useSystemTheme)
                {
                    ApplySystemTheme();
                }
            }
        }

        private bool useSystemAccent;
        private bool useSystemTheme;

        private void ApplySystemTheme()
        {
            var isDark = IsSystemDarkMode();
            // Goes through the single-argument overload, so the system theme file is monitored
            // too.
            ApplyThemeFromDisk(isDark ? DarkThemeName : LightThemeName);
        }

        private bool IsSystemDarkMode()
        {
            var theme = GetWindowsTheme();
            return theme == WindowsTheme.Dark;
        }

        private enum WindowsTheme
        {
            Light,
            Dark
        }

        public static Color GetSystemAccentColor()
        {
            DwmGetColorizationColor(out uint color, out var opaque);

            // ARGB: AARRGGBB
            byte a = 0xFF; // force opaque
            // DWM packs the color as 0xAARRGGBB, and the shifts pick out each channel. For
            // example, 0x80FF8040 gives R 0xFF, G 0x80 and B 0x40, with alpha replaced by 0xFF.
            byte r = (byte)((color >> 16) & 0xFF);
            byte g = (byte)((color >> 8) & 0xFF);
            byte b = (byte)(color & 0xFF);

            return Color.FromArgb(a, r, g, b);
        }

        private void SetSystemAccentColor()
        {
            var accent = GetSystemAccentColor();
            SetAccentColor(accent);
        }

        public void SetAccentColor(string color)
        {
            // Null or empty falls back to the system accent without turning UseSystemAccent on.
            if (string.IsNullOrEmpty(color))
            {
                SetSystemAccentColor();
                return;
            }
            // The flag is cleared before parsing. If ColorConverter rejects the string with an
            // exception, system accent stays off.
            UseSystemAccent = false;
            var accent = (Color)ColorConverter.ConvertFromString(color);
            SetAccentColor(accent);
        }

        Color? _accentColor;

        public void SetAccentColor(Color c)
        {
            if (_accentColor != c)
            {
                // The first accent ever set only updates resources. Later changes also reload the
                // theme from disk.
                var canReload = _accentColor != null;
                ColorHelper.UpdateColor("Accent.Color", c);//update existing brushes resource values
                ColorHelper.UpdateBrush("AccentBrush", c);

                _accentColor = c; // before ReloadCurrentTheme to prevent recursion
                if (canReload)
                {
                    ReloadCurrentTheme();
                }
            }
        }
        #endregion

        private static WindowsTheme GetWindowsTheme()
        {
            try
            {
                using var registryKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
                if (registryKey == null)
                {
                    return WindowsTheme.Light;
                }
                // The value is unboxed as an int, and a missing value defaults to 1 (light); 0
                // means apps use dark. A value of another type throws and lands in the catch.
                return (int)registryKey.GetValue("AppsUseLightTheme", 1) == 0 ? WindowsTheme.Dark : WindowsTheme.Light;
            }
            catch (Exception)
            {
                // Ignore
            }


            // Any exception while reading the registry yields Dark, while a missing key yields
            // Light.
            return WindowsTheme.Dark;
        }

        public static bool IsDark(Color color)
        {
            // Calculate relative luminance
            double luminance = 0.2126 * color.R / 255.0 +
                               0.7152 * color.G / 255.0 +
                               0.0722 * color.B / 255.0;

            // Uses gamma-encoded channels, unlike the WCAG code. Gray 128 gives about 0.502 and
            // counts as light, while 127 gives about 0.498 and counts as dark.
            return luminance < 0.5;
        }

        public static bool IsDark(Brush brush)
        {
            if (brush is SolidColorBrush sb)
            {
                return IsDark(sb.Color);
            }
            // Gradient and other brushes have no single color, so they throw.
            throw new NotSupportedException("Only SolidColorBrush is supported.");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
            _trailingTimer.Stop();
        }

        public static void FreezeFreezables(ResourceDictionary dictionary)
        {
            // Freezes each Freezable value at this level, then recurses into the merged
            // dictionaries. Values that are already frozen or cannot be frozen are skipped.
            foreach (DictionaryEntry entry in dictionary)
            {
                if (entry.Value is Freezable freezable)
                {
                    if (freezable.CanFreeze && !freezable.IsFrozen)
                    {
                        freezable.Freeze();
                    }
                }
            }

            foreach (var mergedDict in dictionary.MergedDictionaries)
            {
                FreezeFreezables(mergedDict);
            }
        }

        public static void FlattenTheme()
        {
            // These relative paths resolve against the process's current directory.
            string input = "Themes\\Light\\LightTheme.xaml";
            string output = "..\\..\\..\\..\\ThemeLibrary\\Themes\\FlattenedTheme.xaml";

            ThemeFlattener.FlattenTheme(input, output);
        }

        public static void FlattenOCTheme()
        {
            try
            {
                string input = "..\\..\\..\\..\\..\\BravoLia\\Melratra\\Themes\\LightMica\\LightMica.xaml";
                string output = "..\\..\\..\\..\\..\\BravoLia\\Melratra\\Themes\\FlattenedTheme.xaml";

                // Exceptions from flattening are swallowed.
                ThemeFlattener.FlattenTheme(input, output);
            }
            catch (Exception)
            {
            }
        }
    }

    public class ThemeChangedWeakEventManager : WeakEventManager
    {
        /// <summary>
        /// Creates and registers the manager on first use; WeakEventManager keeps one instance per
        /// manager type.
        /// </summary>
        private static ThemeChangedWeakEventManager CurrentManager
        {
            get
            {
                if (GetCurrentManager(typeof(ThemeChangedWeakEventManager)) is not ThemeChangedWeakEventManager manager)
                {
                    manager = new ThemeChangedWeakEventManager();
                    SetCurrentManager(typeof(ThemeChangedWeakEventManager), manager);
                }

                return manager;
            }
        }

        public static void AddListener(ThemesManager source, EventHandler listener)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (listener == null)
                throw new ArgumentNullException(nameof(listener));
            // The handler is held weakly, so subscribers can be collected without unsubscribing.
            CurrentManager.ProtectedAddHandler(source, listener);
        }

        public static void RemoveListener(ThemesManager source, EventHandler listener)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (listener == null)
                throw new ArgumentNullException(nameof(listener));
            CurrentManager.ProtectedRemoveHandler(source, listener);
        }

        /// <summary>
        /// WeakEventManager calls this when the first listener for a source is added, so
        /// ThemeChanged is hooked once per source.
        /// </summary>
        protected override void StartListening(object source)
        {
            if (source is ThemesManager manager)
            {
                manager.ThemeChanged += OnThemeChanged;
            }
        }

        protected override void StopListening(object source)
        {
            if (source is ThemesManager manager)
            {
                manager.ThemeChanged -= OnThemeChanged;
            }
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // DeliverEvent forwards the event to each still-alive listener registered for the
            // sender.
            DeliverEvent(sender, e);
        }
    }
}
