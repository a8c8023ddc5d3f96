using System;
using System.ComponentModel;
using System.Drawing;

   /// <summary>
   /// Three-layer back-propagation network for OcrEngine. Input index 0 and hidden index 0 are
   /// the bias units (always 1); inputs are 1..numInput, hidden units 1..numHidden and outputs
   /// 0..numOutput-1. u[input, hidden] and v[hidden, output] hold the weights. Learning runs on a
   /// BackgroundWorker and reports to parent.
   /// </summary>
   public class CNeural
   {
      public OcrEngine parent;

      private BackgroundWorker bgw;

      private static double Sigmoid(double s)
      {
         return 1d / (1d + Math.Exp(-s));
      }

      //--- 順方向計算（hid[0], x[0] はバイアス）
      private void Forward(double[] x, double[,] u, double[,] v, int numInput, int numHidden,
                           int numOutput, double[] hid, double[] outp)
      {
         hid[0] = 1d;
         for (int j = 1; j <= numHidden; j++)
         {
            double s = u[0, j];
            for (int i = 1; i <= numInput; i++)
               s += u[i, j] * x[i];
            hid[j] = Sigmoid(s);
         }
         for (int k = 0; k < numOutput; k++)
         {
            double s = 0d;
            for (int j = 0; j <= numHidden; j++)
               s += v[j, k] * hid[j];
            outp[k] = Sigmoid(s);
         }
      }

      /// <summary>
      /// Runs feature vector x through the network. xrlt[k] gets output k (0 to 1), and modelrlt
      /// the output indices from the best to the worst.
      /// </summary>
      public void ExecRecognition(double[] x, double[,] u, double[,] v, int numInput, int numHidden,
                                  int numOutput, int[] modelrlt, double[] xrlt)
      {
         Forward(x, u, v, numInput, numHidden, numOutput, new double[numHidden + 1], xrlt);

         double[] keys = new double[numOutput];
         for (int k = 0; k < numOutput; k++)
         {
            keys[k] = -xrlt[k];
            modelrlt[k] = k;
         }
         Array.Sort(keys, modelrlt);
      }

      /// <summary>
      /// Learns the numEntry columns of xx (target 1 at output modelID[entry], 0 elsewhere) in
      /// numRepeat passes on a BackgroundWorker. eps_arr gets one point a pass: X the pass number,
      /// Y that pass's mean error. parent.BackPropCompleted is called only when all passes ran.
      /// </summary>
      public void BackPropagation(ref PointF[] eps_arr, double learnconst, double[,] xx,
                                  double[,] u, double[,] v, int[] modelID, int numEntry,
                                  int numInput, int numHidden, int numOutput, int numRepeat,
                                  bool randomize)
      {
         int i, j, k;
         if (randomize)
         {
            Random rnd = new Random();
            for (j = 1; j <= numHidden; j++)
               for (i = 0; i <= numInput; i++)
                  u[i, j] = rnd.NextDouble() - 0.5d;
            for (k = 0; k < numOutput; k++)
               for (j = 0; j <= numHidden; j++)
                  v[j, k] = rnd.NextDouble() - 0.5d;
         }

         PointF[] eps = new PointF[numRepeat];
         eps_arr = eps;

         bgw = new BackgroundWorker();
         bgw.WorkerReportsProgress = true;
         bgw.WorkerSupportsCancellation = true;
         BackgroundWorker worker = bgw;

         worker.DoWork += (sender, e) =>
         {
            double[] x = new double[numInput + 1];
            double[] hid = new double[numHidden + 1];
            double[] outp = new double[numOutput];
            double[] dout = new double[numOutput];
            int percent = -1;

            for (int rep = 0; rep < numRepeat; rep++)
            {
               double err = 0d;
               for (int n = 0; n < numEntry; n++)
               {
                  if (worker.CancellationPending)
                  {
                     e.Cancel = true;
                     return;
                  }

                  x[0] = 1d;
                  for (int a = 1; a <= numInput; a++)
                     x[a] = xx[a, n];
                  Forward(x, u, v, numInput, numHidden, numOutput, hid, outp);

                  for (int c = 0; c < numOutput; c++)
                  {
                     double diff = (c == modelID[n] ? 1d : 0d) - outp[c];
                     err += diff * diff / 2d;
                     dout[c] = diff * outp[c] * (1d - outp[c]);
                  }
                  for (int b = 1; b <= numHidden; b++)
                  {
                     double s = 0d;
                     for (int c = 0; c < numOutput; c++)
                        s += dout[c] * v[b, c];
                     double dhid = s * hid[b] * (1d - hid[b]);
                     for (int a = 0; a <= numInput; a++)
                        u[a, b] += learnconst * dhid * x[a];
                  }
                  for (int c = 0; c < numOutput; c++)
                     for (int b = 0; b <= numHidden; b++)
                        v[b, c] += learnconst * dout[c] * hid[b];
               }
               eps[rep] = new PointF(rep + 1, (float)(err / Math.Max(numEntry, 1)));

               int now = (int)((rep + 1) * 100L / numRepeat);
               if (now != percent)
               {
                  percent = now;
                  worker.ReportProgress(percent);
               }
            }
         };
         //--- 停止要求後の進捗は表示しない（LearningAbort の表示を残す）
         worker.ProgressChanged += (sender, e) =>
         {
            if (!worker.CancellationPending) parent.BackPropProgressChanged(e.ProgressPercentage);
         };
         worker.RunWorkerCompleted += (sender, e) =>
         {
            if (!e.Cancelled && e.Error == null) parent.BackPropCompleted(eps);
         };
         worker.RunWorkerAsync();
      }

      public bool BgwIsBusy()
      {
         return bgw != null && bgw.IsBusy;
      }

      public void BgwStop()
      {
         if (bgw != null) bgw.CancelAsync();
      }
   }
