// Stand-in for the host program's spectrum access (the host is not available here): spectra,
// filters, mass tolerances and a reader of MGF spectrum files. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Thermo.Magellan.Utilities;

namespace Thermo.Magellan.MassSpec
{
    public enum MSOrderType
    {
        MS1,
        MS2
    }

    public enum PolarityType
    {
        Positive,
        Negative
    }

    public enum EqualityConditionOperator
    {
        Equal,
        NotEqual
    }

    public enum MassToleranceUnit
    {
        Ppm,
        Da
    }

    public class MassCentroid
    {
        /// <summary>m/z</summary>
        public double Position { get; set; }
        public double Intensity { get; set; }
    }

    public class MassCentroidCollection : List<MassCentroid>
    {
        public MassCentroidCollection()
        {
        }

        public MassCentroidCollection(IEnumerable<MassCentroid> centroids)
            : base(centroids)
        {
        }

        /// <summary>A new collection of the same centroids.</summary>
        public MassCentroidCollection Clone()
        {
            return new MassCentroidCollection(this);
        }
    }

    public class SpectrumHeader
    {
        public List<int> ScanNumbers { get; } = new List<int>();
        /// <summary>In minutes.</summary>
        public List<double> RetentionTimes { get; } = new List<double>();
        public MSOrderType MSOrder { get; set; }
        public PolarityType Polarity { get; set; }
    }

    public class PrecursorInfo
    {
        public int Charge { get; set; }
        public double Intensity { get; set; }
        public double MassOverCharge { get; set; }
        public double? PercentIsolationInterference { get; set; }
    }

    public class MassSpectrum
    {
        public SpectrumHeader Header { get; } = new SpectrumHeader();
        public PrecursorInfo Precursor { get; } = new PrecursorInfo();
        public MassCentroidCollection PeakCentroids { get; set; } = new MassCentroidCollection();
    }

    public struct MassTolerance
    {
        public MassTolerance(double tolerance, MassToleranceUnit unit = MassToleranceUnit.Ppm)
        {
            Tolerance = tolerance;
            Unit = unit;
        }

        public double Tolerance { get; private set; }
        public MassToleranceUnit Unit { get; private set; }

        /// <summary>"20 ppm" or "0.02 Da"; a number alone is in ppm.</summary>
        public static MassTolerance Parse(string text)
        {
            string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var unit = parts.Length > 1 && parts[1].Equals("Da", StringComparison.OrdinalIgnoreCase) ? MassToleranceUnit.Da : MassToleranceUnit.Ppm;
            return new MassTolerance(double.Parse(parts[0], CultureInfo.InvariantCulture), unit);
        }

        /// <summary>The tolerance in Da (u) at the given mass.</summary>
        public double GetToleranceInU(double mass)
        {
            return Unit == MassToleranceUnit.Da ? Tolerance : mass * Tolerance / 1000000;
        }
    }

    /// <summary>The spectra to read: every condition set must hold.</summary>
    public class SpectrumFilter
    {
        private readonly List<Func<MassSpectrum, bool>> conditions = new List<Func<MassSpectrum, bool>>();

        public void SetScanRangeFilter(EqualityConditionOperator op, Range<int>[] ranges)
        {
            Add(op, s => ranges.Any(r => s.Header.ScanNumbers.First() >= r.From && s.Header.ScanNumbers.First() <= r.To));
        }

        public void SetMSOrderFilter(EqualityConditionOperator op, List<MSOrderType> orders)
        {
            Add(op, s => orders.Contains(s.Header.MSOrder));
        }

        public void SetPolarityFilter(EqualityConditionOperator op, List<PolarityType> polarities)
        {
            Add(op, s => polarities.Contains(s.Header.Polarity));
        }

        internal bool Accepts(MassSpectrum spectrum)
        {
            return conditions.All(c => c(spectrum));
        }

