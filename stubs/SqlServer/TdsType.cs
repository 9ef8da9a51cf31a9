// Part of the SQL Server stand-in (see TdsServer.cs): TDS TYPE_INFO and values, for the types it sends and reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    class TdsType
    {
        const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DateTimeN = 0x6F, DecimalN = 0x6A, NumericN = 0x6C, TimeN = 0x29,
            NVarChar = 0xE7, NChar = 0xEF, VarChar = 0xA7, Char = 0xAF, VarBinary = 0xA5, Binary = 0xAD, Guid = 0x24,
            NText = 0x63;
        public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        byte code;
        int maxLength;
        byte precision, scale;
        byte[] collation;

        bool IsPlp { get { return maxLength == 0xFFFF && IsUShortLength; } }
        bool IsUShortLength { get { return code == NVarChar || code == NChar || code == VarChar || code == Char || code == VarBinary || code == Binary; } }
        bool IsText { get { return code == NVarChar || code == NChar || code == VarChar || code == Char; } }

        /// <summary>The type of a result column: from its declared type, else from its values.</summary>
        public static TdsType ForColumn(Column column, IEnumerable<object> values)
        {
            string type = column.Type ?? Infer(values);
            switch (type)
            {
                case "int": return new TdsType { code = IntN, maxLength = 4 };
                case "bigint": return new TdsType { code = IntN, maxLength = 8 };
                case "bit": return new TdsType { code = BitN, maxLength = 1 };
                case "float": return new TdsType { code = FltN, maxLength = 8 };
                case "datetime": return new TdsType { code = DateTimeN, maxLength = 8 };
                case "time": return new TdsType { code = TimeN, maxLength = 5, scale = 7 };
                case "decimal":
                    byte scale = column.Scale ?? (byte)values.Where(v => v != null).Select(v => (decimal.GetBits(Convert.ToDecimal(v, CultureInfo.InvariantCulture))[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
                    // Precision is always written as 38 here, whatever the column declares, while
                    // SQL Server sends the precision that the decimal column was declared with.
                    return new TdsType { code = DecimalN, maxLength = 17, precision = 38, scale = scale };
                case "varbinary":
                    return new TdsType { code = VarBinary, maxLength = values.Any(v => v is byte[] b && b.Length > 8000) ? 0xFFFF : 8000 };
                default:
                    return new TdsType { code = NVarChar, maxLength = values.Any(v => v != null && Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? 0xFFFF : 8000, collation = DefaultCollation };
            }
        }

        static string Infer(IEnumerable<object> values)
        {
            var present = values.Where(v => v != null).ToList();
            if (present.Count == 0 || present.Any(v => v is string))
                return "nvarchar";
            if (present.All(v => v is long))
                return present.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? "int" : "bigint";
            if (present.All(v => v is long || v is double))
                return "float";
            return "varbinary";
        }

        public static TdsType ReadTypeInfo(BinaryReader r)
        {
            var type = new TdsType { code = r.ReadByte() };
            switch (type.code)
            {
                case IntN: case BitN: case FltN: case DateTimeN: case Guid:
                    type.maxLength = r.ReadByte();
                    break;
                case DecimalN: case NumericN:
                    type.maxLength = r.ReadByte();
                    type.precision = r.ReadByte();
                    type.scale = r.ReadByte();
                    break;
                case NVarChar: case NChar: case VarChar: case Char:
                    type.maxLength = r.ReadUInt16();
                    type.collation = r.ReadBytes(5);
                    break;
                case VarBinary: case Binary:
                    type.maxLength = r.ReadUInt16();
                    break;
                case NText:
                    type.maxLength = r.ReadInt32();
                    type.collation = r.ReadBytes(5);
                    break;
                default:
                    // Only the type codes listed above are read; any other, such as date,
                    // datetime2, money or xml, throws here, while SQL Server accepts those types
                    // from a client.
                    throw new InvalidDataException("TDS type 0x" + type.code.ToString("X2") + " is not known here");
            }
            return type;
        }

        public void WriteTypeInfo(BinaryWriter w)
        {
            w.Write(code);
            if (code == TimeN)
                w.Write(scale);
            else if (IsUShortLength)
                w.Write((ushort)maxLength);
            else
                w.Write((byte)maxLength);
            if (code == DecimalN || code == NumericN)
            {
                w.Write(precision);
                w.Write(scale);
            }
            if (IsText)
                w.Write(collation ?? DefaultCollation);
        }

        public object ReadValue(BinaryReader r)
        {
            if (code == NText)
            {
                int size = r.ReadInt32();
                return size == -1 ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
            }
            if (IsUShortLength)
            {
                byte[] data = IsPlp ? ReadPlp(r) : ReadUShortBytes(r);
                if (data == null)
                    return null;
                if (code == NVarChar || code == NChar)
                    return Encoding.Unicode.GetString(data);
                // Char and varchar bytes are decoded as Latin1 whatever collation came with the
                // type info, while SQL Server uses the code page of that collation.
                if (IsText)
                    return Encoding.Latin1.GetString(data);
                return data;
            }
            int length = r.ReadByte();
            if (length == 0)
                return null;
            switch (code)
            {
                case IntN:
                    return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : (object)r.ReadInt64();
                case BitN:
                    return r.ReadByte() != 0;
                case FltN:
                    return length == 4 ? (double)r.ReadSingle() : r.ReadDouble();
                case DateTimeN:
                    if (length == 4)
                        return BaseDate.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
                    return BaseDate.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
                case DecimalN: case NumericN:
                    bool positive = r.ReadByte() == 1;
                    var bytes = r.ReadBytes(length - 1).Concat(new byte[16]).ToArray();
                    var value = new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), !positive, scale);
                    return value;
                default:
                    return new System.Guid(r.ReadBytes(length));
            }
        }

        static byte[] ReadUShortBytes(BinaryReader r)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
                data.Write(r.ReadBytes(chunk), 0, chunk);
            return data.ToArray();
        }

        public void WriteValue(BinaryWriter w, object value)
        {
            if (IsUShortLength)
            {
                // Char and varchar text is encoded as Latin1 here, not in the code page of the
                // column's collation as SQL Server does.
                byte[] data = value == null ? null : value is byte[] b ? b
                    : (code == NVarChar || code == NChar ? Encoding.Unicode : Encoding.Latin1).GetBytes(AsText(value));
                if (IsPlp)
                {
                    if (data == null)
                    {
                        w.Write(ulong.MaxValue);
                        return;
                    }
                    w.Write((ulong)data.Length);
                    if (data.Length > 0)
                    {
                        w.Write(data.Length);
                        w.Write(data);
                    }
                    w.Write(0);
                }
                else if (data == null)
                    w.Write((ushort)0xFFFF);
                else
                {
                    w.Write((ushort)data.Length);
                    w.Write(data);
                }
                return;
            }
            if (value == null)
            {
                w.Write((byte)0);
                return;
            }
            w.Write((byte)maxLength);
            var culture = CultureInfo.InvariantCulture;
            switch (code)
            {
                case IntN:
                    long number = value is string s ? long.Parse(s, culture) : Convert.ToInt64(value, culture);
                    if (maxLength == 1) w.Write((byte)number);
                    else if (maxLength == 2) w.Write((short)number);
                    else if (maxLength == 4) w.Write(checked((int)number));
                    else w.Write(number);
                    break;
                case BitN:
                    w.Write((byte)(AsBool(value) ? 1 : 0));
                    break;
                case FltN:
                    if (maxLength == 4) w.Write(Convert.ToSingle(value, culture));
                    else w.Write(Convert.ToDouble(value, culture));
                    break;
                case DateTimeN:
                    var date = value is DateTime d ? d : DateTime.Parse(Convert.ToString(value, culture), culture);
                    w.Write((int)(date.Date - BaseDate).TotalDays);
                    w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 3 / 10));
                    break;
                case DecimalN: case NumericN:
                    var dec = Math.Round(Convert.ToDecimal(value, culture), scale) * (decimal)Math.Pow(10, scale);
                    var bits = decimal.GetBits(decimal.Truncate(Math.Abs(dec)));
                    w.Write((byte)(dec < 0 ? 0 : 1));
                    w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]);
                    for (int i = 12; i < maxLength - 1; i++)
                        w.Write((byte)0);
                    break;
                case TimeN:
                    var time = value is TimeSpan t ? t : TimeSpan.Parse(Convert.ToString(value, culture), culture);
                    w.Write(BitConverter.GetBytes(time.Ticks), 0, 5);
                    break;
                default:
                    w.Write(((System.Guid)value).ToByteArray());
                    break;
            }
        }

        static string AsText(object value)
        {
            if (value is DateTime date)
                return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static bool AsBool(object value)
        {
            if (value is string s)
                return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
            return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
        }
    }
}
