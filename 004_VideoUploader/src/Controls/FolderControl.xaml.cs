/*
 * A WPF card for one upload folder: it shows a FolderInfo's region, auditory, point code and time
 * range, and shows the state through one of four icons plus a status line. Hovering highlights the
 * card and reveals a remove button whose press raises RemoveClicked with this control, leaving
 * removal to the subscriber. An info button opens a popup whose error text can be copied to the
 * clipboard.
 */
using System;
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace VideoUploader.Controls
{
    /// <summary>
    /// Логика взаимодействия для FolderControl.xaml
    /// </summary>
    public partial class FolderControl : UserControl
    {
        public delegate void DlgOnRemoveClicked(FolderControl sender);

        public event DlgOnRemoveClicked RemoveClicked;

        public enum FolderStates
        {
            Idle,
            Upload,
            Done,
            Fail
        }

        private FolderStates _folderState;

        public FolderStates FolderState
        {
            get => _folderState;
            // Exactly one icon is Visible for any enum value; the others are Hidden, so they keep
            // their layout space. The status text is rebuilt from "Статус: " on each set, e.g.
            // Done gives "Статус: готово".
            set
            {
                _folderState = value;
                IconIdle.Visibility = value == FolderStates.Idle ? Visibility.Visible : Visibility.Hidden;
                IconUpload.Visibility = value == FolderStates.Upload ? Visibility.Visible : Visibility.Hidden;
                IconDone.Visibility = value == FolderStates.Done ? Visibility.Visible : Visibility.Hidden;
                IconFail.Visibility = value == FolderStates.Fail ? Visibility.Visible : Visibility.Hidden;

                TextStatus.Text = "Статус: ";
                if (value == FolderStates.Idle)
                {
                    TextStatus.Text += "ожидание";
                }
                if (value == FolderStates.Upload)
                {
                    TextStatus.Text += "загрузка";
                }
                if (value == FolderStates.Done)
                {
                    TextStatus.Text += "готово";
                }
                if (value == FolderStates.Fail)
                {
                    TextStatus.Text += "неудача";
                }
            }
        }

        public string FolderTextStatus
        {
            get => TextStatus.Text;
            // Replaces the whole status line; the next FolderState assignment overwrites it again.
            set => TextStatus.Text = value;
        }

        private FolderInfo _info;

        public FolderInfo Info
        {
            get => _info;
            // The value must not be null, since its members are read right away to fill the text
            // fields.
            set
            {
                _info = value;

                TextRegion.Text = $"Регион: ({_info.RegionId}) ...";
                TextAuditory.Text = "Аудитория: " + _info.AuditoryNumber;
                TextPpe.Text = "Код ППЭ: " + _info.PointId;
                TextBegin.Text = $"Начало: {_info.FilesTimestampFrom}";
                TextEnd.Text = $"Конец: {_info.FilesTimestampTo}";
            }
        }

        public FolderControl()
        {
            // Must run before FolderState is set, because that setter writes to named elements
            // created here.
            InitializeComponent();

            FolderState = FolderStates.Idle;
        }

        private void RootCanvas_OnMouseEnter(object sender, MouseEventArgs e)
        {
            RootCanvas.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));
            RemoveButton.Visibility = Visibility.Visible;
        }

        private void RootCanvas_OnMouseLeave(object sender, MouseEventArgs e)
        {
            RootCanvas.Background = Brushes.Transparent;
            RemoveButton.Visibility = Visibility.Hidden;
        }

        private void RemoveButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            RemoveButton.Opacity = 1.0;
        }

        private void RemoveButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            RemoveButton.Opacity = 0.7;
        }

        private void RemoveButton_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Raised on mouse down; nothing happens if there is no subscriber.
            RemoveClicked?.Invoke(this);
        }

        private void InfoButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorTextPopup.IsOpen = true;
        }

        private void CopyButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard errors are swallowed, so a click on the copy button never throws.
                Clipboard.SetText(TextError.Text);
            }
            catch (Exception)
            {
                // ignore
            }
        }
    }
}
