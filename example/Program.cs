/*
 * Teaches an OcrEngine the characters of one image, then reads an image with a second engine built
 * only from what the first one saved. LoadImage gives both engines the same fixed threshold of
 * 128, and both use the same box size limits. The teaching engine finds the boxes and saves one
 * glyph for each box, named by its character code. It then builds descriptors from those glyphs,
 * learns on a background worker while the main thread pumps messages, and writes the weights. The
 * reading engine loads the glyphs and weights before it reads.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

   /// <summary>
   /// Example of the inspection program's part: teaches the engine the characters of one image,
   /// saves the glyphs and the learned weights, then reads an image with a fresh engine.
   /// Usage: OcrExample teach-image text font-folder [read-image]
   /// </summary>
   public static class Program
   {
      //--- OcrEngine の指示文字列
      private const string INISTR = "ise25seFesIeERsk+Dk";
      private const int LEARN_REPEAT = 10000;
      private const int GOUKAKUTEN = 50;

      public static int Main(string[] args)
      {
         if (args.Length < 3)
         {
            Console.WriteLine("Usage: OcrExample <teach-image> <text> <font-folder> [<read-image>]");
            return 2;
         }
         // A literal backslash-n typed on the command line becomes a line break, so "12\n34" is
         // passed as two lines of text.
         string text = args[1].Replace("\\n", "\n");
         string fontdir = args[2];
         string readimage = args.Length > 3 ? args[3] : args[0];
         Directory.CreateDirectory(fontdir);

         FilterSortParam fsp = new FilterSortParam();
         fsp.min_width = 4; fsp.min_height = 10;
         fsp.max_width = 200; fsp.max_height = 200;
         PreProcessParam pppar = new PreProcessParam();
         pppar.binmode = SharedState.PPPAR_BINMODE_FIXED;
         pppar.fixed_thresh[0] = 128;

         //--- 教示
         OcrEngine teach = new OcrEngine();
         teach.Init(INISTR, 0);
         LoadImage(teach, args[0], pppar);
         teach.GetOCRString(fsp, "", 0);

         Rectangle[] rects = teach.GetCharRectangles();
         int[] order = teach.GetCharRectangleOrder();
         int[] excl = teach.GetCharRectangleExcl();
         // Boxes carry no line breaks, so the text is paired with the boxes after every line break
         // is dropped: "12\n34" pairs 1, 2, 3 and 4 with the first four included boxes.
         string chars = text.Replace("\r", "").Replace("\n", "");
         PictureBox pctbin = new PictureBox(), pctbound = new PictureBox(), pctrestore = new PictureBox();
         Label lblbound = new Label();
         int n = 0;
         for (int i = 0; i < order.Length; i++)
         {
            if (excl[order[i]] != 0) continue; //認識対象の矩形のみ
            if (n < chars.Length)
            {
               teach.MakeBoundaryImage(rects[order[i]], teach.areasize, true, pctbin, pctbound, pctrestore, lblbound);
               // Each glyph file is named by the character code in hex, so '7' (0x37) is saved as
               // _ASC37.bmp.
               teach.SaveFont(Path.Combine(fontdir, "_ASC" + ((int)chars[n]).ToString("X2") + ".bmp"));
            }
            // n counts every included box, even past the end of the text, so the check below
            // catches too few boxes as well as too many.
            n++;
         }
         if (n != chars.Length)
         {
            Console.WriteLine("Found " + n + " character boxes, but the text has " + chars.Length + " characters.");
            return 1;
         }

         teach.OpenFonts(fontdir);
         teach.MakeDescriptor();
         teach.SetLearningCompletedCallbackDelegate(w => Console.WriteLine("Learning of frame " + (w + 1) + " completed."));
         Label lblinfo = new Label();
         PictureBox pcterr = new PictureBox();
         pcterr.Size = new Size(300, 200);
         pcterr.Image = new Bitmap(300, 200);
         teach.LearningStart(LEARN_REPEAT, true, true, ref lblinfo, ref pcterr);
         while (teach.LearningBusy())
         {
            Application.DoEvents();
            System.Threading.Thread.Sleep(1);
         }
         // One more pass after the worker stops lets a completion update still in the queue run
         // before lblinfo is read.
         Application.DoEvents();
         Console.WriteLine(lblinfo.Text);
         string weightfile = Path.Combine(fontdir, "weights.dat");
         teach.SaveWeightData(weightfile);

         //--- 読取り（検査プログラムの次の起動と同じく新しいエンジンで）
         OcrEngine read = new OcrEngine();
         read.Init(INISTR, 0);
         read.OpenFonts(fontdir);
         read.OpenWeightData(weightfile);
         LoadImage(read, readimage, pppar);
         string result = read.GetOCRString(fsp, text, GOUKAKUTEN);
         Console.WriteLine("Read:");
         Console.WriteLine(result);
         Console.WriteLine("ng_matchpts: " + read.ng_matchpts);
         return 0;
      }

      private static void LoadImage(OcrEngine eng, string fname, PreProcessParam pppar)
      {
         Bitmap bmp = SharedState.ImageProcessing.OpenImageFile(fname, true);
         byte[] arr = SharedState.ImageProcessing.Bmp8ToByteArray8(bmp);
         eng.SetInspAreaArr(arr, bmp.Size, Point.Empty);
         eng.PreProcess(new Rectangle(Point.Empty, bmp.Size), pppar, 0, 0);
      }
   }
