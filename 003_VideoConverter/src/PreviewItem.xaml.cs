using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace VideoConverter
{
  public partial class PreviewItem : UserControl
  {
    public delegate void DlgArrowClicked(PreviewItem sender, bool upArrow);

    public delegate void DlgContextMenu(PreviewItem sender);

    public delegate void DlgUpdateLayout();

    public delegate void DlgWantExit(PreviewItem sender);

    private const int AnimationTimeMs = 200;

    private string fullPathName;

    private DateTime cTime;

    public DateTime touch;

    public DateTime CalculatedTimestamp { get; set; }
    public TimeSpan FileDuration { get; private set; }
    public double FileStartSeconds { get; private set; }
    public double FileBitrate { get; private set; }
    public string PreviewFileName { get; private set; }
    public bool HasPreview { get; private set; }

    private bool _isNoAudio;
    public bool IsNoAudio
    {
      get => _isNoAudio;
      private set
      {
        _isNoAudio = value;
        // Runs on the worker thread from RegeneratePreview, so the icon must be changed on the UI
        // thread.
        Dispatcher.Invoke(delegate
        {
          return NoAudioIcon.Visibility = (value ? Visibility.Visible : Visibility.Hidden);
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
        // Bytes to MiB, e.g. 5242880 bytes shows "5.00 Мб". The setter throws if the file does not
        // exist.
        double num = (double)new FileInfo(value).Length / 1048576.0;
        FileSize.Text = string.Format("{0:F2} Мб", num);
      }
    }

    public string FragmentPosition
    {
      get => FileCTime.Text;
      set => FileCTime.Text = ((value != null) ? value : "");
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
      // HasPreview stays false until the background task has finished without throwing.
      HasPreview = false;
      Task.Run(delegate
      {
        try
        {
          RegeneratePreviewTask();
          HasPreview = true;
        }
        catch (Exception ex)
        {
          // Failures are shown to the user rather than rethrown, because an exception inside
          // Task.Run would otherwise go unobserved.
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
      // Seek point is half the duration, capped at 5 s; e.g. a 7.9 s clip gives 3 and a 60 s clip
      // gives 5. A clip under 2 s seeks to 0.
      int num = (int)(FileDuration.TotalSeconds / 2.0);
      if (num > 5)
      {
        num = 5;
      }
      string arguments = $"-y  -i \"{this.fullPathName}\" -f mjpeg -vframes 1 -ss {num} \"{PreviewFileName}\"";
      // Waits at most 10 s; on timeout ffmpeg is stopped and its partial jpeg dropped, and then the
      // thumbnail and duration text stay unchanged.
      using Process thumbnailProcess = Process.Start(new ProcessStartInfo(App.FFmpegOrigPathName, arguments)
      {
        UseShellExecute = false,
        CreateNoWindow = true
      });
      if (thumbnailProcess?.WaitForExit(10000) == false)
      {
        thumbnailProcess.Kill();
        thumbnailProcess.WaitForExit();
        File.Delete(PreviewFileName);
      }
      if (File.Exists(PreviewFileName))
      {
        // Image and text controls belong to the UI thread.
        Dispatcher.Invoke(delegate
        {
          LoadImageFromFile(PreviewFileName);
          VideoLength.Text = $"{this.FileDuration:hh\\:mm\\:ss}";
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
        // ffmpeg writes the "-i" report to stderr. Stderr is read to the end before stdout, so the
        // process must finish writing stderr before stdout is drained.
        string[] array = (process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd()).Split('\n');
        bool flag = false;
        string[] array2 = array;
        for (int i = 0; i < array2.Length; i++)
        {
          string text = array2[i].Trim();
          // These markers set IsNoAudio even when an audio stream is listed; the flag check below
          // can only set it to true, never clear it.
          if (text.Contains("unspecified sample format") || text.Contains("pcm_alaw"))
          {
            IsNoAudio = true;
          }
          if (text.Contains("Stream #") && text.Contains("Audio"))
          {
            flag = true;
          }
          if (text.StartsWith("Duration:"))
          {
            string[] array3 = text.Split(' ');
            for (int j = 0; j < array3.Length; j++)
            {
              string text2 = array3[j].ToLower();
              if (text2.StartsWith("duration"))
              {
                // Token after "Duration:" is read at j + 1 and j is then advanced past it; a line
                // ending right after the keyword would index past the array and throw.
                string text3 = array3[j + 1].Trim(',');
                // ffmpeg reports "N/A" when the container carries no duration; the whole file is
                // then decoded to measure it, which can take as long as a full pass over the file.
                this.FileDuration = (text3.ToLower().Contains("n/a") ? GetFileLengthByDecode() : TimeSpan.Parse(array3[j + 1].Trim(','), CultureInfo.InvariantCulture));
                j++;
              }
              else if (text2.StartsWith("start"))
              {
                this.FileStartSeconds = double.Parse(array3[j + 1].Trim(','), CultureInfo.InvariantCulture);
                j++;
              }
              else
              {
                if (!text2.StartsWith("bitrate"))
                {
                  continue;
                }
                this.FileBitrate = 0.0;
                string text4 = array3[j + 1].Trim(',');
                if (!text4.ToLower().Contains("n/a"))
                {
                  this.FileBitrate = double.Parse(text4, CultureInfo.InvariantCulture);
                }
                j++;
              }
            }
          }
        }
        // No "Stream #... Audio" line at all means the file has no audio track.
        if (!flag)
        {
          IsNoAudio = true;
        }
      }
    }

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
        string[] array = (process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd()).Split('\n');
        foreach (string text in array)
        {
          string text2 = text.ToLower();
          if (text2.Contains("frame=") && text2.Contains("fps=") && text2.Contains("lsize=") && text2.Contains("time="))
          {
            // Takes the 11 characters after "time=", which fits the hh:mm:ss.cc form; the first
            // line with all four progress keys wins.
            return TimeSpan.Parse(text2.Substring(text2.IndexOf("time=", StringComparison.InvariantCulture) + 5, 11).Trim(), CultureInfo.InvariantCulture);
          }
        }
      }
      // Zero is returned when ffmpeg cannot be started or no progress line is found.
      return TimeSpan.FromMilliseconds(0.0);
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
      base.OnMouseEnter(e);
      // The constant 200.0 is the same value as AnimationTimeMs.
      MyAnimations.AnimateOpacity(UpArrow, UpArrow.Opacity, 1.0, 200.0, 0.0);
      MyAnimations.AnimateOpacity(DownArrow, DownArrow.Opacity, 1.0, 200.0, 0.0);
      MyAnimations.AnimateOpacity(BtnClose, BtnClose.Opacity, 1.0, 200.0, 0.0);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
      base.OnMouseLeave(e);
      MyAnimations.AnimateOpacity(UpArrow, UpArrow.Opacity, 0.6, 200.0, 0.0);
      MyAnimations.AnimateOpacity(DownArrow, DownArrow.Opacity, 0.6, 200.0, 0.0);
      MyAnimations.AnimateOpacity(BtnClose, BtnClose.Opacity, 0.0, 200.0, 0.0);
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
      WantExit?.Invoke(this);
    }

    private void OnMouseRButtonDown(object sender, MouseButtonEventArgs e)
    {
      OnContextMenu?.Invoke(this);
    }
  }
}
