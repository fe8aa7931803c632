/*
 * Reads mass spectra from a NetCDF file one scan at a time, turning each scan's slice of the mass
 * and intensity arrays into a scan-data object. The constructor opens the file and validates its
 * structure (dimensions, scan index, ionization attributes, variable lengths and acquisition
 * times), and the checks throw InvalidOperationException when it does not fit. MoveNext then walks
 * the scans forward through ReadNext, skipping unusable ones, and exposes each result through
 * Current. Dispose closes the underlying file.
 */
using System;
using System.IO;
using ucar.ma2;
using ucar.nc2;

namespace NetCdfMSDataReader
{
    using WcfRawDataReaderClient;

    public class NetCdfDataReader : IDisposable
    {
        private readonly FileInfo fileName;

        /// <summary>
        /// Start and end offsets of each scan within the flat point arrays, built from scan_index
        /// with numberOfPoints appended as the final end.
        /// </summary>
        private ScanBounds scanBounds;
        private NetcdfFile file;

        /// <summary>
        /// Taken from the scan_number dimension and cross-checked against the length of scan_index.
        /// </summary>
        private int numberOfScans;
        /// <summary>
        /// Total points across all scans, from the point_number dimension; mass_values and
        /// intensity_values must each have exactly this many elements.
        /// </summary>
        private int numberOfPoints;

        /// <summary>
        /// Zero-based index of the next scan ReadNext examines; it only increases, so the reader is
        /// forward-only and cannot be rewound.
        /// </summary>
        private int nextScan;

        private nonlinear.wcfrawdatareaderservice.IonizationPolarityProxy polarity;
        /// <summary>
        /// Acquisition time of each scan, indexed by zero-based scan and read as seconds when
        /// building RetentionTime; checked at open to have at least numberOfScans entries.
        /// </summary>
        private double[] scanTimes;

        public NetCdfDataReader(FileInfo path)
        {
            fileName = path;
            // If OpenFile fails partway, the file may already be open; the caller never receives
            // an object to dispose, so it is closed here before rethrowing.
            try
            {
                OpenFile();
            }
            catch
            {
                CloseFile();
                throw;
            }
        }

        /// <summary>
        /// Dispose(false) closes nothing, so the file is only released through an explicit
        /// Dispose().
        /// </summary>
        ~NetCdfDataReader()
        {
            Dispose(false);
        }

        /// <summary>
        /// Once the scans are exhausted, Current becomes null and false is returned, and further
        /// calls keep returning false.
        /// </summary>
        public bool MoveNext()
        {
            Current = ReadNext();
            return Current != null;
        }

        public IScanData Current { get; private set; }

        /// <summary>
        /// Raw value of the optional test_ionization_mode attribute; stays null when the attribute
        /// is absent.
        /// </summary>
        public string IonizationMode { get; private set; }

        private void OpenFile()
        {
            // Order matters: ReadScanBounds needs numberOfPoints from ReadDimensions, and the
            // checks that follow compare values read by both.
            try
            {
                file = new NetcdfFile(fileName.FullName, true);
                ReadDimensions();
                ReadScanBounds();

                ReadIonizationDetails();

                CheckDimensions();
                CheckVariableLengths();
                CheckVariableValues();

                scanTimes = ReadDoubleArray("scan_acquisition_time");
                // Longer time arrays are accepted, but a shorter one is rejected because ReadNext
                // indexes it by scan number.
                if (scanTimes.Length < numberOfScans)
                {
                    throw new InvalidOperationException("The file is incorrectly formatted.");
                }
            }
            catch (IOException ex) { throw new InvalidOperationException("The file is incorrectly formatted.", ex); }
            catch (UnauthorizedAccessException ex) { throw new InvalidOperationException("The file is incorrectly formatted.", ex); }
            catch (System.Security.SecurityException ex) { throw new InvalidOperationException("The file is incorrectly formatted.", ex); }
            catch (ArgumentException ex) { throw new InvalidOperationException("The file is incorrectly formatted.", ex); }
        }

        /// <summary>
        /// The polarity attribute is required and its absence fails the open; the mode attribute is
        /// optional.
        /// </summary>
        private void ReadIonizationDetails()
        {
            var ionizationPolarityDetails = GetGlobalAttribute("test_ionization_polarity", true);
            var ionizationPolarity = ionizationPolarityDetails.getStringValue();
            // Matching is exact and case-sensitive, so any other text, such as "positive
            // polarity", maps to Unknown.
            if (ionizationPolarity == "Positive Polarity")
            {
                polarity = nonlinear.wcfrawdatareaderservice.IonizationPolarityProxy.Positive;
            }
            else if (ionizationPolarity == "Negative Polarity")
            {
                polarity = nonlinear.wcfrawdatareaderservice.IonizationPolarityProxy.Negative;
            }
            else
            {
                polarity = nonlinear.wcfrawdatareaderservice.IonizationPolarityProxy.Unknown;
            }

            var modeDetails = GetGlobalAttribute("test_ionization_mode", false);
            if(modeDetails != null)
            {
                IonizationMode = modeDetails.getStringValue();
            }
        }

        private void ReadDimensions()
        {
            numberOfScans = GetDimension("scan_number");
            numberOfPoints = GetDimension("point_number");
        }

        /// <summary>
        /// A missing dimension is treated as a format error rather than returning a default length.
        /// </summary>
        private int GetDimension(string dimensionName)
        {
            var dimension = file.ncfile.getDimensions().get(dimensionName);
            if (dimension == null)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.");
            }
            return dimension.length;
        }

        private void CloseFile()
        {
            if (file != null)
            {
                file.close();
            }
        }

