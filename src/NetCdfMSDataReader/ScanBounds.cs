/*
 * Stores scan boundaries as N+1 offsets, so scan i covers the points from bounds[i] up to but not
 * including bounds[i+1]. NetCdfVariableScanBounds builds that array from a scan_index variable
 * with the total point count appended.
 */
using System;
using ucar.nc2;

namespace NetCdfMSDataReader
{
    public class ScanBounds
    {
        private readonly int[] scanBounds;

        public ScanBounds(int[] scanBounds)
        {
            // Copying keeps later changes to the caller's array from altering the bounds.
            this.scanBounds = new int[scanBounds.Length];
            scanBounds.CopyTo(this.scanBounds, 0);
        }

        public int NumberOfScans
        {
            get
            {
                // For example, bounds [0, 120, 250] describe 2 scans.
                return scanBounds.Length - 1;
            }
        }

        public int GetScanStart(int scan)
        {
            // There is no range check, so an out-of-range scan throws IndexOutOfRangeException.
            return scanBounds[scan];
        }

        public int GetScanEnd(int scan)
        {
            return scanBounds[scan + 1];
        }
    }

    internal class NetCdfVariableScanBounds : ScanBounds
    {
        public NetCdfVariableScanBounds(Variable scanIndex, int numberOfPoints) : base(CreateScanBoundsArray(scanIndex, numberOfPoints))
        {
        }

        /// <summary>
        /// Copies the scan_index values in the iterator's order, then places numberOfPoints in the
        /// extra last slot as the final scan's end.
        /// </summary>
        private static int[] CreateScanBoundsArray(Variable scanIndex, int numberOfPoints)
        {
            var arrayValues = scanIndex.read();
            var arrayIterator = arrayValues.getIndexIterator();

            int[] result = new int[arrayValues.getSize() + 1];

            for (int i = 0; i < result.Length - 1; ++i)
            {
                result[i] = arrayIterator.getIntNext();
            }
            result[arrayValues.getSize()] = numberOfPoints;

            return result;
        }
    }
}
