/*
 * Exercises MainMod's helpers that need no database. They cover rounding, cascaded discounts, tax
 * number checks, string, number and date conversions, and image work with System.Drawing bitmaps.
 * Each test calls MainMod's static methods directly and asserts on returned values or sampled
 * pixels. The culture test changes the thread culture and restores it in a finally block, so later
 * tests see the culture they started with.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using Xunit;

namespace VerbaPadServiceConfig.Tests
{
    // MainMod's calls that need no database.
    public class MainModTests
    {
        /// <summary>
        /// Type 1 rounds half up, type 2 cuts toward zero (-2.045 gives -2.04), type 3 rounds away
        /// from the lower value (2.041 gives 2.05), and type 4 returns the value unchanged. 2.045
        /// has no exact binary form, yet types 1 and 3 must still give 2.05 while type 2 gives
        /// 2.04. With 0 decimals, 2.5 rounds to 3, 2.7 cuts to 2 and 2.3 rounds up to 3.
        /// </summary>
        [Theory]
        [InlineData(2.345, 2, 1, 2.35)]
        [InlineData(2.045, 2, 1, 2.05)]
        [InlineData(-2.045, 2, 2, -2.04)]
        [InlineData(2.041, 2, 3, 2.05)]
        [InlineData(5.0625, 2, 0, 5.06)]
        [InlineData(2.999, 2, 2, 2.99)]
        [InlineData(2.045, 2, 2, 2.04)]
        [InlineData(2.341, 2, 3, 2.35)]
        [InlineData(2.047, 2, 3, 2.05)]
        [InlineData(2.999, 2, 3, 3.0)]
        [InlineData(2.345, 2, 4, 2.345)]
        [InlineData(2.5, 0, 1, 3.0)]
        [InlineData(2.7, 0, 2, 2.0)]
        [InlineData(2.3, 0, 3, 3.0)]
        public void ArredondaVal_RoundsHalfUp_Cuts_RoundsUp_OrLeavesTheValue(double value, int decimals, int type, double expected)
        {
            Assert.Equal(expected, MainMod.ArredondaVal(value, decimals, type));
        }

        /// <summary>
        /// With no type given, the result matches type 1 in the theory above.
        /// </summary>
        [Fact]
        public void ArredondaVal_WithoutAType_RoundsHalfUp()
        {
            Assert.Equal(2.35, MainMod.ArredondaVal(2.345, 2));
        }

        [Fact]
        public void CalculaValoresDescontos_CascadesTheDiscounts()
        {
            // The discounts apply one after another: 10% of 100 is 10, 5% of the remaining 90 is
            // 4.5, and 0% of 85.5 is 0. The returned 14.5 is their sum.
            double desc1, desc2, desc3;
            Assert.Equal(14.5, MainMod.CalculaValoresDescontos(100, 2, 10, 5, 0, out desc1, out desc2, out desc3));
            Assert.Equal(new[] { 10, 4.5, 0 }, new[] { desc1, desc2, desc3 });
        }

        /// <summary>
        /// The cases fit a weighted modulo-11 check digit on exactly nine digits. For 123456789,
        /// the first eight digits weighted 9 down to 2 sum to 156, remainder 2, and 11 − 2 = 9 is
        /// the last digit. For 500000000 the sum 45 leaves remainder 1, which takes check digit 0.
        /// 123456788 fails only on its last digit, and eight or ten digits fail on length.
        /// </summary>
        [Theory]
        [InlineData("123456789", true)]
        [InlineData("500000000", true)]
        [InlineData("123456788", false)]
        [InlineData("12345678", false)]
        [InlineData("1234567890", false)]
        public void ValidaContribuinte_ChecksLengthAndCheckDigit(string nif, bool valid)
        {
            Assert.Equal(valid, MainMod.ValidaContribuinte(nif));
        }

        /// <summary>
        /// Dates are read as yyyy-MM-dd with an optional HH:mm time. Zerar pads on the left and
        /// ZerarD on the right, and a value already longer than the width comes back whole. FDNum
        /// groups thousands and FDNum1 does not. ConvertToHex writes each character as two
        /// lowercase hex digits of its single-byte code, so 'A' is 41 and 'ç' is e7.
        /// </summary>
        [Fact]
        public void Conversions_ReadAndWriteValuesAsTheModuleKeepsThem()
        {
            Assert.Equal(12.5, MainMod.drdouble("12.5"));
            Assert.Equal(42, MainMod.drint("42"));
            Assert.Equal(new DateTime(2026, 12, 11), MainMod.drDateTime("2026-12-11"));
            Assert.Equal(new DateTime(2026, 12, 11, 9, 30, 0), MainMod.drDateTime("2026-12-11", "09:30"));
            Assert.Equal(new DateTime(2026, 3, 7), MainMod.AMD2DateTime("2026-03-07"));
            Assert.Equal("00042", MainMod.Zerar("42", 5, "0"));
            Assert.Equal("42000", MainMod.ZerarD("42", 5, "0"));
            Assert.Equal("123456", MainMod.Zerar("123456", 5, "0"));
            Assert.Equal("1,234.50", MainMod.FDNum(1234.5, 2));
            Assert.Equal("1234.50", MainMod.FDNum1(1234.5, 2));
            Assert.Equal("41e7", MainMod.ConvertToHex("Aç"));
            Assert.Equal("Data Source=srv,1433;Initial Catalog=Verba;User ID=sa;password=pw;Connect Timeout=5", MainMod.ConnStrManual("srv,1433", "Verba", "sa", "pw"));
        }

        /// <summary>
        /// Unreadable input gives 0 or default(DateTime) rather than an exception. "1.5" is not
        /// taken as an int. A bad time invalidates the whole date and time.
        /// </summary>
        [Fact]
        public void Conversions_OfWhatCannotBeRead_GiveZeroOrNoDate()
        {
            Assert.Equal(0, MainMod.drdouble("abc"));
            Assert.Equal(0, MainMod.drint("1.5"));
            Assert.Equal(0, MainMod.drint(null));
            Assert.Equal(default(DateTime), MainMod.drDateTime("31-31-2026"));
            Assert.Equal(default(DateTime), MainMod.drDateTime("2026-12-11", "25:99"));
        }

        [Fact]
        public void Conversions_InACommaCulture_UseTheCulturesSigns()
        {
            // The thread culture is saved and restored in the finally block so pt-PT does not leak
            // into other tests run on this thread.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-PT");
            try
            {
                // Even in a comma culture, drdouble skips the leading text and still reads the
                // point as the decimal sign. AlteraSepValorParaSistema writes the culture's comma.
                // Rounding types 2 and 3 give the same digits as under a point culture.
                Assert.Equal(-1234.5, MainMod.drdouble("EUR -1234.5"));
                Assert.Equal("12.5", MainMod.AlteraSepValorParaPonto("12,5"));
                Assert.Equal("12,5", MainMod.AlteraSepValorParaSistema("12.5"));
                Assert.Equal(1.12, MainMod.ArredondaVal(1.125, 2, 2));
                Assert.Equal(2.05, MainMod.ArredondaVal(2.041, 2, 3));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// The Graphics is disposed before the bitmap is returned, so the fill is finished when a
        /// test reads pixels.
        /// </summary>
        private static Bitmap Filled(int width, int height, Color color)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
            }
            return bitmap;
        }

        [Fact]
        public void ImagemVazia_TellsEmptyImagesFromReal()
        {
            // Null, DBNull and a zero-length byte array all count as empty, and a drawn bitmap
            // does not.
            Assert.True(MainMod.ImagemVazia(null));
            Assert.True(MainMod.ImagemVazia(DBNull.Value));
            Assert.True(MainMod.ImagemVazia(new byte[0]));
            Assert.False(MainMod.ImagemVazia(Filled(2, 2, Color.Red)));
        }

        [Fact]
        public void ImageToDB_AndDBToImage_KeepTheImage()
        {
            // Exact pixel colours after the round trip show the stored form keeps these pixels
            // unchanged. Null is stored as DBNull, and DBNull reads back as null.
            Bitmap image = Filled(3, 2, Color.Red);
            image.SetPixel(1, 1, Color.Blue);
            Bitmap back = (Bitmap)MainMod.DBToImage(MainMod.ImageToDB(image));
            Assert.Equal(new Size(3, 2), back.Size);
            Assert.Equal(Color.Blue.ToArgb(), back.GetPixel(1, 1).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), back.GetPixel(0, 0).ToArgb());
            Assert.Equal(DBNull.Value, MainMod.ImageToDB(null));
            Assert.Null(MainMod.DBToImage(DBNull.Value));
        }

        [Fact]
        public void ScaleImage_Uniform_KeepsTheAspectOnTheCanvas_OtherwiseFitsIt()
        {
            // For 200×100 into 50×50, the scale is min(50/200, 50/100) = 0.25, giving 50×25. The
            // uniform result centres it on a 50×50 canvas, so rows above about 12 are transparent
            // and the centre is red. With false, the 50×25 image is returned without a canvas.
            Bitmap uniform = (Bitmap)MainMod.ScaleImage(Filled(200, 100, Color.Red), 50, 50);
            Assert.Equal(new Size(50, 50), uniform.Size);
            Assert.Equal(0, uniform.GetPixel(25, 5).A);
            Assert.Equal(Color.Red.ToArgb(), uniform.GetPixel(25, 25).ToArgb());
            Assert.Equal(new Size(50, 25), MainMod.ScaleImage(Filled(200, 100, Color.Red), 50, 50, false).Size);
        }

        [Fact]
        public void GrayscaleImage_AndBrightAndContrast_ChangeTheColours()
        {
            // A plain average of 200, 40 and 0 would be 80, outside the ±1 tolerance around 84, so
            // the grey uses weighted channels.
            Color gray = ((Bitmap)MainMod.GrayscaleImage(Filled(4, 4, Color.FromArgb(200, 40, 0)))).GetPixel(2, 2);
            Assert.True(gray.R == gray.G && gray.G == gray.B && Math.Abs(gray.R - 84) <= 1);
            // The 149–152 range fits an added (1.2 − 1) × 255 = 51 on 100, not a product 100 × 1.2
            // = 120.
            Color bright = ((Bitmap)MainMod.ImageBrightAndContrast(Filled(4, 4, Color.FromArgb(100, 100, 100)), 1.2f, 1f)).GetPixel(2, 2);
            Assert.InRange(bright.R, 149, 152);
        }

        [Fact]
        public void DrawButton_DrawsARoundedButton_WithItsCaptionWrappedToTheWidth()
        {
            Font font = new Font(FontFamily.GenericSansSerif, 12);
            Bitmap oneLine = (Bitmap)MainMod.DrawButton(100, 60, font, "OK", Color.Navy, Color.Black, Color.White);
            Bitmap twoLines = (Bitmap)MainMod.DrawButton(100, 60, font, "Gravar o documento", Color.Navy, Color.Black, Color.White);
            // The transparent corner shows the rounded outline, and (50, 3) inside the top edge
            // already has the Navy back colour.
            Assert.Equal(0, twoLines.GetPixel(0, 0).A);
            Assert.Equal(Color.Navy.ToArgb(), twoLines.GetPixel(50, 3).ToArgb());
            // Counts rows holding any pixel with red and blue above 200. Of the colours passed,
            // only White qualifies, so this measures the height the caption covers.
            Func<Bitmap, int> textRows = b =>
            {
                int rows = 0;
                for (int y = 0; y < b.Height; y++)
                {
                    for (int x = 0; x < b.Width; x++)
                    {
                        if (b.GetPixel(x, y).B > 200 && b.GetPixel(x, y).R > 200)
                        {
                            rows++;
                            break;
                        }
                    }
                }
                return rows;
            };
            // A wrapped two-line caption must cover more than one and a half times the rows of
            // "OK", with integer arithmetic, for example 14 × 3 / 2 = 21. The third button's long
            // bold caption must also wrap onto more rows.
            Assert.True(textRows(twoLines) > textRows(oneLine) * 3 / 2);
            Bitmap tooLong = (Bitmap)MainMod.DrawButton(120, 40, new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold), "Gravar configuração do serviço VerbaPad", Color.Navy, Color.Black, Color.White);
            Assert.True(textRows(tooLong) > textRows(oneLine));
        }

        [Fact]
        public void AddTextToImage_PutsABandWithTheTextAtTheBottom()
        {
            // The top of the image stays green and the yellow band sits at the bottom.
            Bitmap image = (Bitmap)MainMod.AddTextToImage(Filled(120, 60, Color.Green), "Preço 1,50", Color.Yellow, Color.Black, new Font(FontFamily.GenericSansSerif, 12));
            Assert.Equal(Color.Green.ToArgb(), image.GetPixel(5, 5).ToArgb());
            Assert.Equal(Color.Yellow.ToArgb(), image.GetPixel(1, 58).ToArgb());
            bool text = false;
            for (int x = 0; x < 120; x++)
            {
                // Green (G 128) and yellow both fail R < 100 and G < 100, so a hit on row 52 can
                // only be the dark text drawn in the band.
                text |= image.GetPixel(x, 52).R < 100 && image.GetPixel(x, 52).G < 100;
            }
            Assert.True(text);
        }
    }
}
