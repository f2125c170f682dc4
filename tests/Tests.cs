/*
 * xUnit tests drive the two dialogs through reflection on their non-public fields and methods.
 * They feed the dialogs synthetic textured bitmaps and compare pixels of the PictureBox image that
 * the dialogs rewrite. Each dialog test then closes or cancels the form and expects the original
 * image back, pixel for pixel.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Sample
{
    public class Tests
    {
        /// <summary>
        /// Looks up a non-public instance field first and returns its value, ignoring Args. Only if
        /// no such field exists does it invoke the method of that name with Args. If neither
        /// exists, GetMethod returns null and the call throws.
        /// </summary>
        static object Member(object Frm, string Name, params object[] Args)
        {
            BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
            FieldInfo Field = Frm.GetType().GetField(Name, Flags);
            return Field != null ? Field.GetValue(Frm) : Frm.GetType().GetMethod(Name, Flags).Invoke(Frm, Args);
        }

        /// <summary>
        /// Each channel is Level plus a small periodic offset, so R stays in Level..Level+31, G in
        /// Level..Level+23 and B in Level..Level+19. For example, Level 60 at (1,1) gives (80, 65,
        /// 63).
        /// </summary>
        static Bitmap Textured(int Width, int Height, PixelFormat Format, int Level)
        {
            Bitmap Bmp = new Bitmap(Width, Height, Format);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    Bmp.SetPixel(x, y, Color.FromArgb(Level + (x * 7 + y * 13) % 32, Level + (x * 5) % 24, Level + (y * 3) % 20));
            return Bmp;
        }

        /// <summary>
        /// Sums the absolute R, G and B differences and ignores alpha, giving a value from 0 to
        /// 765.
        /// </summary>
        static int Difference(Color A, Color B)
        {
            return System.Math.Abs(A.R - B.R) + System.Math.Abs(A.G - B.G) + System.Math.Abs(A.B - B.B);
        }

        /// <summary>
        /// Compares every pixel exactly, alpha included.
        /// </summary>
        static void AssertSame(Bitmap Expected, Bitmap Actual)
        {
            Assert.Equal(Expected.Size, Actual.Size);
            for (int y = 0; y < Expected.Height; y++)
                for (int x = 0; x < Expected.Width; x++)
                    Assert.Equal(Expected.GetPixel(x, y), Actual.GetPixel(x, y));
        }

        [Fact]
        public void IlluminationChangesTheMaskedPartAndCancelPutsTheOriginalBack()
        {
            PictureBox PicBack = new PictureBox();
            PicBack.Image = Textured(96, 96, PixelFormat.Format24bppRgb, 60);
            Bitmap Original = (Bitmap)PicBack.Image.Clone();
            FrmIlluminationChange Frm = new FrmIlluminationChange(PicBack);
            Bitmap Mask = new Bitmap(96, 96, PixelFormat.Format24bppRgb);
            using (Graphics G = Graphics.FromImage(Mask))
            {
                G.Clear(Color.Black);
                // The mask is black with a white 32x32 square covering 32..63 on both axes.
                G.FillRectangle(Brushes.White, 32, 32, 32, 32);
            }
            ((PictureBox)Member(Frm, "PicMask")).Image = (Bitmap)Member(Frm, "ConvertToGrayBitmap", Mask);
            // Calls UpdateImage directly, so the test does not depend on any UI event to apply the
            // mask.
            Member(Frm, "UpdateImage");

            Bitmap Result = (Bitmap)PicBack.Image;
            int ContrastBefore = 0, ContrastAfter = 0, Outside = 0;
            // Samples an 8x8 block at 44..51, inside the white square, for horizontal neighbour
            // contrast, and the 0..7 corner, outside the mask, for change.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    ContrastBefore += Difference(Original.GetPixel(44 + x, 44 + y), Original.GetPixel(45 + x, 44 + y));
                    ContrastAfter += Difference(Result.GetPixel(44 + x, 44 + y), Result.GetPixel(45 + x, 44 + y));
                    Outside += Difference(Original.GetPixel(x, y), Result.GetPixel(x, y));
                }
            // Inside the mask, contrast must drop by more than half.
            Assert.True(ContrastAfter * 2 < ContrastBefore, ContrastAfter + " against " + ContrastBefore);
            // Outside the mask, the 64 sampled pixels may change by less than 4 each on average.
            Assert.True(Outside < 64 * 4, "outside " + Outside);

            // Clicks cancel once the modal loop is running, so that ShowDialog returns.
            Frm.Shown += (sender, e) => ((Button)Member(Frm, "btnCancel")).PerformClick();
            Frm.ShowDialog();
            AssertSame(Original, (Bitmap)PicBack.Image);
        }

        [Fact]
        public void GreyMasksAreKeptAndOthersConvertedWithBPlusTwoGPlusR()
        {
            PictureBox PicBack = new PictureBox();
            PicBack.Image = new Bitmap(4, 4, PixelFormat.Format24bppRgb);
            FrmIlluminationChange Frm = new FrmIlluminationChange(PicBack);

            Bitmap Grey = (Bitmap)Member(Frm, "CreateGrayBitmap", 4, 4);
            Assert.True((bool)Member(Frm, "IsGrayBitmap", Grey));
            Assert.False((bool)Member(Frm, "IsGrayBitmap", PicBack.Image));
            // Bitmap.Palette returns a copy, so the edited palette must be assigned back for the
            // change to take effect.
            ColorPalette Palette = Grey.Palette;
            // Entry 5 becomes (5,0,0), which no longer has equal channels, so the gray check
            // fails.
            Palette.Entries[5] = Color.FromArgb(255, 5, 0, 0);
            Grey.Palette = Palette;
            Assert.False((bool)Member(Frm, "IsGrayBitmap", Grey));

            Bitmap Colour = new Bitmap(4, 4, PixelFormat.Format24bppRgb);
            Colour.SetPixel(1, 2, Color.FromArgb(200, 100, 40));
            Bitmap Converted = (Bitmap)Member(Frm, "ConvertToGrayBitmap", Colour);
            Assert.Equal(PixelFormat.Format8bppIndexed, Converted.PixelFormat);
            // (B + 2G + R) / 4 = (40 + 200 + 200) / 4 = 110.
            Assert.Equal(Color.FromArgb(255, 110, 110, 110), Converted.GetPixel(1, 2));
        }

        [Fact]
        public void StitchingJoinsBlendsAndClosingPutsTheOriginalBack()
        {
            PictureBox PicBack = new PictureBox();
            PicBack.Image = Textured(48, 40, PixelFormat.Format32bppArgb, 40);
            Bitmap Original = (Bitmap)PicBack.Image.Clone();
            Bitmap Second = Textured(32, 40, PixelFormat.Format32bppArgb, 180);
            FrmSeamlessStitching Frm = new FrmSeamlessStitching(PicBack);
            ((PictureBox)Member(Frm, "PicStitching")).Image = Second;
            ((NumericUpDown)Member(Frm, "OffsetUpDown")).Value = 6;

            // Setting the picture and the offset alone rebuilds PicBack.Image: 48 + 32 = 80 wide
            // and 40 high.
            Bitmap Joined = (Bitmap)PicBack.Image;
            Assert.Equal(new Size(80, 40), Joined.Size);
            int StepPlain = 0;
            for (int y = 0; y < 40; y++)
            {
                for (int x = 0; x < 48; x++)
                    Assert.Equal(Original.GetPixel(x, y), Joined.GetPixel(x, y));
                for (int x = 0; x < 32; x++)
                    Assert.Equal(y < 6 ? Color.FromArgb(0, 0, 0, 0) : Second.GetPixel(x, y - 6), Joined.GetPixel(48 + x, y));
                // The seam step across columns 47 and 48 is large, since the two textures start at
                // levels 40 and 180.
                if (y >= 6) StepPlain += Difference(Joined.GetPixel(47, y), Joined.GetPixel(48, y));
            }

            ((CheckBox)Member(Frm, "ChkSeamless")).Checked = true;
            Joined = (Bitmap)PicBack.Image;
            int StepBlended = 0;
            for (int y = 6; y < 40; y++)
                StepBlended += Difference(Joined.GetPixel(47, y), Joined.GetPixel(48, y));
            // Blending must cut the seam step to under a quarter.
            Assert.True(StepBlended * 4 < StepPlain, StepBlended + " against " + StepPlain);

            ((RadioButton)Member(Frm, "RadVert")).Checked = true;
            // Stacking keeps the first image's width of 48 and doubles the height.
            Assert.Equal(new Size(48, 80), PicBack.Image.Size);

            // Closing the form, with no cancel click, is enough to restore the original.
            Frm.Show();
            Frm.Close();
            AssertSame(Original, (Bitmap)PicBack.Image);
        }
    }
}
