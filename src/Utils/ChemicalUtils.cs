/*
 * Holds static tables of monoisotopic masses for the proton, the isotope spacing, the elements H,
 * C, N and O, and the 20 residues, plus a peptide mass computed from them. Both tables stay null
 * until InitializeChemicals runs, so CalculatePeptideMass throws before that call, and each later
 * call replaces both dictionaries with new instances.
 */
using System.Collections.Generic;
using System.Linq;

namespace CYDARIO.Elutator.Utils
{
    public class Chemical
    {
        public double MonoMass;
    }

    public class AminoAcid
    {
        /// <summary>Monoisotopic residue mass.</summary>
        public double Mass;
    }

    /// <summary>
    /// Monoisotopic masses of the proton, the 13C-12C isotope spacing ("i"), the elements and the
    /// residues of the 20 amino acids.
    /// </summary>
    public static class ChemicalUtils
    {
        /// <summary>
        /// Because the setters are private, InitializeChemicals is the only way to fill or replace
        /// these tables.
        /// </summary>
        public static Dictionary<string, Chemical> Chemicals { get; private set; }
        public static Dictionary<char, AminoAcid> AminoAcids { get; private set; }

        public static void InitializeChemicals()
        {
            Chemicals = new Dictionary<string, Chemical>()
            {
                { "p", new Chemical { MonoMass = 1.00727646688 } },
                { "i", new Chemical { MonoMass = 1.0033548378 } },
                { "H", new Chemical { MonoMass = 1.00782503207 } },
                { "C", new Chemical { MonoMass = 12.0 } },
                { "N", new Chemical { MonoMass = 14.0030740048 } },
                { "O", new Chemical { MonoMass = 15.99491461956 } },
            };
            AminoAcids = new Dictionary<char, AminoAcid>()
            {
                { 'G', new AminoAcid { Mass = 57.02146 } },
                { 'A', new AminoAcid { Mass = 71.03711 } },
                { 'S', new AminoAcid { Mass = 87.03203 } },
                { 'P', new AminoAcid { Mass = 97.05276 } },
                { 'V', new AminoAcid { Mass = 99.06841 } },
                { 'T', new AminoAcid { Mass = 101.04768 } },
                { 'C', new AminoAcid { Mass = 103.00919 } },
                { 'L', new AminoAcid { Mass = 113.08406 } },
                { 'I', new AminoAcid { Mass = 113.08406 } },
                { 'N', new AminoAcid { Mass = 114.04293 } },
                { 'D', new AminoAcid { Mass = 115.02694 } },
                { 'Q', new AminoAcid { Mass = 128.05858 } },
                { 'K', new AminoAcid { Mass = 128.09496 } },
                { 'E', new AminoAcid { Mass = 129.04259 } },
                { 'M', new AminoAcid { Mass = 131.04049 } },
                { 'H', new AminoAcid { Mass = 137.05891 } },
                { 'F', new AminoAcid { Mass = 147.06841 } },
                { 'R', new AminoAcid { Mass = 156.10111 } },
                { 'Y', new AminoAcid { Mass = 163.06333 } },
                { 'W', new AminoAcid { Mass = 186.07931 } },
            };
        }

        /// <summary>Neutral monoisotopic mass of the unmodified peptide: residues plus water.</summary>
        public static double CalculatePeptideMass(string sequence)
        {
            // The residue masses are summed, then H2O is added. For example, "GA" gives 57.02146 +
            // 71.03711 + 2 × 1.00782503207 + 15.99491461956 = 146.06913. An empty sequence gives
            // the water mass alone, 18.01056. Any character that is not an uppercase residue key,
            // such as a lowercase letter or a modification sign, throws KeyNotFoundException.
            return sequence.Sum(c => AminoAcids[c].Mass)
                + 2 * Chemicals["H"].MonoMass + Chemicals["O"].MonoMass;
        }
    }
}
