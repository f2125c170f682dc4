/*
 * Previews a second picture stitched onto the caller's image by a native routine, drawing each
 * result straight into the caller's PictureBox. The constructor keeps a copy of the caller's image
 * in PicClone as the first source. Loading the form, choosing a file and changing any option all
 * call UpdateImage. UpdateImage locks both sources, sizes an output for the chosen direction, runs
 * the routine and swaps the output into PicBack. The offset slider and number box are kept in step
 * with each other. Closing with OK keeps the last preview; any other result puts back a copy of
 * the saved original, and that copy is freed either way.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sample
{
    public class FrmSeamlessStitching : Form
    {
        /// <summary>
        /// The caller's PictureBox, used both as the preview surface and as the place the final
        /// result is left.
        /// </summary>
        private PictureBox PicBack;
        /// <summary>
        /// Never shown on the form; it only holds the untouched copy of the caller's image, so
        /// every preview starts from the original and not from an earlier result.
        /// </summary>
        private PictureBox PicClone = new PictureBox();
        private IContainer components;
        private Button btnCancel;
        private Button btnOk;
        private GroupBox groupBox;
        private TrackBar Offset;
        private Label Label1;
        private Panel panel1;
        private Label label3;
        private GroupBox groupBox1;
        private Button CmdStitching;
        private TextBox TxtPath;
        private Label label7;
        private PictureBox PicStitching;
        private Label label5;
        private RadioButton RadVert;
        private RadioButton RadHori;
        private CheckBox ChkSeamless;
        private NumericUpDown OffsetUpDown;

        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory", SetLastError = true)]
        public extern static void CopyMemory(IntPtr Dest, IntPtr Src, Int32 Length);

        /// <summary>
        /// The BitmapData objects are passed to the native routine while their bitmaps are locked.
        /// Direction is 0 for side by side and 1 for stacked, and Blend is 1 or 0 from the seamless
        /// check box.
        /// </summary>
        [DllImport("PossionBlending.dll", EntryPoint = "IM_SeamlessStitching", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern Int32 IM_SeamlessStitching(BitmapData Src1, BitmapData Src2, BitmapData Dest, Int32 Direction, Int32 Offset, Int32 Blend);

        private void UpdateImage()
        {
            // Until a second picture has been chosen there is nothing to stitch, so the caller's
            // image stays as it is.
            if (PicStitching.Image != null)
            {
                Bitmap BitmapSrc1 = (Bitmap)PicClone.Image;
                Bitmap BitmapSrc2 = (Bitmap)PicStitching.Image;

                // The original image (kept in PicClone) is the first source and the loaded
                // picture the second.
                BitmapData BitmapDataSrc1 = BitmapSrc1.LockBits(new Rectangle(0, 0, BitmapSrc1.Width, BitmapSrc1.Height),
                                                                                     ImageLockMode.ReadWrite, BitmapSrc1.PixelFormat);
                BitmapData BitmapDataSrc2 = BitmapSrc2.LockBits(new Rectangle(0, 0, BitmapSrc2.Width, BitmapSrc2.Height),
                                                                                     ImageLockMode.ReadWrite, BitmapSrc2.PixelFormat);
                Stopwatch MyStopwatch = new Stopwatch();

                Bitmap BitmapDest;
                // Side by side, the widths add and the original's height is kept, so 400x300 plus
                // 200x300 gives 600x300. Stacked, the heights add and the original's width is
                // kept.
                if (RadHori.Checked)
                {
                    BitmapDest = new Bitmap(PicClone.Image.Width + PicStitching.Image.Width, PicClone.Image.Height, PicClone.Image.PixelFormat);
                }
                else
                {
                    BitmapDest = new Bitmap(PicClone.Image.Width, PicClone.Image.Height + PicStitching.Image.Height, PicClone.Image.PixelFormat);
                }

                BitmapData BitmapDataDest;
                // Entry i is set to the grey (i, i, i), so entry 128 is mid-grey and the index
                // values written into an 8-bit result show as grey levels.
                if (BitmapDest.PixelFormat == PixelFormat.Format8bppIndexed)
                {
                    ColorPalette Palette = BitmapDest.Palette;
                    for (int i = 0; i < Palette.Entries.Length; i++)
                    {
                        Palette.Entries[i] = Color.FromArgb(255, i, i, i);
                    }
                    BitmapDest.Palette = Palette;
                }
                // The palette is set before locking, and the output takes the original's pixel
                // format, which is why both sources must share one format.
                BitmapDataDest = BitmapDest.LockBits(new Rectangle(0, 0, BitmapDest.Width, BitmapDest.Height),
                                                                                     ImageLockMode.ReadWrite, BitmapDest.PixelFormat);

                // Only the native call is timed, and the elapsed milliseconds go into the window
                // title.
                MyStopwatch.Start();
                if (RadHori.Checked)
                {
                    IM_SeamlessStitching(BitmapDataSrc1, BitmapDataSrc2, BitmapDataDest, 0, Offset.Value, ChkSeamless.Checked ? 1 : 0);
                }
                else
                {
                    IM_SeamlessStitching(BitmapDataSrc1, BitmapDataSrc2, BitmapDataDest, 1, Offset.Value, ChkSeamless.Checked ? 1 : 0);
                }
                MyStopwatch.Stop();

                // The three locks are released only after the routine returns, because it works on
                // the locked pixel memory.
                BitmapSrc1.UnlockBits(BitmapDataSrc1);
                BitmapSrc2.UnlockBits(BitmapDataSrc2);
                BitmapDest.UnlockBits(BitmapDataDest);

                this.Text = "处理用时：" + MyStopwatch.ElapsedMilliseconds.ToString() + "ms";
                // The image it replaces, the previous preview or at first the caller's picture
                // (PicClone holds its copy), is freed once the new one is shown.
                Image Previous = PicBack.Image;
                PicBack.Image = BitmapDest;
                Previous.Dispose();
            }
        }

        /// <summary>
        /// Writing the number box fires its ValueChanged handler, so moving the slider also
        /// rebuilds the preview.
        /// </summary>
        private void Offset_Scroll(object sender, EventArgs e)
        {
            OffsetUpDown.Value = Offset.Value;
        }

        /// <summary>
        /// Rebuilds once more when the mouse is released, after dragging ends.
        /// </summary>
        private void Offset_MouseUp(object sender, MouseEventArgs e)
        {
            UpdateImage();
        }

        /// <summary>
        /// PicBack must already hold an image, since it is cloned here.
        /// </summary>
        public FrmSeamlessStitching(PictureBox PicBack)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            this.PicBack = PicBack;
            PicClone.Image = (Bitmap)PicBack.Image.Clone();
        }

        private void CmdStitching_Click(object sender, EventArgs e)
        {
            OpenFileDialog OpenFileDlg = new OpenFileDialog();
            OpenFileDlg.RestoreDirectory = true;
            // If the dialog is cancelled, nothing changes and no preview is rebuilt.
            if (OpenFileDlg.ShowDialog() == DialogResult.OK)
            {
                Bitmap BitMap = (Bitmap)Image.FromFile(OpenFileDlg.FileName);
                // The result takes the original's pixel format, so a second picture in another
                // format is refused and freed, and the previous one and its path stay.
                if (BitMap.PixelFormat != PicBack.Image.PixelFormat)
                {
                    MessageBox.Show("拼接图和原始图格式必须一致.");
                    BitMap.Dispose();
                }
                else
                {
                    if (PicStitching.Image != null) PicStitching.Image.Dispose();
                    PicStitching.Image = BitMap;
                    TxtPath.Text = OpenFileDlg.FileName;
                }
                // Runs after a refusal too, so the preview is rebuilt with whichever second
                // picture was kept.
                UpdateImage();
            }

            OpenFileDlg.Dispose();
        }

        private void FrmSeamlessStitching_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Any close other than OK restores a fresh copy of the saved original into the
            // caller's box.
            if (this.DialogResult != DialogResult.OK)
            {
                PicBack.Image = (Bitmap)PicClone.Image.Clone();
            }
            // Freed in every case, because the caller keeps either the preview or the restored
            // copy, never PicClone's own bitmap.
            PicClone.Image.Dispose();
        }

        private void FrmSeamlessStitching_Load(object sender, EventArgs e)
        {
            UpdateImage();
        }

        private void RadHori_CheckedChanged(object sender, EventArgs e)
        {
            UpdateImage();
        }

        private void RadVert_CheckedChanged(object sender, EventArgs e)
        {
            UpdateImage();
        }

        private void ChkSeamless_CheckedChanged(object sender, EventArgs e)
        {
            UpdateImage();
        }

        private void OffsetUpDown_ValueChanged(object sender, EventArgs e)
        {
            // Both controls share the range -500 to 500, so the value always fits the slider.
            Offset.Value = (int)OffsetUpDown.Value;
            UpdateImage();
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.groupBox = new System.Windows.Forms.GroupBox();
            this.RadVert = new System.Windows.Forms.RadioButton();
            this.RadHori = new System.Windows.Forms.RadioButton();
            this.Offset = new System.Windows.Forms.TrackBar();
            this.Label1 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.PicStitching = new System.Windows.Forms.PictureBox();
            this.label3 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.CmdStitching = new System.Windows.Forms.Button();
            this.TxtPath = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.ChkSeamless = new System.Windows.Forms.CheckBox();
            this.OffsetUpDown = new System.Windows.Forms.NumericUpDown();
            this.groupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Offset)).BeginInit();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PicStitching)).BeginInit();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.OffsetUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(667, 309);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(150, 27);
            this.btnCancel.TabIndex = 24;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(511, 309);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(150, 27);
            this.btnOk.TabIndex = 23;
            this.btnOk.Text = "确定";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // groupBox
            // 
            this.groupBox.Controls.Add(this.OffsetUpDown);
            this.groupBox.Controls.Add(this.ChkSeamless);
            this.groupBox.Controls.Add(this.RadVert);
            this.groupBox.Controls.Add(this.RadHori);
            this.groupBox.Controls.Add(this.Offset);
            this.groupBox.Controls.Add(this.Label1);
            this.groupBox.Location = new System.Drawing.Point(417, 133);
            this.groupBox.Name = "groupBox";
            this.groupBox.Size = new System.Drawing.Size(399, 161);
            this.groupBox.TabIndex = 25;
            this.groupBox.TabStop = false;
            this.groupBox.Text = "选项";
            // 
            // RadVert
            // 
            this.RadVert.AutoSize = true;
            this.RadVert.Location = new System.Drawing.Point(173, 113);
            this.RadVert.Margin = new System.Windows.Forms.Padding(2);
            this.RadVert.Name = "RadVert";
            this.RadVert.Size = new System.Drawing.Size(71, 16);
            this.RadVert.TabIndex = 13;
            this.RadVert.Text = "垂直偏移";
            this.RadVert.UseVisualStyleBackColor = true;
            this.RadVert.CheckedChanged += new System.EventHandler(this.RadVert_CheckedChanged);
            // 
            // RadHori
            // 
            this.RadHori.AutoSize = true;
            this.RadHori.Checked = true;
            this.RadHori.Location = new System.Drawing.Point(41, 113);
            this.RadHori.Margin = new System.Windows.Forms.Padding(2);
            this.RadHori.Name = "RadHori";
            this.RadHori.Size = new System.Drawing.Size(71, 16);
            this.RadHori.TabIndex = 12;
            this.RadHori.TabStop = true;
            this.RadHori.Text = "水平偏移";
            this.RadHori.UseVisualStyleBackColor = true;
            this.RadHori.CheckedChanged += new System.EventHandler(this.RadHori_CheckedChanged);
            // 
            // Offset
            // 
            this.Offset.AutoSize = false;
            this.Offset.LargeChange = 2;
            this.Offset.Location = new System.Drawing.Point(8, 55);
            this.Offset.Maximum = 500;
            this.Offset.Minimum = -500;
            this.Offset.Name = "Offset";
            this.Offset.Size = new System.Drawing.Size(381, 26);
            this.Offset.TabIndex = 3;
            this.Offset.TickFrequency = 0;
            this.Offset.Scroll += new System.EventHandler(this.Offset_Scroll);
            this.Offset.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Offset_MouseUp);
            // 
            // Label1
            // 
            this.Label1.AutoSize = true;
            this.Label1.Location = new System.Drawing.Point(6, 29);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(53, 12);
            this.Label1.TabIndex = 5;
            this.Label1.Text = "偏移量：";
            // 
            // panel1
            // 
            this.panel1.AutoScroll = true;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.PicStitching);
            this.panel1.Location = new System.Drawing.Point(4, 27);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(400, 267);
            this.panel1.TabIndex = 376;
            // 
            // PicStitching
            // 
            this.PicStitching.Location = new System.Drawing.Point(0, 0);
            this.PicStitching.Margin = new System.Windows.Forms.Padding(2);
            this.PicStitching.Name = "PicStitching";
            this.PicStitching.Size = new System.Drawing.Size(398, 120);
            this.PicStitching.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.PicStitching.TabIndex = 318;
            this.PicStitching.TabStop = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(194, 9);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(41, 12);
            this.label3.TabIndex = 374;
            this.label3.Text = "拼接图";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.CmdStitching);
            this.groupBox1.Controls.Add(this.TxtPath);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Location = new System.Drawing.Point(417, 21);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(399, 96);
            this.groupBox1.TabIndex = 375;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "图像拼接";
            // 
            // CmdStitching
            // 
            this.CmdStitching.Location = new System.Drawing.Point(334, 50);
            this.CmdStitching.Name = "CmdStitching";
            this.CmdStitching.Size = new System.Drawing.Size(55, 27);
            this.CmdStitching.TabIndex = 26;
            this.CmdStitching.Text = "选择";
            this.CmdStitching.UseVisualStyleBackColor = true;
            this.CmdStitching.Click += new System.EventHandler(this.CmdStitching_Click);
            // 
            // TxtPath
            // 
            this.TxtPath.Enabled = false;
            this.TxtPath.Location = new System.Drawing.Point(8, 51);
            this.TxtPath.Name = "TxtPath";
            this.TxtPath.Size = new System.Drawing.Size(317, 21);
            this.TxtPath.TabIndex = 25;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(8, 30);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(125, 12);
            this.label7.TabIndex = 8;
            this.label7.Text = "选择需要拼合的图像：";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(2, 316);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(197, 12);
            this.label5.TabIndex = 377;
            this.label5.Text = "提示：拼接图必须和原图同一格式。";
            // 
            // ChkSeamless
            // 
            this.ChkSeamless.AutoSize = true;
            this.ChkSeamless.Location = new System.Drawing.Point(307, 112);
            this.ChkSeamless.Name = "ChkSeamless";
            this.ChkSeamless.Size = new System.Drawing.Size(72, 16);
            this.ChkSeamless.TabIndex = 14;
            this.ChkSeamless.Text = "无缝融合";
            this.ChkSeamless.UseVisualStyleBackColor = true;
            this.ChkSeamless.CheckedChanged += new System.EventHandler(this.ChkSeamless_CheckedChanged);
            // 
            // OffsetUpDown
            // 
            this.OffsetUpDown.Location = new System.Drawing.Point(331, 29);
            this.OffsetUpDown.Maximum = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.OffsetUpDown.Minimum = new decimal(new int[] {
            500,
            0,
            0,
            -2147483648});
            this.OffsetUpDown.Name = "OffsetUpDown";
            this.OffsetUpDown.Size = new System.Drawing.Size(48, 21);
            this.OffsetUpDown.TabIndex = 15;
            this.OffsetUpDown.ValueChanged += new System.EventHandler(this.OffsetUpDown_ValueChanged);
            // 
            // FrmSeamlessStitching
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(829, 352);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.groupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmSeamlessStitching";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "局部亮度改变";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmSeamlessStitching_FormClosing);
            this.Load += new System.EventHandler(this.FrmSeamlessStitching_Load);
            this.groupBox.ResumeLayout(false);
            this.groupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Offset)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PicStitching)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.OffsetUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
