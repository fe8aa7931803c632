// Stand-in for the NetCDF-Java API (ucar.nc2, ucar.ma2), which no registry here serves: a small
// reader of NetCDF classic files (versions 1 and 2) with only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ucar.ma2
{
    public interface MultiArray
    {
        long getSize();
    }

    /// <summary>
    /// Values of any stored type, held as doubles and converted on the way out.
    /// </summary>
    public class Array
    {
        private readonly double[] values;

        public Array(double[] values)
        {
            this.values = values;
        }

        public long getSize()
        {
            return values.Length;
        }

        public IndexIterator getIndexIterator()
        {
            return new IndexIterator(values);
        }
    }

    public class IndexIterator
    {
        private readonly double[] values;
        private int next;

        public IndexIterator(double[] values)
        {
            this.values = values;
        }

        public double getDoubleNext()
        {
            return values[next++];
        }

        public float getFloatNext()
        {
            return (float)getDoubleNext();
        }

        public int getIntNext()
        {
            return (int)getDoubleNext();
        }
    }
}

namespace ucar.nc2
{
    using ucar.ma2;

    public class Dimension
    {
        public int length;
        public bool unlimited;
    }

    /// <summary>
    /// NetCDF-Java's getDimensions gives a list of Dimension objects. This stub gives a dictionary
    /// keyed by name instead.
    /// </summary>
    public class Dimensions : Dictionary<string, Dimension>
    {
        /// <summary>
        /// Returns null when there is no dimension of that name.
        /// </summary>
        public Dimension get(string name)
        {
            Dimension dimension;
            TryGetValue(name, out dimension);
            return dimension;
        }
    }

    public class Attribute
    {
        internal int type;
        internal byte[] bytes;

        /// <summary>
        /// A char attribute's text up to the first NUL; null for a numeric attribute.
        /// </summary>
        public string getStringValue()
        {
            if (type != 2)
            {
                return null;
            }
            var text = Encoding.UTF8.GetString(bytes);
            var end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }
    }

    public class Variable : MultiArray
    {
        internal NetcdfFile file;
        internal Dimension[] shape;
        internal int type;
        internal long vsize;
        internal long begin;

        internal bool IsRecord
        {
            get { return shape.Length > 0 && shape[0].unlimited; }
        }

        /// <summary>
        /// The length of the first dimension; a scalar is one row.
        /// </summary>
        private int Rows
        {
            get { return shape.Length == 0 ? 1 : shape[0].length; }
        }

        /// <summary>
        /// The number of values in one step of the first dimension.
        /// </summary>
        internal long RowLength
        {
            get
            {
                long length = 1;
                for (int i = 1; i < shape.Length; i++)
                {
                    length *= shape[i].length;
                }
                return length;
            }
        }

        public long getSize()
        {
            return Rows * RowLength;
        }

        public Array read()
        {
            return read(new[] { 0 }, new[] { Rows });
        }

        /// <summary>
        /// Reads shape[0] steps of the first dimension from origin[0] on; the other dimensions are
        /// read whole.
        /// </summary>
        public Array read(int[] origin, int[] shape)
        {
            if (origin[0] < 0 || shape[0] < 0 || origin[0] + shape[0] > Rows)
            {
                throw new IndexOutOfRangeException("The section lies outside the variable.");
            }

            var rowLength = RowLength;
            var values = new double[shape[0] * rowLength];
            if (IsRecord)
            {
                for (int row = 0; row < shape[0]; row++)
                {
                    file.Read(type, begin + (origin[0] + row) * file.recordSize, values, row * rowLength, rowLength);
                }
            }
            else
            {
                file.Read(type, begin + origin[0] * rowLength * NetcdfFile.TypeSize(type), values, 0, values.Length);
            }
            return new Array(values);
        }
    }

    public class NetcdfFile
    {
        private readonly FileStream stream;
        private readonly Dimensions dimensions = new Dimensions();
        private readonly Dictionary<string, Attribute> attributes;
        private readonly Dictionary<string, Variable> variables = new Dictionary<string, Variable>();
        private readonly List<Dimension> dimensionList = new List<Dimension>();
        private int version;
        internal long recordSize;

