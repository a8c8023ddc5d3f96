/*
 * Recognizes characters in an 8-bit inspection-area image held in arrinsparea. PreProcess
 * binarizes and filters that image in place. GetOCRString then cuts it into character rectangles
 * and sorts them into reading lines. Each recognizable rectangle has its outline traced, turned
 * into Fourier magnitudes plus eleven shape measures, and passed to the neural object. The result
 * is checked against an expected string, and wildcards may be restored. Init must accept its
 * string before anything else. OpenFonts, MakeDescriptor and LearningStart build the training set
 * in that order, and the arrays u and v are what SaveWeightData and OpenWeightData persist.
 * boundary_tmp and desc_tmp are shared scratch: a trace fills boundary_tmp, then Recognize fills
 * desc_tmp, then GetRestorationBitmap reads both.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

   public class OcrEngine
   {
      //文字フォント登録数の最大数
      private const int MAX_ENTRY = 500;
      //境界数の最大
      private const int MAX_BOUNDARY = 10;
      //境界点数の最大
      private const int MAX_POINT = 1000;
      //記述子数の最大
      private const int MAX_COEF = 30;
      //最大輝度値
      private const int GMAX = 255;
      /// <summary>
      /// PreProcess compares pppar.binmode with this value: a match uses the fixed threshold, and
      /// any other value uses local binarization with the local sensitivity.
      /// </summary>
      private const int PPPAR_BINMODE_FIXED = 0;
      /// <summary>
      /// Serves as the starting "smallest so far" value for coordinate and distance minima, and as
      /// the starting mindistx when a line is extended. A squared corner distance at or above it
      /// leaves the feature at this value.
      /// </summary>
      private const int MAX_IMGSZ = 10000;

      //文字切り出し時の抽出結果の解釈
      private const int CREXCL_RECOGN = 0;
      /// <summary>
      /// DetectCharRect sets these codes per rectangle. RECOGN rectangles go to the recognizer and
      /// ARNASH ones become "*". PERIOD and HYPHEN become "." and "-" only when search_periodhyphen
      /// is set, and IGNORE becomes "". SortCharRect starts lines only at RECOGN or ARNASH
      /// rectangles.
      /// </summary>
      private const int CREXCL_PERIOD = 1;
      private const int CREXCL_HYPHEN = 2;
      private const int CREXCL_ARNASH = 3;
      private const int CREXCL_IGNORE = -1;

      /// <summary>
      /// Init enables the engine only when passed exactly this string; the comparison is ordinal
      /// string equality.
      /// </summary>
      private const string INISTR = "ise25seFesIeERsk+Dk";

      /// <summary>
      /// Holds the last error value from BackPropCompleted, or the first float read by
      /// OpenWeightData. It is 100 until one of those runs, and SaveWeightData writes it first.
      /// </summary>
      private float now_eps = 100;

      /// <summary>
      /// Outlines are stored as [boundary, point] arrays in the padded grid coordinates of
      /// MakeBoundaryData, so they are rectangle-local plus 2. Trace4 stores type 0 for traces
      /// started at a pixel whose left neighbour is background, and type 1 for traces started where
      /// only the right neighbour is. Recognize and MakeAdditionalInfo treat boundary 0 as the main
      /// outline.
      /// </summary>
      private struct Boundary   //画像から座標配列を作るのみ
      {
         public char name;			//名称
         public int numbounds;	//境界数
         public int[] numpts;	//境界の点数（孔を含む）
         public int[] type;		//境界の種類（内側トレースなら0，外側なら1）
         public int[,] xCoords;		//X座標
         public int[,] yCoords;		//Y座標
      } ;

      /// <summary>
      /// Coefficients are indexed by harmonic t from 0 to numDescriptor. Set 1 is the normalized
      /// DFT of the outline's step vectors (DX + iDY) at frequency -t, and set 2 is the DFT at +t.
      /// Both come from boundary 0 only.
      /// </summary>
      private struct Descriptor {
         public char name;		//名称
         public double[] coReal1;		//記述子の実数部（境界番号，記述子）
         public double[] coImag1;		//記述子の虚数部（境界番号，記述子）
         public double[] coReal2;		//記述子の実数部（境界番号，記述子）
         public double[] coImag2;		//記述子の虚数部（境界番号，記述子）
      } ;

      /// <summary>
      /// Set only by Init. GetOCRString returns "" while it is false.
      /// </summary>
      private bool iniok;
      /// <summary>
      /// The frame number passed to Init. Progress texts show it plus one, and it is the argument
      /// given to parentfunc when learning completes.
      /// </summary>
      private int waku; //OCR処理用枠位置

      //以下，予備
      private float reserved_f0, reserved_f1;
      /// <summary>
      /// BackPropCompleted adds numRepeat to it, and LearningStart clears it on request. It is
      /// saved and loaded as the first int of the weight file.
      /// </summary>
      private int total_iterat;
      /// <summary>
      /// reserved_f0, reserved_f1, reserved_i0 and reserved_i1 are read and written only as slots
      /// in the weight file header, so their order there must stay fixed.
      /// </summary>
      private int reserved_i0, reserved_i1;

      /// <summary>
      /// Its Width is the row stride used to index arrinsparea in GetOCRString's traces, so it must
      /// match the array passed to SetInspAreaArr.
      /// </summary>
      private Size areasz;

      //検査エリアの左上座標
      private Point wakulocation;


      ///フォントからの配列（検査エリア切り出し和文字画像）
      private byte[] arrinsparea;

      ///文字矩形の左上座標（検査エリア画像中で）
      private Rectangle[] charrect;
      ///文字認識する文字の矩形を左上から一列ずつ横方向に読むように並べ変えた番号
      private int[] charrect_order;
      ///無効きり出し（小ブロック）認識しない 
      private int[] charrect_excl;
      ///切り出し文字のバウンダリ長さ
      private int[] boundlen;

      ///認識した文字
      private string[] recogchar;
      /// <summary>
      /// Per-rectangle score: the recognizer's output for the top candidate times 100, or -1 for
      /// any rectangle that was not recognized.
      /// </summary>
      private float[] matchpts;
      /// <summary>
      /// Holds positions in the sorted order at which a text line ends. SortCharRect fills the
      /// first entries; the rest stay 0.
      /// </summary>
      private int[] CrLfIdx;

      /// <summary>
      /// Set by GetOCRString when a recognized character inside a matched expected line scores
      /// below the pass mark.
      /// </summary>
      private bool matchpts_ng;

      /// <summary>
      /// OpenFonts sets this to the number of .bmp files found. It bounds every loop over fontbnd,
      /// fontdesc, xx and modelID, and those hold MAX_ENTRY (500) slots.
      /// </summary>
      private int numEntry;
      /// <summary>
      /// Ten harmonics in two sets give 20 magnitude features, stored at x indices 1 to 20 in both
      /// Recognize and LearningStart.
      /// </summary>
      private const int numDescriptor = 10; //使う文字記述子の数 1 <= numDescliptor <= 20
      /// <summary>
      /// MakeAdditionalInfo returns this many values, stored after the magnitudes at indices 21 to
      /// 31.
      /// </summary>
      private const int numAdditionalInfo = 11; //追加情報項目数
      private const int numHidden = 30; //中間層の数
      /// <summary>
      /// Recognize casts the returned model entries to char and indexes xrlt by them, so outputs
      /// correspond to 8-bit character codes.
      /// </summary>
      private const int numOutput = 256; //出力層の数
      private const double learnconst = 0.05; //学習定数


      private Label lblInfo;
      private PictureBox pctErr;
      private int numRepeat;

      //描画用Bitmap
      private Bitmap binBmp_tmp;

      private Boundary[] fontbnd;
      private Boundary boundary_tmp;

      private Descriptor[] fontdesc;
      private Descriptor desc_tmp;

      //--- ニューラルネット関連
      private CNeural neural = new CNeural();

      /// <summary>
      /// Equals numDescriptor * 2 + numAdditionalInfo = 31. The feature vector uses indices 1 to 31
      /// and leaves index 0 at zero in Recognize.
      /// </summary>
      private int numInput = 31;

      /// <summary>
      /// LearningStart fills one column per font entry with the same 31-feature layout Recognize
      /// builds.
      /// </summary>
      private double[,] xx = new double[256, MAX_ENTRY];
      /// <summary>
      /// u and v are handed to neural for training and recognition. Only u rows 0 to 31 by columns
      /// 0 to 30, and v rows 0 to 30 by all 256 columns, go into the weight file.
      /// </summary>
      private double[,] u = new double[256, 101];
      private double[,] v = new double[101, numOutput];

      /// <summary>
      /// Character code of each font entry, taken from fontdesc names in LearningStart.
      /// </summary>
      private int[] modelID = new int[MAX_ENTRY];

      //登録件数プロパティ
      public int num_entry
      {
         get
         {
            return numEntry;
         }
         set
         {
            numEntry = value;
         }
      }

      public float current_eps
      {
         get
         {
            return now_eps;
         }
      }

      public int total_iteration
      {
         get
         {
            return total_iterat;
         }
      }

      /// <summary>
      /// ノイズ除去に用いるdilation/erosion種類数を返す
      /// </summary>
      public int num_dilero
      {
         // PreProcess loops this many times over pppar.cbodilero.
         get
         {
            return OcrPub.NUM_DILERO;
         }
      }

      public bool ng_matchpts
      {
         get
         {
            return matchpts_ng;
         }
      }

      //パブリック情報
      //初期化OKですか？
      public bool initok
      {
         get
         {
            return iniok;
         }
      }
      /// <summary>
      /// 検査エリアの横と縦のサイズ
      /// </summary>
      public Size areasize
      {
         get
         {
            return areasz;
         }
      }
      public Point waku_lt
      {
         get
         {
            return wakulocation;
         }
      }

      public void Fuschk()
      {
         int[] arr = new int[1];
         arr[0] = 0;
      }

      /// <summary>
      /// 認識機能初期化
      /// </summary>
      /// <param name="s">指示文字列</param>
      /// <param name="w">枠番号．通常０～３．それ以上は未確認。</param>
      public void Init(string s, int w)
      {
         // Nothing is allocated on a mismatch, so the arrays stay null and GetOCRString keeps
         // returning "".
         if (s == INISTR) iniok = true;
         else
         {
            iniok = false;
            return;
         }

         waku = w;

         // Each of the 500 entries gets two 10 x 1000 int grids, so the font boundaries alone take
         // 10,000,000 ints (about 40 MB). An allocation failure is reported and leaves iniok
         // false.
         try
         {
            fontbnd = new Boundary[MAX_ENTRY];
            fontdesc = new Descriptor[MAX_ENTRY];

            boundary_tmp = new Boundary();
            int lp;
            for (lp = 0; lp < MAX_ENTRY; lp++)
            {
               fontbnd[lp].numpts = new int[MAX_BOUNDARY];
               fontbnd[lp].type = new int[MAX_BOUNDARY];
               fontbnd[lp].xCoords = new int[MAX_BOUNDARY, MAX_POINT];
               fontbnd[lp].yCoords = new int[MAX_BOUNDARY, MAX_POINT];
            }
            boundary_tmp.numpts = new int[MAX_BOUNDARY];
            boundary_tmp.type = new int[MAX_BOUNDARY];
            boundary_tmp.xCoords = new int[MAX_BOUNDARY, MAX_POINT];
            boundary_tmp.yCoords = new int[MAX_BOUNDARY, MAX_POINT];

            // MAX_COEF (30) slots are allocated per set, but only indices 0 to numDescriptor are
            // written.
            for (lp = 0; lp < MAX_ENTRY; lp++)
            {
               fontdesc[lp].coReal1 = new double[MAX_COEF];
               fontdesc[lp].coImag1 = new double[MAX_COEF];
               fontdesc[lp].coReal2 = new double[MAX_COEF];
               fontdesc[lp].coImag2 = new double[MAX_COEF];
            }
            desc_tmp.coReal1 = new double[MAX_COEF];
            desc_tmp.coImag1 = new double[MAX_COEF];
            desc_tmp.coReal2 = new double[MAX_COEF];
            desc_tmp.coImag2 = new double[MAX_COEF];
         }
         catch (System.Exception e)
         {
            System.Windows.Forms.MessageBox.Show("Ocr init: " + e.Message);
            iniok = false;
         }

      }

      public string GetOCRString(FilterSortParam fsp, string correctstr, int goukakuten)
      {
         if (!iniok) return "";

         // Rebuilds charrect, charrect_excl, CrLfIdx and matchpts from the current arrinsparea, so
         // SetInspAreaArr and PreProcess must have run first.
         DetectCharRect(fsp);
         int i;

         string[] top3str = new string[3];
         double[] top3pts = new double[3];
         if (recogchar != null) recogchar = null;
         recogchar = new string[charrect.Length];
         for (i = 0; i < charrect.Length; i++)
         {
            if (charrect_excl[i] == CREXCL_RECOGN)
            {
               // The trace must come right before Recognize, which reads boundary_tmp's boundary
               // 0.
               MakeBoundaryData(ref boundary_tmp, charrect[i], areasz, true);
               Recognize(ref top3str, ref top3pts);
               recogchar[i] = top3str[0];
               matchpts[i] = (float)top3pts[0];
            }
            else if (charrect_excl[i] == CREXCL_ARNASH)
            {
               recogchar[i] = "*";
               matchpts[i] = -1;
            }
            else
            {
               if (fsp.search_periodhyphen)
               {
                  if (charrect_excl[i] == CREXCL_PERIOD)
                     recogchar[i] = ".";
                  else if (charrect_excl[i] == CREXCL_HYPHEN)
                     recogchar[i] = "-";
                  else if (charrect_excl[i] == CREXCL_IGNORE)
                     recogchar[i] = "";
                  else
                     recogchar[i] = "#NOTDEFINED#";
               }
               else
                  recogchar[i] = "";
               matchpts[i] = -1;
            }
         }

         if (charrect_order != null) charrect_order = null;

         // SortCharRect also fills CrLfIdx, which the next loop reads.
         charrect_order = SortCharRect(fsp);

         string tmpst = "";
         int curcrlf = 0;
         // Appends entries in reading order and adds a newline at each recorded line end. The
         // newline is skipped if the text is empty or already ends in one, so all-blank lines
         // collapse. Example: line ends at sorted positions 2 and 5 with letters A to F give
         // "ABC\nDEF\n".
         for (i = 0; i < charrect.Length; i++)
         {
            tmpst += recogchar[charrect_order[i]];
            if (i == CrLfIdx[curcrlf])
            {
               if (tmpst.Length > 0 && tmpst.Substring(tmpst.Length - 1, 1) != "\n")
                  tmpst += "\n";
               curcrlf++;
            }
         }

         string searchtgt = "";
         // Blank entries become a space and no newlines are added, so a position in searchtgt
         // indexes charrect_order directly. The span from IndexOf_space can then be mapped back to
         // rectangles.
         for (i = 0; i < charrect.Length; i++)
         {
            if (recogchar[charrect_order[i]] != "")
               searchtgt += recogchar[charrect_order[i]];
            else
               searchtgt += " ";
         }

         int idx;
         int len = 0;
         matchpts_ng = false;

         // Each non-empty expected line, stripped of "*", is searched for after the end of the
         // previous match. A line that is not found leaves startidx where it was. Inside a found
         // span, any recognized character below goukakuten sets matchpts_ng and ends both loops.
         correctstr = correctstr.Replace("\r\n", "\n");
         string[] corrlines = correctstr.Split('\n');

         int startidx = 0;
         string corrline_removed;
         for (i = 0; i < corrlines.Length; i++)
         {
            if (corrlines[i].Length > 0)
            {
               corrline_removed = corrlines[i].Replace("*", "");

               idx = IndexOf_space(searchtgt, corrline_removed, ref len, startidx);

               if (idx >= 0)
               {
                  // ARNASH, period and hyphen entries in the span carry -1 and are skipped here,
                  // so only recognized characters can fail the check.
                  for (int j = idx; j < idx + len; j++)
                  {
                     if (charrect_excl[charrect_order[j]] == CREXCL_RECOGN)

                        if (matchpts[charrect_order[j]] < goukakuten)
                        {
                           matchpts_ng = true;
                           break;
                        }
                  }
                  startidx = idx + len;
               }
            }

            if (matchpts_ng) break;
         }


         //--- 検索文字列と照合して和文字を復元する場合
         string searchedstr = "";
         // Restoration runs when search_string is on with a non-empty expected text, or whenever
         // the expected text contains "*".
         if ((fsp.search_string && correctstr != "") || correctstr.IndexOf('*') >= 0)
         {
            try
            {
               string[] strarr = tmpst.Split('\n');
               if (strarr.Length > 0 || corrlines.Length > 0)
               {
                  // Each recognized line n is compared with the current expected line k. A match
                  // appends the corrected line and moves to the next expected line, and n advances
                  // either way. Example: expected "AB", "CD" against recognized "XX", "AB", "CD"
                  // keeps the last two.
                  int k = 0;
                  int n = 0;
                  int diff_cnt = -1;
                  do
                  {
                     //Stringマッチング
                     string tmpscorr = StringMatching(corrlines[k], strarr[n], ref diff_cnt);
                     if (diff_cnt == 0)
                     {
                        searchedstr = searchedstr + tmpscorr + "\n";
                        k++;
                     }
                     n++;
                  } while (n != strarr.Length && k < corrlines.Length);
               }
               //--- どの行のマッチングもNG
               if (searchedstr == "")
               {
                  // With no line matching, the plain recognized text is returned instead.
                  searchedstr = tmpst;
               }
            }
            catch
            {
            }
         }
         else
         {
            searchedstr = tmpst;
         }

         searchedstr = searchedstr.Replace("\n", "\r\n");

         // Drops the CR LF added after the final line.
         if (searchedstr.EndsWith("\r\n", StringComparison.Ordinal))
            searchedstr = searchedstr.Substring(0, searchedstr.Length - 2);

         return searchedstr;
      }

      /// <summary>
      /// Finds searchstr in searchtgt from startidx, skipping blanks and ARNASH stars in the target,
      /// as searchstr comes without its wildcards. It returns the start index, and length holds the
      /// span including any skipped blanks. Example: target "AB CD", search "BCD" gives start 1
      /// and length 4. A mismatch resets the pattern and goes on from the character after the
      /// broken match's start.
      /// </summary>
      private int IndexOf_space(string searchtgt, string searchstr, ref int length, int startidx)
      {
         if (searchtgt.Length == 0 || searchstr.Length == 0)
         {
            return -1;
         }

         int tgtidx = startidx;
         int scridx = 0;
         int beginidx = 0;
         bool firstmatch = false;
         bool allmatch = false;

         length = 0;
         while (tgtidx < searchtgt.Length)
         {
            // Blanks and stars extend a match already started without consuming a pattern
            // character. Before any match they are simply passed over.
            if (searchtgt.Substring(tgtidx, 1) == " " || searchtgt.Substring(tgtidx, 1) == "*")
            {
               if (firstmatch) length++;
            }
            else if (searchtgt.Substring(tgtidx, 1) == searchstr.Substring(scridx, 1))
            {
               if (!firstmatch)
               {
                  firstmatch = true;
                  length = 1;
                  beginidx = tgtidx;
               }
               else
                  length++;

               scridx++;
               if (scridx == searchstr.Length)
               {
                  allmatch = true;
                  break;
               }
            }
            else
            {
               // Rewinding to beginidx and then incrementing makes the next attempt begin one
               // character after the failed start. Without that, overlapping starts such as "AAB"
               // in "AAAB" would be missed.
               if (firstmatch) tgtidx = beginidx;
               firstmatch = false;
               scridx = 0;
            }
            tgtidx++;
         }

         // If the target runs out mid-match, the result is -1 while length keeps the partial
         // count.
         if (allmatch)
            return beginidx;
         else
            return -1;
      }

      //------------------------------------
      //------------------------------------
      //--- Stringマッチング
      //------------------------------------
      //------------------------------------
      private string StringMatching(string schstr, string schtarget, ref int diff_cnt)
      {
         // schstr is the expected line and may hold "*"; schtarget is one recognized line. Each
         // "*" swallows target characters until the next one is ".", "-" or the following pattern
         // character, then emits a single "*". A "." in the target that the pattern does not
         // expect is skipped. Example: "A*C" against "AXYC" gives "A*C" with diff_cnt 0.
         string rlt, tmp, tmpnext;
         int i, ti;
         int chkcnt;
         bool mismatch = false;

         rlt = "";
         ti = 0;
         chkcnt = 0;

         for (i = 0; i < schstr.Length; i++)
         {
            tmp = schstr.Substring(i, 1);
            if (i < schstr.Length - 1)
               tmpnext = schstr.Substring(i + 1, 1);
            else
               tmpnext = "%";

            while (ti < schtarget.Length)
            {
               if (tmp == "*")  //--- ワイルドカード
               {
                  // For "**", the first star consumes exactly one character and no run is skipped.
                  // A star at the end of the pattern looks for the "%" sentinel, so it runs to the
                  // last "." or "-" or to the end.
                  if (tmpnext != "*")
                  {
                     while (ti < schtarget.Length - 1)
                     {
                        if (schtarget.Substring(ti + 1, 1) == "." ||
                            schtarget.Substring(ti + 1, 1) == "-" || schtarget.Substring(ti + 1, 1) == tmpnext)
                           break;
                        ti++;
                     }
                  }
                  rlt += "*";
                  chkcnt++;
                  ti++;
                  break;
               }

               if (schtarget.Substring(ti, 1) == tmp)
               {
                  rlt += tmp;
                  chkcnt++;
                  ti++;
                  break;
               }
               else if (schtarget.Substring(ti, 1) == ".")
               {
                  ti++;
               }
               else
               {
                  mismatch = true;
                  break;
               }
            }

            if (mismatch) break;
         }


         //--- 検索対象の長さの方が短い
         if (chkcnt >= schstr.Length)
         {
            for (i = ti; i < schtarget.Length; i++) rlt += schtarget.Substring(i, 1);
            diff_cnt = 0;
            return rlt;
         }
         else
         {
            diff_cnt = -1;
            return schtarget;
         }
      }

      /// <summary>
      /// OCR用フォント読込み
      /// </summary>
      /// <param name="foldername">OCR用フォント格納Folder</param>
      /// <returns>読込んだ件数</returns>
      public int OpenFonts(string foldername)
      {
         System.IO.FileSystemInfo[] files;
         System.IO.DirectoryInfo dInfo = new System.IO.DirectoryInfo(foldername);
         // A missing folder shows a message and returns -1, leaving numEntry and all font data
         // unchanged.
         if (System.IO.Directory.Exists(foldername)) //指定したフォルダの存在チェック。
         {
            files = dInfo.GetFileSystemInfos("*.bmp");
            numEntry = files.GetLength(0);
         }
         else
         {
            System.Windows.Forms.MessageBox.Show("Folder does not exist.", "folderName");
            return -1;
         }

         // Each font bitmap is loaded into arrinsparea, because MakeBoundaryData only reads from
         // there. So the current inspection image is copied aside here and put back after the
         // loop.
         byte[] arrinsparea_tmp = new Byte[] { };
         //--- 検査エリアのバックアップ（入力中のなので）
         if (arrinsparea != null)
         {
            System.Array.Resize(ref arrinsparea_tmp, arrinsparea.Length);
            System.Array.Copy(arrinsparea, arrinsparea_tmp, arrinsparea.Length);
         }

         for (int j = 0; j < numEntry; ++j)
         {
            if (binBmp_tmp != null)
               binBmp_tmp.Dispose();
            binBmp_tmp = SharedState.ImageProcessing.OpenImageFile(foldername + "\\" + files[j].Name, false);
            arrinsparea = SharedState.ImageProcessing.Bmp24ToByteArray8(binBmp_tmp);
            // Traces the whole font bitmap with oneland true, so each entry keeps at most one
            // type-0 outline, the longest.
            MakeBoundaryData(ref fontbnd[j], new Rectangle(0, 0, binBmp_tmp.Width, binBmp_tmp.Height), new Size(binBmp_tmp.Width, binBmp_tmp.Height), true);

            //半角文字格納
            if (files[j].Name.Substring(0, 4) == "_ASC")
            {
               //"_ASC20.bmp"パターンの場合
               int charcode = System.Convert.ToInt32(files[j].Name.Substring(4, 2), 16);
               fontbnd[j].name = System.Convert.ToChar(charcode);
            }
            else
            {
               //上記以外
               fontbnd[j].name = files[j].Name[0];
            }

         }

         //--- 検査エリアの復元
         if (arrinsparea_tmp.Length != 0)
         {
            System.Array.Resize(ref arrinsparea, arrinsparea_tmp.Length);
            System.Array.Copy(arrinsparea_tmp, arrinsparea, arrinsparea_tmp.Length);
         }

         return numEntry;
      }

      public void SetInspAreaArr(byte[] srcarr, Size insparea_size, Point waku_lefttop)
      {
         if (arrinsparea != null) arrinsparea = null;

         // Copied so that PreProcess can change arrinsparea in place without altering the caller's
         // array.
         arrinsparea = new byte[srcarr.Length];
         System.Array.Copy(srcarr, arrinsparea, srcarr.Length);

         this.areasz = insparea_size;
         this.wakulocation = waku_lefttop;
      }

      /// <summary>
      /// 前処理
      /// </summary>
      /// <param retval=pppar>（入力）前処理用パラメータ／（出力）画像を２値化した際の固定した場合のしきい値を渡し，２値化画像を取得する</param>
      /// <param trynum=インデックス>チェック不良時のリトライ回数</param>
      /// <param camno=カメラ番号（0～3）>（入力）前処理用パラメータ</param>
      public int PreProcess(Rectangle insparea, PreProcessParam pppar,
                             int trynum, int camno)
      {
         // Holds the fixed threshold or the local sensitivity for this camera, depending on
         // binmode. Either way it is the value returned.
         int thresh;

         if (pppar.binmode == PPPAR_BINMODE_FIXED)
         {
            thresh = pppar.fixed_thresh[camno];
         }
         else
         {
            thresh = pppar.local_sens[camno];
         }

         //--- 凹凸転換
         if (pppar.invert_bw)
            SharedState.ImageProcessing.InvertGray(ref arrinsparea, insparea.Size);

         //--- 2値化
         if (pppar.binmode == PPPAR_BINMODE_FIXED)
         {
            SharedState.ImageProcessing.Binarize(ref arrinsparea,
                                 insparea.Size, thresh,
                                 ref pppar.masks);
         }
         else
         {
            SharedState.ImageProcessing.Binarize_Local(ref arrinsparea,
                                       insparea.Size, pppar.local_width[camno], thresh,
                                       true, ref pppar.masks);
         }

         //--- dilation/erosion条件数分下記繰り返し
         for (int i = 0; i < num_dilero; i++)
         {
            if (pppar.cbodilero[i] != 0)
            {
               if (pppar.cbodilero[i] == 1)
               {
                  //--- dilation_V
                  SharedState.ImageProcessing.DilationV(ref arrinsparea,
                                       insparea.Width, insparea.Height, 1, ref pppar.masks);
               }
               else if (pppar.cbodilero[i] == 2)
               {
                  //--- dilation_H
                  SharedState.ImageProcessing.DilationH(ref arrinsparea,
                                       insparea.Width, insparea.Height, 1, ref pppar.masks);
               }
               else if (pppar.cbodilero[i] == 3)
               {
                  //--- erosion_V
                  SharedState.ImageProcessing.ErosionV(ref arrinsparea,
                                       insparea.Width, insparea.Height, 1);
               }
               else if (pppar.cbodilero[i] == 4)
               {
                  //--- erosion_H
                  SharedState.ImageProcessing.ErosionH(ref arrinsparea,
                                       insparea.Width, insparea.Height, 1);
               }
            }
         }

         return thresh; //前処理で使用したしきい値を返す．
      }

      public void DetectCharRect(FilterSortParam fspar)
      {
         // boundlen is filled alongside the rectangles and is read below as the outline length for
         // the ARNASH range test.
         charrect = SharedState.ImageProcessing.DetectInspArea(areasz,
                                                arrinsparea, ref boundlen);

         if (charrect_excl != null) charrect_excl = null;

         charrect_excl = new int[charrect.Length];
         CrLfIdx = new int[charrect.Length];
         matchpts = new float[charrect.Length];

         // Tests run in a fixed precedence: normal character, then ARNASH (size plus outline
         // length), then period, then hyphen, else ignore. A rectangle fitting both the period and
         // hyphen ranges becomes a period.
         for (int i = 0; i < charrect.Length; i++)
         {
            if (charrect[i].Height >= fspar.min_height &&
                  charrect[i].Width >= fspar.min_width &&
                  charrect[i].Height <= fspar.max_height &&
                  charrect[i].Width <= fspar.max_width)
            {
               charrect_excl[i] = CREXCL_RECOGN;         //認識する
            }
            else if (charrect[i].Height >= fspar.an_min_height &&
                        charrect[i].Width >= fspar.an_min_width &&
                        charrect[i].Height <= fspar.an_max_height &&
                        charrect[i].Width <= fspar.an_max_width &&
                        boundlen[i] >= fspar.shuui_min && boundlen[i] <= fspar.shuui_max)
            {
               charrect_excl[i] = CREXCL_ARNASH;         //認識しないが⋆使用する
            }
            else if (charrect[i].Height >= fspar.period_min_height &&
                        charrect[i].Width >= fspar.period_min_width &&
                        charrect[i].Height <= fspar.period_max_height &&
                        charrect[i].Width <= fspar.period_max_width)
            {
               charrect_excl[i] = CREXCL_PERIOD;         //ピリオド扱い
            }
            else if (charrect[i].Height >= fspar.hyphen_min_height &&
                        charrect[i].Width >= fspar.hyphen_min_width &&
                        charrect[i].Height <= fspar.hyphen_max_height &&
                        charrect[i].Width <= fspar.hyphen_max_width)
            {
               charrect_excl[i] = CREXCL_HYPHEN;         //ハイフン扱い
            }
            else
            {
               charrect_excl[i] = CREXCL_IGNORE;         //認識しない
            }
         }
      }

      private int[] SortCharRect(FilterSortParam fsp)
      {
         // Builds reading order line by line. A line starts at the unplaced RECOGN or ARNASH
         // rectangle whose top-left is nearest the origin. Periods and hyphens in its band to its
         // left are placed first, and the line then grows rightward by nearest X within the band.
         // Example: 20x30 rectangles at (10,10), (40,12) and (10,50) give lines [0,1] and [2],
         // with CrLfIdx 1 then 2.
         int[] SortedCharRectIndex = new int[charrect.Length];
         int sortidx = 0;

         if (charrect.Length == 0) return SortedCharRectIndex;

         bool[] placed;
         placed = new bool[charrect.Length];
         int lp;
         for (lp = 0; lp < charrect.Length; lp++)
            SortedCharRectIndex[lp] = -1;

         double[] BorderDist;
         BorderDist = new double[charrect.Length];
         for (lp = 0; lp < charrect.Length; lp++)
            BorderDist[lp] = Math.Pow(charrect[lp].X, 2) + Math.Pow(charrect[lp].Y, 2);

         int CrLfCnt = 0;

         while (true)
         {
            // Only rectangles with X squared plus Y squared below 1e8 can start a line.
            double mindist = 100000000d;
            int minidx = -1;
            for (lp = 0; lp < charrect.Length; lp++)
            {
               if (placed[lp] == false)
                  if (charrect_excl[lp] == CREXCL_RECOGN || charrect_excl[lp] == CREXCL_ARNASH)
                     if (mindist > BorderDist[lp])
                     {
                        mindist = BorderDist[lp];
                        minidx = lp;
                     }
            }
            if (minidx == -1) break;

            while (true)
            {
               int nearestidx = -1;
               for (lp = 0; lp < charrect.Length; lp++)
               {
                  if (placed[lp] == false)
                     if (charrect_excl[lp] == CREXCL_HYPHEN || charrect_excl[lp] == CREXCL_PERIOD)
                     {
                        int symy = charrect[lp].Y + charrect[lp].Height / 2;
                        // A symbol joins when its vertical centre lies within linezone of the
                        // start rectangle's top-to-bottom span and it sits further left. The
                        // leftmost one is taken first.
                        if (charrect[minidx].Top < symy + SharedState.OcrSettings.linezone &&
                              symy - SharedState.OcrSettings.linezone < charrect[minidx].Bottom &&
                              charrect[lp].X < charrect[minidx].X)
                        {
                           if (nearestidx < 0 || charrect[lp].X < charrect[nearestidx].X)
                           {
                              nearestidx = lp;
                           }
                        }

                     }
               }

               if (nearestidx < 0) break;

               SortedCharRectIndex[sortidx++] = nearestidx;
               placed[nearestidx] = true;
            }


            SortedCharRectIndex[sortidx++] = minidx;
            placed[minidx] = true;

            //--- 認識文字が中⋆前提の位置をとる初期設定
            int topb;
            int bottomb;
            int leftb;
            // A start shorter than min_height gives no usable band. The band is then taken from
            // the topmost unplaced rectangle with the mean of min_height and max_height as its
            // height, starting half a max_width to the left.
            if (charrect[minidx].Height >= fsp.min_height)
            {
               //--- 認識文字の高さを採用する
               topb = charrect[minidx].Y;
               bottomb = charrect[minidx].Bottom;
               leftb = charrect[minidx].X;
            }
            else
            {
               //--- 検査エリアの最上⋆探す
               int toppest = MAX_IMGSZ;
               for (lp = 0; lp < charrect.Length; lp++)
               {
                  if (placed[lp] == false &&
                      toppest > charrect[lp].Y) toppest = charrect[lp].Y;
               }

               topb = toppest;
               bottomb = toppest + (fsp.min_height + fsp.max_height) / 2;
               leftb = charrect[minidx].X - fsp.max_width / 2;
            }

            while (true)
            {
               int nearestidx = -1;
               int mindistx = MAX_IMGSZ;
               for (lp = 0; lp < charrect.Length; lp++)
               {
                  if (placed[lp] == false && charrect[lp].X >= leftb)
                  {
                     int symy = charrect[lp].Y + charrect[lp].Height / 2;
                     // A rectangle joins when its centre is not above the band top by more than
                     // linezone and its top is above the band bottom. Only rectangles taller than
                     // min_height move the band, so periods and hyphens do not shift it.
                     if (topb < symy + SharedState.OcrSettings.linezone &&
                          charrect[lp].Y < bottomb &&
                          mindistx > (charrect[lp].X - leftb))
                     {
                        mindistx = charrect[lp].X - leftb;
                        nearestidx = lp;
                     }
                  }
               }
               if (nearestidx < 0) break;

               SortedCharRectIndex[sortidx++] = nearestidx;
               placed[nearestidx] = true;

               if (charrect[nearestidx].Height > fsp.min_height)
               {
                  //--- ハイフンやピリオドではない
                  topb = charrect[nearestidx].Y;
                  bottomb = charrect[nearestidx].Bottom;
               }
               leftb = charrect[nearestidx].X;
            }
            // The last index placed in this line marks where GetOCRString inserts a newline.
            CrLfIdx[CrLfCnt] = sortidx - 1;
            CrLfCnt++;
         }

         //--- 改行認識できなかったものはこの順で結合する
         for (lp = 0; lp < charrect.Length; lp++)
         {
            if (placed[lp] == false)
            {
               SortedCharRectIndex[sortidx++] = lp;
               placed[lp] = true;
            }
         }

         return SortedCharRectIndex;
      }

      private void TraceBorder(ref Boundary tgtbound, int nx, int ny,
                               int[,] arr_charrect, int[,] border, bool oneland)
      {
         // Raster-scans the padded grid, skipping its one-cell frame. An unvisited foreground
         // pixel starts an outer trace if its left neighbour is background, or a hole-side trace
         // if only its right one is. The two-cell padding keeps every neighbour lookup inside the
         // array.
         tgtbound.numbounds = 0;

         for (int j = 1; j < ny - 1; j++)
         {
            for (int i = 1; i < nx - 1; i++)
            {
               if (arr_charrect[i, j] == 1 && border[i, j] == 0)
               {
                  int code;
                  if (arr_charrect[i - 1, j] == 0)
                  {
                     code = 0;
                     Trace4(ref tgtbound, i, j, code, arr_charrect, border, oneland);
                  }
                  else if (arr_charrect[i + 1, j] == 0)
                  {
                     code = 4;
                     Trace4(ref tgtbound, i, j, code, arr_charrect, border, oneland);
                  }
                  //--- ひとつの境界が MAX_BOUNDARY 個以上はトレースしない
                  if (tgtbound.numbounds > MAX_BOUNDARY - 1)
                  {
                     System.Windows.Forms.MessageBox.Show("Too many boundaries.", "Boundary detection error");
                     return;
                  }
               }
            }
         }
         return;
      }

      private void Trace4(ref Boundary tgtbound,
                           int i, int j, int code, int[,] arr_charrect,
                           int[,] border, bool oneland)
      {
         // Follows a 4-connected outline. Code is the direction probed next: 0 is +y, 2 is +x, 4
         // is -y and 6 is -x. A foreground probe moves there and turns one way; a background probe
         // stays and turns the other. The walk ends when it steps back onto the start pixel, which
         // is stored twice, so n - 1 points are kept.
         int firsti = i;
         int firstj = j;
         int nexti = 0;
         int curi = i;
         int curj = j;
         int nextj = 0;
         int n = 0;
         int ini_code = code;

         tgtbound.xCoords[tgtbound.numbounds, n] = firsti;
         tgtbound.yCoords[tgtbound.numbounds, n] = firstj;
         n++;

         int miss_cnt = 0;

         while ((nexti != firsti) || (nextj != firstj))
         {
            switch (code)
            {
               case 0:
                  nexti = curi;
                  nextj = curj + 1;
                  //--- 右上が領域内か
                  if (arr_charrect[nexti, nextj] == 1)
                     code = 6;
                  else
                     code = 2;
                  break;

               case 2:
                  nexti = curi + 1;
                  nextj = curj;
                  //--- 右が領域内か
                  if (arr_charrect[nexti, nextj] == 1)
                     code = 0;
                  else
                     code = 4;
                  break;

               case 4:
                  nexti = curi;
                  nextj = curj - 1;
                  //--- 右下が領域内か
                  if (arr_charrect[nexti, nextj] == 1)
                     code = 2;
                  else
                     code = 6;
                  break;

               case 6:
                  nexti = curi - 1;
                  nextj = curj;
                  //--- 左下が領域内か
                  if (arr_charrect[nexti, nextj] == 1)
                     code = 4;
                  else
                     code = 0;
                  break;
            }

            // Four background probes in a row mean an isolated pixel, and a full point buffer also
            // stops the trace. In both cases the trace is dropped without being stored, but the
            // border marks it set stay.
            miss_cnt++;

            if (arr_charrect[nexti, nextj] == 1)
            {
               border[nexti, nextj] = 1;
               tgtbound.xCoords[tgtbound.numbounds, n] = nexti;
               tgtbound.yCoords[tgtbound.numbounds, n] = nextj;
               n++;
               curi = nexti;
               curj = nextj;
               miss_cnt = 0;
            }
            else if (miss_cnt >= 4 || n >= MAX_POINT - 1)
            {
               return;
            }
         }
         if (ini_code == 0)
         {
            if (oneland == true)
            {
               // With oneland, a new outer trace replaces the first stored type-0 boundary only if
               // it is at least as long, and it never adds a slot. Example: a stored outline of
               // 120 points stays against 40, but is replaced by 150.
               for (int lp = 0; lp < tgtbound.numbounds; lp++)
               {
                  if (tgtbound.type[lp] == 0)
                  {
                     if (tgtbound.numpts[lp] <= n - 1)
                     {
                        tgtbound.numpts[lp] = n - 1;
                        for (int o = 0; o < n; o++)
                        {
                           tgtbound.xCoords[lp, o] = tgtbound.xCoords[tgtbound.numbounds, o];
                           tgtbound.yCoords[lp, o] = tgtbound.yCoords[tgtbound.numbounds, o];
                        }
                     }
                     return;
                  }
               }

               tgtbound.numpts[tgtbound.numbounds] = n - 1;
               tgtbound.type[tgtbound.numbounds] = 0;
               tgtbound.numbounds++;
            }
            else
            {
               tgtbound.numpts[tgtbound.numbounds] = n - 1;
               tgtbound.type[tgtbound.numbounds] = 0;
               tgtbound.numbounds++;
            }

         }
         else
         {
            // Hole-side traces are kept only with at least 19 distinct points (n of 20 or more),
            // which drops tiny specks.
            if (n >= 20)
            {
               tgtbound.numpts[tgtbound.numbounds] = n - 1;
               tgtbound.type[tgtbound.numbounds] = 1;
               tgtbound.numbounds++;
            }
         }
      }

      private string BoundaryToBmp(Boundary bdry, Bitmap bmp)
      {
         Color col;

         // Outer outlines are drawn red and hole-side outlines blue. The returned text counts only
         // type-1 boundaries.
         for (int lp = 0; lp < bdry.numbounds; lp++)
         {
            if (bdry.type[lp] == 0)
               col = Color.Red;
            else
               col = Color.Blue;

            for (int j = 0; j < bdry.numpts[lp]; j++)
            {
               bmp.SetPixel(bdry.xCoords[lp, j], bdry.yCoords[lp, j], col);
            }
         }

         int outerbd_cnt = 0;
         int holebd_cnt = 0;
         for (int lp = 0; lp < bdry.numbounds; lp++)
         {
            if (bdry.type[lp] == 0)
               outerbd_cnt++;
            else
               holebd_cnt++;
         }

         return "Holes: " + holebd_cnt.ToString();
      }

      public void Recognize(ref string[] top3_str, ref double[] top3_pts)
      {
         int lp;

         // Needs boundary 0 from the trace just made. The start point is copied to index numpts so
         // the last step closes the outline.
         int numpts = boundary_tmp.numpts[0];
         boundary_tmp.xCoords[0, numpts] = boundary_tmp.xCoords[0, 0];
         boundary_tmp.yCoords[0, numpts] = boundary_tmp.yCoords[0, 0];
         for (int t = 0; t <= numDescriptor; t++)
         {
            desc_tmp.coReal1[t] = 0d;
            desc_tmp.coImag1[t] = 0d;
            desc_tmp.coReal2[t] = 0d;
            desc_tmp.coImag2[t] = 0d;
            // The step vectors are unit moves of the 4-connected trace. So the coefficient
            // magnitudes do not depend on where the character sits, and shifting the start point
            // changes only their phase.
            for (lp = 0; lp < numpts; lp++)
            {
               double DX = boundary_tmp.xCoords[0, lp + 1] - boundary_tmp.xCoords[0, lp];
               double DY = boundary_tmp.yCoords[0, lp + 1] - boundary_tmp.yCoords[0, lp];
               double cos = Math.Cos(2d * Math.PI * (t * lp) / numpts);
               double sin = Math.Sin(2d * Math.PI * (t * lp) / numpts);
               desc_tmp.coReal1[t] += DX * cos + DY * sin;
               desc_tmp.coImag1[t] += -DX * sin + DY * cos;
               desc_tmp.coReal2[t] += DX * cos - DY * sin;
               desc_tmp.coImag2[t] += DX * sin + DY * cos;
            }
            desc_tmp.coReal1[t] /= numpts;
            desc_tmp.coImag1[t] /= numpts;
            desc_tmp.coReal2[t] /= numpts;
            desc_tmp.coImag2[t] /= numpts;
         }

         double[] x = new double[numDescriptor * 2 + 12];
         double[] xrlt = new double[numOutput];
         int[] modelrlt = new int[numOutput];

         // Squared magnitudes of harmonics 1 to 10 are interleaved: x[1] and x[2] from t = 1, up
         // to x[19] and x[20] from t = 10. Harmonic 0 is computed but not used as a feature.
         for (int t = 1; t <= numDescriptor; t++)
         {
            x[1 + 2 * (t - 1)] = Math.Abs(desc_tmp.coReal1[t] * desc_tmp.coReal1[t] +
                                             desc_tmp.coImag1[t] * desc_tmp.coImag1[t]);
            x[2 + 2 * (t - 1)] = Math.Abs(desc_tmp.coReal2[t] * desc_tmp.coReal2[t] +
                                             desc_tmp.coImag2[t] * desc_tmp.coImag2[t]);
         }
         double[] additional_info;

         //--- 追加情報
         additional_info = MakeAdditionalInfo(boundary_tmp);
         for (lp = 0; lp < additional_info.Length; lp++)
         {
            x[numDescriptor * 2 + lp + 1] = additional_info[lp];
         }

         // The first three entries of modelrlt are read as character codes. Their scores are xrlt
         // at those codes, scaled by 100.
         neural.ExecRecognition(x, u, v, numInput, numHidden, numOutput, modelrlt, xrlt);

         top3_str[0] = ((char)modelrlt[0]).ToString();
         top3_str[1] = ((char)modelrlt[1]).ToString();
         top3_str[2] = ((char)modelrlt[2]).ToString();
         top3_pts[0] = xrlt[modelrlt[0]] * 100;
         top3_pts[1] = xrlt[modelrlt[1]] * 100;
         top3_pts[2] = xrlt[modelrlt[2]] * 100;
      }

      public Bitmap GetRestorationBitmap(Rectangle tgtrect)
      {
         int numpts = boundary_tmp.numpts[0];

         // The traced coordinates already include the 2-cell padding, so a canvas 4 larger than
         // the rectangle leaves room on both sides.
         int m = 2; //レストア枠ハミ出し
         double dy;
         double dx;

         Bitmap restoreBmp = new Bitmap(tgtrect.Width + 2 * m, tgtrect.Height + 2 * m);
         Graphics restoreBmpGrp = Graphics.FromImage(restoreBmp);
         restoreBmpGrp.Clear(Color.White);

         double[] x = new double[MAX_POINT];
         double[] y = new double[MAX_POINT];
         double[] dfx = new double[MAX_POINT];
         double[] dfy = new double[MAX_POINT];

         x[0] = boundary_tmp.xCoords[0, 0];
         y[0] = boundary_tmp.yCoords[0, 0];
         for (int i = 0; i < numpts - 1; i++)
         {
            dfx[i] = 0;
            dfy[i] = 0;
            // Inverts the DFT using harmonics 1 to 10 of both sets to rebuild each step vector.
            // Harmonic 0 is left out, and summing the steps from the traced start point redraws a
            // smoothed outline. It must follow Recognize on the same boundary.
            for (int j = 1; j <= numDescriptor; j++)
            {
               dy = Math.Cos(2d * Math.PI * (j * i) / numpts);
               dx = Math.Sin(2d * Math.PI * (j * i) / numpts);
               dfx[i] += desc_tmp.coReal1[j] * dy - desc_tmp.coImag1[j] * dx +
                        desc_tmp.coReal2[j] * dy + desc_tmp.coImag2[j] * dx;
               dfy[i] += desc_tmp.coReal1[j] * dx + desc_tmp.coImag1[j] * dy -
                        desc_tmp.coReal2[j] * dx + desc_tmp.coImag2[j] * dy;
            }
         }
         Pen restorePen = new Pen(Color.Black);
         // Draws numpts - 1 segments, so the closing step back to the start is not drawn.
         for (int i = 1; i < numpts; i++)
         {
            x[i] = x[i - 1] + dfx[i - 1];
            y[i] = y[i - 1] + dfy[i - 1];
            restoreBmpGrp.DrawLine(restorePen, (float)x[i - 1], (float)y[i - 1],
                                    (float)x[i], (float)y[i]);
         }
         restorePen.Dispose();
         restoreBmpGrp.Dispose();
         return restoreBmp;
      }

      private void MakeBoundaryData(ref Boundary tgtboundary, Rectangle chrect, Size inspareasz, bool assume_oneland)
      {
         int m = 2;
         int nx = chrect.Width + 2 * m;
         int ny = chrect.Height + 2 * m;

         int[,] arr_charrect = new int[nx, ny];


         // A byte of 0 becomes foreground and anything else background, so the character must be
         // the dark side after binarization. Example: a rectangle at (5,3) in a 100-wide area
         // reads its first pixel at index 305.
         for (int j = 0; j < chrect.Height; j++)
         {
            for (int i = 0; i < chrect.Width; i++)
            {
               if (arrinsparea[(chrect.Y + j) * inspareasz.Width + (chrect.X + i)] == 0)
                  arr_charrect[m + i, m + j] = 1;
               else
                  arr_charrect[m + i, m + j] = 0;
            }
         }

         // A fresh marker grid per call keeps an earlier trace from hiding pixels of this one.
         int[,] border = new int[nx, ny];

         TraceBorder(ref tgtboundary, nx, ny, arr_charrect, border, assume_oneland);  //--- 境界の追跡
      }

      public void MakeBoundaryImage(Rectangle chrect, Size inspareasz, bool assume_oneland,
                                    PictureBox pctbin, PictureBox pctbound,
                                    PictureBox pctrestore, Label lblbound)
      {
         int m = 2;
         int nx = chrect.Width + 2 * m;
         int ny = chrect.Height + 2 * m;

         int i, j;

         // Rectangles outside the inspection area return without drawing or tracing.
         if (chrect.X < 0 || chrect.Y < 0) return;
         if (chrect.X + chrect.Width > inspareasz.Width ||
               chrect.Y + chrect.Height > inspareasz.Height) return;

         int[,] arr_charrect = new int[nx, ny];

         // Replaces binBmp_tmp, which SaveFont later writes, so saving captures the binarized
         // rectangle shown here.
         if (binBmp_tmp != null) binBmp_tmp.Dispose();
         binBmp_tmp = new Bitmap(nx, ny, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

         Bitmap boundBmp = new Bitmap(nx, ny);
         Graphics g = Graphics.FromImage(binBmp_tmp);
         g.Clear(Color.White);
         g.Dispose();
         pctbin.Image = binBmp_tmp;

         Graphics g2 = Graphics.FromImage(boundBmp);
         g2.Clear(Color.White);
         g2.Dispose();
         pctbound.Image = boundBmp;

         for (j = 0; j < chrect.Height; j++)
         {
            for (i = 0; i < chrect.Width; i++)
            {
               if (arrinsparea[(chrect.Y + j) * inspareasz.Width + (chrect.X + i)] == 0)
               {
                  arr_charrect[m + i, m + j] = 1;
                  binBmp_tmp.SetPixel(m + i, m + j, Color.Black);
               }
               else
               {
                  arr_charrect[m + i, m + j] = 0;
                  binBmp_tmp.SetPixel(m + i, m + j, Color.White);
               }
            }
         }
         pctbin.Image = binBmp_tmp;

         int[,] border = new int[nx, ny];

         // Fills boundary_tmp, so a following Recognize or GetRestorationBitmap works on this
         // rectangle.
         TraceBorder(ref boundary_tmp, nx, ny, arr_charrect, border, assume_oneland);  //--- 境界の追跡
         lblbound.Text = BoundaryToBmp(boundary_tmp, boundBmp);
         pctbound.Image = boundBmp;
      }

      public void MakeDescriptor()
      {

         {
            int k;
            // Uses the same DFT as Recognize on each font entry's boundary 0. It must follow
            // OpenFonts and precede LearningStart, which reads these names and coefficients.
            for (int lp = 0; lp < numEntry; lp++)
            {
               fontdesc[lp].name = fontbnd[lp].name;
               int numpts = fontbnd[lp].numpts[0];
               for (int t = 0; t <= numDescriptor; t++)
               {
                  fontdesc[lp].coReal1[t] = 0d;
                  fontdesc[lp].coImag1[t] = 0d;
                  fontdesc[lp].coReal2[t] = 0d;
                  fontdesc[lp].coImag2[t] = 0d;
                  fontbnd[lp].xCoords[0, numpts] = fontbnd[lp].xCoords[0, 0];
                  fontbnd[lp].yCoords[0, numpts] = fontbnd[lp].yCoords[0, 0];
                  for (k = 0; k < numpts; k++)
                  {
                     double DX = fontbnd[lp].xCoords[0, k + 1] - fontbnd[lp].xCoords[0, k];
                     double DY = fontbnd[lp].yCoords[0, k + 1] - fontbnd[lp].yCoords[0, k];
                     double cos = Math.Cos(2d * Math.PI * (t * k) / numpts);
                     double sin = Math.Sin(2d * Math.PI * (t * k) / numpts);
                     fontdesc[lp].coReal1[t] += DX * cos + DY * sin;
                     fontdesc[lp].coImag1[t] += -DX * sin + DY * cos;
                     fontdesc[lp].coReal2[t] += DX * cos - DY * sin;
                     fontdesc[lp].coImag2[t] += DX * sin + DY * cos;
                  }
                  fontdesc[lp].coReal1[t] /= numpts;
                  fontdesc[lp].coImag1[t] /= numpts;
                  fontdesc[lp].coReal2[t] /= numpts;
                  fontdesc[lp].coImag2[t] /= numpts;
               }
            }
         }
      }

      public delegate void LearningCompletedCallback_Delegate(int waku);
      /// <summary>
      /// Called with the frame number at the end of BackPropCompleted, so it must be set before
      /// learning finishes.
      /// </summary>
      public LearningCompletedCallback_Delegate parentfunc;
      public void SetLearningCompletedCallbackDelegate(LearningCompletedCallback_Delegate func)
      {
         parentfunc = func;
      }

      public void LearningStart(int numrepeat, bool randomize, bool reset_totaliteration,
                               ref Label _lblInfo, ref PictureBox _pctErr)
      {
         this.numRepeat = numrepeat;
         if (reset_totaliteration)
            total_iterat = 0;


         int lp;
         // Builds one training column per font entry in the same layout as Recognize's x:
         // magnitudes at rows 1 to 20, extra measures at 21 to 31, and the character code as the
         // target.
         for (lp = 0; lp < numEntry; lp++)
         {
            modelID[lp] = Convert.ToInt32(fontdesc[lp].name);
            for (int jlp = 1; jlp <= numDescriptor; jlp++)
            {
               xx[1 + 2 * (jlp - 1), lp] = Math.Abs(fontdesc[lp].coReal1[jlp] * fontdesc[lp].coReal1[jlp] +
                                                       fontdesc[lp].coImag1[jlp] * fontdesc[lp].coImag1[jlp]);
               xx[2 + 2 * (jlp - 1), lp] = Math.Abs(fontdesc[lp].coReal2[jlp] * fontdesc[lp].coReal2[jlp] +
                                                       fontdesc[lp].coImag2[jlp] * fontdesc[lp].coImag2[jlp]);
            }
         }
         for (lp = 0; lp < numEntry; lp++)
         {
            double[] additional_info = MakeAdditionalInfo(fontbnd[lp]);
            for (int jlp = 0; jlp < additional_info.Length; jlp++)
            {
               xx[numDescriptor * 2 + 1 + jlp, lp] = additional_info[jlp];
            }
         }

         // The label and picture box kept here are the ones that LearningAbort,
         // BackPropProgressChanged and BackPropCompleted write to. Those calls need LearningStart
         // to have run first.
         neural.parent = this;
         lblInfo = _lblInfo;
         pctErr = _pctErr;

         System.Drawing.PointF[] eps_arr = new PointF[] { };
         neural.BackPropagation(ref eps_arr, learnconst, xx, u, v, modelID, numEntry, numInput,
                                 numHidden, numOutput, numRepeat, randomize);
      }

      public bool LearningBusy()
      {
         return neural.BgwIsBusy();
      }

      public void LearningAbort()
      {
         lblInfo.Text = "Frame " + (waku + 1) + " stopped.";
         // Pumps messages so the label repaints before the stop request.
         System.Windows.Forms.Application.DoEvents();
         neural.BgwStop();
      }

      public void BackPropProgressChanged(int percentage)
      {
         lblInfo.Text = "Frame " + (waku + 1) + " learning.. " + percentage + "%";
         System.Windows.Forms.Application.DoEvents();
      }

      public void BackPropCompleted(PointF[] eps)
      {
         lblInfo.Text = "Frame " + (waku + 1) + " completed.\r\nConversion: " +
                        eps[eps.Length - 1].Y;

         // Plots log10 of each error. X is scaled so the last point reaches the box's width. Y is
         // scaled so the first value is at the top and the last at the bottom. Example: errors
         // falling from 1 to 0.01 span log values 0 to -2, so yrate is half the height. Errors
         // must be positive and pctErr must already hold an image.
         PointF[] eps_log = new PointF[eps.Length];
         int i;
         for (i = 0; i < eps.Length; i++)
         {
            eps_log[i].X = eps[i].X;
            eps_log[i].Y = (float)Math.Log10(eps[i].Y);
         }

         //--- 学習エラー推移表示
         Graphics errg = Graphics.FromImage(pctErr.Image);
         Pen p = new Pen(Color.Blue, 1.0f);
         float xrate = pctErr.Width / eps_log[eps_log.Length - 1].X;
         float yrate = pctErr.Height / (eps_log[0].Y - eps_log[eps.Length - 1].Y);
         for (i = 0; i < eps_log.Length; i++)
         {
            eps_log[i].X = eps_log[i].X * xrate;
            eps_log[i].Y = pctErr.Height - (-eps_log[eps_log.Length - 1].Y + eps_log[i].Y) * yrate;
         }
         errg.Clear(Color.White);
         errg.DrawLines(p, eps_log);
         pctErr.Invalidate();
         errg.Dispose();

         // Stores the final error for current_eps and the weight file.
         now_eps = eps[eps.Length - 1].Y;
         total_iterat += numRepeat;

         parentfunc(waku);
      }

      private double[] MakeAdditionalInfo(Boundary boundary_info)
      {
         // Returns 11 measures of boundary 0's bounding box. They are a hole position, two
         // mean-coordinate ratios, four corner distances, and mean crossing positions on the
         // quarter lines.
         double[] additionalInfo_Internal = new double[numAdditionalInfo];

         //--- 認識する文字の左上・右下座標を得る
         int left = MAX_IMGSZ;
         int right = 0;
         int top = MAX_IMGSZ;
         int bottom = 0;

         int j;
         for (j = 0; j < boundary_info.numpts[0]; ++j)
         {
            if (boundary_info.xCoords[0, j] < left) left = boundary_info.xCoords[0, j];
            if (boundary_info.xCoords[0, j] > right) right = boundary_info.xCoords[0, j];
            if (boundary_info.yCoords[0, j] < top) top = boundary_info.yCoords[0, j];
            if (boundary_info.yCoords[0, j] > bottom) bottom = boundary_info.yCoords[0, j];
         }

         double kk_total = 5;
         // Exactly two boundaries give the hole's vertical centre as a fraction of the box height.
         // One boundary gives -0.1 and any other count -0.2, each then times 5. Example: box top
         // 2, bottom 42 and hole rows 10 to 20 give (15 - 2) / 40 = 0.325, so 1.625.
         if (boundary_info.numbounds == 2)
         {
            //--- 孔に関する定数
            //		0.0 ～ 1.0 : 孔の場所
            //		-0.1 : 孔がつぶれている
            //		-0.2 : 孔が左右逆
            int miny = MAX_IMGSZ;
            int maxy = 0;
            for (j = 0; j < boundary_info.numpts[1]; ++j)
            {
               if (boundary_info.yCoords[1, j] < miny) miny = boundary_info.yCoords[1, j];
               if (boundary_info.yCoords[1, j] > maxy) maxy = boundary_info.yCoords[1, j];
            }

            double kk = (double)((miny + maxy) / 2 - top) / (bottom - top); //--- 縦に対する％をとる
            additionalInfo_Internal[0] = kk; //102
         }
         else if (boundary_info.numbounds == 1)
         {
            additionalInfo_Internal[0] = -0.1d; //103
         }
         else
         {
            additionalInfo_Internal[0] = -0.2d; //104
         }
         additionalInfo_Internal[0] = additionalInfo_Internal[0] * kk_total;

         //--- 認識する文字の重心を得る
         int xsum = 0, ysum = 0;
         // Sums the points of every boundary but divides by boundary 0's count only. The mean is
         // not offset by left or top, so it is measured from the padded grid origin.
         for (j = 0; j < boundary_info.numbounds; ++j)
         {
            for (int k = 0; k < boundary_info.numpts[j]; ++k)
            {
               xsum += boundary_info.xCoords[j, k];
               ysum += boundary_info.yCoords[j, k];
            }
         }
         double kkx = 1d;
         double kky = 1d;

         additionalInfo_Internal[1] = (double)xsum / boundary_info.numpts[0] / (right - left) * kkx; //105
         additionalInfo_Internal[2] = (double)ysum / boundary_info.numpts[0] / (bottom - top) * kky; //106


         //--- 認識エリアの四隅から，近傍図形までの距離を得る
         int lt = MAX_IMGSZ;
         int rt = MAX_IMGSZ;
         int lb = MAX_IMGSZ;
         int rb = MAX_IMGSZ;

         // For each box corner, keeps the smallest squared distance to an outline point. That
         // distance is then divided by width times height and multiplied by 10.
         for (j = 0; j < boundary_info.numpts[0]; ++j)
         {
            //--- 左上
            int DX1 = (left - boundary_info.xCoords[0, j]);
            int DY1 = (top - boundary_info.yCoords[0, j]);
            int min = DX1 * DX1 + DY1 * DY1;
            if (lt > min) lt = min;

            //--- 右上
            int DX2 = (right - boundary_info.xCoords[0, j]);
            int DY2 = (top - boundary_info.yCoords[0, j]);
            int min2 = DX2 * DX2 + DY2 * DY2;
            if (rt > min2) rt = min2;

            //--- 左下
            int DX3 = (left - boundary_info.xCoords[0, j]);
            int DY3 = (bottom - boundary_info.yCoords[0, j]);
            int min3 = DX3 * DX3 + DY3 * DY3;
            if (lb > min3) lb = min3;

            //--- 右下
            int DX4 = (right - boundary_info.xCoords[0, j]);
            int DY4 = (bottom - boundary_info.yCoords[0, j]);
            int min4 = DX4 * DX4 + DY4 * DY4;
            if (rb > min4) rb = min4;
         }

         double k1 = 10;
         double k2 = 10;
         double k3 = 10;
         double k4 = 10;

         int max_dist = (right - left) * (bottom - top); //--- 文字サイズで正規化
         additionalInfo_Internal[3] = (double)lt / max_dist * k1; //107
         additionalInfo_Internal[4] = (double)rt / max_dist * k2; //108
         additionalInfo_Internal[5] = (double)lb / max_dist * k3; //109
         additionalInfo_Internal[6] = (double)rb / max_dist * k4; //110


         //--- 文字矩形の縦横１／４，３／４の線について，境界との交点の平均位置を求める
         double[] weight = new double[4];

         //--- 左から横１／４の線
         int nn = 0;
         int sumy = 0;
         // Example: left 2 and right 22 put this line at X = 7. Only outline points exactly on the
         // line count, and with none nn stays 0 and the value is NaN.
         int X = left + (int)((right - left) / 4d);
         for (j = 0; j < boundary_info.numpts[0]; ++j)
         {
            if (boundary_info.xCoords[0, j] == X)
            {
               sumy += boundary_info.yCoords[0, j];
               nn++;
            }
         }
         weight[0] = (sumy / (double)nn - top) / (bottom - top);

         //--- 左から横１／４*３の線
         nn = 0;
         sumy = 0;
         X = left + (int)((right - left) / 4d * 3);
         for (j = 0; j < boundary_info.numpts[0]; ++j)
         {
            if (boundary_info.xCoords[0, j] == X)
            {
               sumy += boundary_info.yCoords[0, j];
               nn++;
            }
         }
         weight[1] = (sumy / (double)nn - top) / (bottom - top);

         //--- 上から横１／４の線
         nn = 0;
         int sumx = 0;
         int Y = top + (int)((bottom - top) / 4d);
         for (j = 0; j < boundary_info.numpts[0]; ++j)
         {
            if (boundary_info.yCoords[0, j] == Y)
            {
               sumx += boundary_info.xCoords[0, j];
               nn++;
            }
         }
         weight[2] = (sumx / (double)nn - left) / (right - left);


         //--- 上から横１／４＊３の線
         nn = 0;
         sumx = 0;
         Y = top + (int)((bottom - top) / 4d * 3);
         for (j = 0; j < boundary_info.numpts[0]; ++j)
         {
            if (boundary_info.yCoords[0, j] == Y)
            {
               sumx += boundary_info.xCoords[0, j];
               nn++;
            }
         }
         weight[3] = (sumx / (double)nn - left) / (right - left);

         double ka1 = 1, ka2 = 1, ka3 = 1, ka4 = 1;
         additionalInfo_Internal[7] = weight[0] * ka1; //111
         additionalInfo_Internal[8] = weight[1] * ka2; //112
         additionalInfo_Internal[9] = weight[2] * ka3; //113
         additionalInfo_Internal[10] = weight[3] * ka4; //114

         return additionalInfo_Internal;
      }

      public byte[] GetArrInspeArea()
      {
         // These getters hand out the engine's own array references. GetOCRString and
         // DetectCharRect assign new arrays on each run.
         return this.arrinsparea;
      }

      public string[] GetRecogChar()
      {
         return this.recogchar;
      }

      public Rectangle[] GetCharRectangles()
      {
         return this.charrect;
      }

      public int[] GetCharRectangleOrder()
      {
         return this.charrect_order;
      }

      public int[] GetCharRectangleExcl()
      {
         return this.charrect_excl;
      }

      public float[] GetMatchPts()
      {
         return this.matchpts;
      }

      public int[] GetBoundaryLen()
      {
         return this.boundlen;
      }

      public bool SaveFont(string fname)
      {
         //--- サイズ注意！拡張子に依存して保存形式が決定される
         //--- 拡張子は.bmpにして単色256階調にしておこう．.jpgよりこちらの方がデータ量も小さいので．
         binBmp_tmp.Save(fname);

         // Returns false in every case; a failed save surfaces as an exception from Bitmap.Save.
         return false;
      }

      public bool SaveWeightData(string fname)
      {
         System.IO.BinaryWriter fs =
               new System.IO.BinaryWriter(new System.IO.FileStream(fname, System.IO.FileMode.Create,
                                                      System.IO.FileAccess.Write));

         try
         {
            // Returns false on success and true on failure. The file is a 24-byte header of three
            // floats and three ints, then 992 doubles of u and 7936 of v, 71,448 bytes in all.
            fs.Write(now_eps);
            fs.Write(reserved_f0);
            fs.Write(reserved_f1);
            fs.Write(total_iterat);
            fs.Write(reserved_i0);
            fs.Write(reserved_i1);

            int i, j;
            // u is written for indices 0..numInput and 0..numHidden, and v for 0..numHidden by
            // numOutput. Changing any of these constants changes the file size and breaks existing
            // files.
            for (j = 0; j <= numHidden; j++)
            {
               for (i = 0; i <= numInput; i++)
               {
                  fs.Write(u[i, j]);
               }
            }
            for (int k = 0; k < numOutput; k++)
            {
               for (j = 0; j <= numHidden; j++)
               {
                  fs.Write(v[j, k]);
               }
            }
            fs.Close();
            return false;
         }
         catch (System.Exception e)
         {
            System.Windows.Forms.MessageBox.Show(e.Message);
            fs.Close();
            return true;
         }
      }


      /// <summary>
      /// Returns true for a missing file or a failed read. Fields read before a failure keep their
      /// new values.
      /// </summary>
      public bool OpenWeightData(string fname)
      {
         System.IO.BinaryReader fs;
         int i, j, k;

         if (System.IO.File.Exists(fname))	//重みファイル存在を確認
         {
            fs = new System.IO.BinaryReader(new System.IO.FileStream(fname, System.IO.FileMode.Open,
                                                                 System.IO.FileAccess.Read));
            try
            {
               now_eps = fs.ReadSingle();
               reserved_f0 = fs.ReadSingle();
               reserved_f1 = fs.ReadSingle();
               total_iterat = fs.ReadInt32();
               reserved_i0 = fs.ReadInt32();
               reserved_i1 = fs.ReadInt32();

               // Reads in exactly the order SaveWeightData writes, so both must change together.
               for (j = 0; j <= numHidden; j++)
               {
                  for (i = 0; i <= numInput; i++)
                  {
                     u[i, j] = fs.ReadDouble();
                  }
               }
               for (k = 0; k < numOutput; k++)
               {
                  for (j = 0; j <= numHidden; j++)
                  {
                     v[j, k] = fs.ReadDouble();
                  }
               }
               fs.Close();
               return false;

            }
            catch
            {
               fs.Close();
               return true;
            }
         }
         else return true;
      }

   }
