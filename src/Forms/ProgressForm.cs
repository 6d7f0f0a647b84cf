using System.Threading;
using System.Windows.Forms;

namespace GalbeNor.Forms
{
    /// <summary>
    /// Shows the progress of a long read or write (0 to 100) and lets the user cancel it. The
    /// work checks GetCancellationToken() and stops with OperationCanceledException.
    /// </summary>
    public class ProgressForm : Form
    {
        private readonly ProgressBar progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Dock = DockStyle.Top };
        private readonly Button cancelButton = new Button { Text = "Cancel", Dock = DockStyle.Bottom };
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public ProgressForm()
        {
            Text = "Progress";
            Width = 400;
            Height = 120;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(progressBar);
            Controls.Add(cancelButton);
            cancelButton.Click += (sender, e) => cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Moves the bar, then handles pending clicks, so Cancel works while the work runs on
        /// this thread.
        /// </summary>
        public void UpdateProgress(int progress)
        {
            progressBar.Value = progress;
            Application.DoEvents();
        }

        public CancellationToken GetCancellationToken()
        {
            return cancellationTokenSource.Token;
        }
    }
}
