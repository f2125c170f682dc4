/*
 * Runs a masked brightness adjustment on the image shown in a caller's PictureBox through a native
 * routine, editing that bitmap in place. The constructor keeps an untouched copy of the starting
 * image. Each call to UpdateImage reads from that copy, so moving a slider again replaces the
 * previous result instead of stacking on it. A mask chosen by the user is stored as an 8bpp grey
 * bitmap, and nothing is processed until one exists. When the form closes without OK, the copy is
 * put back into the caller's PictureBox.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace Sample
{
    public class FrmIlluminationChange : Form
    {
        /// <summary>
        /// The caller's PictureBox. Its Image is the bitmap that UpdateImage writes into, and
        /// FormClosing replaces it on cancel.
        /// </summary>
        PictureBox PicBack;

        private System.ComponentModel.IContainer components = null;
        private Button btnCancel;
        private Button btnOk;
        private GroupBox groupBox;
        private TrackBar Alpha;
        private Label Label1;
        private TrackBar Beta;
        private Label label2;
        private Label LblB;
        private Label LblA;
        private Panel panel1;
        private Label label3;
        private GroupBox groupBox1;
        private Button CmdMask;
        private TextBox TxtMask;
        private Label label7;
        private PictureBox PicMask;
        private Label label5;
       
        public FrmIlluminationChange(PictureBox PicBack)
        {
            //
            // The InitializeComponent() call is required for Windows Forms designer support.
            //
            InitializeComponent();
            this.PicBack = PicBack;
            // PicBack.Image must be non-null here, because it is cloned without a check.
            PicClone.Image = (Bitmap)(PicBack.Image.Clone());
        }
        /// <summary>
        /// Holds the starting image for the life of the form. It is the source of every UpdateImage
        /// call and the restore copy on cancel, and FormClosing disposes it.
        /// </summary>
        PictureBox PicClone = new PictureBox();//用于消除Clone的内存增长
        
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory", SetLastError = true)]
        public static extern void CopyMemory(IntPtr Dest, IntPtr Src, int Length);
        
        /// <summary>
        /// Native routine given source, mask and destination pixel pointers, the size, the source
        /// stride and the mask stride, plus two float factors. UpdateImage ignores its int result.
        /// </summary>
        [DllImport("PossionBlending.dll", EntryPoint = "IM_IlluminationChange", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe int IM_IlluminationChange(byte* Src, byte* Mask, byte* Dest, int Width, int Height, int Stride, int StrideM, float Alpha, float Beta);

        /// <summary>
        /// 选择蒙版图像
        /// </summary>
        void CmdMask_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.RestoreDirectory = true;
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                Bitmap Bmp = (Bitmap)Bitmap.FromFile(ofd.FileName);
                if(PicBack.Image != null)
                {
                    // The size check runs only when PicBack has an image; a rejected bitmap and
                    // the dialog are disposed before the return.
                    if(Bmp.Width!= PicBack.Image.Width || Bmp.Height != PicBack.Image.Height)
                    {
                        MessageBox.Show("蒙版图像的大小必须和前景图像一致.");
                        Bmp.Dispose();
                        ofd.Dispose();
                        return;
                    }
                }
                // A bitmap that is already 8bpp with a 256-entry grey ramp is used as it is. Any
                // other bitmap is converted to that form and the loaded bitmap is then freed.
                // The previous mask is freed as well.
                if (PicMask.Image != null) PicMask.Image.Dispose();
                if (IsGrayBitmap(Bmp) == true)
                {
                    PicMask.Image = Bmp;
                }
                else
                {
                    PicMask.Image = ConvertToGrayBitmap(Bmp);
                    Bmp.Dispose();
                }
                TxtMask.Text = ofd.FileName;
                UpdateImage();
            }
            ofd.Dispose();
        }
        /// <summary>
        /// Returns true only for an 8bpp indexed bitmap whose palette has 256 entries, each entry i
        /// being opaque grey (i,i,i).
        /// </summary>
        bool IsGrayBitmap(Bitmap Bmp)
        {
            if (Bmp.PixelFormat != PixelFormat.Format8bppIndexed) return false;
            if (Bmp.Palette.Entries.Length != 256) return false;
            for(int i=0;i<Bmp.Palette.Entries.Length;i++)
            {
                if(Bmp.Palette.Entries[i] != Color.FromArgb(255,i,i,i))
                {
                    return false;
                }
            }
            return true;
        }
        Bitmap CreateGrayBitmap(int Width, int Height)
        {
            Bitmap Bmp = new Bitmap(Width, Height, PixelFormat.Format8bppIndexed);
            ColorPalette cp = Bmp.Palette;
            for (int i = 0; i < cp.Entries.Length; i++)
                cp.Entries[i] = Color.FromArgb(255, i, i, i);
            // Bitmap.Palette returns a copy, so the edited palette has to be assigned back or the
            // ramp is lost.
            Bmp.Palette = cp;
            return Bmp;
        }
        unsafe Bitmap ConvertToGrayBitmap(Bitmap Src)
        {
            Bitmap NewBmp = CreateGrayBitmap(Src.Width, Src.Height);
            // The source is locked as 24bpp whatever its own format, so GDI+ supplies 3-byte BGR
            // pixels for the loop below.
            BitmapData SrcData = Src.LockBits(new Rectangle(0, 0, Src.Width, Src.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            BitmapData DestData = NewBmp.LockBits(new Rectangle(0, 0, NewBmp.Width, NewBmp.Height), ImageLockMode.ReadWrite, NewBmp.PixelFormat);

            int Width = SrcData.Width, Height = SrcData.Height;
            int Stride = SrcData.Stride, StrideD = DestData.Stride;
            byte* pSrc, pDest;

            for (int y = 0; y < Height; y++)
            {
                // Row starts come from each stride because rows can be padded past Width*3 or
                // Width bytes.
                pSrc = (byte*)SrcData.Scan0 + y * Stride;
                pDest = (byte*)DestData.Scan0 + y * StrideD;
                for (int x = 0; x < Width; x++)
                {
                    // Weighted grey (B + 2G + R) / 4. For example, B=40, G=100, R=200 gives
                    // (40+200+200)>>2 = 110.
                    pDest[0] = (byte)((pSrc[0] + (pSrc[1] << 1) + pSrc[2]) >> 2);
                    pSrc += 3;
                    pDest++;
                }
            }
            Src.UnlockBits(SrcData);
            NewBmp.UnlockBits(DestData);

            return NewBmp;
        }

        unsafe void UpdateImage()
        {
            // With no mask chosen yet, as on the first Load, nothing is processed.
            if (PicMask.Image == null) return;
            Bitmap Src = (Bitmap)PicClone.Image;
            Bitmap Dest = (Bitmap)PicBack.Image;
            Bitmap Mask = (Bitmap)PicMask.Image;



            BitmapData SrcData = Src.LockBits(new Rectangle(0, 0, Src.Width, Src.Height), ImageLockMode.ReadWrite, Src.PixelFormat);
            BitmapData DestData = Dest.LockBits(new Rectangle(0, 0, Dest.Width, Dest.Height), ImageLockMode.ReadWrite, Dest.PixelFormat);
            BitmapData MskData = Mask.LockBits(new Rectangle(0, 0, Mask.Width, Mask.Height), ImageLockMode.ReadWrite, Mask.PixelFormat);

            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Width, height and stride come from the source only, so the mask and the destination
            // must match its size. The slider range 0..200 is scaled by 0.01, so a value of 20
            // passes 0.2f.
            IM_IlluminationChange((byte*)SrcData.Scan0,(byte*)MskData.Scan0,(byte*)DestData.Scan0, SrcData.Width, SrcData.Height,SrcData.Stride,MskData.Stride, Alpha.Value * 0.01f, Beta.Value * 0.01f);
            sw.Stop();
            this.Text = "处理用时：" + sw.ElapsedMilliseconds.ToString() + "ms";


            Src.UnlockBits(SrcData);
            Mask.UnlockBits(MskData);
            Dest.UnlockBits(DestData);
            // The bitmap was changed in place without reassigning Image, so the control has to be
            // redrawn explicitly.
            PicBack.Refresh();
        }

        /// <summary>
        /// Scrolling only updates the readout. The image is recomputed when the mouse button is
        /// released.
        /// </summary>
        void Alpha_Scroll(object sender, EventArgs e)
        {
            LblA.Text = (Alpha.Value * 0.01).ToString();
        }

        void Beta_Scroll(object sender, EventArgs e)
        {
            LblB.Text = (Beta.Value * 0.01).ToString();
        }
	    void Alpha_MouseUp(object sender, MouseEventArgs e)
	    {
		    UpdateImage();
	    }
	    void Beta_MouseUp(object sender, MouseEventArgs e)
	    {
		    UpdateImage();
	    }
        
        /// <summary>
        /// Unless OK was pressed, a fresh clone of the saved image replaces the edited one. Because
        /// it is a separate copy, disposing PicClone.Image next does not affect it.
        /// </summary>
        void FrmIlluminationChange_FormClosing(object sender, FormClosingEventArgs e)
        {
            if(this.DialogResult != DialogResult.OK)
            {
                PicBack.Image = (Bitmap)(PicClone.Image.Clone());
            }
            PicClone.Image.Dispose();
        }
        
		/// <summary>
		/// Runs a first pass once the form loads, which does nothing until a mask is set.
		/// </summary>
		void FrmIlluminationChange_Load(object sender, EventArgs e)
		{
            UpdateImage();
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both sliders span 0..200, with defaults 20 and 30 matching the 0.2 and 0.3 labels. The
        /// OK and Cancel buttons set the DialogResult that FormClosing checks.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnCancel = new Button();
            this.btnOk = new Button();
            this.groupBox = new GroupBox();
            this.LblB = new Label();
            this.LblA = new Label();
            this.Beta = new TrackBar();
            this.label2 = new Label();
            this.Alpha = new TrackBar();
            this.Label1 = new Label();
            this.panel1 = new Panel();
            this.PicMask = new PictureBox();
            this.label3 = new Label();
            this.groupBox1 = new GroupBox();
            this.CmdMask = new Button();
            this.TxtMask = new TextBox();
            this.label7 = new Label();
            this.label5 = new Label();
            this.groupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Beta)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Alpha)).BeginInit();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PicMask)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(667, 309);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(150, 27);
            this.btnCancel.TabIndex = 24;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new Point(511, 309);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(150, 27);
            this.btnOk.TabIndex = 23;
            this.btnOk.Text = "确定";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // groupBox
            // 
            this.groupBox.Controls.Add(this.LblB);
            this.groupBox.Controls.Add(this.LblA);
            this.groupBox.Controls.Add(this.Beta);
            this.groupBox.Controls.Add(this.label2);
            this.groupBox.Controls.Add(this.Alpha);
            this.groupBox.Controls.Add(this.Label1);
            this.groupBox.Location = new Point(417, 133);
            this.groupBox.Name = "groupBox";
            this.groupBox.Size = new Size(399, 161);
            this.groupBox.TabIndex = 25;
            this.groupBox.TabStop = false;
            this.groupBox.Text = "选项";
            // 
            // LblB
            // 
            this.LblB.AutoSize = true;
            this.LblB.Location = new Point(355, 86);
            this.LblB.Name = "LblB";
            this.LblB.Size = new Size(23, 12);
            this.LblB.TabIndex = 12;
            this.LblB.Text = "0.3";
            // 
            // LblA
            // 
            this.LblA.AutoSize = true;
            this.LblA.Location = new Point(355, 29);
            this.LblA.Name = "LblA";
            this.LblA.Size = new Size(23, 12);
            this.LblA.TabIndex = 11;
            this.LblA.Text = "0.2";
            // 
            // Beta
            // 
            this.Beta.AutoSize = false;
            this.Beta.LargeChange = 2;
            this.Beta.Location = new Point(10, 112);
            this.Beta.Maximum = 200;
            this.Beta.Name = "Beta";
            this.Beta.Size = new Size(379, 26);
            this.Beta.TabIndex = 6;
            this.Beta.TickFrequency = 0;
            this.Beta.Value = 30;
            this.Beta.Scroll += new EventHandler(this.Beta_Scroll);
            this.Beta.MouseUp += new MouseEventHandler(this.Beta_MouseUp);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(8, 86);
            this.label2.Name = "label2";
            this.label2.Size = new Size(41, 12);
            this.label2.TabIndex = 8;
            this.label2.Text = "Beta：";
            // 
            // Alpha
            // 
            this.Alpha.AutoSize = false;
            this.Alpha.LargeChange = 2;
            this.Alpha.Location = new Point(8, 55);
            this.Alpha.Maximum = 200;
            this.Alpha.Name = "Alpha";
            this.Alpha.Size = new Size(381, 26);
            this.Alpha.TabIndex = 3;
            this.Alpha.TickFrequency = 0;
            this.Alpha.Value = 20;
            this.Alpha.Scroll += new EventHandler(this.Alpha_Scroll);
            this.Alpha.MouseUp += new MouseEventHandler(this.Alpha_MouseUp);
            // 
            // Label1
            // 
            this.Label1.AutoSize = true;
            this.Label1.Location = new Point(6, 29);
            this.Label1.Name = "Label1";
            this.Label1.Size = new Size(47, 12);
            this.Label1.TabIndex = 5;
            this.Label1.Text = "Alpha：";
            // 
            // panel1
            // 
            this.panel1.AutoScroll = true;
            this.panel1.BorderStyle = BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.PicMask);
            this.panel1.Location = new Point(4, 27);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(400, 267);
            this.panel1.TabIndex = 376;
            // 
            // PicMask
            // 
            this.PicMask.Location = new Point(0, 0);
            this.PicMask.Margin = new Padding(2);
            this.PicMask.Name = "PicMask";
            this.PicMask.Size = new Size(398, 120);
            this.PicMask.SizeMode = PictureBoxSizeMode.AutoSize;
            this.PicMask.TabIndex = 318;
            this.PicMask.TabStop = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(194, 9);
            this.label3.Name = "label3";
            this.label3.Size = new Size(41, 12);
            this.label3.TabIndex = 374;
            this.label3.Text = "蒙版图";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.CmdMask);
            this.groupBox1.Controls.Add(this.TxtMask);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Location = new Point(417, 21);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(399, 96);
            this.groupBox1.TabIndex = 375;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "前景/蒙版";
            // 
            // CmdMask
            // 
            this.CmdMask.Location = new Point(334, 50);
            this.CmdMask.Name = "CmdMask";
            this.CmdMask.Size = new Size(55, 27);
            this.CmdMask.TabIndex = 26;
            this.CmdMask.Text = "选择";
            this.CmdMask.UseVisualStyleBackColor = true;
            this.CmdMask.Click += new EventHandler(this.CmdMask_Click);
            // 
            // TxtMask
            // 
            this.TxtMask.Enabled = false;
            this.TxtMask.Location = new Point(8, 51);
            this.TxtMask.Name = "TxtMask";
            this.TxtMask.Size = new Size(317, 21);
            this.TxtMask.TabIndex = 25;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new Point(8, 30);
            this.label7.Name = "label7";
            this.label7.Size = new Size(89, 12);
            this.label7.TabIndex = 8;
            this.label7.Text = "选择蒙版图像：";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(2, 316);
            this.label5.Name = "label5";
            this.label5.Size = new Size(461, 12);
            this.label5.TabIndex = 377;
            this.label5.Text = "提示：蒙版图必须和原图一样大小，其中白色表示需要处理的部分，黑色区域不处理。";
            // 
            // FrmIlluminationChange
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(829, 352);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.groupBox);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Margin = new Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmIlluminationChange";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "局部亮度改变";
            this.FormClosing += new FormClosingEventHandler(this.FrmIlluminationChange_FormClosing);
            this.Load += new EventHandler(this.FrmIlluminationChange_Load);
            this.groupBox.ResumeLayout(false);
            this.groupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Beta)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Alpha)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PicMask)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
	}
}
