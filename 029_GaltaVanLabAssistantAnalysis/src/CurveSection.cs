using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis {
    /// <summary>
    /// A section of a curve defined by two x-vectors, and two bounds
    /// Used so multiple algorithms can operate on a section of a pair of vectors.
    /// </summary>
    public class CurveSection {
        #region Constructor and access to parameters

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="xVec">x-vector object (must not be null)</param>
        /// <param name="yVec">y-vector object (must not be null)</param>
        /// <param name="xLeft">left x-boundary</param>
        /// <param name="xRight">right x-boundary</param>
        public CurveSection(IDoubleArray xVec, IDoubleArray yVec, double xLeft, double xRight) {
            // The vectors are kept by reference; the section sees any later edits made through the
            // same objects.
            this.xVec = xVec;
            this.yVec = yVec;
            this.xLeft = xLeft;
            this.xRight = xRight;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="xVec">x-vector object (must not be null)</param>
        /// <param name="yVec">y-vector object (must not be null)</param>
        /// <param name="range">range of curve</param>
        public CurveSection(IDoubleArray xVec, IDoubleArray yVec, Range range)
            : this(xVec, yVec, range.Min, range.Max) {
        }

        /// <summary>
        /// x-vector object
        /// </summary>
        public IDoubleArray XVector { get { return xVec; } }

        /// <summary>
        /// y-vector object
        /// </summary>
        public IDoubleArray YVector { get { return yVec; } }

        /// <summary>
        /// left x-boundary
        /// </summary>
        public double XLeft { get { return xLeft; } }

        /// <summary>
        /// right x-boundary
        /// </summary>
        public double XRight { get { return xRight; } }

        /// <summary>
        /// range of curve
        /// </summary>
        public Range Range { get { return new Range(xLeft, xRight); } }

        #endregion

        #region Auxiliary functionality: boundary index calculation

        /// <summary>
        /// Calculate index boundaries
        /// </summary>
        /// <remarks>
        /// Calculates the first index with x higher than xLeft,
        /// and the last index with x lower than xRight.
        /// </remarks>
        private void CalculateIndexBounds() {
            // Index bounds are computed once and cached, so later changes to the x-vector's
            // contents are not reflected in IndexLeftmost or IndexRightmost.
            IncrementalVectorScanner scanner = new IncrementalVectorScanner(xVec);
            // Strict comparisons: a point lying exactly on xLeft or xRight is reported by the
            // scanner according to its own rules, not by this class.
            indexLeftmost = scanner.findFirstHigher(xLeft);
            indexRightmost = scanner.findLastLower(xRight);
            knowIndexBounds = true;
        }

        /// <summary>
        /// index of first data point after xLeft
        /// </summary>
        public int IndexLeftmost {
            get {
                // Lazy evaluation: constructing a section never scans the x-vector, so sections
                // created and never queried for indices cost nothing.
                if (!knowIndexBounds)
                    CalculateIndexBounds();
                return indexLeftmost;
            }
        }

        /// <summary>
        /// index of last data point before xRight
        /// </summary>
        public int IndexRightmost {
            get {
                // Shares the cache flag with IndexLeftmost, so whichever property is read first
                // computes both bounds.
                if (!knowIndexBounds)
                    CalculateIndexBounds();
                return indexRightmost;
            }
        }
        #endregion

        #region Member data

        /// <summary>
        /// x-vector
        /// </summary>
        private IDoubleArray xVec;

        /// <summary>
        /// y-vector
        /// </summary>
        private IDoubleArray yVec;

        /// <summary>
        /// left x-boundary
        /// </summary>
        private double xLeft;

        /// <summary>
        /// right x-boundary
        /// </summary>
        private double xRight;

        /// <summary>
        /// true if indices are calculated
        /// </summary>
        private bool knowIndexBounds;

        /// <summary>
        /// left index
        /// </summary>
        private int indexLeftmost;

        /// <summary>
        /// right index
        /// </summary>
        private int indexRightmost;
        #endregion

    }
}
