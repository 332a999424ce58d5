/*
 * Scores PSM feature records from a first search and an optional second search, fits several
 * linear calibrations on a high-confidence subset, and assigns High and Middle confidence levels.
 * PerformValidation drives one run. CalculateHighReliableSetAndCalibrateMSAmandaScore fills the
 * instance fields psmsHighReliable and psmsHighReliableRT and the calibration models. Deviation
 * and RT features are then written onto the caller's FeaturesForPSM objects, and tab-separated
 * files are rescored by an external executable in background tasks. FinalizeValidation turns the
 * scores into running decoy/target ratios and confidence levels. For several inputs,
 * InitMultiFilesCombinedValidation opens shared files, each PerformValidation only appends to them
 * and returns null, and FinalizeCombinedValidation later runs the executable and the same
 * finalisation on the pooled lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using CYDARIO.Elutator.RT;
using CYDARIO.Elutator.Utils;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra;

namespace CYDARIO.Elutator
{
    /// <summary>
    /// Carries calibration state from CalculateHighReliableSetAndCalibrateMSAmandaScore to the rest
    /// of PerformValidation, so one instance holds the results of its latest PerformValidation
    /// call; the static helpers keep no state of their own.
    /// </summary>
    public class FeatureProcessor
    {
        /// <summary>
        /// Rank-1 entries with TargetDecoy == 1 whose running ratio lies below a tight threshold.
        /// PerformValidation uses them to train the mass-deviation models, and only when there are
        /// more than 5 of them.
        /// </summary>
        private List<FeaturesForPSM> psmsHighReliable;
        /// <summary>
        /// Subset of psmsHighReliable used for RT training, with one entry per
        /// Sequence+Modifications pair. It stays null when RT is not requested, which is why every
        /// read of it sits behind bUseRetentionTime.
        /// </summary>
        private List<FeaturesForPSM> psmsHighReliableRT;
        /// <summary>
        /// Multiplier on targetFDR for the high-confidence cut: with targetFDR 0.01 the loop in
        /// CalculateHighReliableSetAndCalibrateMSAmandaScore tries 0.001, 0.002, 0.003 and 0.004 in
        /// turn.
        /// </summary>
        private const double factorHighReliableFDR = 0.1;
        /// <summary>
        /// Maps AmandaScore to -10·log10 of a local decoy/target ratio for first-search features;
        /// CalculateRTFeatures adds an RT term to its prediction to form RTCombined.
        /// </summary>
        private LinearRegress CalibrationMsAmandaScoreFirstSearch;
        /// <summary>
        /// Same AmandaScore mapping fitted on the second search; it stays null when the second
        /// search is empty, and CalculateRTFeatures then writes nothing for that search.
        /// </summary>
        private LinearRegress CalibrationMsAmandaScoreSecondSearch;
        /// <summary>
        /// Predicts RT from Hydrophobicity. It is assigned only when more than 10 RT-eligible PSMs
        /// exist; otherwise bUseRetentionTime is cleared and no RT feature reads it.
        /// </summary>
        private LinearRegress CalibrationHydroRT;

        /// <summary>
        /// Ordinary least squares with an intercept, solved through the normal equations. Train1
        /// and Predict1 use one predictor, Train2 and Predict2 use two, and each Predict checks the
        /// coefficient count (2 or 3) first. Invalid training input returns silently with coef
        /// unchanged, so callers test IsOk or check the null returned by the array Predict forms.
        /// </summary>
        private class LinearRegress
        {
            public Vector<double> Coef
            {
                get
                {
                    return coef;
                }
            }
            public double Sigma
            {
                get
                {
                    return sigma;
                }
            }
            /// <summary>
            /// Stays null until a Train call succeeds, and sigma then stays 0, so an untrained
            /// model reports Sigma 0.
            /// </summary>
            private Vector<double> coef = null;
            private double sigma = 0;
            /// <summary>
            /// Solves coef = (XᵀX)⁻¹·Xᵀy; LeftMultiply(Y) computes y·X, which equals Xᵀy. Sigma is
            /// the residual standard error sqrt(SSE/(n − p)), where p is the column count including
            /// the intercept. For example, 10 points, 2 columns and SSE 32 give sqrt(32/8) = 2.
            /// </summary>
            private void Train( DenseMatrix inX, DenseVector inY )
            {
                Matrix<double> X = inX;
                Matrix<double> XTmul = inX.TransposeThisAndMultiply(inX);
                Matrix<double> XTmulI = XTmul.Inverse();
                Vector<double> Y = inY;
                Vector<double> YX = inX.LeftMultiply(Y);
                coef = XTmulI.Multiply(YX);

                Vector<double> YEst = X.Multiply(coef);
                double SSE = 0;
                for (int i = 0; i < Y.Count; i++)
                {
                    double diff = Y[i] - YEst[i];
                    SSE += diff * diff;
                }
                sigma = Math.Sqrt(SSE / (Y.Count - X.ColumnCount));
            }
            /// <summary>
            /// The leading column of ones makes coef[0] the intercept and coef[1] the slope.
            /// </summary>
            private DenseMatrix ConstructInX( double[] x )
            {
                DenseMatrix inX = new DenseMatrix( x.Length, 2 );
                for( int i = 0; i < x.Length; i++ )
                {
                    inX[i, 0] = 1;
                    inX[i, 1] = x[i];
                }
                return inX;
            }
            /// <summary>
            /// Three-column design matrix: intercept, x1 and x2. Rows follow x1.Length, and both
            /// callers check first that x2 has the same length.
            /// </summary>
            private DenseMatrix ConstructInX( double[] x1, double[] x2)
            {
                DenseMatrix inX = new DenseMatrix( x1.Length, 3 );
                for( int i = 0; i < x1.Length; i++ )
                {
                    inX[i, 0] = 1;
                    inX[i, 1] = x1[i];
                    inX[i, 2] = x2[i];
                }
                return inX;
            }
            /// <summary>
            /// Needs two non-null arrays of equal length with at least 2 points. Otherwise it
            /// returns without training and leaves coef as it was, which is null for a fresh
            /// instance.
            /// </summary>
            public void Train1( double[] x, double[] y )
            {
                if( x==null || y==null )
                    return;
                if( x.Length != y.Length )
                    return;
                if( x.Length < 2 )
                    return;
                DenseMatrix inX = ConstructInX( x );
                DenseVector inY = new DenseVector( y );
                Train( inX, inY );
            }
            /// <summary>
            /// Returns null instead of throwing when the model is untrained, was trained with two
            /// predictors, or x is null or empty. CalibrateRT indexes this result directly, so it
            /// depends on the preceding Train1 having succeeded.
            /// </summary>
            public double[] Predict1( double[] x )
            {
                if( coef==null )
                    return null;
                if( 2!=coef.Count )
                    return null;
                if( x==null )
                    return null;
                if( x.Length==0 )
                    return null;
                Matrix<double> inX = ConstructInX( x );
                return inX.Multiply( coef ).ToArray();
            }
            /// <summary>
            /// Unlike the array form, this scalar form throws, so only call it on models that pass
            /// IsOk. The result is coef[0] + coef[1]·x; for example, coef (2, 0.5) at x = 10 gives
            /// 7.
            /// </summary>
            public double Predict1( double x )
            {
                if( coef==null )
                    throw new Exception( "LinearRegress.Predict1" );
                if( 2!=coef.Count )
                    throw new Exception( "LinearRegress.Predict1" );
                Vector<double> x2 = new DenseVector( new double[] 
                { 1, x } );
                return x2.DotProduct( coef );
            }
            /// <summary>
            /// Needs at least 3 points for three coefficients. Null or mismatched arrays leave the
            /// model untrained, which PerformValidation detects with IsOk before it predicts for
            /// the second search.
            /// </summary>
            public void Train2( double[] x1, double[] x2, double[] y )
            {
                if( x1==null || x2==null || y==null )
                    return;
                if( x1.Length != y.Length || x2.Length != y.Length )
                    return;
                if( x1.Length < 3 )
                    return;
                DenseMatrix inX = ConstructInX( x1, x2 );
                DenseVector inY = new DenseVector( y );
                Train( inX, inY );
            }
            /// <summary>
            /// Returns null for mismatched lengths, an untrained or one-predictor model, or empty
            /// input.
            /// </summary>
            public double[] Predict2( double[] x1, double[] x2 )
            {
                if( x1.Length != x2.Length )
                    return null;
                if( coef==null )
                    return null;
                if( 3!=coef.Count )
                    return null;
                if( x1.Length==0 )
                    return null;
                Matrix<double> inX = ConstructInX( x1, x2 );
                return inX.Multiply( coef ).ToArray();
            }
            /// <summary>
            /// Throws when the model is untrained or has one predictor; otherwise returns coef[0] +
            /// coef[1]·x1 + coef[2]·x2.
            /// </summary>
            public double Predict2( double x1, double x2 )
            {
                if( coef==null )
                    throw new Exception( "LinearRegress.Predict2" );
                if( 3!=coef.Count )
                    throw new Exception( "LinearRegress.Predict2" );
                Vector<double> x = new DenseVector( new double[] 
                { 1, x1, x2 } );
                return x.DotProduct( coef );
            }
            /// <summary>
            /// True once any Train call has produced coefficients; it does not say which predictor
            /// count was used.
            /// </summary>
            public bool IsOk()
            {
                return coef!=null;
            }
        }
        /// <summary>
        /// Wraps a score selector in the two orderings used by CalculateFDRforPSMsInternal:
        /// byScanNrScore groups by scan with the best score first, and byScore orders by descending
        /// score alone. Both break ties by longer Sequence first and then by ascending TargetDecoy,
        /// so at equal score and length a -1 entry comes before a 1 entry.
        /// </summary>
        internal class FeaturesSorter
        {
            private Func<FeaturesForPSM, double> getScore = null;
            /// <summary>
            /// After this sort, the first entry of each ScanNr group is the one kept as rank 1.
            /// </summary>
            internal int byScanNrScore( FeaturesForPSM a, FeaturesForPSM b )
            {
                int tmp = 0;
                if( ( tmp = a.ScanNr.CompareTo( b.ScanNr ) ) != 0 )
                    return tmp;
                if( ( tmp = getScore( a ).CompareTo( getScore( b ) ) ) != 0 )
                    return - tmp;
                if( ( tmp = a.Sequence.Length.CompareTo( b.Sequence.Length ) ) != 0 )
                    return - tmp;
                tmp = a.TargetDecoy.CompareTo( b.TargetDecoy );
                return tmp;
            }
            internal int byScore( FeaturesForPSM a, FeaturesForPSM b )
            {
                int tmp = 0;
                if( ( tmp = getScore( a ).CompareTo( getScore( b ) ) ) != 0 )
                    return - tmp;
                if( ( tmp = a.Sequence.Length.CompareTo( b.Sequence.Length ) ) != 0 )
                    return - tmp;
                tmp = a.TargetDecoy.CompareTo( b.TargetDecoy );
                return tmp;
            }
            internal FeaturesSorter( Func<FeaturesForPSM, double> _getScore )
            {
                getScore = _getScore;
            }
            internal double GetScore( FeaturesForPSM a )
            {
                return getScore( a );
            }
        }
        /// <summary>
        /// Reduces features to one PSM per ScanNr, orders them by descending score and writes a
        /// running decoy/target ratio into runtimeFDR. The input list is sorted in place and must
        /// not be empty, because features[0] is read unconditionally. Example: ranks T, T, D, T
        /// give 0, 0, 0.5 and 0.333. The ratio is not monotone, which is why
        /// IntermediateFDR2CombiScore later takes running minima.
        /// </summary>
        private static List<FeaturesForPSM> CalculateFDRforPSMsInternal( List<FeaturesForPSM> features, FeaturesSorter sorter, bool bForPeptides )
        {
            features.Sort( sorter.byScanNrScore );
            List<FeaturesForPSM> psmsRank1 = new List<FeaturesForPSM>();
            // Starting the loop at 0 adds nothing extra: its first comparison sees the same ScanNr
            // as the seeded entry.
            psmsRank1.Add( features[ 0 ] );
            for( int i = 0 ; i < features.Count ; i++ )
            {
                if( psmsRank1.Last().ScanNr != features[ i ].ScanNr )
                    psmsRank1.Add( features[ i ] );
            }

            psmsRank1.Sort( sorter.byScore );

            int numDecoyCur = 0, numTargetCur = 0;
            // In peptide mode, counts advance only for the first occurrence of each
            // SequenceModification2String key; later PSMs with the same key still receive the
            // current ratio.
            HashSet<string> psms = bForPeptides ? new HashSet<string>() : null;
            for( int i = 0 ; i < psmsRank1.Count ; i++ )
            {
                string strSeqMod = SequenceModification2String( psmsRank1[ i ] );
                if( !bForPeptides || !psms.Contains( strSeqMod ) )
                {
                    if( 1 == psmsRank1[ i ].TargetDecoy )
                        numTargetCur++;
                    if( -1 == psmsRank1[ i ].TargetDecoy )
                        numDecoyCur++;
                    if( bForPeptides )
                        psms.Add( strSeqMod );
                }
                // Math.Max keeps the denominator at least 1, so a decoy at the top gives 1/1 = 1
                // instead of dividing by zero.
                psmsRank1[ i ].runtimeFDR = (double)numDecoyCur / Math.Max( numTargetCur, 1 );
                // The score behind this FDR is kept per PSM because IntermediateFDR2CombiScore
                // later interpolates along it.
                psmsRank1[ i ].runtimeFDRbaseScore = sorter.GetScore( psmsRank1[ i ] ); // Save as IntermediateFDR2CombiScore
            }

            return psmsRank1;
        }
        /// <summary>
        /// The wrappers only choose which score drives the ranking. The returned list is new, but
        /// its objects are shared with the input, so runtimeFDR and runtimeFDRbaseScore land on the
        /// caller's objects.
        /// </summary>
        private static List<FeaturesForPSM> CalculateFDRforPSMsMsAmanda( List<FeaturesForPSM> features, bool bForPeptides )
        {
            return CalculateFDRforPSMsInternal( features, new FeaturesSorter( a => a.AmandaScore ), bForPeptides );
        }
        private static List<FeaturesForPSM> CalculateFDRforPSMsPScoreWithRT( List<FeaturesForPSM> features, bool bForPeptides )
        {
            return CalculateFDRforPSMsInternal( features, new FeaturesSorter( a => a.PScoreWithRT ), bForPeptides );
        }
        private static List<FeaturesForPSM> CalculateFDRforPSMsPScoreNoRT( List<FeaturesForPSM> features, bool bForPeptides )
        {
            return CalculateFDRforPSMsInternal( features, new FeaturesSorter( a => a.PScoreNoRT ), bForPeptides );
        }
        private static List<FeaturesForPSM> CalculateFDRforPSMsCombiScore( List<FeaturesForPSM> features, bool bForPeptides )
        {
            return CalculateFDRforPSMsInternal( features, new FeaturesSorter( a => a.runtimeCombiScore ), bForPeptides );
        }

        /// <summary>
        /// Returns the last position whose running ratio is strictly below toFDR, or -1 when none
        /// is, in which case callers taking idx + 1 items get none. Because the ratio can dip again
        /// after exceeding the threshold, the cut can reach past earlier entries that lie above
        /// toFDR.
        /// </summary>
        private static int CalculateReliableLastIdxSimple( List<FeaturesForPSM> featuresR1Sorted, double toFDR )
        {
            return featuresR1Sorted.FindLastIndex( t => ( t.runtimeFDR < toFDR ) );
        }
        /// <summary>
        /// Picks a cut near where the running ratio crosses toFDR while damping fluctuations.
        /// idxFromFast ends the first run at or below toFDR after the ratio has passed half of
        /// toFDR, and idxToFast is the last index at or below toFDR anywhere. When they differ, the
        /// search starts at their midpoint and steps outward, above first, for an entry strictly
        /// below toFDR. Example: idxFromFast 100 and idxToFast 140 start at 120, then try 121, 119,
        /// 122, 118 and so on, up to distance 20.
        /// </summary>
        private static int CalculateReliableLastIdx( List<FeaturesForPSM> featuresR1Sorted, double toFDR )
        {
            double stabilizerCutFDR = 0.5 * toFDR;
            // FindIndex returns -1 when no entry exceeds half of toFDR; idx0 then becomes -2 and
            // is clamped to 0, so the next search starts at the top.
            int idx0 = featuresR1Sorted.FindIndex( f => f.runtimeFDR > stabilizerCutFDR ) - 1;
            if( idx0 < 0 )
                idx0 = 0;
            int idxFromFast = featuresR1Sorted.FindIndex( idx0, t => ( t.runtimeFDR > toFDR ) ) - 1;
            if( idxFromFast < 0 )
                idxFromFast = 0;
            int idxToFast = featuresR1Sorted.FindLastIndex( t => ( t.runtimeFDR <= toFDR ) );
            if( idxToFast < 0 )
                idxToFast = 0;
            int ret = idxFromFast;
            if( idxFromFast != idxToFast )
            {
                ret = ( idxFromFast + idxToFast ) / 2;
                int idxd = ret-idxFromFast;
                // If no entry within idxd of the midpoint lies below toFDR, ret stays at the
                // midpoint.
                for( int add = 0 ; add<=idxd ; add++ )
                {
                    if( featuresR1Sorted[ret + add].runtimeFDR < toFDR )
                    {
                        ret+=add;
                        break;
                    }
                    if( featuresR1Sorted[ret - add].runtimeFDR < toFDR )
                    {
                        ret-=add;
                        break;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// One point of the calibration curve: the mean AmandaScore of a chunk and -10·log10 of
        /// that chunk's local decoy/target ratio.
        /// </summary>
        private class CalibAmandaFDRItem
        {
            public double AmandaScore;
            public double localLogFDR;
        }
        /// <summary>
        /// Builds points from consecutive chunks of the score-sorted rank-1 list around the index
        /// where the running ratio crosses nearFDR, then fits a straight line through them.
        /// chunkSize is 1 + (int)(2 / nearFDR), e.g. 201 for 0.01; at a ratio of 0.01 that many
        /// entries hold about 2 decoys. The model returned is either the fit over all points or the
        /// lowest-Sigma fit among eight score windows, depending on the slope check at the end.
        /// </summary>
        private static LinearRegress CalibrateAmandaFDR( List<FeaturesForPSM> featuresR1Sorted, double nearFDR )
        {
            int chunkSize = 1 + (int)( 2 / nearFDR );
            // idx0 anchors both walks, and its score amandaScore0 is the reference for the stop
            // limits and for the windows. Scores fall with index, so forward chunks move to lower
            // scores and backward chunks to higher ones.
            int idx0 = CalculateReliableLastIdx( featuresR1Sorted, nearFDR );
            double amandaScore0 = featuresR1Sorted[ idx0 ].AmandaScore;

            List<CalibAmandaFDRItem> fdrSeries = new List<CalibAmandaFDRItem>();
            // Walks toward lower scores until a chunk would run past the list end or its mean
            // falls more than 60 below amandaScore0. The chunk that crosses the limit is still
            // added.
            for( int itr = 0; true; itr++ )
            {
                int from = idx0 + itr * chunkSize;
                int to = from + chunkSize - 1;
                if( to >= featuresR1Sorted.Count )
                    break;
                double amandaScoreSum = 0;
                int nPeptidesTarget = 0, nPeptidesDecoy = 0;
                for( int itp = from; itp <= to; itp++ )
                {
                    amandaScoreSum += featuresR1Sorted[ itp ].AmandaScore;
                    if( 1 == featuresR1Sorted[ itp ].TargetDecoy )
                        nPeptidesTarget++;
                    if( -1 == featuresR1Sorted[ itp ].TargetDecoy )
                        nPeptidesDecoy++;
                }
                CalibAmandaFDRItem item = new CalibAmandaFDRItem();
                item.AmandaScore = amandaScoreSum / chunkSize;
                // Both counts are floored at 1 so the log stays finite. For example, 3 decoys and
                // 198 targets give 3/198 ≈ 0.0152 and a value of about 18.2, and a chunk without
                // decoys is treated as having one.
                double localFDR = (double)Math.Max( nPeptidesDecoy, 1 ) / Math.Max( nPeptidesTarget, 1 );
                item.localLogFDR = -10 * Math.Log10( localFDR );
                fdrSeries.Add( item );
                if( item.AmandaScore < amandaScore0 - 60 )
                    break;
            }
            // Walks toward higher scores, starting with the chunk that ends just before idx0,
            // until it would pass the list start or a chunk mean exceeds amandaScore0 by more than
            // 20.
            for( int itr = 0; true; itr++ )
            {
                int to = idx0 - itr * chunkSize - 1;
                int from = to - chunkSize + 1;
                if( from < 0 )
                    break;
                double amandaScoreSum = 0;
                int nPeptidesTarget = 0, nPeptidesDecoy = 0;
                for( int itp = from; itp <= to; itp++ )
                {
                    amandaScoreSum += featuresR1Sorted[ itp ].AmandaScore;
                    if( 1 == featuresR1Sorted[ itp ].TargetDecoy )
                        nPeptidesTarget++;
                    if( -1 == featuresR1Sorted[ itp ].TargetDecoy )
                        nPeptidesDecoy++;
                }
                CalibAmandaFDRItem item = new CalibAmandaFDRItem();
                item.AmandaScore = amandaScoreSum / chunkSize;
                double localFDR = (double)Math.Max( nPeptidesDecoy, 1 ) / Math.Max( nPeptidesTarget, 1 );
                item.localLogFDR = -10 * Math.Log10( localFDR );
                fdrSeries.Add( item );
                if( item.AmandaScore > amandaScore0 + 20 )
                    break;
            }
            fdrSeries.Sort( ( CalibAmandaFDRItem a, CalibAmandaFDRItem b ) => a.AmandaScore.CompareTo( b.AmandaScore ) );
            // Train linear regress one-variable
            LinearRegress retCurrent = new LinearRegress();
            retCurrent.Train1( fdrSeries.Select( a => a.AmandaScore ).ToArray(), fdrSeries.Select( a => a.localLogFDR ).ToArray() );
            
            LinearRegress retMin = retCurrent;
            // Each row is a score window [amandaScore0 + from, amandaScore0 + to); with
            // amandaScore0 = 100 the first row covers 40 up to but not including 120. Windows with
            // fewer than 10 points are skipped.
            double[,] SegToTrain = new double[ , ] { { -60, 20 }, { -50, 20 }, { -60, 10 }, { -50, 10 }, { -60, 0 }, { -40, 10 }, { -50, 0 }, { -60, -10 } };
            for( int i = 0; i < SegToTrain.GetLength( 0 ); i++ )
            {
                double lFrom = amandaScore0 + SegToTrain[ i, 0 ];
                double lTo = amandaScore0 + SegToTrain[ i, 1 ];
                var specfdrSeries = fdrSeries.Where( a => ( a.AmandaScore >= lFrom && a.AmandaScore < lTo ) );
                if( specfdrSeries.Count() < 10 )
                    continue;

                LinearRegress current = new LinearRegress();
                current.Train1( specfdrSeries.Select( a => a.AmandaScore ).ToArray(), specfdrSeries.Select( a => a.localLogFDR ).ToArray() );
                // Keeps the window fit with the smallest residual error; on a tie the earlier fit
                // stays. An untrained all-points fit has Sigma 0, and then no window can replace
                // it.
                if( current.Sigma < retMin.Sigma )
                    retMin = current;
            }

            // If the chosen window's slope differs from the all-points slope by more than a factor
            // of 2 either way, the all-points fit is used instead. A ratio below 0.5 also covers a
            // sign change.
            if( retMin.IsOk() && retCurrent.IsOk() )
            {
                // Check nasty case with plenty of decoys and remain targets points are not well linear repesented by score
                double theSlope = retMin.Coef[1];
                double defSlope = retCurrent.Coef[1];
                double slope = theSlope / defSlope;
                if( slope > 2.0 || slope < 0.5 )
                    retMin = retCurrent;
            }
            return retMin;
        }

        /// <summary>
        /// Fits RT against Hydrophobicity robustly in two passes. The first pass fits all points
        /// and stores each absolute residual in runtimeAbsDeltaRT. The list is then sorted
        /// ascending by that residual, the largest 1 + floor(n·fractionSkipRobust) are dropped, and
        /// the rest are refitted. Example: 500 points with fraction 0.025 drop 13 and refit on 487.
        /// The input list is reordered in place, and the only caller passes more than 10 points.
        /// </summary>
        private static LinearRegress CalibrateRT( List<FeaturesForPSM> featuresHRWithHydro, double fractionSkipRobust )
        {
            LinearRegress calibHRTCur = new LinearRegress();
            {
                double[] xMeta = featuresHRWithHydro.Select( f => f.Hydrophobicity ).ToArray();
                double[] yMeta = featuresHRWithHydro.Select( f => f.RT ).ToArray();
                calibHRTCur.Train1( xMeta, yMeta );
                double[] yMetaCalib = calibHRTCur.Predict1( xMeta );
                for( int i = 0; i < featuresHRWithHydro.Count; i++ )
                    featuresHRWithHydro[ i ].runtimeAbsDeltaRT = Math.Abs( yMeta[ i ] - yMetaCalib[ i ] );
            }
            featuresHRWithHydro.Sort( ( a, b ) => { return a.runtimeAbsDeltaRT.CompareTo( b.runtimeAbsDeltaRT ); } );
            int idxFrom = 1 + (int)Math.Floor( featuresHRWithHydro.Count * fractionSkipRobust );
            List<FeaturesForPSM> remainsHRWithHydro = featuresHRWithHydro.GetRange( 0, featuresHRWithHydro.Count - idxFrom );
            double[] xMeta2 = remainsHRWithHydro.Select( f => f.Hydrophobicity ).ToArray();
            double[] yMeta2 = remainsHRWithHydro.Select( f => f.RT ).ToArray();
            LinearRegress calibHRT = new LinearRegress();
            calibHRT.Train1( xMeta2, yMeta2 );
            return calibHRT;
        }
        /// <summary>
        /// Tests the pipe-separated Modifications string for this token. Because the pattern needs
        /// a pipe on both sides, it does not match inside a longer token such as 145. Matching PSMs
        /// are kept out of the RT training set.
        /// </summary>
        private static bool HasUnsupportedModificationsForTrainingRT( string modif )
        {
            return modif.Contains( "|45|" );
        }
        /// <summary>
        /// Ranks the first search by AmandaScore, picks a high-confidence target set by loosening
        /// the threshold step by step, and fits the score calibration for both searches. When
        /// gradientLimitRT &gt; 0 and enough data exist, it also fits the RT calibration.
        /// bUseRetentionTime comes out false whenever RT cannot be calibrated, and
        /// PerformValidation then skips all RT features. featuresSecondSearch must not be null.
        /// </summary>
        private void CalculateHighReliableSetAndCalibrateMSAmandaScore( List<FeaturesForPSM> featuresFirstSearch, List<FeaturesForPSM> featuresSecondSearch,
            double targetFDR, double gradientLimitRT, bool bForPeptidesFDR, out bool bUseRetentionTime )
        {
            // A positive gradientLimitRT requests RT use; further down the flag may be cleared
            // again.
            bUseRetentionTime = gradientLimitRT > 0;
            // With no first-search features nothing is calibrated, and psmsHighReliable keeps its
            // previous value (null for a new instance).
            if( featuresFirstSearch != null && featuresFirstSearch.Count > 0 )
            {
                var features1Sorted = CalculateFDRforPSMsMsAmanda( featuresFirstSearch, bForPeptidesFDR );
                double fdrHighRel = 0d;
                // Tries thresholds of 1 to 4 times targetFDR·0.1 and stops at the first that
                // yields at least 100 high-confidence PSMs, plus at least 100 RT-eligible ones
                // when RT is used. After the fourth try the last sets are kept whatever their
                // size, and fdrHighRel keeps that last threshold for CalibrateRT.
                for( int fac = 1 ; fac <= 4 ; fac++ )
                {
                    fdrHighRel = fac * targetFDR * factorHighReliableFDR;
                    int idx = CalculateReliableLastIdx( features1Sorted, fdrHighRel );
                    // GetRange copies the prefix, so removing non-target entries leaves
                    // features1Sorted intact for CalibrateAmandaFDR below.
                    List<FeaturesForPSM> psmsRank1 = features1Sorted.GetRange( 0, idx + 1 );
                    psmsRank1.RemoveAll( f => ( 1 != f.TargetDecoy ) );
                    psmsHighReliable = psmsRank1;
                    if( bUseRetentionTime )
                    {
                        List<FeaturesForPSM> psmsRank1RT = new List<FeaturesForPSM>( psmsHighReliable );
                        // An RT-eligible PSM has RT within the gradient limit, a computed
                        // (non-NaN) Hydrophobicity and none of the excluded modification token.
                        psmsRank1RT.RemoveAll( f => ( f.RT > gradientLimitRT ) );
                        psmsRank1RT.RemoveAll( f => Double.IsNaN( f.Hydrophobicity ) );
                        psmsRank1RT.RemoveAll( f => HasUnsupportedModificationsForTrainingRT( f.Modifications ) );
                        // Sorting by Sequence, then Modifications, then RT puts repeats of one
                        // peptide form next to each other with the lowest RT first, so the pass
                        // below keeps the earliest-RT observation of each.
                        psmsRank1RT.Sort( ( a, b ) =>
                        {
                            int tmp = 0;
                            if( ( tmp = a.Sequence.CompareTo( b.Sequence ) ) != 0 )
                                return tmp;
                            if( ( tmp = a.Modifications.CompareTo( b.Modifications ) ) != 0 )
                                return tmp;
                            return a.RT.CompareTo( b.RT );
                        } );

                        psmsHighReliableRT = new List<FeaturesForPSM>();
                        if( psmsRank1RT.Count > 0 )
                        {
                            psmsHighReliableRT.Add( psmsRank1RT[ 0 ] );
                            for( int i = 1 ; i < psmsRank1RT.Count ; i++ )
                            {
                                // Comparing against the last kept entry only is enough, because
                                // equal Sequence+Modifications pairs are adjacent after the sort.
                                if( !( psmsHighReliableRT.Last().Sequence == psmsRank1RT[ i ].Sequence
                                    && psmsHighReliableRT.Last().Modifications == psmsRank1RT[ i ].Modifications ) )
                                    psmsHighReliableRT.Add( psmsRank1RT[ i ] );
                            }
                        }
                        // continue skips the count test below, so with RT on, a threshold is
                        // accepted only when both sets reach 100.
                        if( psmsHighReliableRT.Count < 100 )
                            continue;
                    }
                    if( psmsHighReliable.Count >= 100 )
                        break;
                }
                // The score calibration uses targetFDR itself, not the tighter high-confidence
                // threshold.
                CalibrationMsAmandaScoreFirstSearch = CalibrateAmandaFDR( features1Sorted, targetFDR );
                // The RT model needs more than 10 RT-eligible PSMs; with fewer, RT is turned off
                // for the whole run. The skip fraction is 2.5·fdrHighRel, e.g. 0.0025 when the
                // final threshold is 0.001.
                if( bUseRetentionTime && psmsHighReliableRT.Count > 10 )
                    CalibrationHydroRT = CalibrateRT( psmsHighReliableRT, 2.5 * fdrHighRel );
                else
                    bUseRetentionTime = false;
            }
            // The second-search calibration does not touch the high-confidence sets; it only feeds
            // RTCombined for second-search features.
            if( featuresSecondSearch.Count > 0 )
            {
                var features2Sorted = CalculateFDRforPSMsMsAmanda( featuresSecondSearch, bForPeptidesFDR );
                CalibrationMsAmandaScoreSecondSearch = CalibrateAmandaFDR( features2Sorted, targetFDR );
            }
        }
        /// <summary>
        /// Writes DRT, ADRT and RTCombined onto every feature in the list. It returns without
        /// writing anything when either model is null or untrained. RTRangePart is the RT span of
        /// this list alone, and Min and Max require the list to be non-empty.
        /// </summary>
        private static void CalculateRTFeatures( List<FeaturesForPSM> features,
            LinearRegress calibRT, LinearRegress calibScore )
        {
            if( calibRT == null || calibScore == null )
                return;
            if( !calibRT.IsOk() || !calibScore.IsOk() )
                return;
            double RTMin = features.Min( f => f.RT );
            double RTMax = features.Max( f => f.RT );
            double RTRangePart = RTMax - RTMin;
            double hydroResidualModel = calibRT.Sigma;
            for( int i = 0; i < features.Count; i++ )
            {
                double hydroMetric = calibRT.Predict1( features[ i ].Hydrophobicity );
                double dRT = features[ i ].RT - hydroMetric;
                // When DoCalculateHydrophobicities stored an alternative hydrophobicity, the
                // prediction closer to the observed RT wins.
                if( !Double.IsNaN( features[ i ].HydrophobicityMNonOxidized ) )
                {
                    double hydroMetricA = calibRT.Predict1( features[ i ].HydrophobicityMNonOxidized );
                    double dRTA = features[ i ].RT - hydroMetricA;
                    if( Math.Abs( dRTA ) < Math.Abs( dRT ) )
                    {
                        hydroMetric = hydroMetricA;
                        dRT = dRTA;
                    }
                }
                features[ i ].DRT = dRT;
                features[ i ].ADRT = Math.Abs( dRT );
                // k is the residual in units of the RT model's Sigma, floored at 1e-6 so the
                // division below stays finite. As k approaches 0, erf(k/√2)/k approaches √(2/π) ≈
                // 0.798.
                double k = Math.Abs( dRT ) / hydroResidualModel;
                if( k < 1e-6 )
                    k = 1e-6;
                // Computes 10·log10 of (RT span / (2·Sigma))·erf(k/√2)/k and clamps it at 0.
                // Example with span 60 and Sigma 2: k near 0 gives 15·0.798 ≈ 12.0, i.e. 10.8,
                // while k = 3 gives 15·0.332 ≈ 4.99, i.e. 7.0. Larger residuals earn a smaller,
                // non-negative bonus.
                double retentionProbPart = 10 * Math.Log10( RTRangePart / ( 2 * hydroResidualModel ) * MathNet.Numerics.SpecialFunctions.Erf( k / Math.Sqrt( 2 ) ) / k );
                if( retentionProbPart < 0 )
                    retentionProbPart = 0;
                // The bonus is added to the calibrated score, so RTCombined is on the same
                // -10·log10 scale as the calibration points' localLogFDR.
                features[ i ].RTCombined = calibScore.Predict1( features[i].AmandaScore ) + retentionProbPart;
            }
        }
        /// <summary>
        /// Builds one tab-separated row whose column order must match FeaturesWriteFirstLine
        /// exactly, including the three RT columns present only when bUseRT is true. The sequence
        /// is wrapped between "-." and ".-", and the last column is the literal x10 under the
        /// proteins header. Numbers are formatted with the current culture; the writers below call
        /// this inside a SetPredictableEnvironment scope.
        /// </summary>
        public static string Features2TabString( FeaturesForPSM feature, bool bUseRT )
        {
            StringBuilder sb = new StringBuilder();
            sb.Append( feature.id ).Append( "\t" );
            sb.Append( feature.label ).Append( "\t" );
            sb.Append( feature.scannr ).Append( "\t" );
            sb.Append( feature.RT ).Append( "\t" );
            sb.Append( feature.AmandaScore ).Append( "\t" );
            if( bUseRT )
            {
                sb.Append( feature.RTCombined ).Append( "\t" );
                sb.Append( feature.DRT ).Append( "\t" );
                sb.Append( feature.ADRT ).Append( "\t" );
            }
            sb.Append( feature.MissedCleavages ).Append( "\t" );
            sb.Append( feature.safeIsolationInterference ).Append( "\t" );
            sb.Append( feature.mzDa ).Append( "\t" );
            sb.Append( feature.MHDa ).Append( "\t" );
            sb.Append( feature.Z2 ).Append( "\t" );
            sb.Append( feature.Z3 ).Append( "\t" );
            sb.Append( feature.LogPeptidesMatched ).Append( "\t" );
            sb.Append( feature.LogTotalIntensity ).Append( "\t" );
            sb.Append( feature.FractionMatchedIntensity ).Append( "\t" );
            sb.Append( feature.LogIntensities10PickedPeaks ).Append( "\t" );
            sb.Append( feature.SeriesABY ).Append( "\t" );
            sb.Append( feature.SeriesY ).Append( "\t" );
            sb.Append( feature.DeltaScore ).Append( "\t" );
            sb.Append( feature.DeltaCN ).Append( "\t" );
            sb.Append( feature.CalibDMDA ).Append( "\t" );
            sb.Append( feature.CalibDMPPM ).Append( "\t" );
            sb.Append( feature.CalibFDMI1DA ).Append( "\t" );
            sb.Append( feature.CalibFDMI2DA ).Append( "\t" );
            sb.Append( feature.FDMSDDA ).Append( "\t" );
            sb.Append( feature.L6 ).Append( "\t" );
            sb.Append( feature.L7 ).Append( "\t" );
            sb.Append( feature.L8 ).Append( "\t" );
            sb.Append( feature.L9 ).Append( "\t" );
            sb.Append( feature.L10 ).Append( "\t" );
            sb.Append( feature.L11 ).Append( "\t" );
            sb.Append( "-." + feature.Sequence + ".-" ).Append( "\t" );
            sb.Append( "x10" );
            return sb.ToString();
        }
        /// <summary>
        /// Writes the header row for the files handed to the external executable; names and order
        /// pair one-to-one with Features2TabString, and adding a column means changing both.
        /// </summary>
        private static void FeaturesWriteFirstLine( StreamWriter featuresFileWriter, bool bUseRT )
        {
            StringBuilder sb = new StringBuilder();

            sb.Append( "id\t" );
            sb.Append( "label\t" );
            sb.Append( "scannr\t" );
            sb.Append( "RT\t" );
            sb.Append( "AmandaScore\t" );
            if( bUseRT )
            {
                sb.Append( "RTCombined\t" );
                sb.Append( "DRT\t" );
                sb.Append( "ADRT\t" );
            }
            sb.Append( "MissedCleavages\t" );
            sb.Append( "IsolationInterference\t" );
            sb.Append( "mz_Da\t" );
            sb.Append( "MH_Da\t" );
            sb.Append( "Z2\t" );
            sb.Append( "Z3\t" );
            sb.Append( "LogPeptidesMatched\t" );
            sb.Append( "LogTotalIntensity\t" );
            sb.Append( "FractionMatchedIntensity\t" );
            sb.Append( "LogIntensities10PickedPeaks\t" );
            sb.Append( "SeriesABY\t" );
            sb.Append( "SeriesY\t" );
            sb.Append( "DeltaScore\t" );
            sb.Append( "DeltaCN\t" );
            sb.Append( "CalibDMDA\t" );
            sb.Append( "CalibDMPPM\t" );
            sb.Append( "CalibFDMI1DA\t" );
            sb.Append( "CalibFDMI2DA\t" );
            sb.Append( "FDMSDDA\t" );
            sb.Append( "L6\t" );
            sb.Append( "L7\t" );
            sb.Append( "L8\t" );
            sb.Append( "L9\t" );
            sb.Append( "L10\t" );
            sb.Append( "L11\t" );
            sb.Append( "peptide\t" );
            sb.Append( "proteins" );

            featuresFileWriter.WriteLine( sb.ToString() );
        }
        /// <summary>
        /// Writes no header. RunPercolator and MultiFilesCombinedValidation.Init each write the
        /// header once before any rows are appended.
        /// </summary>
        private static void WriteFeaturesInternal( StreamWriter featuresFileWriter, List<FeaturesForPSM> features, bool bUseRT )
        {
            for( int i = 0; i < features.Count; i++ )
            {
                string line = Features2TabString( features[ i ], bUseRT );
                // write to file
                featuresFileWriter.WriteLine( line );
            }
        }
        /// <summary>
        /// Used in multi-file mode, where rows from several PerformValidation calls are appended to
        /// the same open writer.
        /// </summary>
        private static void WriteFeatures( StreamWriter featuresFileWriter, List<FeaturesForPSM> features, bool bUseRT )
        {
            using( SetPredictableEnvironment predictableEnviron = new SetPredictableEnvironment() )
            {
                WriteFeaturesInternal( featuresFileWriter, features, bUseRT );
            }
        }
        /// <summary>
        /// Runs epercolator.exe in dir on filename, naming the two result files through -m and -M.
        /// Up to three attempts use seeds 1, 10 and 20, and seed 1 passes no -S. The next seed is
        /// tried only when the exit code is 911; any other code ends the loop and is returned, and
        /// if all three exit with 911 the result stays -1. Each attempt's standard error is
        /// collected into taskOutStr under a line naming its seed.
        /// </summary>
        private static int DoExecutePercolator( string dir, string filename, string fileTag, string fileRev, out string taskOutStr )
        {
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.FileName = "epercolator.exe";
            processInfo.WorkingDirectory = dir;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.UseShellExecute = false;
            processInfo.RedirectStandardOutput = false;
            processInfo.RedirectStandardError = true;

            int ret = -1;
            StringBuilder sb = new StringBuilder();
            foreach( int seed in new int[] { 1, 10, 20 } )
            {
                string arguments = " -U -m " + fileTag + " -M " + fileRev;
                if( 1 != seed )
                    arguments += " -S " + seed.ToString();
                arguments += " " + filename;
                processInfo.Arguments = arguments;
                // run process
                Process process = Process.Start( processInfo );
                // Standard error is drained before WaitForExit; waiting first could block once the
                // child fills the redirected pipe.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                sb.AppendLine( string.Format( "epercolator seed {0}", seed ) );
                sb.AppendLine( errors );
                if( 911 != process.ExitCode )
                {
                    ret = process.ExitCode;
                    break;
                }
            }
            taskOutStr = sb.ToString();
            return ret;
        }
        /// <summary>
        /// Writes the header and all rows to dir\filename, and the using block disposes the writer
        /// before the executable starts, so the file is complete on disk. Returns the collected
        /// standard-error text.
        /// </summary>
        private static string RunPercolator( List<FeaturesForPSM> features, bool bUseRT, string dir, string filename, string fileTag, string fileRev )
        {
            using( SetPredictableEnvironment predictableEnviron = new SetPredictableEnvironment() )
            {
                using( StreamWriter featuresFileWriter = new StreamWriter( dir + "\\" + filename ) )
                {
                    FeaturesWriteFirstLine( featuresFileWriter, bUseRT );
                    WriteFeaturesInternal( featuresFileWriter, features, bUseRT );
                }

                return ExecutePercolator( features, bUseRT, dir, filename, fileTag, fileRev );
            }
        }
        /// <summary>
        /// Exit code 0 imports scores from the two result files. Any other outcome, including -1
        /// after three 911 exits, copies AmandaScore into PScoreWithRT or PScoreNoRT, so the later
        /// ranking still has a score to read.
        /// </summary>
        private static string ExecutePercolator( List<FeaturesForPSM> features, bool bUseRT, string dir, string filename, string fileTag, string fileRev )
        {
            string errorStr;
            int exitCode = DoExecutePercolator( dir, filename, fileTag, fileRev, out errorStr );
            if( exitCode == 0 )
            {
                ReadPercolatorResults( features, bUseRT, dir, fileTag, fileRev );
            }
            else
            {
                for( int i = 0 ; i < features.Count ; i++ )
                {
                    if( bUseRT )
                        features[ i ].PScoreWithRT = features[ i ].AmandaScore;
                    else
                        features[ i ].PScoreNoRT = features[ i ].AmandaScore;
                }
            }
            return errorStr;
        }
        /// <summary>
        /// In multi-file mode the input file was written row by row and closed in
        /// FinalizeCombinedValidation, so only the run and the import remain.
        /// </summary>
        private static string RunPercolatorCombined( List<FeaturesForPSM> features, bool bUseRT,
                string dir, string filename, string fileTag, string fileRev )
        {
            using( SetPredictableEnvironment predictableEnviron = new SetPredictableEnvironment() )
            {
                return ExecutePercolator( features, bUseRT, dir, filename, fileTag, fileRev );
            }
        }
        /// <summary>
        /// Reads both result files, skips each header line, and assigns column 1 as the score of
        /// the feature whose id is in column 0. It returns without changing any score if either
        /// file is missing. Ids must be unique in features, since ToDictionary throws on
        /// duplicates, and an id absent from features raises KeyNotFoundException. Parsing uses the
        /// current culture, and both call paths run inside a SetPredictableEnvironment scope.
        /// </summary>
        private static void ReadPercolatorResults( List<FeaturesForPSM> features, bool bUseRT, string dir, string fileTag, string fileRev )
        {
            Dictionary<int, FeaturesForPSM> id2Features = features.ToDictionary( f => f.id );
            string file4target = dir + "\\" + fileTag;
            string file4decoy = dir + "\\" + fileRev;
            if( !File.Exists( file4target ) )
                return;
            if( !File.Exists( file4decoy ) )
                return;

            string[] tfile4target = File.ReadLines( file4target ).Skip( 1 ).ToArray();
            string[] tfile4decoy = File.ReadLines( file4decoy ).Skip( 1 ).ToArray();
            string[] allLines = tfile4target.Concat( tfile4decoy ).ToArray();
            foreach( string line in allLines )
            {
                string[] elements = line.Split( '\t' );
                int psmId = int.Parse( elements[ 0 ] );
                double score = double.Parse( elements[ 1 ] );
                if( bUseRT )
                    id2Features[ psmId ].PScoreWithRT = score;
                else
                    id2Features[ psmId ].PScoreNoRT = score;
            }
        }
        /// <summary>
        /// Counts TargetDecoy == 1 entries in the rank-1 AmandaScore ranking up to the last index
        /// below toFDR; decoys in that prefix are not counted. The input list is sorted in place.
        /// </summary>
        private static int EstimateMsAmandaPSMs( List<FeaturesForPSM> features, double toFDR, bool bForPeptidesFDR )
        {
            if( features.Count==0 )
                return 0;
            List<FeaturesForPSM> psmsRank1Sorted = CalculateFDRforPSMsMsAmanda( features, bForPeptidesFDR );

            int idx = CalculateReliableLastIdxSimple( psmsRank1Sorted, toFDR );
            return psmsRank1Sorted.Take( idx + 1 ).Sum( f => f.TargetDecoy == 1 ? 1 : 0 ); // PSMs with rank 1 only
        }
        /// <summary>
        /// Applies the same cut as EstimateMsAmandaPSMs but returns the target entries themselves;
        /// empty input gives null, not an empty list.
        /// </summary>
        private static List<FeaturesForPSM> GetConfidentMsAmandaPSMs( List<FeaturesForPSM> features, double toFDR, bool bForPeptidesFDR )
        {
            if( features.Count==0 )
                return null;
            List<FeaturesForPSM> psmsRank1Sorted = CalculateFDRforPSMsMsAmanda( features, bForPeptidesFDR );

            int idx = CalculateReliableLastIdxSimple( psmsRank1Sorted, toFDR );
            return psmsRank1Sorted.GetRange( 0, idx + 1 ).Where( f => f.TargetDecoy == 1 /* PSMs with rank 1 only */ ).ToList();
        }
        /// <summary>
        /// Same count as EstimateMsAmandaPSMs, but ranked by PScoreNoRT.
        /// </summary>
        private static int EstimateElutatorNoRTPSMs( List<FeaturesForPSM> features, double toFDR, bool bForPeptidesFDR )
        {
            if( features.Count==0 )
                return 0;
            List<FeaturesForPSM> psmsRank1Sorted = CalculateFDRforPSMsPScoreNoRT( features, bForPeptidesFDR );

            int idx = CalculateReliableLastIdxSimple( psmsRank1Sorted, toFDR );
            return psmsRank1Sorted.Take( idx + 1 ).Sum( f => f.TargetDecoy == 1 ? 1 : 0 ); // PSMs with rank 1 only
        }
        /// <summary>
        /// Turns the running ratios of a score-sorted rank-1 list into a smooth score. A backward
        /// running minimum first makes runtimeCombiScore non-decreasing down the list. Between the
        /// end of one plateau and the end of the next, values are then interpolated linearly in
        /// runtimeFDRbaseScore, and each value v finally becomes -10·log10(v + 1e-16). Example:
        /// scores 50, 40, 30, 20 with ratios 0, 0.5, 0.333, 0.25 give minima 0, 0.25, 0.25, 0.25,
        /// then 0, 0.083, 0.167, 0.25, then about 160, 10.8, 7.8 and 6.0.
        /// </summary>
        private static void IntermediateFDR2CombiScore( List<FeaturesForPSM> psmsRank1Sorted )
        {
            if( psmsRank1Sorted.Count == 0 )
                return;
            psmsRank1Sorted[ psmsRank1Sorted.Count - 1 ].runtimeCombiScore = psmsRank1Sorted[ psmsRank1Sorted.Count - 1 ].runtimeFDR;
            // The --i condition starts the loop at Count − 2 and ends it after index 0.
            for( int i = psmsRank1Sorted.Count - 1 ; --i >= 0 ; )
            {
                psmsRank1Sorted[ i ].runtimeCombiScore = Math.Min( psmsRank1Sorted[ i ].runtimeFDR, psmsRank1Sorted[ i + 1 ].runtimeCombiScore );
            }
            int idxPrev = 0;
            double prevCombi = psmsRank1Sorted[ idxPrev ].runtimeCombiScore;
            double prevFDRbaseScore = psmsRank1Sorted[ idxPrev ].runtimeFDRbaseScore;
            int idxCurrent = 0;
            // Finds the first rise above the top value. If there is none, idxCurrent stays 0 and a
            // single segment spans the whole list, leaving the values unchanged.
            for( int current = 1 ; current < psmsRank1Sorted.Count ; current++ )
            {
                if( psmsRank1Sorted[ current ].runtimeCombiScore > prevCombi )
                {
                    idxCurrent = current;
                    break;
                }
            }
            while( idxCurrent < psmsRank1Sorted.Count )
            {
                // rightEdgeSeg ends as the last index whose value equals the one at idxCurrent,
                // i.e. the right end of the current plateau.
                int rightEdgeSeg = idxCurrent + 1;
                for( ; rightEdgeSeg < psmsRank1Sorted.Count ; rightEdgeSeg++ )
                {
                    if( psmsRank1Sorted[ rightEdgeSeg ].runtimeCombiScore > psmsRank1Sorted[ idxCurrent ].runtimeCombiScore )
                        break;
                }
                rightEdgeSeg--;
                double leftCombi = psmsRank1Sorted[ rightEdgeSeg ].runtimeCombiScore;
                double leftFDRbaseScore = psmsRank1Sorted[ rightEdgeSeg ].runtimeFDRbaseScore;
                // Entries strictly between idxPrev and rightEdgeSeg get the straight line through
                // (prevFDRbaseScore, prevCombi) and (leftFDRbaseScore, leftCombi). When both
                // endpoint scores are equal, the midpoint value is used instead.
                if( prevFDRbaseScore > leftFDRbaseScore ) // To avoid zero denominator
                {
                    double k = 1.0 / ( prevFDRbaseScore - leftFDRbaseScore );
                    for( int i = idxPrev + 1 ; i < rightEdgeSeg ; i++ )
                    {
                        double FDRbaseScore = psmsRank1Sorted[i].runtimeFDRbaseScore;
                        psmsRank1Sorted[ i ].runtimeCombiScore = ( prevCombi * ( FDRbaseScore - leftFDRbaseScore )
                          + leftCombi * (prevFDRbaseScore - FDRbaseScore) ) * k;
                    }
                }
                else
                    for( int i = idxPrev + 1; i < rightEdgeSeg; i++ )
                        psmsRank1Sorted[i].runtimeCombiScore = (prevCombi + leftCombi) * 0.5;

                idxPrev = rightEdgeSeg;
                prevCombi = psmsRank1Sorted[ idxPrev ].runtimeCombiScore;
                prevFDRbaseScore = psmsRank1Sorted[ idxPrev ].runtimeFDRbaseScore;

                idxCurrent = rightEdgeSeg + 1;
            }
            for( int i = 0 ; i < psmsRank1Sorted.Count ; i++ )
                psmsRank1Sorted[ i ].runtimeCombiScore = -10 * Math.Log10( psmsRank1Sorted[ i ].runtimeCombiScore + 1E-16 );
        }
        /// <summary>
        /// Resets every feature in the four lists to conlevOutOfDataSet, then marks rank-1 PSMs
        /// conlevHigh or conlevMiddle. With a first search only and no RT list, the base ranking is
        /// cut directly. Otherwise each ranking becomes a combined score through
        /// IntermediateFDR2CombiScore, and the pieces are merged and ranked again by that score. In
        /// the calls from FinalizeValidation the RT lists hold the same objects as the full lists,
        /// so later steps overwrite fields written by earlier ones.
        /// </summary>
        private static void CalculateConfidenceCombi( Func<List<FeaturesForPSM>, bool, List<FeaturesForPSM>> funcCalcFDRNoRT,
                List<FeaturesForPSM> featuresFS, List<FeaturesForPSM> featuresFSWithRT,
                List<FeaturesForPSM> featuresSS, List<FeaturesForPSM> featuresSSWithRT,
                double targetFDR, double middleFDR, bool bForPeptidesFDR, double gradientLimitRT )
        {
            var lists = new List<List<FeaturesForPSM>>();
            lists.Add( featuresFS );
            lists.Add( featuresFSWithRT );
            lists.Add( featuresSS );
            lists.Add( featuresSSWithRT );
            foreach( var list in lists )
            {
                if( list != null )
                {
                    foreach( var feature in list )
                    {
                        feature.ConfidenceLevel = FeaturesForPSM.PSMConfidenceLevel.conlevOutOfDataSet;
                        feature.runtimeFDR = 0;
                        feature.runtimeFDRbaseScore = 0;
                        feature.runtimeCombiScore = 0;
                    }
                }
            }

            // Simple case: every entry from the top through idxHigh becomes High, and those after
            // it through idxMiddle become Middle; all of them get AmandaScore as
            // runtimeCombiScore, whichever score ranked the list. If idxMiddle does not lie beyond
            // idxHigh, no Middle entries are set.
            if( ( featuresFSWithRT == null || featuresFSWithRT.Count == 0 ) &&
                ( featuresSS == null || featuresSS.Count == 0 ) ) // No RT and Second Search, simple case
            {
                List<FeaturesForPSM> psmsRank1Sorted = funcCalcFDRNoRT( featuresFS, bForPeptidesFDR );
                int idxMiddle = CalculateReliableLastIdxSimple( psmsRank1Sorted, middleFDR );
                int idxHigh = CalculateReliableLastIdxSimple( psmsRank1Sorted, targetFDR );
                for( int i = 0; i <= idxHigh; i++ )
                {
                    psmsRank1Sorted[ i ].ConfidenceLevel = FeaturesForPSM.PSMConfidenceLevel.conlevHigh;
                    psmsRank1Sorted[ i ].runtimeCombiScore = psmsRank1Sorted[ i ].AmandaScore;
                }
                for( int i = idxHigh + 1; i <= idxMiddle; i++ )
                {
                    psmsRank1Sorted[ i ].ConfidenceLevel = FeaturesForPSM.PSMConfidenceLevel.conlevMiddle;
                    psmsRank1Sorted[ i ].runtimeCombiScore = psmsRank1Sorted[ i ].AmandaScore;
                }
                return;
            }

            List<FeaturesForPSM> psmsRank1Merged = new List<FeaturesForPSM>();
            {
                List<FeaturesForPSM> psmsRank1Sorted = funcCalcFDRNoRT( featuresFS, bForPeptidesFDR );
                // The full-list combined scores come first. For PSMs also in the RT list, the RT
                // computation below overwrites them, and from the full list only PSMs with RT
                // above gradientLimitRT are merged.
                IntermediateFDR2CombiScore( psmsRank1Sorted );
                {
                    if( featuresFSWithRT != null && featuresFSWithRT.Count > 0 )
                    {
                        var psmsRank1SortedWithRTExt = CalculateFDRforPSMsPScoreWithRT( featuresFSWithRT, bForPeptidesFDR );
                        IntermediateFDR2CombiScore( psmsRank1SortedWithRTExt );
                        psmsRank1Merged.AddRange( psmsRank1SortedWithRTExt );
                        // This complements the RT list, which PerformValidation builds from PSMs
                        // with RT <= gradientLimitRT.
                        psmsRank1Merged.AddRange( psmsRank1Sorted.Where( psm => psm.RT > gradientLimitRT ) );
                    }
                    else
                        psmsRank1Merged.AddRange( psmsRank1Sorted );
                }
                if( featuresSS != null && featuresSS.Count > 0 )
                {
                    var psmsRank1SortedSS = funcCalcFDRNoRT( featuresSS, bForPeptidesFDR );
                    IntermediateFDR2CombiScore( psmsRank1SortedSS );
                    {
                        if( featuresSSWithRT != null && featuresSSWithRT.Count > 0 )
                        {
                            var psmsRank1SortedWithRTExt = CalculateFDRforPSMsPScoreWithRT( featuresSSWithRT, bForPeptidesFDR );
                            IntermediateFDR2CombiScore( psmsRank1SortedWithRTExt );
                            psmsRank1Merged.AddRange( psmsRank1SortedWithRTExt );
                            psmsRank1Merged.AddRange( psmsRank1SortedSS.Where( psm => psm.RT > gradientLimitRT ) );
                        }
                        else
                            psmsRank1Merged.AddRange( psmsRank1SortedSS );
                    }
                }

                // Ranking the merged list by runtimeCombiScore keeps one PSM per ScanNr across
                // both searches, the one ordered first by the sorter. It also overwrites
                // runtimeFDR with the merged ratio used for the cuts below.
                var psmsRank1MergedSorted = CalculateFDRforPSMsCombiScore( psmsRank1Merged, bForPeptidesFDR );

                int idxMiddle = CalculateReliableLastIdxSimple( psmsRank1MergedSorted, middleFDR );
                int idxHigh = CalculateReliableLastIdxSimple( psmsRank1MergedSorted, targetFDR );
                for( int i = 0; i <= idxHigh; i++ )
                {
                    psmsRank1MergedSorted[ i ].ConfidenceLevel = FeaturesForPSM.PSMConfidenceLevel.conlevHigh;
                }
                for( int i = idxHigh + 1; i <= idxMiddle; i++ )
                {
                    psmsRank1MergedSorted[ i ].ConfidenceLevel = FeaturesForPSM.PSMConfidenceLevel.conlevMiddle;
                }
            }
        }
        /// <summary>
        /// Copies the ConfidenceLevel values just written by CalculateConfidenceCombi into one
        /// ValidationResultFor, so it must run directly after the matching pass. PSM totals are
        /// sums of MatchHelper.ConfidentMatch over each list. Peptide totals count distinct
        /// SequenceModification2String keys among High entries, and the combined figures pool both
        /// searches before taking distinct keys. Nothing is written when the first search is null
        /// or empty.
        /// </summary>
        private static void UpdateValidationResultsFor( ValidationResult.ValidationResultFor results,
                List<FeaturesForPSM> featuresFirstSearch, List<FeaturesForPSM> featuresFirstSearch_RT,
                List<FeaturesForPSM> featuresSecondSearch, List<FeaturesForPSM> featuresSecondSearch_RT )
        {
            if( featuresFirstSearch == null || featuresFirstSearch.Count == 0 )
                return;
            results.psms.FirstSearch.High.numPSMsAll = featuresFirstSearch.Sum( f => MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevHigh ) );
            results.psms.FirstSearch.Middle.numPSMsAll = featuresFirstSearch.Sum( f => MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevMiddle ) );
            if( featuresFirstSearch_RT != null && featuresFirstSearch_RT.Count > 0 )
            {
                results.psms.FirstSearch.High.numPSMsRTPart = featuresFirstSearch_RT.Sum( f => MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevHigh ) );
                results.psms.FirstSearch.Middle.numPSMsRTPart = featuresFirstSearch_RT.Sum( f => MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevMiddle ) );
            }
            if( featuresSecondSearch != null && featuresSecondSearch.Count > 0 )
            {
                results.psms.SecondSearch.High.numPSMsAll = featuresSecondSearch.Sum( f => MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevHigh ) );
                results.psms.SecondSearch.Middle.numPSMsAll = featuresSecondSearch.Sum( f => MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevMiddle ) );
                if( featuresSecondSearch_RT != null && featuresSecondSearch_RT.Count > 0 )
                {
                    results.psms.SecondSearch.High.numPSMsRTPart = featuresSecondSearch_RT.Sum( f => MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevHigh ) );
                    results.psms.SecondSearch.Middle.numPSMsRTPart = featuresSecondSearch_RT.Sum( f => MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevMiddle ) );
                }
            }

            results.peptides.FirstSearch.numPeptidesAll = PeptidesCount( featuresFirstSearch, null );
            results.peptides.FirstSearch.numPeptidesRTPart = PeptidesCount( featuresFirstSearch_RT, null );
            results.peptides.SecondSearch.numPeptidesAll = PeptidesCount( featuresSecondSearch, null );
            results.peptides.SecondSearch.numPeptidesRTPart = PeptidesCount( featuresSecondSearch_RT, null );
            results.peptides.numPeptidesCombiAll = PeptidesCount( featuresFirstSearch, featuresSecondSearch );
            results.peptides.numPeptidesCombiRTPart = PeptidesCount( featuresFirstSearch_RT, featuresSecondSearch_RT );
        }
        /// <summary>
        /// Holds counts for the three scoring variants plus the standard-error text of each of the
        /// four external runs. The count types are mutable structs reached only through fields,
        /// which lets UpdateValidationResultsFor assign nested members in place; turning any level
        /// into a property would make those assignments fail to compile.
        /// </summary>
        public class ValidationResult
        {
            /// <summary>
            /// In this report, "Unique from Second Search" is the combined peptide count minus the
            /// first-search count, which equals the number of keys found only in the second search.
            /// </summary>
            private string ToLogString_RT_SS()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine( "Validation results: ..." );
                sb.AppendLine( "  High Confident:" );
                sb.AppendLine( "    Linear gradient retention time period:" );
                sb.AppendLine( "      First Search:" );
                sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.psms.FirstSearch.High.numPSMsRTPart ) );
                sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.psms.FirstSearch.High.numPSMsRTPart ) );
                sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.psms.FirstSearch.High.numPSMsRTPart ) );
                sb.AppendLine( "      Second Search:" );
                sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.psms.SecondSearch.High.numPSMsRTPart ) );
                sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.psms.SecondSearch.High.numPSMsRTPart ) );
                sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.psms.SecondSearch.High.numPSMsRTPart ) );
                sb.AppendLine( "    All data, RT used when possible:" );
                sb.AppendLine( "      First Search:" );
                sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.psms.FirstSearch.High.numPSMsAll ) );
                sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.psms.FirstSearch.High.numPSMsAll ) );
                sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.psms.FirstSearch.High.numPSMsAll ) );
                sb.AppendLine( "      Second Search:" );
                sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.psms.SecondSearch.High.numPSMsAll ) );
                sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.psms.SecondSearch.High.numPSMsAll ) );
                sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.psms.SecondSearch.High.numPSMsAll ) );
                sb.AppendLine( "  Middle Confident:" );
                sb.AppendLine( "    Linear gradient retention time period:" );
                sb.AppendLine( "      First Search:" );
                sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.psms.FirstSearch.Middle.numPSMsRTPart ) );
                sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.psms.FirstSearch.Middle.numPSMsRTPart ) );
                sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.psms.FirstSearch.Middle.numPSMsRTPart ) );
                sb.AppendLine( "      Second Search:" );
                sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.psms.SecondSearch.Middle.numPSMsRTPart ) );
                sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.psms.SecondSearch.Middle.numPSMsRTPart ) );
                sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.psms.SecondSearch.Middle.numPSMsRTPart ) );
                sb.AppendLine( "    All data, RT used when possible:" );
                sb.AppendLine( "      First Search:" );
                sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.psms.FirstSearch.Middle.numPSMsAll ) );
                sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.psms.FirstSearch.Middle.numPSMsAll ) );
                sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.psms.FirstSearch.Middle.numPSMsAll ) );
                sb.AppendLine( "      Second Search:" );
                sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.psms.SecondSearch.Middle.numPSMsAll ) );
                sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.psms.SecondSearch.Middle.numPSMsAll ) );
                sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.psms.SecondSearch.Middle.numPSMsAll ) );

                sb.AppendLine();

                if( true )
                {
                    sb.AppendLine( "  High confident peptides statistics:" );

                    sb.AppendLine( "    Linear gradient retention time period:" );
                    sb.AppendLine( "      First Search:" );
                    sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.peptides.FirstSearch.numPeptidesRTPart ) );

                    sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.peptides.FirstSearch.numPeptidesRTPart ) );

                    sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.peptides.FirstSearch.numPeptidesRTPart ) );

                    sb.AppendLine( "      Second Search:" );
                    sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.peptides.SecondSearch.numPeptidesRTPart ) );
                    sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.peptides.SecondSearch.numPeptidesRTPart ) );
                    sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.peptides.SecondSearch.numPeptidesRTPart ) );

                    sb.AppendLine( "      Combined set:" );
                    sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.peptides.numPeptidesCombiRTPart ) );
                    sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.peptides.numPeptidesCombiRTPart ) );
                    sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.peptides.numPeptidesCombiRTPart ) );

                    sb.AppendLine( "      Unique from Second Search:" );
                    sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.peptides.numPeptidesCombiRTPart - MSAmanda.peptides.FirstSearch.numPeptidesRTPart ) );
                    sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.peptides.numPeptidesCombiRTPart - ElutatorWithRT.peptides.FirstSearch.numPeptidesRTPart ) );
                    sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.peptides.numPeptidesCombiRTPart - ElutatorNoRT.peptides.FirstSearch.numPeptidesRTPart ) );

                    sb.AppendLine( "    All data, RT used when possible:" );
                    sb.AppendLine( "      First Search:" );
                    sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.peptides.FirstSearch.numPeptidesAll ) );

                    sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.peptides.FirstSearch.numPeptidesAll ) );
                    sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.peptides.FirstSearch.numPeptidesAll ) );

                    sb.AppendLine( "      Second Search:" );
                    sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.peptides.SecondSearch.numPeptidesAll ) );
                    sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.peptides.SecondSearch.numPeptidesAll ) );
                    sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.peptides.SecondSearch.numPeptidesAll ) );

                    sb.AppendLine( "      Combined set:" );
                    sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.peptides.numPeptidesCombiAll ) );
                    sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.peptides.numPeptidesCombiAll ) );
                    sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.peptides.numPeptidesCombiAll ) );

                    sb.AppendLine( "      Unique from Second Search:" );
                    sb.AppendLine( string.Format( "        MSAmanda:            {0}", MSAmanda.peptides.numPeptidesCombiAll - MSAmanda.peptides.FirstSearch.numPeptidesAll ) );
                    sb.AppendLine( string.Format( "        Elutator with RT:    {0}", ElutatorWithRT.peptides.numPeptidesCombiAll - ElutatorWithRT.peptides.FirstSearch.numPeptidesAll ) );
                    sb.AppendLine( string.Format( "        Elutator without RT: {0}", ElutatorNoRT.peptides.numPeptidesCombiAll - ElutatorNoRT.peptides.FirstSearch.numPeptidesAll ) );
                }

                return sb.ToString();
            }
            private string ToLogString_NoRT_NoSS()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine( "Validation results: ..." );
                sb.AppendLine( "  High Confident:" );
                sb.AppendLine( string.Format( "        MSAmanda:    {0}", MSAmanda.psms.FirstSearch.High.numPSMsAll ) );
                sb.AppendLine( string.Format( "        Elutator:    {0}", ElutatorNoRT.psms.FirstSearch.High.numPSMsAll ) );
                sb.AppendLine( "  Middle Confident:" );
                sb.AppendLine( string.Format( "        MSAmanda:    {0}", MSAmanda.psms.FirstSearch.Middle.numPSMsAll ) );
                sb.AppendLine( string.Format( "        Elutator:    {0}", ElutatorNoRT.psms.FirstSearch.Middle.numPSMsAll ) );
                sb.AppendLine();
                if( true )
                {
                    sb.AppendLine( "  High confident peptides statistics:" );

                    sb.AppendLine( string.Format( "        MSAmanda:    {0}", MSAmanda.peptides.FirstSearch.numPeptidesAll ) );
                    sb.AppendLine( string.Format( "        Elutator:    {0}", ElutatorNoRT.peptides.FirstSearch.numPeptidesAll ) );
                }
                return sb.ToString();
            }
            /// <summary>
            /// Always uses the layout with RT and second-search sections; parts never filled show
            /// their default 0.
            /// </summary>
            public string ToLogString()
            {
                return ToLogString_RT_SS();
            }
            /// <summary>
            /// numPSMsRTPart counts within the RT subset and numPSMsAll within the whole search;
            /// both stay 0 when not filled.
            /// </summary>
            public struct PsmCounts
            {
                public int numPSMsRTPart
                {
                    get;
                    internal set;
                }
                public int numPSMsAll
                {
                    get;
                    internal set;
                }
            }
            public struct PsmCountsByConfidence
            {
                public PsmCounts High;
                public PsmCounts Middle;
            }
            public struct PsmCountsBySearch
            {
                public PsmCountsByConfidence FirstSearch;
                public PsmCountsByConfidence SecondSearch;
            }
            public struct PeptideCounts
            {
                public int numPeptidesRTPart
                {
                    get;
                    internal set;
                }
                public int numPeptidesAll
                {
                    get;
                    internal set;
                }
            }
            /// <summary>
            /// numPeptidesCombiRTPart and numPeptidesCombiAll count distinct keys over the first
            /// and second search together.
            /// </summary>
            public struct PeptideCountsBySearch
            {
                public PeptideCounts FirstSearch;
                public PeptideCounts SecondSearch;
                public int numPeptidesCombiRTPart
                {
                    get;
                    internal set;
                }
                public int numPeptidesCombiAll
                {
                    get;
                    internal set;
                }
            }
            public class ValidationResultFor
            {
                public PsmCountsBySearch psms;
                public PeptideCountsBySearch peptides;
            }
            /// <summary>
            /// Holds the standard-error text of the external executable for one run, or an empty
            /// string when that run was not started.
            /// </summary>
            public string epercolatorFirstSearchRT
            {
                get;
                internal set;
            }
            public string epercolatorFirstSearchAll
            {
                get;
                internal set;
            }
            public string epercolatorSecondSearchRT
            {
                get;
                internal set;
            }
            public string epercolatorSecondSearchAll
            {
                get;
                internal set;
            }
            /// <summary>
            /// Each variant is created up front, so ElutatorWithRT exists with zero counts when RT
            /// is not used.
            /// </summary>
            public ValidationResultFor ElutatorWithRT = new ValidationResultFor();
            public ValidationResultFor ElutatorNoRT = new ValidationResultFor();
            public ValidationResultFor MSAmanda = new ValidationResultFor();

        }
        /// <summary>
        /// Accumulates features from several PerformValidation calls. Init opens four files with
        /// header lines in one directory, each PerformValidation call appends rows to them and the
        /// same objects to the lists, and FinalizeCombinedValidation closes the writers and scores
        /// the pooled data. Dispose only disposes the writers; the lists and the directory remain.
        /// </summary>
        public class MultiFilesCombinedValidation : IDisposable
        {
            /// <summary>
            /// These thresholds, fixed at Init, drive the final confidence cuts; the targetFDR
            /// passed to each PerformValidation affects only that call's calibration.
            /// </summary>
            internal double targetFDR, middleFDR;
            internal string validationDir;
            internal string fnameFirstSearchWithRT, fnameFirstSearchNoRT, fnameSecondSearchWithRT, fnameSecondSearchNoRT;
            internal StreamWriter fileFirstSearchWithRT, fileFirstSearchNoRT, fileSecondSearchWithRT, fileSecondSearchNoRT;
            /// <summary>
            /// featuresFirstSearch and featuresSecondSearch collect every appended feature, while
            /// the _RT lists receive the same objects for the part that got RT features.
            /// </summary>
            internal List<FeaturesForPSM> featuresFirstSearch, featuresFirstSearch_RT, featuresFirstSearch_NoRT,
                    featuresSecondSearch, featuresSecondSearch_RT, featuresSecondSearch_NoRT;
            public List<FeaturesForPSM> AllFeaturesFirstSearch
            {
                get
                {
                    return featuresFirstSearch;
                }
            }
            public List<FeaturesForPSM> AllFeaturesSecondSearch
            {
                get
                {
                    return featuresSecondSearch;
                }
            }
            /// <summary>
            /// Creates the four row files in fdataDir and writes their header lines at once, so
            /// later appends need none; the RT files get the three extra RT columns.
            /// </summary>
            internal void Init( string fdataDir, double _targetFDR, double _middleFDR )
            {
                targetFDR = _targetFDR;
                middleFDR = _middleFDR;
                validationDir = fdataDir;

                fnameFirstSearchNoRT = "firstNoRt.txt";
                fileFirstSearchNoRT = new StreamWriter( validationDir + "\\" + fnameFirstSearchNoRT );
                FeaturesWriteFirstLine( fileFirstSearchNoRT, false );
                fnameFirstSearchWithRT = "firstWithRt.txt";
                fileFirstSearchWithRT = new StreamWriter( validationDir + "\\" + fnameFirstSearchWithRT );
                FeaturesWriteFirstLine( fileFirstSearchWithRT, true );

                fnameSecondSearchNoRT = "secondNoRt.txt";
                fileSecondSearchNoRT = new StreamWriter( validationDir + "\\" + fnameSecondSearchNoRT );
                FeaturesWriteFirstLine( fileSecondSearchNoRT, false );
                fnameSecondSearchWithRT = "secondWithRt.txt";
                fileSecondSearchWithRT = new StreamWriter( validationDir + "\\" + fnameSecondSearchWithRT );
                FeaturesWriteFirstLine( fileSecondSearchWithRT, true );

                featuresFirstSearch = new List<FeaturesForPSM>();
                featuresFirstSearch_RT = new List<FeaturesForPSM>();
                featuresFirstSearch_NoRT = new List<FeaturesForPSM>();
                featuresSecondSearch = new List<FeaturesForPSM>();
                featuresSecondSearch_RT = new List<FeaturesForPSM>();
                featuresSecondSearch_NoRT = new List<FeaturesForPSM>();
            }
            /// <summary>
            /// Disposes the writers. Calling it after FinalizeCombinedValidation has closed them
            /// repeats the disposal, which StreamWriter tolerates.
            /// </summary>
            public void Dispose()
            {
                if( fileFirstSearchWithRT != null )
                    fileFirstSearchWithRT.Dispose();
                if( fileFirstSearchNoRT != null )
                    fileFirstSearchNoRT.Dispose();
                if( fileSecondSearchWithRT != null )
                    fileSecondSearchWithRT.Dispose();
                if( fileSecondSearchNoRT != null )
                    fileSecondSearchNoRT.Dispose();
            }
        }
        /// <summary>
        /// A new GUID per call gives each combined validation its own directory under
        /// ScratchDirectory.
        /// </summary>
        public MultiFilesCombinedValidation InitMultiFilesCombinedValidation( string ScratchDirectory, double targetFDR, double middleFDR )
        {
            MultiFilesCombinedValidation ret = new MultiFilesCombinedValidation();
            Guid guidValidation = Guid.NewGuid();
            string fdataDir = ScratchDirectory + "\\" + guidValidation.ToString() + ".ElutatorValidation";
            Directory.CreateDirectory( fdataDir );
            ret.Init( fdataDir, targetFDR, middleFDR );
            return ret;
        }
        /// <summary>
        /// Runs one validation: calibration, feature derivation, external rescoring and confidence
        /// assignment. It returns null for an empty first search, and also in multi-file mode,
        /// where features are only appended for FinalizeCombinedValidation. Both lists must be
        /// non-null, though featuresSecondSearch may be empty. Calibrated deviations, RT features,
        /// external scores and ConfidenceLevel all end up on the caller's objects.
        /// </summary>
        public ValidationResult PerformValidation( List<FeaturesForPSM> featuresFirstSearch, List<FeaturesForPSM> featuresSecondSearch,
                double targetFDR, double middleFDR, double gradientLimitRT, string ScratchDirectory, MultiFilesCombinedValidation pMultiFilesCombinedValidation, bool bForPeptidesFDR )
        {
            if( featuresFirstSearch.Count == 0 )
                return null;
            string fdataDir = "";
            // Single-run mode gets its own GUID-named directory; in multi-file mode fdataDir stays
            // empty because the files live in the combined directory.
            if( pMultiFilesCombinedValidation == null )
            {
                Guid guidValidation = Guid.NewGuid();
                fdataDir = ScratchDirectory + "\\" + guidValidation.ToString() + ".ElutatorValidation";
                Directory.CreateDirectory( fdataDir );
            }
            // Calculate PSMs with low FDR (TargetDecoy==1 only) and calibrate Amanda Score to FDR
            bool bUseRetentionTime = false;
            CalculateHighReliableSetAndCalibrateMSAmandaScore( featuresFirstSearch, featuresSecondSearch,
                targetFDR, gradientLimitRT, bForPeptidesFDR, out bUseRetentionTime );
            List<FeaturesForPSM> featuresFirstSearch_RT = null, featuresFirstSearch_NoRT = null;
            if( bUseRetentionTime )
            {
                // Splits the features into RT <= gradientLimitRT, which get RT features, and the
                // rest. A group that is absent leaves its list null rather than empty.
                var groupRT = featuresFirstSearch.GroupBy( f => f.RT <= gradientLimitRT );
                if( groupRT.FirstOrDefault( g => g.Key ) != null )
                    featuresFirstSearch_RT = groupRT.FirstOrDefault( g => g.Key ).ToList();
                if( groupRT.FirstOrDefault( g => !g.Key ) != null )
                    featuresFirstSearch_NoRT = groupRT.FirstOrDefault( g => !g.Key ).ToList();
                if( featuresFirstSearch_RT!=null )
                    CalculateRTFeatures( featuresFirstSearch_RT, CalibrationHydroRT, CalibrationMsAmandaScoreFirstSearch );
            }
            // Training models for calibration and calculation features for Machine Learning
            LinearRegress calibrationPrecursor = new LinearRegress();
            LinearRegress calibrationOffPrecursor = new LinearRegress();
            LinearRegress calibrationIsolationMass = new LinearRegress();
            // Requires more than 5 high-confidence PSMs. Otherwise none of the three models is
            // trained, the Calib* and FDMSDDA values of first-search features are not written, and
            // the second search skips them through IsOk.
            if( psmsHighReliable.Count > 5 )
            {
                // Models the precursor mass error in Da as a plane over (RT, mzDa), and each
                // feature stores its absolute distance from that plane. Example: coef (0.001,
                // 0.00001, −0.000002) at RT 30 and mz 500 predicts 0.001 + 0.0003 − 0.001 =
                // 0.0003, so an observed 0.0021 gives CalibDMDA 0.0018.
                calibrationPrecursor.Train2( psmsHighReliable.Select( f => f.RT ).ToArray(),
                                              psmsHighReliable.Select( f => f.mzDa ).ToArray(),
                                              psmsHighReliable.Select( f => f.DeltaMassDa ).ToArray() );
                for( int i = 0 ; i < featuresFirstSearch.Count ; i++ )
                {
                    double meanPrediction = calibrationPrecursor.Predict2( featuresFirstSearch[ i ].RT, featuresFirstSearch[ i ].mzDa );
                    double deviation = Math.Abs( featuresFirstSearch[ i ].DeltaMassDa - meanPrediction );
                    featuresFirstSearch[ i ].CalibDMDA = deviation;
                }

                // Fits the same kind of plane on the ppm error and stores the deviation as
                // CalibDMPPM.
                calibrationOffPrecursor.Train2( psmsHighReliable.Select( f => f.RT ).ToArray(),
                                              psmsHighReliable.Select( f => f.mzDa ).ToArray(),
                                              psmsHighReliable.Select( f => f.DeltaMassPPM ).ToArray() );

                for( int i = 0 ; i < featuresFirstSearch.Count ; i++ )
                {
                    double meanPrediction = calibrationOffPrecursor.Predict2( featuresFirstSearch[ i ].RT, featuresFirstSearch[ i ].mzDa );
                    double deviation = Math.Abs( featuresFirstSearch[ i ].DeltaMassPPM - meanPrediction );
                    featuresFirstSearch[ i ].CalibDMPPM = deviation;
                }

                // Trains only on PSMs with a non-NaN FragmentsDeltaMassI1_DA. With fewer than 3 of
                // them the model stays untrained, and Predict2 below then throws.
                var fdmtarget = psmsHighReliable.Where( f => !Double.IsNaN( f.FragmentsDeltaMassI1_DA ) );
                calibrationIsolationMass.Train2( fdmtarget.Select( f => f.RT ).ToArray(),
                                              fdmtarget.Select( f => f.FragmentsDeltaMassI1mz_DA ).ToArray(),
                                              fdmtarget.Select( f => f.FragmentsDeltaMassI1_DA ).ToArray() );

                // Fallback for missing fragment values: the largest absolute I1 deviation in the
                // first search. Max throws when every value is NaN.
                double fdmDefaultDA = featuresFirstSearch.Where( f => !Double.IsNaN( f.FragmentsDeltaMassI1_DA ) ).Max( f => Math.Abs( f.FragmentsDeltaMassI1_DA ) );
                for( int i = 0 ; i < featuresFirstSearch.Count ; i++ )
                {
                    // The model trained on I1 values is applied to both FragmentsDeltaMassI1mz_DA
                    // and FragmentsDeltaMassI2mz_DA.
                    double meanPredictionI1DA = calibrationIsolationMass.Predict2( featuresFirstSearch[ i ].RT, featuresFirstSearch[ i ].FragmentsDeltaMassI1mz_DA );
                    double meanPredictionI2DA = calibrationIsolationMass.Predict2( featuresFirstSearch[ i ].RT, featuresFirstSearch[ i ].FragmentsDeltaMassI2mz_DA );
                    if( !Double.IsNaN( featuresFirstSearch[ i ].FragmentsDeltaMassI1_DA ) )
                    {
                        double deviationI1DA = Math.Abs( featuresFirstSearch[ i ].FragmentsDeltaMassI1_DA - meanPredictionI1DA );
                        featuresFirstSearch[ i ].CalibFDMI1DA = deviationI1DA;
                    }
                    else
                        featuresFirstSearch[ i ].CalibFDMI1DA = fdmDefaultDA;
                    if( !Double.IsNaN( featuresFirstSearch[ i ].FragmentsDeltaMassI2_DA ) )
                    {
                        double deviationI2DA = Math.Abs( featuresFirstSearch[ i ].FragmentsDeltaMassI2_DA - meanPredictionI2DA );
                        featuresFirstSearch[ i ].CalibFDMI2DA = deviationI2DA;
                    }
                    else
                        featuresFirstSearch[ i ].CalibFDMI2DA = fdmDefaultDA;
                    featuresFirstSearch[ i ].FDMSDDA = Double.IsNaN( featuresFirstSearch[ i ].FragmentsDeltaMassSD_DA ) ?
                        fdmDefaultDA : featuresFirstSearch[ i ].FragmentsDeltaMassSD_DA;
                }
            }
            // Run Percolator
            Task<string>[] tasks = new Task<string>[ 4 ];
            // Multi-file mode only appends rows and objects here; no external run happens.
            if( pMultiFilesCombinedValidation != null )
            {
                WriteFeatures( pMultiFilesCombinedValidation.fileFirstSearchNoRT, featuresFirstSearch, false );
                pMultiFilesCombinedValidation.featuresFirstSearch.AddRange( featuresFirstSearch );
                if( featuresFirstSearch_RT != null )
                {
                    WriteFeatures( pMultiFilesCombinedValidation.fileFirstSearchWithRT, featuresFirstSearch_RT, true );
                    pMultiFilesCombinedValidation.featuresFirstSearch_RT.AddRange( featuresFirstSearch_RT );
                }
                if( featuresFirstSearch_NoRT != null )
                    pMultiFilesCombinedValidation.featuresFirstSearch_NoRT.AddRange( featuresFirstSearch_NoRT );
            }
            else
            {
                // MatchHelper.SortForStablePercolator runs on the list before the task starts. The
                // task then writes that list while this thread moves on to the second search,
                // which touches only second-search objects.
                MatchHelper.SortForStablePercolator( featuresFirstSearch );
                tasks[ 0 ] = Task<string>.Factory.StartNew(() => RunPercolator( featuresFirstSearch, false,
                    fdataDir, "firstNoRt.txt", "tagfirstNoRt.txt", "revfirstNoRt.txt" ) );
                if( featuresFirstSearch_RT != null )
                {
                    MatchHelper.SortForStablePercolator( featuresFirstSearch_RT );
                    tasks[ 1 ] = Task<string>.Factory.StartNew(() => RunPercolator( featuresFirstSearch_RT, true,
                        fdataDir, "firstWithRt.txt", "tagfirstWithRt.txt", "revfirstWithRt.txt" ) );
                }
            }

            List<FeaturesForPSM> featuresSecondSearch_RT = null, featuresSecondSearch_NoRT = null;
            // An empty second search skips all second-search work and leaves its split lists null.
            if( featuresSecondSearch.Count > 0 )
            {
                if( bUseRetentionTime )
                {
                    var groupRT = featuresSecondSearch.GroupBy( f => f.RT <= gradientLimitRT );
                    if( groupRT.FirstOrDefault( g => g.Key ) != null )
                        featuresSecondSearch_RT = groupRT.FirstOrDefault( g => g.Key ).ToList();
                    if( groupRT.FirstOrDefault( g => !g.Key ) != null )
                        featuresSecondSearch_NoRT = groupRT.FirstOrDefault( g => !g.Key ).ToList();
                    if( featuresSecondSearch_RT != null )
                        CalculateRTFeatures( featuresSecondSearch_RT, CalibrationHydroRT, CalibrationMsAmandaScoreSecondSearch );
                }
                // The second search reuses the first-search models; each block runs only if its
                // model trained, so there is no separate count check here.
                if( calibrationPrecursor.IsOk() )
                {
                    for( int i = 0 ; i < featuresSecondSearch.Count ; i++ )
                    {
                        double meanPrediction = calibrationPrecursor.Predict2( featuresSecondSearch[ i ].RT, featuresSecondSearch[ i ].mzDa );
                        double deviation = Math.Abs( featuresSecondSearch[ i ].DeltaMassDa - meanPrediction );
                        featuresSecondSearch[ i ].CalibDMDA = deviation;
                    }
                }
                if( calibrationOffPrecursor.IsOk() )
                {
                    for( int i = 0 ; i < featuresSecondSearch.Count ; i++ )
                    {
                        double meanPrediction = calibrationOffPrecursor.Predict2( featuresSecondSearch[ i ].RT, featuresSecondSearch[ i ].mzDa );
                        double deviation = Math.Abs( featuresSecondSearch[ i ].DeltaMassPPM - meanPrediction );
                        featuresSecondSearch[ i ].CalibDMPPM = deviation;
                    }
                }
                if( calibrationIsolationMass.IsOk() )
                {
                    // The fallback value comes from the second search's own maximum, not the first
                    // search's.
                    double fdmDefaultDA = featuresSecondSearch.Where( f => !Double.IsNaN( f.FragmentsDeltaMassI1_DA ) ).Max( f => Math.Abs( f.FragmentsDeltaMassI1_DA ) );

                    for( int i = 0; i < featuresSecondSearch.Count; i++ )
                    {
                        double meanPredictionI1DA = calibrationIsolationMass.Predict2( featuresSecondSearch[ i ].RT, featuresSecondSearch[ i ].FragmentsDeltaMassI1mz_DA );
                        double meanPredictionI2DA = calibrationIsolationMass.Predict2( featuresSecondSearch[ i ].RT, featuresSecondSearch[ i ].FragmentsDeltaMassI2mz_DA );
                        if( !Double.IsNaN( featuresSecondSearch[ i ].FragmentsDeltaMassI1_DA ) )
                        {
                            double deviationI1DA = Math.Abs( featuresSecondSearch[ i ].FragmentsDeltaMassI1_DA - meanPredictionI1DA );
                            featuresSecondSearch[ i ].CalibFDMI1DA = deviationI1DA;
                        }
                        else
                            featuresSecondSearch[ i ].CalibFDMI1DA = fdmDefaultDA;
                        if( !Double.IsNaN( featuresSecondSearch[ i ].FragmentsDeltaMassI2_DA ) )
                        {
                            double deviationI2DA = Math.Abs( featuresSecondSearch[ i ].FragmentsDeltaMassI2_DA - meanPredictionI2DA );
                            featuresSecondSearch[ i ].CalibFDMI2DA = deviationI2DA;
                        }
                        else
                            featuresSecondSearch[ i ].CalibFDMI2DA = fdmDefaultDA;
                        featuresSecondSearch[ i ].FDMSDDA = Double.IsNaN( featuresSecondSearch[ i ].FragmentsDeltaMassSD_DA ) ?
                            fdmDefaultDA :
                            featuresSecondSearch[ i ].FragmentsDeltaMassSD_DA;
                    }
                }
                if( pMultiFilesCombinedValidation != null )
                {
                    WriteFeatures( pMultiFilesCombinedValidation.fileSecondSearchNoRT, featuresSecondSearch, false );
                    pMultiFilesCombinedValidation.featuresSecondSearch.AddRange( featuresSecondSearch );
                    if( featuresSecondSearch_RT != null )
                    {
                        WriteFeatures( pMultiFilesCombinedValidation.fileSecondSearchWithRT, featuresSecondSearch_RT, true );
                        pMultiFilesCombinedValidation.featuresSecondSearch_RT.AddRange( featuresSecondSearch_RT );
                    }
                    if( featuresSecondSearch_NoRT != null )
                        pMultiFilesCombinedValidation.featuresSecondSearch_NoRT.AddRange( featuresSecondSearch_NoRT );
                }
                else
                {
                    MatchHelper.SortForStablePercolator( featuresSecondSearch );
                    tasks[ 2 ] = Task<string>.Factory.StartNew(() => RunPercolator( featuresSecondSearch, false,
                        fdataDir, "secondNoRt.txt", "tagsecondNoRt.txt", "revsecondNoRt.txt" ) );
                    if( featuresSecondSearch_RT != null )
                    {
                        MatchHelper.SortForStablePercolator( featuresSecondSearch_RT );
                        tasks[ 3 ] = Task<string>.Factory.StartNew(() => RunPercolator( featuresSecondSearch_RT, true,
                            fdataDir, "secondWithRt.txt", "tagsecondWithRt.txt", "revsecondWithRt.txt" ) );
                    }
                }
            }
            // In multi-file mode no result exists yet; FinalizeCombinedValidation produces it.
            if( pMultiFilesCombinedValidation != null )
            {
                return null;
            }
            // Every external run must finish before finalisation, because FinalizeValidation ranks
            // by the PScoreNoRT and PScoreWithRT values those runs write.
            Task.WaitAll( tasks.Where( t => t != null ).ToArray() );
            ValidationResult results = new ValidationResult();
            results.epercolatorFirstSearchAll = tasks[ 0 ] != null ? tasks[ 0 ].Result : "";
            results.epercolatorFirstSearchRT = tasks[ 1 ] != null ? tasks[ 1 ].Result : "";
            results.epercolatorSecondSearchAll = tasks[ 2 ] != null ? tasks[ 2 ].Result : "";
            results.epercolatorSecondSearchRT = tasks[ 3 ] != null ? tasks[ 3 ].Result : "";

            foreach( Task<string> t in tasks )
                if( t != null )
                    t.Dispose();

            FinalizeValidation( featuresFirstSearch, featuresFirstSearch_RT, featuresFirstSearch_NoRT,
                    featuresSecondSearch, featuresSecondSearch_RT, featuresSecondSearch_NoRT,
                    targetFDR, middleFDR, bUseRetentionTime, gradientLimitRT, results, bForPeptidesFDR );
            return results;
        }
        /// <summary>
        /// Makes three passes over the same objects: an AmandaScore ranking, a PScoreNoRT ranking,
        /// and, when RT is used, PScoreNoRT outside the RT part combined with PScoreWithRT for the
        /// RT lists. Each pass rewrites ConfidenceLevel and the runtime fields, so its counts are
        /// taken right after it. The levels left on the features are those of the last pass run.
        /// </summary>
        private static void FinalizeValidation( List<FeaturesForPSM> featuresFirstSearch, List<FeaturesForPSM> featuresFirstSearch_RT, List<FeaturesForPSM> featuresFirstSearch_NoRT,
                List<FeaturesForPSM> featuresSecondSearch, List<FeaturesForPSM> featuresSecondSearch_RT, List<FeaturesForPSM> featuresSecondSearch_NoRT,
                double targetFDR, double middleFDR, bool bUseRetentionTime, double gradientLimitRT, ValidationResult vr, bool bForPeptidesFDR )
        {
            // With null RT lists and no second search, CalculateConfidenceCombi takes its simple
            // path.
            CalculateConfidenceCombi( CalculateFDRforPSMsMsAmanda, featuresFirstSearch, null, featuresSecondSearch, null, targetFDR, middleFDR, bForPeptidesFDR, gradientLimitRT );
            UpdateValidationResultsFor( vr.MSAmanda, featuresFirstSearch, featuresFirstSearch_RT, featuresSecondSearch, featuresSecondSearch_RT );

            CalculateConfidenceCombi( CalculateFDRforPSMsPScoreNoRT, featuresFirstSearch, null, featuresSecondSearch, null, targetFDR, middleFDR, bForPeptidesFDR, gradientLimitRT );
            UpdateValidationResultsFor( vr.ElutatorNoRT, featuresFirstSearch, featuresFirstSearch_RT, featuresSecondSearch, featuresSecondSearch_RT );

            if( bUseRetentionTime )
            {
                // Only the RT lists are ranked by PScoreWithRT inside CalculateConfidenceCombi;
                // the rest of each search stays on PScoreNoRT.
                CalculateConfidenceCombi( CalculateFDRforPSMsPScoreNoRT, featuresFirstSearch, featuresFirstSearch_RT, featuresSecondSearch, featuresSecondSearch_RT, targetFDR, middleFDR, bForPeptidesFDR, gradientLimitRT );
                UpdateValidationResultsFor( vr.ElutatorWithRT, featuresFirstSearch, featuresFirstSearch_RT, featuresSecondSearch, featuresSecondSearch_RT );
            }
        }
        /// <summary>
        /// Closes the four writers so the files are complete, starts one external run per non-empty
        /// pooled list, waits for them all, and finalises with the thresholds stored at Init. RT
        /// use is switched on by any non-empty pooled RT list, regardless of what each
        /// PerformValidation call decided. Returns null when pCombi is null.
        /// </summary>
        public static ValidationResult FinalizeCombinedValidation( MultiFilesCombinedValidation pCombi, bool bForPeptidesFDR, double gradientLimitRT )
        {
            if( pCombi == null )
                return null;
            pCombi.fileFirstSearchNoRT.Close();
            pCombi.fileFirstSearchWithRT.Close();
            pCombi.fileSecondSearchNoRT.Close();
            pCombi.fileSecondSearchWithRT.Close();
            bool bUseRetentionTime = false;
            Task<string>[] tasks = new Task<string>[ 4 ];
            if( pCombi.featuresFirstSearch.Count()>0 )
            {
                MatchHelper.SortForStablePercolator( pCombi.featuresFirstSearch );
                tasks[ 0 ] = Task<string>.Factory.StartNew(() => RunPercolatorCombined( pCombi.featuresFirstSearch, false,
                                pCombi.validationDir, pCombi.fnameFirstSearchNoRT, "tagfirstNoRt.txt", "revfirstNoRt.txt" ) );
            }
            if( pCombi.featuresFirstSearch_RT.Count()>0 )
            {
                bUseRetentionTime = true;
                MatchHelper.SortForStablePercolator( pCombi.featuresFirstSearch_RT );
                tasks[ 1 ] = Task<string>.Factory.StartNew(() => RunPercolatorCombined( pCombi.featuresFirstSearch_RT, true,
                        pCombi.validationDir, pCombi.fnameFirstSearchWithRT, "tagfirstWithRt.txt", "revfirstWithRt.txt" ) );
            }
            if( pCombi.featuresSecondSearch.Count()>0 )
            {
                MatchHelper.SortForStablePercolator( pCombi.featuresSecondSearch );
                tasks[ 2 ] = Task<string>.Factory.StartNew(() => RunPercolatorCombined( pCombi.featuresSecondSearch, false,
                        pCombi.validationDir, pCombi.fnameSecondSearchNoRT, "tagsecondNoRt.txt", "revsecondNoRt.txt" ) );
            }
            if( pCombi.featuresSecondSearch_RT.Count() > 0 )
            {
                bUseRetentionTime = true;
                MatchHelper.SortForStablePercolator( pCombi.featuresSecondSearch_RT );
                tasks[ 3 ] = Task<string>.Factory.StartNew(() => RunPercolatorCombined( pCombi.featuresSecondSearch_RT, true,
                        pCombi.validationDir, pCombi.fnameSecondSearchWithRT, "tagsecondWithRt.txt", "revsecondWithRt.txt" ) );
            }
            Task.WaitAll( tasks.Where( t => t != null ).ToArray() );
            ValidationResult results = new ValidationResult();
            results.epercolatorFirstSearchAll = tasks[ 0 ] != null ? tasks[ 0 ].Result : "";
            results.epercolatorFirstSearchRT = tasks[ 1 ] != null ? tasks[ 1 ].Result : "";
            results.epercolatorSecondSearchAll = tasks[ 2 ] != null ? tasks[ 2 ].Result : "";
            results.epercolatorSecondSearchRT = tasks[ 3 ] != null ? tasks[ 3 ].Result : "";
            foreach( Task<string> t in tasks )
                if( t != null )
                    t.Dispose();
            FinalizeValidation( pCombi.featuresFirstSearch, pCombi.featuresFirstSearch_RT, pCombi.featuresFirstSearch_NoRT,
                    pCombi.featuresSecondSearch, pCombi.featuresSecondSearch_RT, pCombi.featuresSecondSearch_NoRT, 
                    pCombi.targetFDR, pCombi.middleFDR, bUseRetentionTime, gradientLimitRT, results, bForPeptidesFDR );
            return results;
        }
        /// <summary>
        /// Builds the peptide key used for de-duplication: Sequence with every L replaced by I,
        /// followed by the non-empty modification tokens in descending sorted order, each prefixed
        /// with '_'. Modifications must split into Sequence.Length + 2 tokens, otherwise the plain
        /// Sequence is returned. Token positions are not part of the key. Example: Sequence "LK"
        /// with Modifications "|m||" splits into four tokens, sorts to "", "", "", "m" and gives
        /// "IK_m".
        /// </summary>
        private static string SequenceModification2String( FeaturesForPSM f )
        {
            string[] ss = f.Modifications.Split( '|' );
            if( ss.Count() != f.Sequence.Count() + 2)
                return f.Sequence;
            Array.Sort( ss );
            StringBuilder sb = new StringBuilder( f.Sequence.Replace( 'L', 'I' ) );
            for( int itm = ss.Length ; --itm >= 0 ; )
            {
                if( ss[ itm ].Length == 0 ) // length of the right termination, N and C terminations with empty modifications are empty
                    break;
                sb.Append( '_' ).Append( ss[ itm ] );
            }
            return sb.ToString();
        }
        /// <summary>
        /// Counts distinct keys among PSMs for which MatchHelper.ConfidentMatch at conlevHigh
        /// returns 1, pooling both lists. Either list may be null, and the result is 0 when no PSM
        /// qualifies or both lists are null.
        /// </summary>
        private static int PeptidesCount( List<FeaturesForPSM> features1, List<FeaturesForPSM> features2 )
        {
            List<FeaturesForPSM> eligible = null;
            if( features1 != null && features1.Count > 0 )
            {
                eligible = features1.Where( f => 1 == MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevHigh ) ).ToList();
            }
            if( features2 != null )
            {
                if( eligible != null )
                    eligible.AddRange( features2.Where( f => 1 == MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevHigh ) ) );
                else
                    eligible = features2.Where( f => 1 == MatchHelper.ConfidentMatch( f, FeaturesForPSM.PSMConfidenceLevel.conlevHigh ) ).ToList();
            }
            int ret = 0;
            if( eligible != null )
            {
                ret = eligible.Select( f => SequenceModification2String( f ) ).Distinct().Count();
            }
            return ret;
        }
        /// <summary>
        /// For each PSM whose Modifications split into Sequence.Length + 2 tokens, flags residues
        /// whose token is "25" and scores the sequence, turning a null score into NaN. If any
        /// residue token is "45", that first score moves to HydrophobicityMNonOxidized and the
        /// sequence is rescored with those residues flagged too; otherwise
        /// HydrophobicityMNonOxidized becomes NaN. PSMs with any other token count keep their
        /// earlier values.
        /// </summary>
        private static void DoCalculateHydrophobicities( SSRCalcOptimizer opt, List<FeaturesForPSM> psms )
        {
            for( int i = 0 ; i < psms.Count ; i++ )
            {
                string[] ss = psms[ i ].Modifications.Split( '|' );
                if( psms[ i ].Sequence.Length + 2 == ss.Length )
                {
                    byte[] mods = new byte[ psms[ i ].Sequence.Length ];
                    for( int j = 0 ; j < psms[ i ].Sequence.Length ; j++ )
                    {
                        // ss[j + 1] skips the leading token, so residue j lines up with token j +
                        // 1.
                        mods[ j ] = ss[ j + 1 ].Equals( "25" ) ? (byte)1 : (byte)0;
                    }
                    double? calcScore = opt.ScoreSequence( psms[ i ].Sequence, mods );
                    psms[ i ].Hydrophobicity = calcScore != null ? calcScore.Value : Double.NaN;
                    bool modif45Found = false;
                    for( int j = 0 ; j < psms[ i ].Sequence.Length ; j++ )
                    {
                        if( ss[ j + 1 ].Equals( "45" ) )
                        {
                            mods[ j ] = 1;
                            modif45Found = true;
                        }
                    }
                    if( modif45Found )
                    {
                        psms[ i ].HydrophobicityMNonOxidized = psms[ i ].Hydrophobicity;
                        calcScore = opt.ScoreSequence( psms[ i ].Sequence, mods );
                        psms[ i ].Hydrophobicity = calcScore != null ? calcScore.Value : Double.NaN;
                    }
                    else
                    {
                        psms[ i ].HydrophobicityMNonOxidized = Double.NaN;
                    }
                }
            }
        }
        /// <summary>
        /// Loads the model parameters once and scores both lists with the same optimizer; it throws
        /// if the file is missing, and both lists must be non-null. The RT calibration in
        /// PerformValidation reads the Hydrophobicity values set here and drops PSMs whose value is
        /// NaN.
        /// </summary>
        public static void CalculateHydrophobicities( string modelParamFile, 
                List<FeaturesForPSM> firstSearch, List<FeaturesForPSM> secondSearch,
                ISSRCalcLogger iLogger )
        {
            if( !File.Exists( modelParamFile ) )
                throw new Exception( "Can’t find RT model file" );
            SSRCalcOptimizer opt = new SSRCalcOptimizer( iLogger );
            opt.ParamReadSet( modelParamFile );
            DoCalculateHydrophobicities( opt, firstSearch );
            DoCalculateHydrophobicities( opt, secondSearch );
        }
    }
}
