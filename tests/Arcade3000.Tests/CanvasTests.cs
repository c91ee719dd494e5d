using Arcade3000;
using UnityEngine;
using Xunit;

public class CanvasTests
{
    /// <summary>
    /// Counts the pixels whose alpha is not zero, that is, the ones drawing has touched.
    /// </summary>
    static int Painted(Canvas cv)
    {
        int n = 0;
        foreach (var c in cv.Px) if (c.a != 0) n++;
        return n;
    }

    [Fact]
    public void SetLandsInPxOnRowHMinusOneMinusY()
    {
        var cv = new Canvas(4, 3);
        cv.Set(1, 0, Pal.White);
        // Row H - 1 - y is 3 - 1 - 0 = 2, so the pixel sits at index 2 * 4 + 1 = 9.
        Assert.Equal(Pal.White, cv.Px[2 * 4 + 1]);
        Assert.Equal(1, Painted(cv));
    }

    [Fact]
    public void DrawingSkipsWhatFallsOffEachEdge()
    {
        var cv = new Canvas(10, 8);
        cv.Fill(-3, -3, 5, 5, Pal.White);       // over the left and top edges: 2 x 2 stay
        cv.Fill(8, 6, 5, 5, Pal.White);         // over the right and bottom edges: 2 x 2 stay
        cv.HLine(-5, 20, 4, Pal.Red);           // the whole width of row 4
        cv.VLine(-1, 0, 7, Pal.Red);
        cv.Set(10, 0, Pal.Red);
        cv.Set(0, 8, Pal.Red);
        // The two fills keep 2 x 2 each and the line keeps all 10 columns, while the column at x
        // -1 and the points at x 10 and y 8 add nothing: 4 + 4 + 10 = 18.
        Assert.Equal(4 + 4 + 10, Painted(cv));
    }

    [Fact]
    public void TrapDrawsOnlyRowsAboveClip()
    {
        var cv = new Canvas(20, 20);
        cv.Trap(16, 0, 20, 4, 8, 12, Pal.White, 10);
        Assert.Equal(Pal.White, Kit.At(cv, 10, 9));
        // Row 10 stays empty, so the clip excludes its own row, and row 3 lies above the
        // trapezoid's top at row 4.
        Assert.Equal(0, Kit.At(cv, 10, 10).a);
        Assert.Equal(0, Kit.At(cv, 10, 3).a);
        // The edges run from 0..20 at row 16 to 8..12 at row 4.
        Assert.Equal(Pal.White, Kit.At(cv, 8, 4));
        Assert.Equal(0, Kit.At(cv, 7, 4).a);
        // At row 9 the left edge has gone 7 of the 12 rows from 0 toward 8, about 4.7, so x 5 is
        // inside and x 4 is not.
        Assert.Equal(Pal.White, Kit.At(cv, 5, 9));
        Assert.Equal(0, Kit.At(cv, 4, 9).a);
    }

    [Fact]
    public void TextWidthAndTextCCentring()
    {
        // 17 fits three 5-pixel glyphs with a 1-pixel gap between each, and scale 2 doubles it.
        Assert.Equal(17, Canvas.TextWidth("ABC", 1));
        Assert.Equal(34, Canvas.TextWidth("ABC", 2));
        Assert.Equal(0, Canvas.TextWidth("", 3));
        var cv = new Canvas(40, 10);
        cv.TextC(20, 0, "I", Pal.White);
        // I is 5 pixels wide, 3 at its top, with its stem in the middle column: centred on x 20.
        Assert.Equal(Pal.White, Kit.At(cv, 20, 3));
        Assert.Equal(Pal.White, Kit.At(cv, 19, 0));
        Assert.Equal(Pal.White, Kit.At(cv, 21, 0));
        // Centring the 5-wide glyph on x 20 starts it at x 18, so columns 18 and 22 are the empty
        // corners of its top row.
        Assert.Equal(0, Kit.At(cv, 18, 0).a);
        Assert.Equal(0, Kit.At(cv, 22, 0).a);
    }

    [Fact]
    public void PalLerpHoldsTToZeroToOneAndHueGoesRoundTheWheel()
    {
        Assert.Equal(Pal.C(0x808080), Pal.Lerp(Pal.Black, Pal.White, 0.5f));
        Assert.Equal(Pal.White, Pal.Lerp(Pal.Black, Pal.White, 7f));
        Assert.Equal(Pal.Black, Pal.Lerp(Pal.Black, Pal.White, -1f));
        Assert.Equal(Pal.C(0xFF0000), Pal.Hue(0f, 1f, 1f));
        Assert.Equal(Pal.C(0x00FF00), Pal.Hue(1f / 3f, 1f, 1f));
        Assert.Equal(Pal.C(0x0000FF), Pal.Hue(2f / 3f, 1f, 1f));
        // Hue 1 wraps round to red, and saturation 0.5 raises green and blue halfway, to 0x80.
        Assert.Equal(Pal.C(0xFF8080), Pal.Hue(1f, 0.5f, 1f));
    }
}
