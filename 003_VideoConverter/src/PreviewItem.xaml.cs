/*
 * Shows one video file as a WPF list item: its name, size, duration, a thumbnail and a no-audio
 * icon, plus arrows and a close button that only raise events for the owner to handle.
 * RegeneratePreview runs on a worker task. It first runs ffmpeg to read the duration, start,
 * bitrate and audio streams from its text output, falling back to a full decode when the duration
 * is N/A. It then has ffmpeg write one jpeg frame and hands the image and duration text to the UI
 * thread through Dispatcher. FileName must be set first, because both ffmpeg commands use its
 * path.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace VideoConverter
{
  public partial class PreviewItem : UserControl
  {
    /// <summary>
    /// upArrow is true for the up arrow and false for the down arrow.
    /// </summary>
    public delegate void DlgArrowClicked(PreviewItem sender, bool upArrow);

    public delegate void DlgContextMenu(PreviewItem sender);

    public delegate void DlgUpdateLayout();

    public delegate void DlgWantExit(PreviewItem sender);

    private const int AnimationTimeMs = 200;

    /// <summary>
    /// The full path; the FileName setter shows only its last part on screen.
    /// </summary>
    private string fullPathName;

    private DateTime cTime;

    public DateTime CalculatedTimestamp { get; set; }
    /// <summary>
    /// Set by RegenerateFileInfoTask from the ffmpeg "Duration:" line, or by a full decode when
    /// that line says N/A.
    /// </summary>
    public TimeSpan FileDuration { get; private set; }
    public double FileStartSeconds { get; private set; }
    /// <summary>
    /// The number printed after "bitrate:", or 0 when ffmpeg reports N/A.
    /// </summary>
    public double FileBitrate { get; private set; }
    public string PreviewFileName { get; private set; }
    /// <summary>
    /// False while a regeneration runs; true once the worker returns without throwing, even if no
    /// thumbnail was written.
    /// </summary>
    public bool HasPreview { get; private set; }

    private bool _isNoAudio;
    public bool IsNoAudio
    {
      get => _isNoAudio;
      private set
      {
        _isNoAudio = value;
        // The setter runs on the worker task, so the icon change is marshalled to the UI thread,
        // and the caller blocks until it is applied.
        Dispatcher.Invoke(delegate
        {
          NoAudioIcon.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        });
      }
    }

    public string FileName
    {
      get => fullPathName;
      set
      {
        fullPathName = value;
        TextFileName.Text = Path.GetFileName(value);
        VideoLength.Text = "...";
        // Bytes to mebibytes, e.g. 5,242,880 bytes is 5.00. A missing file makes FileInfo.Length
        // throw.
        double sizeMb = new FileInfo(value).Length / 1048576.0;
        FileSize.Text = string.Format("{0:F2} Мб", sizeMb);
      }
    }

    public string FragmentPosition
    {
      get => FileCTime.Text;
      // A null value becomes an empty string.
      set => FileCTime.Text = value ?? "";
    }

    public event DlgArrowClicked ArrowClicked;

    public event DlgWantExit WantExit;

    public event DlgContextMenu OnContextMenu;

    private void LoadImageFromFile(string imageFileName)
    {
      PreviewImage.Source = new BitmapImage(new Uri(imageFileName));
    }

    public PreviewItem()
    {
      InitializeComponent();
    }

    public void RegeneratePreview()
    {
      HasPreview = false;
      // An exception on the worker is shown in a message box, and HasPreview stays false.
      Task.Run(delegate
      {
        try
        {
          RegeneratePreviewTask();
          HasPreview = true;
        }
        catch (Exception ex)
        {
          MessageBox.Show(ex.Message + ex.StackTrace);
        }
      });
    }

    public void RegeneratePreviewFiller()
    {
      PreviewImage.Source = new BitmapImage(new Uri("/Images/placeholder_video.png", UriKind.Relative));
    }

    private void RegeneratePreviewTask()
    {
      RegenerateFileInfoTask();
      // A random name, made without creating any file, under App.PreviewPath.
      PreviewFileName = Path.Combine(App.PreviewPath, Path.GetRandomFileName() + ".jpg");
      // The frame is taken at half the duration, capped at 5 s: an 8 s clip seeks to 4, a 60 s
      // clip to 5, and a zero duration to 0.
      int seekSeconds = (int)(FileDuration.TotalSeconds / 2.0);
      if (seekSeconds > 5)
      {
        seekSeconds = 5;
      }
      string arguments = $"-y  -i \"{fullPathName}\" -f mjpeg -vframes 1 -ss {seekSeconds} \"{PreviewFileName}\"";
      // Waits at most 10 s; on timeout ffmpeg is stopped and its partial jpeg dropped, and then the
      // thumbnail and duration text stay unchanged.
      using Process thumbnailProcess = Process.Start(new ProcessStartInfo(App.FFmpegOrigPathName, arguments)
      {
        UseShellExecute = false,
        CreateNoWindow = true
      });
      // If Process.Start returned null, the ?. gives null, which is not equal to false, so this
      // block is skipped.
      if (thumbnailProcess?.WaitForExit(10000) == false)
      {
        thumbnailProcess.Kill();
        thumbnailProcess.WaitForExit();
        File.Delete(PreviewFileName);
      }
      // The file exists only if ffmpeg wrote the frame in time.
      if (File.Exists(PreviewFileName))
      {
        Dispatcher.Invoke(delegate
        {
          LoadImageFromFile(PreviewFileName);
          // The hh format drops whole days, so a 25-hour duration shows as 01:00:00.
          VideoLength.Text = $"{FileDuration:hh\\:mm\\:ss}";
        });
      }
    }

    private void RegenerateFileInfoTask()
    {
      IsNoAudio = false;
      using Process process = Process.Start(new ProcessStartInfo(App.FFmpegOrigPathName, "-i \"" + fullPathName + "\"")
      {
        RedirectStandardError = true,
        RedirectStandardOutput = true,
        UseShellExecute = false,
        CreateNoWindow = true
      });
      if (process != null)
      {
        // ffmpeg -i with no output file prints the stream information, so both streams are joined
        // and scanned line by line.
        string[] lines = (process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd()).Split('\n');
        bool hasAudioStream = false;
        for (int i = 0; i < lines.Length; i++)
        {
          string line = lines[i].Trim();
          // These markers set IsNoAudio even when an audio stream is listed; the stream check below
          // can only set it to true, never clear it.
          if (line.Contains("unspecified sample format") || line.Contains("pcm_alaw"))
          {
            IsNoAudio = true;
          }
          if (line.Contains("Stream #") && line.Contains("Audio"))
          {
            hasAudioStream = true;
          }
          // For example, the line "Duration: 00:01:23.45, start: 0.000000, bitrate: 1234 kb/s"
          // splits on spaces. The value after "Duration:" is 00:01:23.45, the value after "start:"
          // is 0.0, and the value after "bitrate:" is 1234. The "kb/s" token falls through to
          // continue.
          if (line.StartsWith("Duration:"))
          {
            string[] tokens = line.Split(' ');
            for (int j = 0; j < tokens.Length; j++)
            {
              string token = tokens[j].ToLower();
              if (token.StartsWith("duration"))
              {
                string durationText = tokens[j + 1].Trim(',');
                FileDuration = durationText.ToLower().Contains("n/a") ? GetFileLengthByDecode() : TimeSpan.Parse(durationText, CultureInfo.InvariantCulture);
                // This skips the value token that was just consumed.
                j++;
              }
              else if (token.StartsWith("start"))
              {
                FileStartSeconds = double.Parse(tokens[j + 1].Trim(','), CultureInfo.InvariantCulture);
                j++;
              }
              else
              {
                if (!token.StartsWith("bitrate"))
                {
                  continue;
                }
                FileBitrate = 0.0;
                string bitrateText = tokens[j + 1].Trim(',');
                if (!bitrateText.ToLower().Contains("n/a"))
                {
                  FileBitrate = double.Parse(bitrateText, CultureInfo.InvariantCulture);
                }
                j++;
              }
            }
          }
        }
        // Any file whose output lists no "Stream #… Audio" line is marked as having no audio.
        if (!hasAudioStream)
        {
          IsNoAudio = true;
        }
      }
    }

    /// <summary>
    /// Decodes the whole file into the null muxer and reads the elapsed time from ffmpeg's final
    /// progress line. This is slow but works when the container reports no duration.
    /// </summary>
    private TimeSpan GetFileLengthByDecode()
    {
      using Process process = Process.Start(new ProcessStartInfo(App.FFmpegOrigPathName, "-i \"" + fullPathName + "\" -f null -")
      {
        RedirectStandardError = true,
        RedirectStandardOutput = true,
        UseShellExecute = false,
        CreateNoWindow = true
      });
      if (process != null)
      {
        string[] lines = (process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd()).Split('\n');
        foreach (string line in lines)
        {
          string lowerLine = line.ToLower();
          // The line is lowercased first, so "Lsize=" in the output matches "lsize=".
          if (lowerLine.Contains("frame=") && lowerLine.Contains("fps=") && lowerLine.Contains("lsize=") && lowerLine.Contains("time="))
          {
            // This takes the 11 characters after "time=", e.g. "time=00:01:23.45 bitrate" yields
            // 00:01:23.45. Only the first matching line is used.
            return TimeSpan.Parse(lowerLine.Substring(lowerLine.IndexOf("time=", StringComparison.InvariantCulture) + 5, 11).Trim(), CultureInfo.InvariantCulture);
          }
        }
      }
      // If no progress line was found, the duration is zero.
      return TimeSpan.FromMilliseconds(0.0);
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
      base.OnMouseEnter(e);
      // On hover, the arrows and close button fade to full opacity over AnimationTimeMs.
      MyAnimations.AnimateOpacity(UpArrow, UpArrow.Opacity, 1.0, AnimationTimeMs, 0.0);
      MyAnimations.AnimateOpacity(DownArrow, DownArrow.Opacity, 1.0, AnimationTimeMs, 0.0);
      MyAnimations.AnimateOpacity(BtnClose, BtnClose.Opacity, 1.0, AnimationTimeMs, 0.0);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
      base.OnMouseLeave(e);
      // On leave, the arrows fade back to 0.6 while the close button hides completely.
      MyAnimations.AnimateOpacity(UpArrow, UpArrow.Opacity, 0.6, AnimationTimeMs, 0.0);
      MyAnimations.AnimateOpacity(DownArrow, DownArrow.Opacity, 0.6, AnimationTimeMs, 0.0);
      MyAnimations.AnimateOpacity(BtnClose, BtnClose.Opacity, 0.0, AnimationTimeMs, 0.0);
    }

    private void UpArrowGrid_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
      ArrowClicked?.Invoke(this, true);
    }

    private void DownArrowGrid_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
      ArrowClicked?.Invoke(this, false);
    }

    private void OnExit(object sender, MouseButtonEventArgs e)
    {
      // Only raises the event; removing the item is up to the subscriber.
      WantExit?.Invoke(this);
    }

    private void OnMouseRButtonDown(object sender, MouseButtonEventArgs e)
    {
      OnContextMenu?.Invoke(this);
    }
  }
}
