/*
 * Collects video files, groups them under FragmentHeader entries that each carry an ItemConfig
 * (date, time, ppe, auditory, camera), and converts each group into its own output folder.
 * Starting a run saves settings and has ScriptGenerator write .cmd task files into App.TasksPath.
 * ConvertUsingScriptsAsync then runs those tasks one at a time through ProcessService, drives the
 * progress bar and finally strips the "-Converting" suffix from the output folders listed in
 * _directoryToRename. The def header holds files without a config and sits at the top of
 * ListOfFiles only while it is non-empty. A 100 ms timer keeps the start button's readiness and
 * the update-status row current, and .cmd files left over at startup let an unfinished run resume.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ConfigLib;
using LoggerLib;
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MessageBox = System.Windows.MessageBox;

namespace VideoConverter
{
	public partial class MainWindow : MetroWindow
	{
		/// <summary>
		/// Hours added to a time-zone Tag (minutes) to get minutes from UTC; GuessTimezone
		/// subtracts the same amount, so a local UTC+7 maps to Tag 240.
		/// </summary>
		private const int MoscowTimeZone = 3;
		/// <summary>
		/// Share of the progress bar given to long-running tasks; the other tasks share the
		/// remaining 0.1.
		/// </summary>
		private const double LongRunningTaskWeight = 0.9;
		/// <summary>
		/// Null when the ScaleHorizontalToPixels setting is missing or is not an integer; it is
		/// passed on through GetCurrentTranscodeConfig.
		/// </summary>
		private readonly int? _scaleHorizontalToPixels;
		private int textOverlayOffsetPixels;
		/// <summary>
		/// Extensions without the dot; the open-file filter and the folder scan both add the dot
		/// themselves.
		/// </summary>
		private readonly string[] _validFileExtensions;
		private readonly string _videoBitrate;
		private readonly Updater.UpdaterCore _updaterCore;
		private DispatcherTimer _buttonRefreshTimer;
		private const string def_title = "Объект не задан";
		/// <summary>
		/// Header for files that have no config yet; it is skipped by GenerateTranscodeScripts and
		/// by the readiness count, and is removed from ListOfFiles whenever it empties.
		/// </summary>
		private FragmentHeader def;
		private readonly EventWaitHandle _convertTaskRunning;
		private readonly EventWaitHandle _conversionSuspended;
		/// <summary>
		/// Filled by GenerateTranscodeScripts or by a resume, read and cleared by
		/// RenameTemporaryDirectories at the end of each run.
		/// </summary>
		private readonly List<string> _directoryToRename;
		private CancellationTokenSource _cts;
		/// <summary>
		/// Starts as an already completed Task.WhenAll(), so CancelAsync can test it before any run
		/// exists; afterwards it holds a wrapper that never faults.
		/// </summary>
		private Task _taskCompleted;
		/// <summary>
		/// Set to 0.5 when a run can start and 0.1 otherwise. Hover lifts 0.5 to 0.9 and leaves 0.1
		/// alone, and StartStopConversionAsync ignores clicks below 0.9, so only the ready state
		/// can start a run.
		/// </summary>
		private double _minPlayButtonOpacity;
		/// <summary>
		/// Source header for the context-menu move; OnContextMenu sets it and Mi_Click clears it.
		/// </summary>
		private FragmentHeader _headerMoveFrom;

		public static CancellationToken GlobalShutdownToken = default;

		/// <summary>
		/// Backing store for Working, which RunAsync holds true from the start of a run until its
		/// finally block.
		/// </summary>
		public static readonly DependencyProperty WorkingProperty =
			DependencyProperty.Register(nameof(Working), typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

		/// <summary>
		/// Fields are set before InitializeComponent, and def's events are wired after it, because
		/// the handlers touch controls that InitializeComponent creates. The closing call with
		/// count 0 only sets the initial enabled states of the buttons.
		/// </summary>
		public MainWindow()
		{
			if (!int.TryParse(ConfigCorewrap._CfgGet("ScaleHorizontalToPixels", ""), out var parsedScaleHorizontalToPixels))
			{
				_scaleHorizontalToPixels = null;
			}
			else
			{
				_scaleHorizontalToPixels = parsedScaleHorizontalToPixels;
			}
			textOverlayOffsetPixels = 7;
			_validFileExtensions = new[] { "mp4", "ts", "avi", "wmv", "mts", "mov", "dav" };
			_videoBitrate = ConfigCorewrap._CfgGet("VideoBitrate", "512k");

			_updaterCore = new Updater.UpdaterCore();

			def = new(def_title);

			_convertTaskRunning = new ManualResetEvent(false);
			_conversionSuspended = new ManualResetEvent(false);
			_directoryToRename = new List<string>();
			_taskCompleted = Task.WhenAll();
			_minPlayButtonOpacity = 0.1;

			InitializeComponent();

			def.SelChanged += FragmentHeaderSelectionChanged;
			def.OnItemRemoved += FragmentRemovedByUser;
			def.OnContextMenu += OnContextMenu;
			FragmentHeaderSelectionChanged(null, 0, new());
		}

		/// <summary>
		/// Sums the selected fragments across all headers and enables removal, reset and the
		/// editing fields only when at least one is selected; Save stays off until CheckConfig
		/// finds a valid config. When count is non-zero, other headers are unselected, so the
		/// selection always stays inside one header, the one BtnSaveClick looks for first. The
		/// header's config is then shown in the fields.
		/// </summary>
		private void FragmentHeaderSelectionChanged(FragmentHeader? header, int count, ItemConfig cfg)
		{
			// OfType skips any item that is not a FragmentHeader.
			int selectedCount = ListOfFiles.Items.OfType<FragmentHeader>().Sum(item => item.FragmentsList.SelectedItems.Count);
			RemoveFileButton.IsEnabled = selectedCount != 0;
			RemoveAllFilesButton.IsEnabled = ListOfFiles.Items.Count > 0;
			BtnSave.IsEnabled = false;
			BtnReset.IsEnabled = selectedCount != 0;
			PpeIndexText.IsEnabled = selectedCount != 0;
			AuditoryIndexText.IsEnabled = selectedCount != 0;
			DateSelector.IsEnabled = selectedCount != 0;
			TimeSelector.IsEnabled = selectedCount != 0;
			CameraIndexCombo.IsEnabled = selectedCount != 0;

			// Cleared on every call; ShowItemConfig refills them only when something is selected.
			DateSelector.SelectedDate = null;
			TimeSelector.SelectedTime = null;
			if (count != 0)
			{
				foreach (var item in ListOfFiles.Items.Cast<FragmentHeader>())
				{
					if (item != header)
					{
						item.FragmentsList.UnselectAll();
					}
				}
			}

			if (count != 0)
			{
				ShowItemConfig(cfg);
			}

		}

		/// <summary>
		/// Appends the assembly version to the title, then fills regions before settings, because
		/// LoadSettings bounds RegionIndex by RegionCombo's item count and SetTimezone needs the
		/// time-zone items loaded. It creates the preview and task folders, deletes stale .jpg
		/// previews and starts the refresh timer. Any failure is logged, shown and closes the
		/// window.
		/// </summary>
		private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
		{
			var version = Assembly.GetEntryAssembly().GetName().Version;
			Title += $" - {version}";

			try
			{
				LoadRegions();
				LoadTimezones(false);
				LoadSettings();

				// DirectoryInfo.Create leaves an existing folder as it is.
				var di = new DirectoryInfo(App.PreviewPath);
				di.Create();
				var di2 = new DirectoryInfo(App.TasksPath);
				di2.Create();

				foreach (var filename in Directory.EnumerateFiles(App.PreviewPath, "*.jpg"))
				{
					File.Delete(filename);
				}

				FolderSelectCombo.Text = ConfigCorewrap._CfgGet("LastTargetFolderSelected");

				// Created on the current dispatcher, so the callbacks run on the UI thread and can
				// touch controls.
				_buttonRefreshTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100),
					DispatcherPriority.Normal, delegate
					{
						CheckIfCanProcceed();
						CheckOffline();
					},
					Dispatcher.CurrentDispatcher);
				_buttonRefreshTimer.Start();

				// .cmd files still in TasksPath come from an unfinished run: No deletes them, and
				// Yes resumes with them without generating new scripts.
				if (GetTaskFiles().Any())
				{
					if (MessageBox.Show("Предыдущая конвертация не была закончена. Продолжить?",
						    "Продолжить конвертацию?", MessageBoxButton.YesNo,
						    MessageBoxImage.Question)
					    == MessageBoxResult.No)
					{
						RemoveConversionTasks();
					}
					else
					{
						// Not awaited; StartStopConversionAsync catches its own exceptions.
						StartStopConversionAsync(true);
					}
				}

			}
			catch (Exception ex)
			{
				LoggerCorewrap._Log("Startup exception handled: {0}", ex.Message);
				MessageBox.Show("Ошибка при запуске конвертера: " + ex.Message + ".\nОбратитесь к разработчику.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
				Close();
			}
		}



		/// <summary>
		/// The timer is stopped before the config wrapper is disposed, because each tick reads
		/// configuration in CheckOffline.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			_buttonRefreshTimer?.Stop();
			LoggerCorewrap.Dispose();
			ConfigCorewrap.Dispose();
			base.OnClosing(e);
		}

		/// <summary>
		/// Fills TimeZoneBox with items whose Tag is an offset in minutes from the MoscowTimeZone
		/// base. The narrow list covers -1..9 hours in 11 items (i = -1 gives Tag -60). The
		/// extended list has one item per distinct system base offset, for example UTC+5:30 becomes
		/// +2:30 with Tag 150. TimeZoneBox.Tag records which list is loaded.
		/// </summary>
		private void LoadTimezones(bool extended)
		{
			var tz_from = -1;
			var tz_to = 9;

			TimeZoneBox.Items.Clear();

			if (extended)
			{
				tz_from = -11;
				tz_to = 11;

				TimeZoneBox.Tag = "extended";

				var moscowOffset = new TimeSpan(MoscowTimeZone, 0, 0);

				var systemTzInfo =
					from x in TimeZoneInfo.GetSystemTimeZones()
					select (x.BaseUtcOffset - moscowOffset);

				// Many system zones share an offset, so Distinct keeps one item per offset, in the
				// order GetSystemTimeZones returns them.
				foreach (var timeit in systemTzInfo.Distinct())
				{
					// The sign is added by hand because custom TimeSpan formats print no sign;
					// minutes appear only when non-zero, so -3:30 shows as "-3:30" and +2:00 as
					// "+2".
					var hours = (timeit.TotalMinutes < 0 ? "-" : "+") + timeit.ToString(@"%h")
																						+ (timeit.Minutes != 0 ? timeit.ToString(@"\:mm") : "");

					TimeZoneBox.Items.Add(new ComboBoxItem
					{
						Content = "МСК" + hours,
						Tag = (int)timeit.TotalMinutes
					});
				}
			}
			else
			{
				TimeZoneBox.Tag = "cuted";
				for (var i = tz_from; i <= tz_to; i++)
				{
					TimeZoneBox.Items.Add(new ComboBoxItem
					{
						Content = "MCK" + (i < 0 ? $"{i}" : $"+{i}"),
						Tag = i * 60
					});
				}
			}
		}


		public bool Working
		{
			get => (bool)GetValue(WorkingProperty);
			set => SetValue(WorkingProperty, value);
		}

		/// <summary>
		/// Awaits the task and swallows any exception, so awaiting the wrapper means "the run has
		/// ended" whether it succeeded, failed or was cancelled.
		/// </summary>
		private static async Task CreateCompletionTaskAsync(Task task)
		{
			try
			{
				await task.ConfigureAwait(false);
			}
			catch
			{
				// ignored
			}
		}

		/// <summary>
		/// Cancels and waits out any previous run before making a new token source. The wrapper is
		/// stored before the await so a concurrent CancelAsync can wait for this run. Exceptions
		/// from runFunc reach the caller, while finally always clears Working and disposes the
		/// source.
		/// </summary>
		private async Task RunAsync(Func<CancellationToken, Task> runFunc)
		{
			Working = true;
			await CancelAsync();
			_cts = new CancellationTokenSource();
			try
			{
				var task = runFunc.Invoke(_cts.Token);
				_taskCompleted = CreateCompletionTaskAsync(task);
				await task;
			}
			finally
			{
				Working = false;
				_cts.Dispose();
			}
		}

		/// <summary>
		/// On the first call _cts is still null, but _taskCompleted is already complete, so the
		/// short-circuit keeps _cts from being touched.
		/// </summary>
		private async Task CancelAsync()
		{
			if (!_taskCompleted.IsCompleted && !_cts.IsCancellationRequested)
			{
				_cts.Cancel();
				await _taskCompleted.ConfigureAwait(false);
			}
		}

		private async void StartButtonGrid_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			await StartStopConversionAsync();
		}

		/// <summary>
		/// Without resume, a click during a run asks whether to stop; Yes cancels, waits, then
		/// deletes the remaining .cmd files. Otherwise a ready button saves settings and writes new
		/// scripts. With resume, the existing scripts run as they are. Cancellation shows an
		/// information box, and any other exception is logged and closes the window.
		/// </summary>
		private async Task StartStopConversionAsync(bool resume = false)
		{
			try
			{
				if (!resume)
				{
					if (Working)
					{
						if (MessageBox.Show("Вы действительно хотите остановить конвертацию?",
							"Остановка конвертации", MessageBoxButton.YesNo, MessageBoxImage.Question)
						    == MessageBoxResult.Yes)
						{
							await CancelAsync();
							RemoveConversionTasks();
						}
						return;
					}

					// Opacity reaches 0.9 only through MouseEnter while the button is in its ready
					// state of 0.5.
					if (StartButtonGrid.Opacity < 0.9)
					{
						return;
					}

					SaveSettings();
					GenerateTranscodeScripts();
				}
				else if (Directory.Exists(FolderSelectCombo.Text))
				{
					// A resumed run fills the "-Converting" folders that the first run made under
					// the target folder, so they are renamed at its end.
					_directoryToRename.AddRange(Directory.GetDirectories(FolderSelectCombo.Text, "*-Converting",
						new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 1 }));
				}

				await RunAsync(ConvertUsingScriptsAsync);
			}
			catch (TaskCanceledException)
			{
				MessageBox.Show("Конвертация была остановлена.", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				LoggerCorewrap._Log("Exception handled: {0}", ex.Message);
				MessageBox.Show("Ошибка при старте или остановке конвертации: " + ex.Message + ".\nОбратитесь к разработчику.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
				Close();
			}
		}

		/// <summary>
		/// For each non-default header, builds target\location\time-UTC-Converting, creates it and
		/// writes every name/content pair that ScriptGenerator returns as a file in TasksPath. The
		/// constants 60 and the header's position i are passed to it unchanged. Each folder is
		/// recorded so it can be renamed after the run.
		/// </summary>
		private void GenerateTranscodeScripts()
		{
			var items = (ListOfFiles.Items.Cast<FragmentHeader>()
				.Where(h => h != def)
				.Select(h => new
				{
					Config = h.config,
					PreviewItems = h.FragmentsList.Items.OfType<PreviewItem>().ToArray()
				})).ToList();

			for (var i = 0; i < items.Count; i++)
			{
				var currentObj = items[i];
				// Spaces in the location text become '-', for example "P07 K0012 A0003 H01" becomes
				// "P07-K0012-A0003-H01"; the chosen folder keeps its own. The Replace that follows
				// collapses the doubled backslash when the chosen folder already ends with one.
				var directory = FolderSelectCombo.Text + "\\" + GetLocationOverlayText(currentObj.Config).Replace(' ', '-');
				directory = directory.Replace(@"\\", @"\");
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}

				// The date from the picker carries no time of day, so adding the stored time gives
				// the full start moment.
				var date = currentObj.Config.date + currentObj.Config.time;
				// The Tag plus 180 gives minutes from UTC: Tag 120 gives 300, so the folder gets
				// "+05", and Tag -240 gives -60, which prints as "-01". Integer division drops
				// minutes, so Tag 150 (330) also gives "+05".
				var tz = (int)((ComboBoxItem)TimeZoneBox.SelectedItem).Tag + (MoscowTimeZone * 60);

				var signTz = tz / 60 >= 0 ? "+" : "";
				var hourString = $"{signTz}{tz / 60:D2}";

				// The year is followed by two-digit month, day, hour and minute, then the UTC
				// offset and the suffix that RenameTemporaryDirectories later removes.
				directory += $"\\{date.Year}-{date.Month:D2}-{date.Day:D2}-{date.Hour:D2}-{date.Minute:D2}" +
											$"-UTC{hourString}-Converting";
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}

				var outputs
					= ScriptGenerator.GenerateScripts(currentObj.PreviewItems, currentObj.Config,
						GetCurrentTranscodeConfig(),
						App.TasksPath, directory, 60,
						i);
				foreach (var output in outputs)
				{
					// WriteAllText overwrites any task file that already has the same name.
					File.WriteAllText(Path.Combine(App.TasksPath, output.Key), output.Value);
				}

				_directoryToRename.Add(directory);
			}
		}

		/// <summary>
		/// Deletes every .cmd in TasksPath. It runs when a stop is confirmed, when resume is
		/// declined and after every run.
		/// </summary>
		private void RemoveConversionTasks()
		{
			foreach (var file in GetTaskFiles())
			{
				File.Delete(file);
			}
		}

		/// <summary>
		/// Returns a lazy sequence, so the folder is read again each time the result is enumerated.
		/// </summary>
		private IEnumerable<string> GetTaskFiles()
		{
			return Directory.EnumerateFiles(App.TasksPath, "*.cmd");
		}

		private void EnterConvertingState()
		{
			InputGrid1.IsEnabled = false;
			InputGrid2.IsEnabled = false;
			InputGrid3.IsEnabled = false;
			PlayIcon.Visibility = Visibility.Hidden;
			StopIcon.Visibility = Visibility.Visible;
			ConversionProgressText.Visibility = Visibility.Visible;
		}

		private void ExitConvertingState()
		{
			InputGrid1.IsEnabled = true;
			InputGrid2.IsEnabled = true;
			InputGrid3.IsEnabled = true;
			StopIcon.Visibility = Visibility.Hidden;
			PlayIcon.Visibility = Visibility.Visible;
			ConversionProgressText.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Tasks run in Name order. The bar is set before each task, so it shows work already
		/// finished, and the label shows the task's 1-based position within its kind. The first
		/// failure ends the loop: after cancellation it ends silently, otherwise an error box is
		/// shown. Cleanup, the full bar and the folder renames happen on every exit from the loop.
		/// Exceptions are logged and shown without closing the window, and finally always unlocks
		/// the inputs.
		/// </summary>
		private async Task ConvertUsingScriptsAsync(CancellationToken token)
		{
			try
			{
				EnterConvertingState();

				var tasks = GetTaskFiles()
					.Select(TaskToExecuteFactory.Create)
					.OrderBy(x => x.Name)
					.ToList();

				var totalLongRunningTasksCount = tasks.Count(x => x.LongRunning);
				var processedLongRunningTasksCount = 0;

				var totalSpifTasksCount = tasks.Count - totalLongRunningTasksCount;
				var processedSpifTasksCount = 0;

				ConversionProgressBar.Value = 0;
				// Stays null when there are no tasks, so an empty run shows no completion message.
				bool? result = null;
				foreach (var currentTask in tasks)
				{
					// Long-running steps weigh 90% and the others 10%. For example, 3 of 4 long
					// steps and 1 of 2 others done gives 0.9·0.75 + 0.1·0.5 = 0.725.
					// A kind with no tasks left (a resumed run) counts as done.
					var longRunningTasksProgress = totalLongRunningTasksCount == 0 ? 1 : (double)processedLongRunningTasksCount / totalLongRunningTasksCount;
					var spifTasksProgress = totalSpifTasksCount == 0 ? 1 : (double)processedSpifTasksCount / totalSpifTasksCount;
					ConversionProgressBar.Value
						= LongRunningTaskWeight * longRunningTasksProgress +
							(1 - LongRunningTaskWeight) * spifTasksProgress;

					if (currentTask.LongRunning)
					{
						SetProgressBarText("Конвертируется блок", processedLongRunningTasksCount, totalLongRunningTasksCount);
					}
					else
					{
						SetProgressBarText("Записывается блок", processedSpifTasksCount, totalSpifTasksCount);
					}

					result = await RunConversionTaskAsync(currentTask, token);
					if (result != true)
					{
						if (token.IsCancellationRequested)
						{
							break;
						}

						MessageBox.Show("Ошибка конвертации. Подробности см. в логах приложения",
							"Ошибка!",
							MessageBoxButton.OK,
							MessageBoxImage.Error);
						break;
					}

					if (currentTask.LongRunning)
					{
						processedLongRunningTasksCount++;
					}
					else
					{
						processedSpifTasksCount++;
					}
				}

				// Runs after success, failure or cancellation alike, so the next start never
				// offers to resume these tasks.
				RemoveConversionTasks();
				await Task.Delay(1000);
				ConversionProgressBar.Value = ConversionProgressBar.Maximum;
				// Folders are renamed even after a failure or a stop, so partial output loses the
				// suffix too.
				RenameTemporaryDirectories();

				if (result == true)
				{
					MessageBox.Show("Конвертация завершена", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			catch (Exception ex)
			{
				LoggerCorewrap._Log("Convert timer exception handled: {0}", ex.Message);
				MessageBox.Show("Ошибка при работе конвертера: " + ex.Message + ".\nОбратитесь к разработчику.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				ExitConvertingState();
			}
		}

		private void SetProgressBarText(string message, int taskIndex, int totalTasks)
		{
			// taskIndex is zero-based: index 0 with a total of 3 shows the message followed by 1
			// and 3.
			ConversionProgressText.Text = $"{message} {taskIndex + 1} из {totalTasks}";
		}

		/// <summary>
		/// Only folders that still exist are moved. Replace removes every "-Converting" in the
		/// path, not just the trailing one, and clearing the list keeps a later run from renaming
		/// them again.
		/// </summary>
		private void RenameTemporaryDirectories()
		{
			if (_directoryToRename.Count == 0)
			{
				return;
			}

			foreach (var dirTask in _directoryToRename)
			{
				if (!Directory.Exists(dirTask)) continue;
				MoveDirectory(dirTask, dirTask.Replace("-Converting", ""));
			}

			_directoryToRename.Clear();
		}

		/// <summary>
		/// Groups every file under source by its folder and recreates each folder under target by
		/// swapping the path prefix. A file already present at the destination is deleted and then
		/// replaced. Trailing backslashes and spaces are trimmed so the prefix swap matches. Empty
		/// subfolders are not recreated.
		/// </summary>
		public static void MoveDirectory(string source, string target)
		{
			var sourcePath = source.TrimEnd('\\', ' ');
			var targetPath = target.TrimEnd('\\', ' ');
			var systemInfoFiles =
				from file in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories)
				group file by Path.GetDirectoryName(file);

			foreach (var folder in systemInfoFiles)
			{
				var dateFolder = folder.Key.Replace(sourcePath, targetPath);
				LoggerCorewrap._Log("Create directory: {0}", dateFolder);
				Directory.CreateDirectory(dateFolder);
				foreach (var file in folder)
				{
					var targetFilePath = Path.Combine(dateFolder, Path.GetFileName(file));
					if (File.Exists(targetFilePath))
					{
						File.Delete(targetFilePath);
					}

					File.Move(file, targetFilePath);
				}
			}

			// The recursive delete also removes the now empty folders left under source.
			Directory.Delete(source, true);
		}

		/// <summary>
		/// A payload starting with "del " runs through cmd /c; any other payload runs one of two
		/// FFmpeg executables, chosen by LongRunning. Non-empty error-stream lines are logged. A
		/// null exit code means no process was created. A non-zero code logs the exit code and
		/// arguments. Cancellation returns false, and true comes only after a clean exit and
		/// removal of the file named by task.Name, when that file exists.
		/// </summary>
		private async Task<bool?> RunConversionTaskAsync(TaskToExecute task, CancellationToken token)
		{
			var taskCommand = task.Payload;
			var logExecutableName = "FFmpeg";
			string processPath;
			if (taskCommand.StartsWith("del "))
			{
				processPath = logExecutableName = "cmd";
				taskCommand = "/c " + taskCommand;
			}
			else
			{
				processPath = task.LongRunning ? App.FFmpegOrigPathName : App.FFmpegSpifPathName;
			}

			try
			{
				// ConfigureAwait(false) lets the rest of the method run off the UI thread; after
				// this point it only logs and touches files.
				var exitCode = await ProcessService.RunProgramAsync(processPath, taskCommand, null, token,
						(line, isError) =>
						{
							if (isError && !string.IsNullOrWhiteSpace(line))
							{
								LoggerCorewrap._Log("{0} error: {1}", logExecutableName, line);
							}
						})
					.ConfigureAwait(false);
				if (exitCode == null)
				{
					LoggerCorewrap._Log("Общая ошибка: невозможно создать процесс ffmpeg");
					return false;
				}

				if (exitCode != 0)
				{
					LoggerCorewrap._Log("FFmpeg exitcode={0}", exitCode.Value);
					LoggerCorewrap._Log("FFmpeg params={0}", taskCommand);
					return false;
				}
			}
			catch (TaskCanceledException)
			{
				LoggerCorewrap._Log("Операция была отменена: {0}");
				return false;
			}

			try
			{
				if (File.Exists(task.Name))
				{
					File.Delete(task.Name);
				}
				return true;
			}
			catch (Exception ex)
			{
				LoggerCorewrap._Log("Ошибка при удалении задачи: {0}", ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Reads regions.json under AppRootPath and adds one item per key of its RegionCodes
		/// object. The key "reg90" with value V becomes the text "90 - V" and the int Tag 90, which
		/// OnSelectionChangedUpdatePreviewOverlays casts back to int. A key whose digits do not
		/// parse throws, and MainWindow_OnLoaded catches it.
		/// </summary>
		private void LoadRegions()
		{
			var json = File.ReadAllText(Path.Combine(App.AppRootPath, "regions.json"));
			var obj = JObject.Parse(json);
			RegionCombo.Items.Clear();
			foreach (var val in (JObject)obj["RegionCodes"]!)
			{
				var key = int.Parse(val.Key.Replace(@"reg", ""));

				var value = val.Value!.ToString();

				RegionCombo.Items.Add(new ComboBoxItem
				{
					Content = $"{key} - {value}",
					Tag = key
				});
			}
		}

		/// <summary>
		/// Uses BaseUtcOffset, so daylight saving is ignored: UTC+3 gives 0 and UTC+10 gives 420.
		/// </summary>
		private int GuessTimezone()
		{
			const int zeroOffset = MoscowTimeZone * 60;
			return (int)(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes - zeroOffset);
		}

		/// <summary>
		/// Selects the item whose Tag equals timeZone; with no match the selection stays as it is,
		/// for example 150 in the narrow list.
		/// </summary>
		private void SetTimezone(int timeZone)
		{
			var item = TimeZoneBox.Items.OfType<ComboBoxItem>()
				.FirstOrDefault(item => int.Parse(item.Tag.ToString()) == timeZone);
			if (item != null)
			{
				TimeZoneBox.SelectedItem = item;
			}
		}

		private void AddFilesButton_OnClick(object sender, RoutedEventArgs e)
		{
			var fileDialog = new System.Windows.Forms.OpenFileDialog
			{
				Multiselect = true,
				CheckFileExists = true,
				CheckPathExists = true,
				RestoreDirectory = true,
				Filter = $"All video files ({$"*.{string.Join(";*.", _validFileExtensions)}"})|{$"*.{string.Join(";*.", _validFileExtensions)}"}"
			};
			if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				AddFilesToList(fileDialog.FileNames);
			}
		}

		private void AddFolderButton_OnClick(object sender, RoutedEventArgs e)
		{
			var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
			if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			// Only the top folder is scanned, and the name is lowercased before the extension is
			// taken, so ".MP4" also matches.
			var files = Directory.EnumerateFiles(folderDialog.SelectedPath, "*.*", SearchOption.TopDirectoryOnly)
				.Where(fileName => _validFileExtensions.Any(ext => "." + ext == Path.GetExtension(fileName.ToLower())));

			AddFilesToList(files.ToArray());

		}

		/// <summary>
		/// Sorts the paths in place by creation time, newest first, then adds each as a PreviewItem
		/// to def, building a real preview when CreatePreview is checked and a filler otherwise. A
		/// failure is logged and closes the window.
		/// </summary>
		private void AddFilesToList(string[] pathNames)
		{
			var old_count = def.Count();

			Array.Sort(pathNames,
				(x, y) => File.GetCreationTime(y).CompareTo(File.GetCreationTime(x)));


			try
			{
				foreach (var fileName in pathNames)
				{
					var item = new PreviewItem
					{
						FileName = fileName
					};
					def.Add(item);

					if (CreatePreview.IsChecked == true)
					{
						item.PreviewText.Text = "Создаю миниатюры...";
						item.RegeneratePreview();
					}
					else
					{
						// make filler preview
						item.RegeneratePreviewFiller();
					}
				}

			}
			catch (Exception ex)
			{
				LoggerCorewrap._Log("Add file exception handled: {0}", ex.Message);
				MessageBox.Show("Ошибка при добавлении файла: " + ex.Message + ".\nОбратитесь к разработчику.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
				Close();
			}

			// def leaves ListOfFiles whenever it empties, so it is inserted back at the top only
			// when this call made it non-empty.
			if (old_count == 0 && def.Count() != 0)
			{
				ListOfFiles.Items.Insert(0, def);
			}

			RemoveAllFilesButton.IsEnabled = true;
		}

		/// <summary>
		/// RegionIndex falls back to 0 when it is out of range, while CameraIndex is applied
		/// unchecked. The saved time zone defaults to GuessTimezone.
		/// </summary>
		private void LoadSettings()
		{
			PpeIndexText.Text = ConfigCorewrap._CfgGet("PpeIndex");
			AuditoryIndexText.Text = ConfigCorewrap._CfgGet("AuditoryIndex");
			var regionIndex = ConfigCorewrap._CfgGetInt("RegionIndex");
			RegionCombo.SelectedIndex = regionIndex >= 0 && regionIndex < RegionCombo.Items.Count ? regionIndex : 0;
			CameraIndexCombo.SelectedIndex = ConfigCorewrap._CfgGetInt("CameraIndex");
			TimestampAddCombo.SelectedIndex = ConfigCorewrap._CfgGetInt("TimestampOverlayIndex", 1);
			SignAddCombo.SelectedIndex = ConfigCorewrap._CfgGetInt("PlaceOverlayIndex", 2);
			IgnoreAudioCheckBox.IsChecked = ConfigCorewrap._CfgGet("IgnoreAudio", "no").ToLower() == "yes";
			SetTimezone(ConfigCorewrap._CfgGetInt("TimeZoneMskOffset", GuessTimezone()));
		}

		private void SaveSettings()
		{
			ConfigCorewrap._CfgSet("PpeIndex", PpeIndexText.Text);
			ConfigCorewrap._CfgSet("AuditoryIndex", AuditoryIndexText.Text);
			ConfigCorewrap._CfgSet("RegionIndex", RegionCombo.SelectedIndex);
			ConfigCorewrap._CfgSet("CameraIndex", CameraIndexCombo.SelectedIndex);
			ConfigCorewrap._CfgSet("TimestampOverlayIndex", TimestampAddCombo.SelectedIndex);
			ConfigCorewrap._CfgSet("PlaceOverlayIndex", SignAddCombo.SelectedIndex);
			ConfigCorewrap._CfgSet("IgnoreAudio", IgnoreAudioCheckBox.IsChecked == true ? "yes" : "no");
			// With no time zone selected, the previously stored offset is kept.
			var item = (ComboBoxItem)TimeZoneBox.SelectedItem;
			if (item != null)
			{
				ConfigCorewrap._CfgSet("TimeZoneMskOffset", (int)item.Tag);
			}
		}

		/// <summary>
		/// Runs every 100 ms from the refresh timer and recomputes _minPlayButtonOpacity from the
		/// readiness rules below.
		/// </summary>
		private void CheckIfCanProcceed()
		{
			var count = 0;
			var allPreviewsDone = true;
			foreach (var item in ListOfFiles.Items.OfType<FragmentHeader>())
			{
				if (item != def)
				{
					count += item.Count();
					allPreviewsDone &= item.HasPreview;
				}
			}

			// Files still in the default header neither count toward the total nor block the
			// start. Every other header must have its previews, a region and a time zone must be
			// chosen and the target folder must exist.
			if (count > 0 & allPreviewsDone && RegionCombo.SelectedIndex >= 0 && TimeZoneBox.SelectedItem != null
																			&& Directory.Exists(FolderSelectCombo.Text))
			{
				_minPlayButtonOpacity = 0.5;
			}
			else
			{
				_minPlayButtonOpacity = 0.1;
			}

			// While the pointer is over the button, its hover opacity is left alone so the next
			// tick does not undo MouseEnter.
			if (!StartButtonGrid.IsMouseOver)
			{
				StartButtonGrid.Opacity = _minPlayButtonOpacity;
			}
		}

		private void StartButtonGrid_OnMouseEnter(object sender, MouseEventArgs e)
		{
			// A button at 0.1 is not ready and stays dim under the pointer.
			if (StartButtonGrid.Opacity > 0.1)
			{
				StartButtonGrid.Opacity = 0.9;
			}
		}

		private void StartButtonGrid_OnMouseLeave(object sender, MouseEventArgs e)
		{
			StartButtonGrid.Opacity = _minPlayButtonOpacity;
		}

		/// <summary>
		/// Gathers the global settings shared by all headers. The region cast needs a selected
		/// region, which CheckIfCanProcceed requires before a start is possible. A negative combo
		/// index maps to alignment 0.
		/// </summary>
		private TranscodeConfig GetCurrentTranscodeConfig()
		{
			return new TranscodeConfig
			{
				TimeZoneContent = (TimeZoneBox.SelectedItem as ComboBoxItem)?.Content?.ToString(),
				TimeZoneMskOffset = (TimeZoneBox.SelectedItem as ComboBoxItem)?.Tag as int?,
				IgnoreAudio = IgnoreAudioCheckBox.IsChecked == true,
				ScaleHorizontalToPixels = _scaleHorizontalToPixels,
				VideoBitrate = _videoBitrate,
				RegionIndex = ((ComboBoxItem)RegionCombo.SelectedItem).Tag.ToString(),
				TextOverlayOffsetPixels = textOverlayOffsetPixels,
				SignAlign = (ItemAlign)(SignAddCombo.SelectedIndex < 0 ? 0 : SignAddCombo.SelectedIndex),
				TimestampAlign = (ItemAlign)(TimestampAddCombo.SelectedIndex < 0 ? 0 : TimestampAddCombo.SelectedIndex)
			};
		}

		/// <summary>
		/// Pads each part with zeros: region 90, ppe "5", auditory "1234" and camera index 2 give
		/// "P90 K0005 A1234 H03". The camera is zero-based in the combo, hence the +1.
		/// </summary>
		private string GetLocationOverlayText(ItemConfig c)
		{
			var regionIndex = "н/д";
			if (RegionCombo.SelectedItem != null)
			{
				regionIndex = ((ComboBoxItem)RegionCombo.SelectedItem).Tag.ToString().PadLeft(2, '0');
			}

			var ppeIndex = c.ppe.PadLeft(4, '0');
			var auditoryIndex = c.auditory.PadLeft(4, '0');
			var cameraIndex = $"{c.camera + 1}".PadLeft(2, '0');

			return $"P{regionIndex} K{ppeIndex} A{auditoryIndex} H{cameraIndex}";
		}

		public static DateTime UnixTimeToDateTime(double timestamp)
		{
			// Unix timestamp is seconds past epoch
			var dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			// The DateTime has Kind Unspecified; 86400 gives the epoch plus one day.
			return dtDateTime.AddSeconds(timestamp);
		}

		/// <summary>
		/// Keeps at most four digits and drops everything else: "12a345" gives "1234". Setting Text
		/// raises TextChanged again, but the second pass finds nothing to change, so it does not
		/// loop.
		/// </summary>
		private void FormatNumberOnly(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			var tb = (TextBox)sender;
			var content = tb.Text;
			var goodContent = "";

			foreach (var c in content)
			{
				if (c is >= '0' and <= '9')
				{
					goodContent += c;
				}

				if (goodContent.Length >= 4)
				{
					break;
				}
			}

			if (content != goodContent)
			{
				var carretPos = tb.SelectionStart;
				tb.Text = goodContent;
				tb.SelectionStart = carretPos;
			}

			// Every edit re-checks whether the fields form a valid config, which controls the Save
			// button.
			CheckConfig();
		}

		private void DateSelector_OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			CheckConfig();
		}

		private void TimeSelector_OnSelectedTimeChanged(object sender, TimePickerBaseSelectionChangedEventArgs<TimeSpan?> e)
		{
			CheckConfig();
		}

		/// <summary>
		/// Region 90 switches TimeZoneBox to the extended list and any other region to the narrow
		/// list. Lists are reloaded only when the kind changes, after which the guessed zone is
		/// selected. The RegionCombo null check covers calls before that field is assigned.
		/// </summary>
		private void OnSelectionChangedUpdatePreviewOverlays(object sender, SelectionChangedEventArgs e)
		{
			if (RegionCombo == null) return;
			if (Equals(sender, RegionCombo))
			{
				var regionItem = (ComboBoxItem)RegionCombo.SelectedItem;
				if (regionItem?.Tag == null)
				{
					return;
				}

				var region = (int)regionItem.Tag;
				switch (region)
				{
					case 90 when TimeZoneBox.Tag.ToString() != "extended":
						LoadTimezones(true);
						SetTimezone(GuessTimezone());
						break;
					case 90:
						break;
					default:
						{
							if (TimeZoneBox.Tag.ToString() != "cuted")
							{
								LoadTimezones(false);
								SetTimezone(GuessTimezone());
							}

							break;
						}
				}
			}
		}

		/// <summary>
		/// Opening the drop-down shows a folder picker instead. A chosen folder is stored in the
		/// config at once, and cancelling keeps the current text.
		/// </summary>
		private void FolderSelectDropDownOpened(object sender, EventArgs e)
		{
			var fileDialog = new System.Windows.Forms.FolderBrowserDialog()
			{
				Description = "Папка для сохранения файлов",
				SelectedPath = FolderSelectCombo.Text
			};
			if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			{
				return;
			}

			FolderSelectCombo.Text = fileDialog.SelectedPath;
			ConfigCorewrap._CfgSet("LastTargetFolderSelected", fileDialog.SelectedPath);
		}

		/// <summary>
		/// On a normal installation the status row takes the height stored in its Tag while the
		/// updater cannot connect, and 0 otherwise. An offline installation always hides the row
		/// and switches back to normal once the updater connects.
		/// </summary>
		private void CheckOffline()
		{
			if (ConfigCorewrap._CfgGet("IsOfflineInstallation", "no").ToLower() == "no")
			{
				UpdatesStatusRow.Height = new GridLength(_updaterCore.IsUnableToConnect ?
					int.Parse(UpdatesStatusRow.Tag.ToString()) : 0);
			}
			else
			{
				UpdatesStatusRow.Height = new GridLength(0);
				if (!_updaterCore.IsUnableToConnect)
				{
					ConfigCorewrap._CfgSet("IsOfflineInstallation", "no");
				}
			}
		}

		private void PlaceOfflineButtonClick(object sender, RoutedEventArgs e)
		{
			ConfigCorewrap._CfgSet("IsOfflineInstallation", "yes");
		}

		/// <summary>
		/// Iterates over a copy because headers are removed along the way; an emptied def is
		/// removed too and AddFilesToList puts it back.
		/// </summary>
		private void RemoveFileButtonClick(object sender, RoutedEventArgs e)
		{
			foreach (var item in ListOfFiles.Items.Cast<FragmentHeader>().ToArray())
			{
				if (item is not null)
				{
					item.DeleteSelected();

					if (item.Count() == 0)
					{
						ListOfFiles.Items.Remove(item);
					}
				}
			}
		}

		private void RemoveAllFilesButtonClick(object sender, RoutedEventArgs e)
		{
			foreach (var item in ListOfFiles.Items.Cast<FragmentHeader>().ToArray())
			{
				if (item is not null)
				{
					item.DeleteAll();
					ListOfFiles.Items.Remove(item);
				}
			}
		}

		/// <summary>
		/// A part marked invalid clears its picker instead of showing stale values.
		/// </summary>
		private void ShowItemConfig(ItemConfig c)
		{
			if (c.date_valid)
			{
				DateSelector.SelectedDate = c.date;
			}
			else
			{
				DateSelector.SelectedDate = null;
			}

			if (c.time_valid)
			{
				TimeSelector.SelectedTime = c.time;
			}
			else
			{
				TimeSelector.SelectedTime = null;
			}

			PpeIndexText.Text = c.ppe;
			AuditoryIndexText.Text = c.auditory;
			CameraIndexCombo.SelectedIndex = c.camera;
		}

		/// <summary>
		/// Copies the fields into c and marks date and time valid only when a value is picked;
		/// seconds are dropped from the time.
		/// </summary>
		private void GetConfig(ref ItemConfig c)
		{
			if (!DateSelector.SelectedDate.HasValue)
			{
				c.date_valid = false;
			}
			else
			{
				c.date = DateSelector.SelectedDate.Value;
				c.date_valid = true;
			}

			if (!TimeSelector.SelectedTime.HasValue)
			{
				c.time_valid = false;
			}
			else
			{
				c.time = new TimeSpan(TimeSelector.SelectedTime.Value.Hours, TimeSelector.SelectedTime.Value.Minutes, 0);
				c.time_valid = true;
			}

			c.ppe = PpeIndexText.Text;
			c.auditory = AuditoryIndexText.Text;
			c.camera = CameraIndexCombo.SelectedIndex;
		}

		private void CheckConfig()
		{
			var c = new ItemConfig();
			GetConfig(ref c);
			BtnSave.IsEnabled = c.IsValid();
		}

		/// <summary>
		/// Takes the first header with a selection, the only one since selection stays in one
		/// header, and looks for a header whose FullId equals the config's id. With none, a fully
		/// selected non-default header is reconfigured in place; otherwise a new header gets the
		/// same event handlers as def. Selected items then move to the target, and emptied headers
		/// are removed.
		/// </summary>
		private void BtnSaveClick(object sender, RoutedEventArgs e)
		{
			var c = new ItemConfig();
			GetConfig(ref c);
			if (!c.IsValid())
			{
				return;
			}

			FragmentHeader? header = null;
			FragmentHeader? targetHeader = null;

			foreach (FragmentHeader item in ListOfFiles.Items.Cast<FragmentHeader>())
			{
				if (item.SelectedCount() > 0)
				{
					header = item;
					break;
				}
			}

			if (header == null) return;

			foreach (FragmentHeader item in ListOfFiles.Items.Cast<FragmentHeader>())
			{
				if (item.FullId == c.GetId())
				{
					targetHeader = item;
					break;
				}
			}

			if (targetHeader == null)
			{
				// Only a non-default header whose every item is selected can simply take the new
				// config.
				if (header.Count() == header.SelectedCount() && header != def)
				{
					header.SetConfig(c);
					return;
				}

				targetHeader = new(c.GetGid());
				targetHeader.config.Setup(c);
				targetHeader.SelChanged += FragmentHeaderSelectionChanged;
				targetHeader.OnItemRemoved += FragmentRemovedByUser;
				targetHeader.OnContextMenu += OnContextMenu;
				ListOfFiles.Items.Add(targetHeader);
			}

			if (header == targetHeader)
			{
				return;
			}

			header.MoveSelected(targetHeader);

			foreach (FragmentHeader item in ListOfFiles.Items.Cast<FragmentHeader>().ToArray())
			{
				if (item.Count() == 0)
				{
					ListOfFiles.Items.Remove(item);
				}
			}
		}

		private void FragmentRemovedByUser(FragmentHeader sender)
		{
			if (sender.FragmentsList.Items.Count == 0)
			{
				ListOfFiles.Items.Remove(sender);
			}
		}

		/// <summary>
		/// Builds a menu with a bold title item followed by one item per other header. def is added
		/// as a target when it is neither the source nor already in the list. A menu holding only
		/// the title is never shown.
		/// </summary>
		private void OnContextMenu(FragmentHeader sender, PreviewItem item)
		{
			var menu = new ContextMenu();

			var mainitem = new MenuItem
			{
				Header = "Перенести в",
				Foreground = Foreground,
				FontWeight = FontWeights.Bold,
				StaysOpenOnClick = true
			};

			menu.Items.Add(mainitem);

			// True when the source is def, so def is not offered as its own target.
			bool have_def = (sender.Id == def_title);

			foreach (FragmentHeader h in ListOfFiles.Items)
			{
				if (h.FullId != sender.FullId)
				{
					var mi = new MenuItem
					{
						Header = h.FullId,
						Foreground = Foreground
					};
					mi.Click += Mi_Click;
					menu.Items.Add(mi);
					if (h.Id == def_title)
					{
						have_def = true;
					}
				}
			}

			if (!have_def)
			{
				var mi = new MenuItem
				{
					Header = def_title,
					Foreground = Foreground
				};
				mi.Click += Mi_Click;
				menu.Items.Add(mi);
			}

			if (menu.Items.Count <= 1)
			{
				return;
			}

			menu.PlacementTarget = item;
			item.ContextMenu = menu;
			_headerMoveFrom = sender;
			menu.StaysOpen = true;
			menu.IsOpen = true;


		}
		/// <summary>
		/// Finds the target by the clicked item's text, with any text starting with def.Id meaning
		/// def. have_def is true when def was empty before the move, meaning it was out of the
		/// list, and only then is def inserted back at the top.
		/// </summary>
		private void Mi_Click(object sender, RoutedEventArgs e)
		{
			/*
			 * worked with FragmentHeader
			 */
			var item = sender as MenuItem;

			if (_headerMoveFrom == null) return;
			var have_def = (def.Count() == 0);

			if (item.Header.ToString().StartsWith(def.Id))
			{
				_headerMoveFrom.MoveSelected(def);
			}
			else
			{
				foreach (FragmentHeader h in ListOfFiles.Items)
				{
					if (h.FullId == item.Header.ToString())
					{
						_headerMoveFrom.MoveSelected(h);
						break;
					}
				}
			}

			_headerMoveFrom = null;

			foreach (FragmentHeader h in ListOfFiles.Items.Cast<FragmentHeader>().ToArray())
			{
				if (h.Count() == 0)
				{
					ListOfFiles.Items.Remove(h);
				}
			}

			if (def.Count() > 0 & have_def)
			{
				ListOfFiles.Items.Insert(0, def);
			}

		}

		/// <summary>
		/// Deletes the selected items inside def and moves selected items from every other header
		/// into def. Emptied headers are removed, and def returns to the top if it had been empty
		/// before.
		/// </summary>
		private void BtnResetClick(object sender, RoutedEventArgs e)
		{
			/* worked with FragmentHeader */
			var have_def = (def.Count() == 0);

			foreach (FragmentHeader h in ListOfFiles.Items.Cast<FragmentHeader>().ToArray())
			{
				if (h == def) h.DeleteSelected();
				else
					h.MoveSelected(def);

				if (h.Count() == 0)
				{
					ListOfFiles.Items.Remove(h);
				}
			}

			if (def.Count() > 0 & have_def)
			{
				ListOfFiles.Items.Insert(0, def);
			}
		}

		/// <summary>
		/// Only files still in def that lack a preview get one; files in other headers are left as
		/// they are.
		/// </summary>
		private void CreatePreview_OnChecked(object sender, RoutedEventArgs e)
		{
			if (CreatePreview.IsChecked != true)
			{
				return;
			}

			var missingPreviewFiles = def.FragmentsList.Items.OfType<PreviewItem>().Where(i => !i.HasPreview);

			foreach (var item in missingPreviewFiles)
			{
				item.PreviewText.Text = "Создаю миниатюры...";
				item.RegeneratePreview();
			}

		}
	}
}
