/*
 * Loads the picture whose path is args[0] into a window where it scrolls inside a fill-docked
 * panel. Two menu items each open a modal dialog that is handed that same PictureBox, so the
 * dialogs work on the image the window shows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sample
{
    static class Program
    {
        /// <summary>
        /// Shows the picture named by args[0]; each menu item opens its dialog over it.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Form FrmMain = new Form();
            Panel PnlBack = new Panel();
            PictureBox PicBack = new PictureBox();
            MenuStrip MnuMain = new MenuStrip();
            PicBack.SizeMode = PictureBoxSizeMode.AutoSize;
            // With no command-line argument, args[0] throws IndexOutOfRangeException before any
            // window appears.
            PicBack.Image = new Bitmap(args[0]);
            PnlBack.AutoScroll = true;
            PnlBack.Dock = DockStyle.Fill;
            PnlBack.Controls.Add(PicBack);
            MnuMain.Items.Add("局部亮度改变", null, (sender, e) => new FrmIlluminationChange(PicBack).ShowDialog());
            MnuMain.Items.Add("无缝拼接", null, (sender, e) => new FrmSeamlessStitching(PicBack).ShowDialog());
            FrmMain.Controls.Add(PnlBack);
            // The menu is added after the fill panel so that it docks first and the panel fills
            // only the space below it.
            FrmMain.Controls.Add(MnuMain);
            FrmMain.ClientSize = new Size(1024, 768);
            Application.Run(FrmMain);
        }
    }
}