        /// <summary>
        /// Reads the header. A file that is not NetCDF classic throws an IOException.
        /// </summary>
        public NetcdfFile(string location, bool readOnly)
        {
            stream = new FileStream(location, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                var magic = ReadBytes(4);
                // NetCDF-Java also opens netCDF-4 files. This stub accepts only magic version 1 or
                // 2 and throws IOException for anything else.
                if (magic[0] != 'C' || magic[1] != 'D' || magic[2] != 'F' || (magic[3] != 1 && magic[3] != 2))
                {
                    throw new IOException("Not a NetCDF classic file.");
                }
                version = magic[3];
                var numberOfRecords = ReadInt();

                foreach (var name in ReadListNames(0x0A))
                {
                    var length = ReadInt();
                    var dimension = new Dimension { length = length == 0 ? numberOfRecords : length, unlimited = length == 0 };
                    dimensionList.Add(dimension);
                    dimensions[name] = dimension;
                }
                attributes = ReadAttributes();
                ReadVariables();
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        public NetcdfFile ncfile
        {
            get { return this; }
        }

        public Dimensions getDimensions()
        {
            return dimensions;
        }

        public Variable findVariable(string name)
        {
            Variable variable;
            variables.TryGetValue(name, out variable);
            return variable;
        }

        public Attribute findGlobalAttribute(string name)
        {
            Attribute attribute;
            attributes.TryGetValue(name, out attribute);
            return attribute;
        }

        public void close()
        {
            stream.Dispose();
        }

        internal static int TypeSize(int type)
        {
            switch (type)
            {
                case 1:
                case 2:
                    return 1;
                case 3:
                    return 2;
                case 4:
                case 5:
                    return 4;
                case 6:
                    return 8;
                default:
                    throw new IOException("Unknown NetCDF type " + type + ".");
            }
        }

        /// <summary>
        /// Reads count values of the given type from offset into values at index.
        /// </summary>
        internal void Read(int type, long offset, double[] values, long index, long count)
        {
            var size = TypeSize(type);
            stream.Position = offset;
            var bytes = ReadBytes((int)(count * size));
            for (int i = 0; i < count; i++)
            {
                values[index + i] = Convert(type, bytes, i * size);
            }
        }

        private static double Convert(int type, byte[] bytes, int at)
        {
            switch (type)
            {
                case 1:
                    return (sbyte)bytes[at];
                case 2:
                    return bytes[at];
                case 3:
                    return BitConverter.ToInt16(Ordered(bytes, at, 2), 0);
                case 4:
                    return BitConverter.ToInt32(Ordered(bytes, at, 4), 0);
                case 5:
                    return BitConverter.ToSingle(Ordered(bytes, at, 4), 0);
                default:
                    return BitConverter.ToDouble(Ordered(bytes, at, 8), 0);
            }
        }

        /// <summary>
        /// Copies one big-endian number into the machine's byte order.
        /// </summary>
        private static byte[] Ordered(byte[] bytes, int at, int size)
        {
            var result = new byte[size];
            System.Array.Copy(bytes, at, result, 0, size);
            if (BitConverter.IsLittleEndian)
            {
                System.Array.Reverse(result);
            }
            return result;
        }

        private byte[] ReadBytes(int count)
        {
            var bytes = new byte[count];
            int read = 0;
            while (read < count)
            {
                var n = stream.Read(bytes, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException("The file ends before its data.");
                }
                read += n;
            }
            return bytes;
        }

        private int ReadInt()
        {
            return BitConverter.ToInt32(Ordered(ReadBytes(4), 0, 4), 0);
        }

        private string ReadName()
        {
            var length = ReadInt();
            var bytes = ReadBytes((length + 3) / 4 * 4);
            return Encoding.UTF8.GetString(bytes, 0, length);
        }

        /// <summary>
        /// Reads a list's tag and count, then yields each element's name; the caller reads the
        /// rest of each element before asking for the next.
        /// </summary>
        private IEnumerable<string> ReadListNames(int tag)
        {
            var listTag = ReadInt();
            var count = ReadInt();
            if (listTag != tag && (listTag != 0 || count != 0))
            {
                throw new IOException("The NetCDF header is malformed.");
            }
            for (int i = 0; i < count; i++)
            {
                yield return ReadName();
            }
        }

        private Dictionary<string, Attribute> ReadAttributes()
        {
            var result = new Dictionary<string, Attribute>();
            foreach (var name in ReadListNames(0x0C))
            {
                var type = ReadInt();
                var length = ReadInt() * TypeSize(type);
                var bytes = ReadBytes((length + 3) / 4 * 4);
                System.Array.Resize(ref bytes, length);
                result[name] = new Attribute { type = type, bytes = bytes };
            }
            return result;
        }

        private void ReadVariables()
        {
            var recordVariables = new List<Variable>();
            foreach (var name in ReadListNames(0x0B))
            {
                var shape = new Dimension[ReadInt()];
                for (int i = 0; i < shape.Length; i++)
                {
                    shape[i] = dimensionList[ReadInt()];
                }
                // The variable's own attributes are read past and dropped. Unlike NetCDF-Java,
                // where each variable can look up its attributes, this stub keeps only the global
                // ones.
                ReadAttributes();
                var variable = new Variable { file = this, shape = shape, type = ReadInt(), vsize = ReadInt() };
                variable.begin = version == 1 ? ReadInt() : ((long)ReadInt() << 32) | (uint)ReadInt();
                variables[name] = variable;
                if (variable.IsRecord)
                {
                    recordVariables.Add(variable);
                }
            }

            // A single record variable is stored without padding between its records.
            if (recordVariables.Count == 1)
            {
                recordSize = recordVariables[0].RowLength * TypeSize(recordVariables[0].type);
            }
            else
            {
                foreach (var variable in recordVariables)
                {
                    recordSize += variable.vsize;
                }
            }
        }
    }
}
