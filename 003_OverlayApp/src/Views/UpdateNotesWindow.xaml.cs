/*
 * Shows update-notes text in a window that can be resized by a UI scale, which is applied to both
 * the content transform and the window size.
 */
using System.Windows;

namespace OverlayApp.Views
{
    /// <summary>
    /// 更新内容を表示するウィンドウ。
    /// </summary>
    public partial class UpdateNotesWindow : Window
    {
        public UpdateNotesWindow(string notes, double scale)
        {
            InitializeComponent();
            NotesText.Text = notes;

            // UIスケールを適用（0以下または1.0なら未適用）
            if (scale > 0 && scale != 1.0)
            {
                MainScaleTransform.ScaleX = scale;
                MainScaleTransform.ScaleY = scale;
                // スケールに合わせてウィンドウサイズも調整
                this.Width *= scale;
                // The window size is multiplied after InitializeComponent, so its existing size is
                // the base: scale 1.25 turns 400 × 300 into 500 × 375.
                this.Height *= scale;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