        private void Add(EqualityConditionOperator op, Func<MassSpectrum, bool> condition)
        {
            conditions.Add(op == EqualityConditionOperator.Equal ? condition : s => !condition(s));
        }
    }

    /// <summary>
    /// Removes the peaks whose intensity over the spectrum's noise level (its median peak
    /// intensity) is below the threshold.
    /// </summary>
    public class NoisePeakFilter
    {
        public double SignalToNoiseThreshold { get; set; }

        public void Filter(MassSpectrum spectrum)
        {
            if (spectrum.PeakCentroids.Count == 0)
                return;
            List<double> sorted = spectrum.PeakCentroids.Select(p => p.Intensity).OrderBy(i => i).ToList();
            int middle = sorted.Count / 2;
            double noise = sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
            spectrum.PeakCentroids.RemoveAll(p => p.Intensity / noise < SignalToNoiseThreshold);
        }
    }

    public interface ISpectrumFileReader : IDisposable
    {
        void Open(string fileName);
        IEnumerable<MassSpectrum> ReadFilteredSpectra(SpectrumFilter filter);
    }

    public class SpectrumFileReaderFactory
    {
        /// <summary>
        /// The file name is ignored in this stub, so every file, whatever its format, is read as
        /// MGF; the host's factory instead picks a reader that suits the file it is given.
        /// </summary>
        public ISpectrumFileReader CreateSpectrumFileReader(string fileName)
        {
            return new MgfSpectrumFileReader();
        }
    }

    /// <summary>
    /// MGF: BEGIN IONS / END IONS blocks with TITLE, PEPMASS=m/z [intensity], CHARGE=2+,
    /// RTINSECONDS, SCANS and "m/z intensity" peak lines. Every spectrum is MS2; the polarity
    /// follows the sign of the charge.
    /// </summary>
    internal class MgfSpectrumFileReader : ISpectrumFileReader
    {
        private string path;

        public void Open(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("Spectrum file not found", fileName);
            path = fileName;
        }

        public IEnumerable<MassSpectrum> ReadFilteredSpectra(SpectrumFilter filter)
        {
            MassSpectrum spectrum = null;
            foreach (string rawLine in File.ReadLines(path))
            {
                string line = rawLine.Trim();
                if (line == "BEGIN IONS")
                {
                    spectrum = new MassSpectrum();
                    spectrum.Header.MSOrder = MSOrderType.MS2;
                }
                else if (line == "END IONS")
                {
                    if (filter.Accepts(spectrum))
                        yield return spectrum;
                    spectrum = null;
                }
                else if (spectrum != null && line.Length > 0)
                {
                    Read(spectrum, line);
                }
            }
        }

        public void Dispose()
        {
        }

        private static void Read(MassSpectrum spectrum, string line)
        {
            int eq = line.IndexOf('=');
            if (eq < 0)
            {
                string[] peak = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                spectrum.PeakCentroids.Add(new MassCentroid { Position = Number(peak[0]), Intensity = Number(peak[1]) });
                return;
            }
            string value = line.Substring(eq + 1).Trim();
            switch (line.Substring(0, eq).Trim().ToUpperInvariant())
            {
                case "PEPMASS":
                    string[] items = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    spectrum.Precursor.MassOverCharge = Number(items[0]);
                    spectrum.Precursor.Intensity = items.Length > 1 ? Number(items[1]) : 0;
                    break;
                case "CHARGE":
                    bool negative = value.EndsWith("-") || value.StartsWith("-");
                    spectrum.Precursor.Charge = int.Parse(value.Trim('+', '-'), CultureInfo.InvariantCulture);
                    spectrum.Header.Polarity = negative ? PolarityType.Negative : PolarityType.Positive;
                    break;
                case "RTINSECONDS":
                    spectrum.Header.RetentionTimes.Add(Number(value) / 60);
                    break;
                case "SCANS":
                    spectrum.Header.ScanNumbers.Add(int.Parse(value.Split('-')[0], CultureInfo.InvariantCulture));
                    break;
            }
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