        /// <summary>
        /// Requires strictly increasing ends, so a one-point scan (first mass equals last) or a
        /// scan whose masses run downward is rejected.
        /// </summary>
        private static bool ValidMassRange(float massStart, float massEnd)
        {
            return massEnd > massStart;
        }
        
        private Variable GetVariable(string variableName)
        {
            var variable = file.findVariable(variableName);
            if (variable == null)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.");
            }
            return variable;
        }

        private ucar.nc2.Attribute GetGlobalAttribute(string attributeName, bool required)
        {
            var attribute = file.findGlobalAttribute(attributeName);
            if (attribute == null && required)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.");
            }
            return attribute;
        }

        private static int GetVariableLength(MultiArray variable)
        {
            return (int)variable.getSize();
        }

        /// <summary>
        /// Reads the whole variable and copies it into doubles in the iterator's order; used for
        /// the scan times.
        /// </summary>
        private double[] ReadDoubleArray(string variableName)
        {
            try
            {
                var variable = GetVariable(variableName);
                var variableLength = GetVariableLength(variable);
                ucar.ma2.Array values = variable.read();
                var valuesIterator = values.getIndexIterator();
                var result = new double[variableLength];

                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = valuesIterator.getDoubleNext();
                }

                return result;
            }
            catch (IndexOutOfRangeException ex) { throw new InvalidOperationException("The file is incorrectly formatted.", ex); }
            catch (EndOfStreamException ex) { throw new InvalidOperationException("The file is incorrectly formatted.", ex); }
        }

        /// <summary>
        /// Reads count consecutive elements beginning at start, for example start 120 and count 30
        /// gives elements 120 to 149; used for one scan's slice of masses or intensities.
        /// </summary>
        private float[] ReadFloatArray(string variableName, int start, int count)
        {
            try
            {
                var result = new float[count];

                var variable = GetVariable(variableName);

                // The one-element origin and shape arrays treat the variable as one-dimensional.
                var source = variable.read(new[] {start}, new[] {count});
                var sourceIterator = source.getIndexIterator();

                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = sourceIterator.getFloatNext();
                }

                return result;
            }
            catch (IndexOutOfRangeException ex) { throw new InvalidOperationException("The file is incorrectly formatted.", ex); }
            catch (EndOfStreamException ex) { throw new InvalidOperationException("The file is incorrectly formatted.", ex); }
        }

        /// <summary>
        /// The scan_index values become scan starts, and appending numberOfPoints gives the last
        /// scan an end offset.
        /// </summary>
        private void ReadScanBounds()
        {
            var scanIndex = GetVariable("scan_index");
            scanBounds = new NetCdfVariableScanBounds(scanIndex, numberOfPoints);
        }

        /// <summary>
        /// NumberOfScans is the length of scan_index, and it must equal the scan_number dimension.
        /// </summary>
        private void CheckDimensions()
        {
            if (numberOfScans != scanBounds.NumberOfScans)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.");
            }
        }

        private void CheckVariableValues()
        {
            if (scanBounds.GetScanEnd(scanBounds.NumberOfScans - 1) != numberOfPoints)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.");
            }
        }

        /// <summary>
        /// Both point arrays must have exactly numberOfPoints elements, so any in-bounds scan slice
        /// exists in both.
        /// </summary>
        private void CheckVariableLengths()
        {
            int massVarLength = GetVariableLength(GetVariable("mass_values"));
            int varIntensLength = GetVariableLength(GetVariable("intensity_values"));

            if (massVarLength != varIntensLength
                || massVarLength != numberOfPoints)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.");
            }
        }

        /// <summary>
        /// Loops until a usable scan is found or the scans run out; scans with no points or an
        /// invalid mass range are skipped silently but still consume a scan number, so ScanNumber
        /// can have gaps.
        /// </summary>
        private IScanData ReadNext()
        {
            IScanData result = null;

            while (result == null && nextScan < numberOfScans)
            {
                // Post-increment, so a skipped scan, or one whose read throws, is not tried again.
                int currentScan = nextScan++;

                var scanIndex = scanBounds.GetScanStart(currentScan);
                // For example, bounds [0, 120, 250] give scan 1 a start of 120 and 130 points.
                var pointsCount = scanBounds.GetScanEnd(currentScan) - scanIndex;

                if (pointsCount > 0)
                {
                    var masses = ReadFloatArray("mass_values", scanIndex, pointsCount);
                    var intensities = ReadFloatArray("intensity_values", scanIndex, pointsCount);

                    if (ValidMassRange(masses[0], masses[masses.Length - 1]))
                    {
                        // PercentComplete for zero-based scan 49 of 200 is round(50 * 100 / 200) =
                        // 25; ScanNumber is one-based, and PrecursorMz is NaN because this format
                        // carries none.
                        result = new ScanData
                        {
                            Intensities = intensities,
                            Masses = masses,
                            IndicatedDataType = nonlinear.wcfrawdatareaderservice.ScanDataTypeProxy.Unknown,
                            PercentComplete = (int)Math.Round((currentScan + 1)*100.0/numberOfScans),
                            PrecursorMz = double.NaN,
                            RetentionTime = TimeSpan.FromSeconds(scanTimes[currentScan]),
                            ScanNumber = currentScan + 1,
                            IonizationPolarity = polarity
                        };
                    }
                }
            }

            // Null once nextScan reaches numberOfScans, which MoveNext reports as false.
            return result;
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path closes the file; an override should call this base method so the
        /// file still gets closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // get rid of managed resources
                CloseFile();
            }
        }

        #endregion
    }
}
