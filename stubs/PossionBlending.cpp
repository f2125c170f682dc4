// Stand-in for the native PossionBlending.dll, which can't be had here: the two calls that the
// forms make, handed on to OpenCV's photo module. Pictures are 8-, 24- or 32-bit as GDI+ lays
// them out (BGR order, rows Stride bytes apart); OpenCV works on 24-bit BGR.
#include <opencv2/imgproc.hpp>
#include <opencv2/photo.hpp>

// The fields of System.Drawing.Imaging.BitmapData, in the order the runtime passes them.
struct BitmapData
{
    int Width, Height, Stride, PixelFormat;
    unsigned char *Scan0;
};

static cv::Mat ToBgr(const cv::Mat &Src)
{
    cv::Mat Bgr;
    if (Src.channels() == 1) cv::cvtColor(Src, Bgr, cv::COLOR_GRAY2BGR);
    else if (Src.channels() == 4) cv::cvtColor(Src, Bgr, cv::COLOR_BGRA2BGR);
    else Bgr = Src;
    return Bgr;
}

// Writes a BGR picture into Dest in Dest's own layout; a 32-bit Dest keeps its alpha.
static void FromBgr(const cv::Mat &Bgr, cv::Mat &Dest)
{
    int FromTo[] = { 0, 0, 1, 1, 2, 2 };
    if (Dest.channels() == 1) cv::cvtColor(Bgr, Dest, cv::COLOR_BGR2GRAY);
    else if (Dest.channels() == 4) cv::mixChannels(&Bgr, 1, &Dest, 1, FromTo, 3);
    else Bgr.copyTo(Dest);
}

static cv::Mat Wrap(const BitmapData *Data)
{
    return cv::Mat(Data->Height, Data->Width, CV_8UC(((Data->PixelFormat >> 8) & 0xFF) / 8), Data->Scan0, Data->Stride);
}

// Changes the illumination of Src where Mask is white, into Dest (same size and layout as Src).
extern "C" int IM_IlluminationChange(unsigned char *Src, unsigned char *Mask, unsigned char *Dest, int Width, int Height, int Stride, int StrideM, float Alpha, float Beta)
{
    cv::Mat SrcMat(Height, Width, CV_8UC(Stride / Width), Src, Stride);
    cv::Mat DestMat(Height, Width, CV_8UC(Stride / Width), Dest, Stride);
    cv::Mat MaskMat(Height, Width, CV_8UC1, Mask, StrideM);
    cv::Mat Result;
    SrcMat.copyTo(DestMat);
    cv::illuminationChange(ToBgr(SrcMat), MaskMat, Result, Alpha, Beta);
    FromBgr(Result, DestMat);
    return 0;
}

// Joins Src2 to Src1 in Dest: to the right (Direction 0, moved down by Offset rows) or below
// (Direction 1, moved right by Offset columns), clipped to Dest. With Blend 1, Src2's part keeps
// its own gradients while its edge on the join takes Src1's edge values.
extern "C" int IM_SeamlessStitching(BitmapData *Src1, BitmapData *Src2, BitmapData *Dest, int Direction, int Offset, int Blend)
{
    cv::Mat Src1Mat = Wrap(Src1), Src2Mat = Wrap(Src2), DestMat = Wrap(Dest);
    cv::Point At = Direction == 0 ? cv::Point(Src1->Width, Offset) : cv::Point(Offset, Src1->Height);
    cv::Rect Part = cv::Rect(At, Src2Mat.size()) & cv::Rect(0, 0, Dest->Width, Dest->Height);
    DestMat.setTo(0);
    Src1Mat.copyTo(DestMat(cv::Rect(0, 0, Src1->Width, Src1->Height)));
    if (Part.empty()) return 0;
    Src2Mat(Part - At).copyTo(DestMat(Part));
    if (Blend == 1)
    {
        // seamlessClone holds the outer ring of the picture it is given and keeps that
        // picture's own gradients for three pixels inside it; the guide's gradients rule the
        // rest. So the picture given is Src2's part behind four copies of Src1's last column
        // (row), and the guide is Src2's part behind copies of its own first one, with the
        // one-pixel margin that seamlessClone takes off the guide's mask. The other sides are
        // repeated Margin pixels outward, so the ring held there is far from the join.
        const int Margin = 32;
        int Join = Direction == 0 ? 0 : 1, Top = Join ? 3 : Margin, Left = Join ? Margin : 3;
        cv::Rect Area(Part.x - 1 + Join, Part.y - Join, Part.width + 1 - Join, Part.height + Join);
        cv::Mat Bgr = ToBgr(DestMat), Solved, Guide, Blended;
        cv::copyMakeBorder(Bgr(Area), Solved, Top, Margin, Left, Margin, cv::BORDER_REPLICATE | cv::BORDER_ISOLATED);
        cv::copyMakeBorder(Bgr(Part), Guide, Top + 1 + Join, Margin + 1, Left + 2 - Join, Margin + 1, cv::BORDER_REPLICATE | cv::BORDER_ISOLATED);
        cv::Mat Mask(Guide.size(), CV_8UC1, cv::Scalar(255));
        cv::seamlessClone(Guide, Solved, Mask, cv::Point(Solved.cols / 2, Solved.rows / 2), Blended, cv::NORMAL_CLONE);
        Blended(cv::Rect(Left + 1 - Join, Top + Join, Part.width, Part.height)).copyTo(Bgr(Part));
        FromBgr(Bgr, DestMat);
    }
    return 0;
}
