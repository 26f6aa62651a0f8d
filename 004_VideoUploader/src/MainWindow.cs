/*
 * Main window of a folder-to-site video uploader: the user picks a site from the config, adds
 * folders, enters a login and password, and starts or stops uploads run by a TaskWorker. Start
 * saves per-site settings, hands the folder list to the worker and enables a 300 ms dispatcher
 * timer that polls each folder's status and file count into the folder tiles and the overall
 * progress bar. When the worker reports completion, a second 100 ms timer runs the finish step on
 * the dispatcher: it shows a summary, toggles the start button back, and does one last status
 * poll. Settings and credentials are read and written through ConfigLib under keys built from the
 * selected site index, and messages go to an embedded console control.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace VideoUploader
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Shared duration for every slide animation in the window; it is also the delay before the
        /// start button hides, so the setup panel finishes sliding out first.
        /// </summary>
        public static TimeSpan AnimationTime = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Owns the upload work; the window only prepares, starts and stops it and reads per-folder
        /// status back by folder path.
        /// </summary>
        private readonly TaskWorker _taskWorker = new TaskWorker();

        /// <summary>
        /// Polls upload state while uploading; enabled by StartUploading and disabled by
        /// StopUploading.
        /// </summary>
        private readonly DispatcherTimer _folderStateUpdateTimer;
        /// <summary>
        /// Defers the finish step out of the worker's completion callback into a dispatcher tick.
        /// </summary>
        private readonly DispatcherTimer _finishTimer;

        // Для хранения количества запрошенных файлов
        private int _filesToUpload;
        private static readonly TimeSpan UpdateFolderTimeout = TimeSpan.FromMilliseconds(300);

        // Для хранения цвета бэкграунда TextBox'ов 
        private Brush _defaultTextBoxBrush;

        /// <summary>
        /// Both timers are created disabled on the constructing thread's dispatcher, so their ticks
        /// run there, and the worker callbacks are wired before any upload can start.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _taskWorker.OnFinishProcessing = OnFinishProcessing;
            _taskWorker.ExLog = Log;
            ConsoleInstance.ClickHandler += ConsoleControl_OnClickHandler;
            _folderStateUpdateTimer = new DispatcherTimer(UpdateFolderTimeout, DispatcherPriority.Normal, UpdateFolderTimerElapsed, Dispatcher.CurrentDispatcher)
            {
                IsEnabled = false
            };

            _finishTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal, UpdateFinishTimerElapsed, Dispatcher.CurrentDispatcher)
            {
                IsEnabled = false
            };
        }

        /// <summary>
        /// Reads the linker timestamp from the assembly file's PE header: the int at offset 60
        /// gives the PE header position and the timestamp lies 8 bytes past it, as seconds since
        /// 1970.
        /// </summary>
        public static DateTime GetLinkerTimestampUtc(Assembly assembly)
        {
            var filePath = assembly.Location;
            const int peHeaderOffset = 60;
            const int linkerTimestampOffset = 8;
            var buffer = new byte[2048];

            Stream stream = null;
            try
            {
                // FileShare.ReadWrite lets the file be opened while it is already in use by the
                // running process.
                stream = new FileStream(filePath, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                stream.Read(buffer, 0, 2048);
            }
            finally
            {
                stream?.Close();
            }

            // Only the first 2048 bytes were read, so both offsets must fall inside that buffer.
            var headerOffset = BitConverter.ToInt32(buffer, peHeaderOffset);
            var secondsSince1970 = BitConverter.ToInt32(buffer, headerOffset + linkerTimestampOffset);
            return FolderInfo.UnixTimeToDateTime(secondsSince1970);
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The start button stays disabled until both the login and password boxes are
            // non-empty, which their TextChanged handlers enforce.
            UploadProgress.Set(string.Empty, "Начать загрузку", -1);
            StartUploadButton.IsEnabled = false;
            LoadSites();

            var thisAssembly = Assembly.GetEntryAssembly();
            var version = thisAssembly.GetName().Version;
            var linkTimeStamp = GetLinkerTimestampUtc(thisAssembly);

            // Only the date part of the build timestamp is logged.
            Log($"Видео загрузчик запущен, версия {version} собрана {linkTimeStamp.Date}");
            Title += $" - {version}";
        }

        /// <summary>
        /// The worker is stopped before the window closes, and the config and logger wrappers are
        /// disposed only after the base closing logic has run.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            _taskWorker.Stop();
            base.OnClosing(e);

            ConfigLib.ConfigCorewrap.Dispose();
            LoggerLib.LoggerCorewrap.Dispose();
        }

        /// <summary>
        /// Site URLs are stored under 1-based keys: with SitesCount 3 the loop reads Site01, Site02
        /// and Site03. Each item shows "Сайт " plus the URL and keeps the raw URL in Tag for
        /// GetExamType and StartUploading.
        /// </summary>
        private void LoadSites()
        {
            var count = ConfigLib.ConfigCorewrap._CfgGetInt("SitesCount", null);
            for (var i = 0; i < count; i++)
            {
                var key = $"Site{i + 1:D2}";
                var urlString = ConfigLib.ConfigCorewrap._CfgGet(key, null);
                ComboSiteSelector.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Сайт " + urlString, Tag = urlString });
            }

            // Setting the index raises SelectionChanged, which loads that site's stored login,
            // password and checkbox.
            ComboSiteSelector.SelectedIndex = ConfigLib.ConfigCorewrap._CfgGetInt("SelectedSiteIndex", 0);
        }

        /// <summary>
        /// Обработчик нажатия кнопки "Добавить"
        /// </summary>
        private void AddFoldersButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the last chosen folder, and the path is saved only when the user
            // confirms with OK.
            var dlg = new FolderBrowserDialog
            {
                SelectedPath = ConfigLib.ConfigCorewrap._CfgGet("LastFolderSelected", "")
            };

            var result = dlg.ShowDialog();

            if (result != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            ConfigLib.ConfigCorewrap._CfgSet("LastFolderSelected", dlg.SelectedPath);

            // One pick can yield several folders; each is added unless a tile with an equal Info
            // already exists.
            var folders = UploadTaskBuilder.EnumerateDirectories(dlg.SelectedPath);

            // Добавляем новые папки в галлерею
            foreach (var folder in folders)
            {
                // Если такая папка уже есть - то пропускаем
                var any = FoldersPanel.Children.OfType<Controls.FolderControl>().Any(control => control.Info.Equals(folder));
                // Skipping equal folders keeps the same folder from being uploaded twice in one
                // run.
                if (any)
                {
                    continue;
                }

                // В противном случае добавляем новую
                Log("Добавлена папка '" + folder.FullPath + "'");
                var info = new Controls.FolderControl
                {
                    Info = folder,
                    Width = 200,
                    Height = 200,
                    Margin = new Thickness(5)
                };

                info.RemoveClicked += FolderControlOnRemoveClicked;
                FoldersPanel.Children.Add(info);

                // Если кнопка старта была заблокирована
                if (!StartUploadButton.IsHitTestVisible)
                {
                    // То снимаем её и показываем элементы для настройки
                    TextNoFolders.Visibility = Visibility.Collapsed;
                    StartUploadButton.IsHitTestVisible = true;

                    // И выезжаем кнопкой старт
                    StartButtonTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = StartButtonTransform.Y,
                        To = 0,
                        Duration = AnimationTime
                    });

                    ShowSetupPanel(AnimationTime);
                }
            }
        }

        /// <summary>
        /// Обработчик нажатия кнопки удаления в папке
        /// </summary>
        private void FolderControlOnRemoveClicked(Controls.FolderControl sender)
        {
            // Removal needs explicit confirmation; with YesNo buttons, only Yes gets past the
            // check.
            var dlgResult = MessageBox.Show(this, "Вы действительно хотите удалить папку '" + sender.Info.FullPath + "'?", "Требуется подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (dlgResult == MessageBoxResult.No)
            {
                return;
            }

            Log("Удалена папка '" + sender.Info.FullPath + "'");
            FoldersPanel.Children.Remove(sender);

            // Если это была последняя папка
            if (FoldersPanel.Children.Count == 0)
            {
                // То прячем настройки
                HideSetupPanel();

                // И отключаем кнопку
                StartUploadButton.IsHitTestVisible = false;
                // И следом прячем её
                StartButtonTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = StartButtonTransform.Y,
                    To = 85,
                    Duration = AnimationTime,
                    BeginTime = AnimationTime
                });
            }
        }

        /// <summary>
        /// Only starts the finish timer; all UI work happens in UpdateFinishTimerElapsed on the
        /// dispatcher.
        /// </summary>
        private void OnFinishProcessing()
        {
            _finishTimer.Start();
        }

        private void UpdateFinishTimerElapsed(object sender, EventArgs eventArgs)
        {
            // Stopped first: the message box below keeps the dispatcher running, and the timer with it.
            _finishTimer.Stop();
            var finishText = "Загрузка завершена!";
            Log("Загрузка завершена");
            Log("---");
            // Fail states come from the poll that sets FolderState on each tile.
            var anyError = FoldersPanel.Children.OfType<Controls.FolderControl>().Any(folder => folder.FolderState == Controls.FolderControl.FolderStates.Fail);
            if (anyError)
            {
                finishText += "\nВо время загрузки возникли ошибки.";
            }

            MessageBox.Show(this, finishText, "Внимание", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            // With Tag still "stop", this call takes the stop branch, unlocks the UI and stops the
            // worker and the poll timer.
            StartUploadButton_OnClick(StartUploadButton, null);
            ShowSetupPanel();

            // Финишируем таймер для обновления состояния папок
            UpdateFolderTimerElapsed(null, null);
        }

        /// <summary>
        /// Обработчик нажатия кнопки старт
        /// </summary>
        private void StartUploadButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Если используется для старта
            if (StartUploadButton.Tag.ToString() == "start")
            {
                // The tag doubles as the mode: "start" means idle, "stop" means an upload is
                // running.
                var cbItem = (System.Windows.Controls.ComboBoxItem)ComboSiteSelector.SelectedItem;
                // Блокируем кнопку старта и показываем стоп
                var siteName = "с" + cbItem.Content.ToString().Substring(1);
                StartUploadButton.Tag = "stop";
                // The current progress value is kept, so the bar does not jump back when a run
                // starts.
                UploadProgress.Set("Идет загрузка на " + siteName, "Нажмите чтобы остановить загрузку", (int)UploadProgress.ProgressInfo.Value);

                // Блокируем кнопку добавления папки
                AddFoldersButton.IsEnabled = false;
                // Disabling the panel blocks tile removal while the worker holds the folder list.
                FoldersPanel.IsEnabled = false;

                // Прячем панель с настройками 
                HideSetupPanel();

                StartUploading();
            }
            // Если на остановку
            else
            {
                // То разблокируем старт
                StartUploadButton.Tag = "start";
                // Resets the progress display to the same idle state set on load.
                UploadProgress.Set(string.Empty, "Начать загрузку", -1);

                // И кнопку добавления папки
                AddFoldersButton.IsEnabled = true;
                FoldersPanel.IsEnabled = true;

                // Останавливаем загрузку
                StopUploading();
            }
        }

        /// <summary>
        /// Per-site keys use the 0-based combo index: the third site saves LoginForSite02 while its
        /// URL came from Site03. Empty login or password fields are not written, so an earlier
        /// stored value survives.
        /// </summary>
        private void SaveSettings()
        {
            var selectedIndex = ComboSiteSelector.SelectedIndex;
            // Обратите внимание на паттерн установки значений в конфиг
            if (!string.IsNullOrEmpty(TextBoxLogin.Text))
            {
                ConfigLib.ConfigCorewrap._CfgSet(string.Format("LoginForSite{0:D2}", selectedIndex), TextBoxLogin.Text);
            }

            if (!string.IsNullOrEmpty(TextBoxPassword.Text))
            {
                ConfigLib.ConfigCorewrap._CfgSet(string.Format("PasswordForSite{0:D2}", selectedIndex), TextBoxPassword.Text);
            }

            // The checkbox state is always written, as "yes" or "no"; a null IsChecked counts as
            // "no".
            ConfigLib.ConfigCorewrap._CfgSet(
                string.Format("RemoveCheckedForSite{0:D2}", selectedIndex),
                CheckRemoveFiles.IsChecked != null && CheckRemoveFiles.IsChecked.Value ? "yes" : "no");
        }

        /// <summary>
        /// Disabling the timer freezes tile states and progress at the last poll.
        /// </summary>
        private void StopUploading()
        {
            _taskWorker.Stop();
            _folderStateUpdateTimer.IsEnabled = false;
        }

        /// <summary>
        /// Получение типа экзамена по названию сайта
        /// </summary>
        /// <returns></returns>
        private UploadTaskBuilder.ExamType GetExamType()
        {
            var siteName = ((System.Windows.Controls.ComboBoxItem)ComboSiteSelector.SelectedItem).Tag.ToString();

            // Case-insensitive: a URL tag containing "oge" or "gia" anywhere selects Gia9, and
            // every other site falls back to Gia11.
            if (siteName.ToLower().Contains("oge") || siteName.ToLower().Contains("gia"))
            {
                return UploadTaskBuilder.ExamType.Gia9;
            }

            return UploadTaskBuilder.ExamType.Gia11;
        }

        /// <summary>
        /// The order matters: settings are saved, the tasks are prepared, RemoveFiles is set, the
        /// file total is read from the prepared tasks and only then does the worker start and the
        /// polling begin.
        /// </summary>
        private void StartUploading()
        {
            SaveSettings();

            // Tag holds the raw URL from the config, not the "Сайт" display text.
            var siteName = ((System.Windows.Controls.ComboBoxItem)ComboSiteSelector.SelectedItem).Tag.ToString();

            // Создаём задачу для TaskWorker'a
            var folders = FoldersPanel.Children
                .OfType<Controls.FolderControl>()
                .Select(folderControl => folderControl.Info)
                .ToArray();

            _taskWorker.PrepareUploadTasks(folders, siteName, TextBoxLogin.Text, TextBoxPassword.Text, GetExamType());
            _taskWorker.RemoveFiles = CheckRemoveFiles.IsChecked == true;

            // Запрашиваем количество уложенных в задачу файлов
            _filesToUpload = _taskWorker.GetTaskFiles();

            Log($"Запущена загрузка. Папок для загрузки: {folders.Length}, файлов для загрузки: {_filesToUpload}");

            // Запускаем её
            _taskWorker.Start();

            // И обновление состояния папок
            _folderStateUpdateTimer.IsEnabled = true;
        }

        /// <summary>
        /// Синхронизация состояния папок с состоянием таска
        /// </summary>
        private void UpdateFolderTimerElapsed(object sender, EventArgs eventArgs)
        {
            // Запрашиваем состояние задачи
            int totalFilesUploaded = 0;

            foreach (var control in FoldersPanel.Children.OfType<Controls.FolderControl>())
            {
                var folderName = control.Info.FullPath;
                // Status is looked up by full path, the same key the tasks were prepared from.
                var filesUploaded = _taskWorker.GetTaskFilesUploaded(folderName);
                string error;
                var actionState = _taskWorker.GetTaskStatus(folderName, out error);
                switch (actionState)
                {
                    case ActionTypes.None:
                    case ActionTypes.Idle:
                        control.FolderState = Controls.FolderControl.FolderStates.Idle;
                        control.ToolTip = null;
                        control.InfoButton.Visibility = Visibility.Collapsed;
                        break;
                    case ActionTypes.Init:
                    case ActionTypes.Upload:
                    case ActionTypes.Checking:
                    case ActionTypes.Completing:
                        control.FolderState = Controls.FolderControl.FolderStates.Upload;
                        totalFilesUploaded += filesUploaded;
                        control.ToolTip = null;
                        control.InfoButton.Visibility = Visibility.Collapsed;
                        break;

                    // A failed folder counts as fully processed, so the bar can still reach 100
                    // when some folders fail.
                    case ActionTypes.Error:
                        totalFilesUploaded += control.Info.DirectoryFiles.Length;
                        control.FolderState = Controls.FolderControl.FolderStates.Fail;
                        // The error text is kept on the tile and revealed through its info button
                        // instead of the tooltip.
                        control.TextError.Text = error;
                        control.InfoButton.Visibility = Visibility.Visible;
                        break;

                    case ActionTypes.Done:
                        control.FolderState = Controls.FolderControl.FolderStates.Done;
                        totalFilesUploaded += control.Info.DirectoryFiles.Length;
                        control.ToolTip = null;
                        control.InfoButton.Visibility = Visibility.Collapsed;
                        break;
                }
            }

            // Если количество файлов задачи больше нуля - то обновляем прогресс
            if (_filesToUpload <= 0)
            {
                return;
            }

            UploadProgress.ProgressInfo.Value = totalFilesUploaded * 100.0 / _filesToUpload;
        }

        /// <summary>
        /// The optional delay lets the panel follow another animation; without it the slide starts
        /// at once.
        /// </summary>
        private void ShowSetupPanel(TimeSpan? beginTime = null)
        {
            SetupPanelTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation
            {
                From = SetupPanelTransform.Y,
                To = 0,
                Duration = new Duration(AnimationTime),
                BeginTime = beginTime ?? TimeSpan.FromSeconds(0)
            });
        }

        private void HideSetupPanel()
        {
            // Y 70 slides the panel out of view; ShowSetupPanel brings it back to 0.
            SetupPanelTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation
            {
                From = SetupPanelTransform.Y,
                To = 70,
                Duration = AnimationTime
            });
        }

        /// <summary>
        /// Stored values fall back to the current box contents, so a site with nothing saved keeps
        /// the previous site's login and password on screen.
        /// </summary>
        private void ComboSiteSelector_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Требуется обновить данные пользовател и остальное
            var selectedIndex = ComboSiteSelector.SelectedIndex;
            // The index is saved at once, so the next start reopens on this site.
            ConfigLib.ConfigCorewrap._CfgSet("SelectedSiteIndex", selectedIndex);

            var login = ConfigLib.ConfigCorewrap._CfgGet(string.Format("LoginForSite{0:D2}", selectedIndex), TextBoxLogin.Text);
            TextBoxLogin.Text = login;

            var password = ConfigLib.ConfigCorewrap._CfgGet(string.Format("PasswordForSite{0:D2}", selectedIndex), TextBoxPassword.Text);
            TextBoxPassword.Text = password;

            var removeChecked = ConfigLib.ConfigCorewrap._CfgGet(
                string.Format("RemoveCheckedForSite{0:D2}", selectedIndex),
                CheckRemoveFiles.IsChecked != null && CheckRemoveFiles.IsChecked.Value ? "yes" : "no");
            // Any stored value other than "yes" leaves the box unchecked.
            CheckRemoveFiles.IsChecked = removeChecked == "yes";
        }

        /// <summary>
        /// Toggles the console: anything under 30 px expands to half the window height, otherwise
        /// it collapses to 20 px, which stays under the threshold so the next click expands it
        /// again.
        /// </summary>
        private void ConsoleControl_OnClickHandler()
        {
            if (ConsoleInstance.ActualHeight < 30)
            {
                ConsoleInstance.BeginAnimation(HeightProperty, new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = ConsoleInstance.ActualHeight,
                    To = ActualHeight / 2,
                    Duration = AnimationTime
                });

                return;
            }

            ConsoleInstance.BeginAnimation(HeightProperty, new System.Windows.Media.Animation.DoubleAnimation
            {
                From = ConsoleInstance.ActualHeight,
                To = 20,
                Duration = AnimationTime
            });
        }

        public void Log(string message)
        {
            ConsoleInstance.Log(message);
        }

        /// <summary>
        /// An empty field is tinted (RGB 160, 128, 0) and a filled one gets the remembered default
        /// brush; the start button is enabled only when both fields have text.
        /// </summary>
        private void TextBoxLogin_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Делает поля со значениями по умолчанию подсвеченными
            try
            {
                // Запоминаем цвет поля
                if (_defaultTextBoxBrush == null)
                {
                    // The brush is captured once, on the first text change, before any tint is
                    // applied.
                    _defaultTextBoxBrush = TextBoxLogin.Background;
                }

                TextBoxLogin.Background = TextBoxLogin.Text.Length == 0 ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 128, 0)) : _defaultTextBoxBrush;
                StartUploadButton.IsEnabled = TextBoxLogin.Text.Length > 0 && TextBoxPassword.Text.Length > 0;
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Mirrors the login handler so the start button reacts to edits in either field.
        /// </summary>
        private void TextBoxPassword_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Делает поля со значениями по умолчанию подсвеченными
            try
            {
                // Запоминаем цвет поля
                if (_defaultTextBoxBrush == null)
                {
                    // Shares the remembered brush with the login handler, whichever runs first.
                    _defaultTextBoxBrush = TextBoxLogin.Background;
                }

                TextBoxPassword.Background = TextBoxPassword.Text.Length == 0 ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 128, 0)) : _defaultTextBoxBrush;
                StartUploadButton.IsEnabled = TextBoxLogin.Text.Length > 0 && TextBoxPassword.Text.Length > 0;
            }
            catch
            {
                // ignored
            }
        }
    }
}
