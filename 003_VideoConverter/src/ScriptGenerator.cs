using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VideoConverter
{
	/// <summary>
	/// Представляет задачу.
	/// </summary>
	/// <param name="Name">Имя файла задачи.</param>
	/// <param name="LongRunning">Длительная задача</param>
	public class TaskToExecute
    {
	    public TaskToExecute(string name, string payload, bool longRunning)
	    {
		    Name = name;
		    Payload = payload;
		    LongRunning = longRunning;
	    }

	    public string Name { get; }
	    public string Payload { get; }
	    public bool LongRunning { get; }

    }

	/// <summary>
	/// Представляет конфигурацию при преобразовании видеопотоков в SPIF.
	/// </summary>
	public class TranscodeConfig
	{
		/// <summary>
		/// Масштабировать исходное видео к заданному размеру по горизонтали в пикселах. Null означает оставить как есть
		/// </summary>
		public int? ScaleHorizontalToPixels { get; set; }

		/// <summary>
		/// Отступ текста ключевой информации по вертикали и горизонтали относительно края кадра
		/// </summary>
		public int TextOverlayOffsetPixels { get; set; }

		/// <summary>
		/// Выравнивание подписи внутри кадра
		/// </summary>
		public ItemAlign SignAlign { get; set; }

		/// <summary>
		/// Выравнивание метки времени внутри кадра
		/// </summary>
		public ItemAlign TimestampAlign { get; set; }

		/// <summary>
		/// Не кодировать звуковую дорожку, независимо от наличия звука в исходном видео
		/// </summary>
		public bool IgnoreAudio { get; set; }

		/// <summary>
		/// Битрейт видео (например 64k, 512k, 4M, 8M)
		/// </summary>
		public string VideoBitrate { get; set; }

		/// <summary>
		/// Смещение данного часового пояса по отношению к московскому (например, +180 для 3 часов вперёд). Null для отсутствия коррекции
		/// </summary>
		public int? TimeZoneMskOffset { get; set; }

		/// <summary>
		/// Информация о часовом поясе файла (например, МСК+03:00)
		/// </summary>
		
		public string TimeZoneContent { get; set; }

		/// <summary>
		/// Код региона
		/// </summary>
		public string RegionIndex { get; set; }
	}

	public static class ScriptGenerator
	{
		// ReSharper disable once InconsistentNaming
		private const int MoscowTimeZone = 3;

		public const string LongRunningTaskMark = "lr";
		public const string ConcatTaskMark = "ct";

		/// <summary>
		/// Returns file name to content. Keys embed position, file index and segment start second,
		/// and Dictionary.Add throws if any key repeats.
		/// </summary>
		public static Dictionary<string, string> GenerateScripts(PreviewItem[] files, ItemConfig config, TranscodeConfig trConfig, string temporaryPath, string outputPath, int partDuration, int position)
		{
			var allTasks = new Dictionary<string, string>();
			void AddCommandFile(string fileName, string content) { allTasks.Add($"{fileName}.cmd", content); }
			string GetTemporaryFileFullPath(string fileName) { return Path.Combine(temporaryPath, fileName); }
			int unixStartTimeSec = 0;
			int wallTimeSec = 0;
			// Example: date+time 12:00 and offset +180 min. wallTimeSec is 12:00 read as UTC, and
			// unixStartTimeSec is wall − 10800 − 10800, i.e. 06:00 UTC. Without an offset both
			// counters start at 0.
			if (trConfig.TimeZoneMskOffset != null)
			{
				wallTimeSec = (int)DateTimeToUnixTime(config.date + config.time);
				// (время ЧЗ) = (время Мск) - (смещение ЧЗ в минутах) * 60 - (смещение Мск к UTC в секундах)
				unixStartTimeSec = wallTimeSec - trConfig.TimeZoneMskOffset.Value * 60 - MoscowTimeZone * 60 * 60;
			}

			// Seconds at the start of the current file already used by the previous file's spliced
			// tail.
			int partialPartDuration = 0;
			for (int fileIndex = 0; fileIndex < files.Length; fileIndex++)
			{
				var f = files[fileIndex];
				var inputFilePath = f.FileName;
				var ignoreAudio = f.IsNoAudio || trConfig.IgnoreAudio;
				var tempCodecArgs = GetVideoAndAudioTempParameters(ignoreAudio);
				// The int cast drops fractional seconds. Example: partDuration 600 and a 1500 s
				// file with nothing taken give whole segments at 0 and 600 and a 300 s tail at
				// 1200. The next file then gives its first 300 s to the splice and is transcoded
				// from 300 s on.
				var rawInputWholeDuration = (int) f.FileDuration.TotalSeconds;
				var inputFileDuration = rawInputWholeDuration - partialPartDuration;
				var intermediateFilePath = GetTemporaryFileFullPath($"_temp_{position}_{fileIndex}.mp4");

				// Транскодируем фрагмент входного видео во временный файл единого формата с наложением подписей
				var transcodeCommand = $"-v error -ss {partialPartDuration} -accurate_seek -i \"{inputFilePath}\" " + $"{tempCodecArgs} {GetVideoFiltersString(config, wallTimeSec, trConfig)} " + $"-t {inputFileDuration} -y \"{intermediateFilePath}\"";
				// The "lr" ending marks this task as long-running.
				AddCommandFile($"{position}.__{fileIndex}_{LongRunningTaskMark}", transcodeCommand);
				AddCommandFile($"{position}.x{fileIndex}", $"del \"{intermediateFilePath}\" >nul 2>nul");

				int beginOfCurrentFrag = 0;
				int restPartDuration = 0;
				while (beginOfCurrentFrag < inputFileDuration)
				{
					restPartDuration = inputFileDuration - beginOfCurrentFrag;
					if (restPartDuration < partDuration) // хвостик в данном файле, к нему присоединяем куски из будущих входных файлов
					{
						break;
					}
					// Фрагменты целиком, укладывающиеся в рамки данного файла

					var extraParams = GetVideoAndAudioConversionParameters(trConfig.VideoBitrate, ignoreAudio);
					// D10 zero-pads the start second, so names have equal length and sort by time
					// as text. -pts_offset makes each segment's timestamps begin at that Unix
					// second.
					AddCommandFile($"{position}.{unixStartTimeSec:D10}_1", $"-v error -ss {beginOfCurrentFrag} " + $"-accurate_seek -i \"{intermediateFilePath}\"" + $"{extraParams} -pts_offset {unixStartTimeSec} " + $"-t {partDuration} -y \"{outputPath}\\{unixStartTimeSec:D10}.spif\"");
					unixStartTimeSec += partDuration;
					wallTimeSec += partDuration;
					beginOfCurrentFrag += partDuration;
				}
				restPartDuration = inputFileDuration - beginOfCurrentFrag;

				// Reset before the tail, so the last file leaves no carry-over.
				partialPartDuration = 0;
				if (restPartDuration > 0)
				{
					// Обслуживаем хвостик в текущем входном видеофайле. 
					var forward = $"{position}.{unixStartTimeSec:D10}";
					// The last file's tail is encoded alone, so the final segment can be shorter
					// than partDuration.
					if (fileIndex < files.Length - 1)
					{
						// Добавляем части из следующих входных видеофайлов
						// Заранее вычисляем левый сдвиг для файлов будущих входных видеофайлов
						partialPartDuration = partDuration - restPartDuration;
						var temporary1 = GetTemporaryFileFullPath("_temporary1.mp4");
						var temporary2 = GetTemporaryFileFullPath("_temporary2.mp4");
						var concatListName = forward + "_concat.txt"; // формируем файл со списком входных файлов для ffmpeg только что созданного сегмента
						var concatListPath = GetTemporaryFileFullPath(concatListName);
						// Stored without .cmd because it is the input list for the concat demuxer,
						// not a command.
						allTasks.Add(concatListName, GenerateConcatFileContent(temporary1, temporary2));

						// Трансэцнодируем фрагмент-хвостик входного видео в первый временный файл с определённой скоростью плавающего кадра и прочим
						// См. https://superuser.com/questions/1056287/ffmpeg-concat-2-mp4-files
						tempCodecArgs = GetVideoAndAudioTempParameters(files[fileIndex + 1].IsNoAudio || trConfig.IgnoreAudio);
						// Stream copy of the tail. The intermediate has a keyframe every 15
						// frames, one per second at 15 fps, so whole-second cut points fall on a
						// keyframe.
						AddCommandFile($"{forward}__1{ConcatTaskMark}", $"-v error -ss {beginOfCurrentFrag} -accurate_seek -i " + $"\"{intermediateFilePath}\" -c copy -t {restPartDuration} -y \"{temporary1}\"");

						// Encoded with the same temporary parameters as the intermediates, so the
						// concat demuxer can join both parts with -c copy. The next file starts
						// where this tail ends, so its overlay time does too.
						AddCommandFile($"{forward}__2{ConcatTaskMark}", $"-v error -i \"{files[fileIndex + 1].FileName}\" {tempCodecArgs} " + $"{GetVideoFiltersString(config, wallTimeSec + restPartDuration, trConfig)} " + $"-t {partialPartDuration} -y \"{temporary2}\"");
						// The spliced file replaces the intermediate for the final cut below,
						// which then starts at 0.
						intermediateFilePath = GetTemporaryFileFullPath("_temporary3.mp4");
						beginOfCurrentFrag = 0; // склеенный фрагмент кодируется с начала
						AddCommandFile($"{forward}__3{ConcatTaskMark}", $"-v error -f concat -safe 0 -i \"{concatListPath}\" -c copy -t {partDuration} -y \"{intermediateFilePath}\"");
						AddCommandFile($"{forward}_del", $"del \"{temporary1}\" \"{temporary2}\" \"{intermediateFilePath}\" \"{concatListPath}\" >nul 2>nul");
					}
					var extraParams = GetVideoAndAudioConversionParameters(trConfig.VideoBitrate, ignoreAudio);
					AddCommandFile($"{forward}_1", $"-v error -ss {beginOfCurrentFrag} -accurate_seek -i \"{intermediateFilePath}\" " + $"{extraParams} -pts_offset {unixStartTimeSec} " + $"-t {partDuration} -y \"{outputPath}\\{unixStartTimeSec:D10}.spif\"");
					unixStartTimeSec += partDuration;
					wallTimeSec += partDuration;
				}
			}

			return allTasks;
		}

		private static string GetVideoAndAudioConversionParameters(string videoBitrate, bool isNoAudio)
		{
			// keyint 225 at -r 15 puts a keyframe every 15 s in each output segment. Audio is
			// copied from the intermediate.
			return " -c:v libx264" + " -x264opts crf=23:keyint=225:min-keyint=225:bframes=0:vbv-maxrate=256:vbv-bufsize=256" + " -pix_fmt yuv420p" + " -b:v " + videoBitrate + " -r 15" + (isNoAudio ? " -an" : " -c:a copy");
		}

		private static string GetVideoAndAudioTempParameters(bool isNoAudio)
		{
			// keyint 15 at 15 fps gives a keyframe each second, so whole-second seeks and cuts
			// work. Audio is resampled to 48 kHz so spliced parts match.
			return "-c:v libx264 -x264opts crf=23:keyint=15:min-keyint=15" + " -pix_fmt yuv420p" + " -r 15" + " " + (isNoAudio ? "-an" : "-ar 48000");
		}

		private static string GetVideoFiltersString(ItemConfig config, int unixTimeOffset, TranscodeConfig trConfig)
		{
			var filters = new List<string>();
			if (trConfig.ScaleHorizontalToPixels != null) /* масштабируем */
			{
				// -2 keeps the aspect ratio with an even height, which yuv420p requires.
				filters.Add($"scale={trConfig.ScaleHorizontalToPixels.Value}:-2");
			}

			if (trConfig.SignAlign != ItemAlign.None)
			{
				GetTextPositionByTag(trConfig.SignAlign, 0, trConfig.TextOverlayOffsetPixels, out var xPosition, out var yPosition);
				filters.Add($"drawtext=fontfile='Arial.ttf': text='{GetLocationOverlayText(config, trConfig.RegionIndex)}': fontcolor=white@0.8: " + $"x={xPosition}: y={yPosition}: shadowx=1: shadowy=1: box=1: boxcolor=black@0.45: boxborderw=3");
			}

			if (trConfig.TimestampAlign != ItemAlign.None)
			{
				// When both overlays share a corner, the timestamp is moved 20 px away from the
				// edge so it does not cover the sign.
				var offsetY = trConfig.TimestampAlign == trConfig.SignAlign ? 20 : 0;
				GetTextPositionByTag(trConfig.TimestampAlign, offsetY, trConfig.TextOverlayOffsetPixels, out var xPosition, out var yPosition);
				// pts plus unixTimeOffset is printed as UTC, so passing wall-clock seconds shows
				// local time. Colons are escaped because they separate options inside the filter.
				filters.Add($"drawtext=fontfile='Arial.ttf': text='%{{pts \\: gmtime \\: {unixTimeOffset}}} {trConfig.TimeZoneContent.Replace(":", "\\:")}': " + $"fontcolor=white@0.8: x={xPosition}: y={yPosition}: shadowx=1: shadowy=1: box=1: boxcolor=black@0.45: boxborderw=3");
			}

			var overlayFiltersString = string.Join(", ", filters);
			return overlayFiltersString.Length > 0 ? $"-vf \"{overlayFiltersString}\"" : "";
		}

		/// <summary>
		/// Starts at top-left, and x and y are switched independently, so the two checks give all
		/// four corners.
		/// </summary>
		private static void GetTextPositionByTag(ItemAlign align, int offsetY, int textOverlayOffsetPixels, out string xPosition, out string yPosition)
		{
			xPosition = $"{textOverlayOffsetPixels}";
			yPosition = $"({textOverlayOffsetPixels}+{offsetY})"; // Верх-лево

			if (align == ItemAlign.RightBottom || align == ItemAlign.RightTop)
			{
				xPosition = $"(w-text_w-{textOverlayOffsetPixels})"; // Право
			}

			if (align == ItemAlign.LeftBottom || align == ItemAlign.RightBottom)
			{
				yPosition = $"(h-text_h-{textOverlayOffsetPixels}-{offsetY})"; // Низ
			}
		}

		private static double DateTimeToUnixTime(DateTime datetime)
		{
			var span = new DateTime(1970, 1, 1);
			// DateTime.Kind is ignored: the value is read as if it were UTC.
			return (datetime - span).TotalMilliseconds / 1000d;
		}

		private static string GetLocationOverlayText(ItemConfig config, string regionIndex)
		{
			var ppe = config.ppe.PadLeft(4, '0');
			var auditory = config.auditory.PadLeft(4, '0');
			var camera = $"{config.camera + 1}".PadLeft(2, '0');

			// Example: region "5", ppe "12", auditory "3" and camera 0 give "P05 K0012 A0003 H01".
			// A null region prints "н/д".
			return $"P{regionIndex?.PadLeft(2, '0') ?? "н/д"}" + $" K{ppe} A{auditory} H{camera}";
		}

		private static string GenerateConcatFileContent(string firstFilePath, string secondFilePath)
		{
			// One "file" line per input in concat demuxer format. -safe 0 in the caller lets it
			// accept these absolute paths.
			return $"file '{firstFilePath}'{Environment.NewLine}file '{secondFilePath}'";
		}
	}
}
