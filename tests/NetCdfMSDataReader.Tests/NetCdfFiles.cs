using System;
using System.Diagnostics;
using System.IO;

namespace NetCdfMSDataReader.Tests
{
    /// <summary>
    /// Writes NetCDF files from CDL text with ncgen. Run, the example's, has four scans: 4 points,
    /// none, 2 points, and 3 points whose last mass is below its first.
    /// </summary>
    internal static class NetCdfFiles
    {
        public static readonly string Run = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "run.cdl"));

        public static string Make(string cdl, string kind = "classic")
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path + ".cdl", cdl);
            using (var ncgen = Process.Start(new ProcessStartInfo("ncgen", string.Format("-k {0} -o \"{1}\" \"{1}.cdl\"", kind, path)) { UseShellExecute = false }))
            {
                ncgen.WaitForExit();
                if (ncgen.ExitCode != 0)
                {
                    throw new IOException("ncgen failed on " + path + ".cdl");
                }
            }
            return path;
        }
    }
}
