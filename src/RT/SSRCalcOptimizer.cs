using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CYDARIO.Elutator.RT
{
    /// <summary>
    /// Additive hydrophobicity index in the manner of the sequence-specific retention calculator:
    /// per-residue retention coefficients, extra weight for the first N-terminal residues, a
    /// length correction and a damping of very high values. Every coefficient comes from the
    /// model file read by ParamReadSet.
    /// </summary>
    public class SSRCalcOptimizer
    {
        private readonly ISSRCalcLogger logger;
        // Residue ("K", or "C*" for the modified form) -> { Rc, RcNt }
        private readonly Dictionary<string, double[]> coefficients = new Dictionary<string, double[]>();
        private double[] nTermWeights = new double[0];
        private double shortLength, shortFactor, longLength, longFactor, dampingFrom, dampingFactor;

        public SSRCalcOptimizer(ISSRCalcLogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Reads the model file: '#' starts a comment; a line is either "residue Rc RcNt" or one
        /// of "NTermWeights w1 w2 ...", "ShortLength n k", "LongLength n k", "Damping h k".
        /// </summary>
        public void ParamReadSet(string path)
        {
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Split('#')[0].Trim();
                if (line.Length == 0)
                    continue;
                string[] items = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                double[] values = items.Skip(1).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                switch (items[0])
                {
                    case "NTermWeights":
                        nTermWeights = values;
                        break;
                    case "ShortLength":
                        shortLength = values[0];
                        shortFactor = values[1];
                        break;
                    case "LongLength":
                        longLength = values[0];
                        longFactor = values[1];
                        break;
                    case "Damping":
                        dampingFrom = values[0];
                        dampingFactor = values[1];
                        break;
                    default:
                        coefficients[items[0]] = values;
                        break;
                }
            }
            logger.WriteLine("Retention time model {0}: {1} residue coefficients", path, coefficients.Count);
            logger.WriteLine("N-terminal weights {0}; length correction below {1} ({2}), above {3} ({4}); damping above {5} ({6})",
                string.Join(" ", nTermWeights), shortLength, shortFactor, longLength, longFactor, dampingFrom, dampingFactor);
        }

        /// <summary>
        /// Hydrophobicity of the sequence. A residue flagged 1 in mods uses the coefficients of its
        /// modified form ("C*"). Null when a residue has no coefficient.
        /// </summary>
        public double? ScoreSequence(string sequence, byte[] mods)
        {
            double sum = 0;
            for (int i = 0; i < sequence.Length; i++)
            {
                string residue = sequence[i].ToString() + (mods[i] == 1 ? "*" : "");
                double[] rc;
                if (!coefficients.TryGetValue(residue, out rc))
                    return null;
                sum += rc[0];
                if (i < nTermWeights.Length)
                    sum += nTermWeights[i] * rc[1];
            }

            double kl = 1;
            if (sequence.Length < shortLength)
                kl = 1 - shortFactor * (shortLength - sequence.Length);
            else if (sequence.Length > longLength)
                kl = 1 - longFactor * (sequence.Length - longLength);
            double h = kl * sum;

            if (h > dampingFrom)
                h -= dampingFactor * (h - dampingFrom);
            return h;
        }
    }
}
