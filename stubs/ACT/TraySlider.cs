// Stand-in for Advanced Combat Tracker's tray notification: a small window with a title, a text and one
// or two buttons, closed by a button or after ShowDurationMs.
using System;
using System.Windows.Forms;

namespace Advanced_Combat_Tracker
{
    public class TraySlider : Form
    {
        public enum ButtonLayoutEnum { OneButton, TwoButton }

        public Label TrayTitle = new Label { Dock = DockStyle.Top, Height = 24 };
        public Label TrayText = new Label { Dock = DockStyle.Fill };
        public Button ButtonSW = new Button { Dock = DockStyle.Left };
        public Button ButtonSE = new Button { Dock = DockStyle.Right };
        public ButtonLayoutEnum ButtonLayout = ButtonLayoutEnum.OneButton;
        public int ShowDurationMs = 5000;

        public TraySlider()
        {
            Width = 360;
            Height = 200;
            TopMost = true;
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            buttons.Controls.Add(ButtonSW);
            buttons.Controls.Add(ButtonSE);
            Controls.Add(TrayText);
            Controls.Add(TrayTitle);
            Controls.Add(buttons);
            ButtonSW.Click += (s, e) => Close();
            ButtonSE.Click += (s, e) => Close();
        }

        public void ShowTraySlider()
        {
            ButtonSW.Visible = ButtonLayout == ButtonLayoutEnum.TwoButton;
            var timer = new Timer { Interval = ShowDurationMs };
            timer.Tick += (s, e) => { timer.Dispose(); Close(); };
            timer.Start();
            // The stub shows an ordinary window at the default position, while ACT's slider
            // appears at the screen corner by the tray.
            Show();
        }
    }
}
