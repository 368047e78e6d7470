using System.Drawing;
using System.Windows.Forms;

namespace SetupHelper.Forms
{
    // Shows the progress of a setup step: a title, a subtitle, a bar over min..max and the current message
    public class FrmProgressBar : Form
    {
        private Label lblTitle;
        private Label lblSubTitle;
        private Label lblMessage;
        private ProgressBar progressBar;

        public FrmProgressBar(string formText, string title, string subTitle, int min, int max)
        {
            Text = formText;
            ClientSize = new Size(400, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;

            lblTitle = new Label { Text = title, Location = new Point(12, 10), Size = new Size(376, 20), Font = new Font(Font, FontStyle.Bold) };
            lblSubTitle = new Label { Text = subTitle, Location = new Point(12, 32), Size = new Size(376, 20) };
            progressBar = new ProgressBar { Minimum = min, Maximum = max, Location = new Point(12, 58), Size = new Size(376, 23) };
            lblMessage = new Label { Location = new Point(12, 90), Size = new Size(376, 20) };
            Controls.AddRange(new Control[] { lblTitle, lblSubTitle, progressBar, lblMessage });
        }

        public void UpdateProgress(int value, string message)
        {
            progressBar.Value = value;
            lblMessage.Text = message;
        }

        public void CloseForm()
        {
            Close();
        }
    }
}
