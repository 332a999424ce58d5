// Stand-in for the external learner epercolator.exe (not available here). It reads a features
// file, learns a linear score that separates the file's targets from its decoys (least squares
// with a ridge term: the targets that its best single feature ranks under 1% FDR against the
// decoys, best PSM of each scan only) and writes the target and decoy results, best first.
//   epercolator.exe [-U] -m <targets out> -M <decoys out> [-S <seed>] <features file>
// Features file: tab-separated header, then id, label (1 or -1), scannr, numeric features,
// peptide, proteins. -U scales each feature to [0,1]. The result is the same for every seed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace EPercolatorStandIn
{
    public static class Program
    {
        private const double Ridge = 1;
        private const double TrainFDR = 0.01;

        public static int Main(string[] args)
        {
            try
            {
                return Run(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("epercolator: " + ex.Message);
                return 1;
            }
        }

        private static int Run(string[] args)
        {
            bool unitScale = false;
            string targetsOut = null, decoysOut = null, featuresFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-U": unitScale = true; break;
                    case "-m": targetsOut = args[++i]; break;
                    case "-M": decoysOut = args[++i]; break;
                    case "-S": ++i; break;
                    default: featuresFile = args[i]; break;
                }
            }
            if (targetsOut == null || decoysOut == null || featuresFile == null)
                throw new ArgumentException("usage: epercolator.exe [-U] -m <targets out> -M <decoys out> [-S <seed>] <features file>");

            string[][] rows = File.ReadLines(featuresFile).Skip(1).Where(l => l.Trim().Length > 0)
                .Select(l => l.Split('\t')).ToArray();
            int nFeatures = rows.Length > 0 ? rows[0].Length - 5 : 0;
            if (rows.Length == 0 || nFeatures < 1)
                throw new InvalidDataException("no feature rows in " + featuresFile);
            int[] labels = rows.Select(r => int.Parse(r[1], CultureInfo.InvariantCulture)).ToArray();
            if (labels.Any(l => l != 1 && l != -1))
                throw new InvalidDataException("labels must be 1 or -1");
            if (!labels.Contains(1) || !labels.Contains(-1))
                throw new InvalidDataException("both targets and decoys are needed");

            double[,] x = new double[rows.Length, nFeatures + 1];
            for (int j = 0; j < nFeatures; j++)
            {
                double[] column = rows.Select(r => double.Parse(r[3 + j], CultureInfo.InvariantCulture)).ToArray();
                Clean(column, unitScale);
                for (int i = 0; i < rows.Length; i++)
                    x[i, j] = column[i];
            }
            for (int i = 0; i < rows.Length; i++)
                x[i, nFeatures] = 1;

            var X = Matrix<double>.Build.DenseOfArray(x);
            string[] scans = rows.Select(r => r[2]).ToArray();
            double[] scores = (X * Train(X, labels, scans, StartScores(X, labels, scans))).ToArray();

            int[] order = Enumerable.Range(0, rows.Length).OrderByDescending(i => scores[i]).ToArray();
            double[] qValues = QValues(order, labels);
            Write(targetsOut, order.Where(i => labels[i] == 1), rows, scores, qValues);
            Write(decoysOut, order.Where(i => labels[i] == -1), rows, scores, qValues);

            Console.Error.WriteLine("epercolator stand-in: {0} targets, {1} decoys, {2} features, {3} targets at q < 0.01",
                labels.Count(l => l == 1), labels.Count(l => l == -1), nFeatures,
                Enumerable.Range(0, rows.Length).Count(i => labels[i] == 1 && qValues[i] < 0.01));
            return 0;
        }

        // The single feature, either way round, that puts the most targets under TrainFDR.
        private static double[] StartScores(Matrix<double> x, int[] labels, string[] scans)
        {
            double[] best = null;
            int bestCount = -1;
            for (int j = 0; j < x.ColumnCount - 1; j++)
            {
                foreach (int sign in new[] { 1, -1 })
                {
                    double[] scores = x.Column(j).Select(v => sign * v).ToArray();
                    int count = ConfidentTargets(scores, labels, BestPerScan(scores, scans)).Count();
                    if (count > bestCount)
                    {
                        best = scores;
                        bestCount = count;
                    }
                }
            }
            return best;
        }

        // Least squares (with a ridge term) of +1 for the targets under TrainFDR by the start
        // scores, -1 for the decoys; of the best PSM of each scan only. With no such target, all
        // of its targets are used.
        private static Vector<double> Train(Matrix<double> x, int[] labels, string[] scans, double[] scores)
        {
            int[] best = BestPerScan(scores, scans);
            var use = new HashSet<int>(ConfidentTargets(scores, labels, best));
            if (use.Count == 0)
                use.UnionWith(best.Where(i => labels[i] == 1));
            use.UnionWith(best.Where(i => labels[i] == -1));
            int[] rows = use.OrderBy(i => i).ToArray();
            var X = Matrix<double>.Build.DenseOfRowVectors(rows.Select(i => x.Row(i)));
            var y = Vector<double>.Build.Dense(rows.Select(i => (double)labels[i]).ToArray());
            var penalty = Matrix<double>.Build.DenseIdentity(x.ColumnCount) * Ridge;
            penalty[x.ColumnCount - 1, x.ColumnCount - 1] = 0;
            return (X.TransposeThisAndMultiply(X) + penalty).Solve(X.TransposeThisAndMultiply(y));
        }

        private static int[] BestPerScan(double[] scores, string[] scans)
        {
            return Enumerable.Range(0, scores.Length).GroupBy(i => scans[i])
                .Select(g => g.OrderByDescending(i => scores[i]).First()).ToArray();
        }

        private static IEnumerable<int> ConfidentTargets(double[] scores, int[] labels, int[] candidates)
        {
            int[] order = candidates.OrderByDescending(i => scores[i]).ToArray();
            double[] q = QValues(order, labels);
            return order.Where(i => labels[i] == 1 && q[i] < TrainFDR);
        }

        // NaN becomes the mean of the finite values, infinities the largest or smallest of them.
        private static void Clean(double[] column, bool unitScale)
        {
            double[] finite = column.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
            double mean = finite.Length > 0 ? finite.Average() : 0;
            double min = finite.Length > 0 ? finite.Min() : 0;
            double max = finite.Length > 0 ? finite.Max() : 0;
            for (int i = 0; i < column.Length; i++)
            {
                if (double.IsNaN(column[i]))
                    column[i] = mean;
                else if (double.IsPositiveInfinity(column[i]))
                    column[i] = max;
                else if (double.IsNegativeInfinity(column[i]))
                    column[i] = min;
                if (unitScale)
                    column[i] = max > min ? (column[i] - min) / (max - min) : 0;
            }
        }

        // Running decoys / targets from the best score down, made monotonic from the bottom up.
        private static double[] QValues(int[] order, int[] labels)
        {
            double[] q = new double[labels.Length];
            int targets = 0, decoys = 0;
            foreach (int i in order)
            {
                if (labels[i] == 1)
                    targets++;
                else
                    decoys++;
                q[i] = (double)decoys / Math.Max(targets, 1);
            }
            for (int k = order.Length - 2; k >= 0; k--)
                q[order[k]] = Math.Min(q[order[k]], q[order[k + 1]]);
            return q;
        }

        private static void Write(string path, IEnumerable<int> indices, string[][] rows, double[] scores, double[] qValues)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("PSMId\tscore\tq-value\tpeptide");
                foreach (int i in indices)
                {
                    writer.WriteLine(string.Join("\t", rows[i][0], scores[i].ToString("R", CultureInfo.InvariantCulture),
                        qValues[i].ToString("R", CultureInfo.InvariantCulture), rows[i][rows[i].Length - 2]));
                }
            }
        }
    }
}
