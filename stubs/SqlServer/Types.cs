// Stand-in for SQL Server: the TDS types of parameters that the client sends and of result columns.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    public static class Parameters
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        /// <summary>Reads one parameter's TYPE_INFO and value.</summary>
        public static object Read(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        reader.ReadByte();
                        byte[] data = reader.ReadBytes(reader.ReadByte());
                        return data.Length == 0 ? DBNull.Value : Fixed(type, data);
                    }
                case 0x6A: case 0x6C:
                    {
                        reader.ReadBytes(2);
                        byte scale = reader.ReadByte();
                        int length = reader.ReadByte();
                        if (length == 0)
                            return DBNull.Value;
                        bool positive = reader.ReadByte() == 1;
                        byte[] data = new byte[16];
                        reader.Read(data, 0, length - 1);
                        return new decimal(BitConverter.ToInt32(data, 0), BitConverter.ToInt32(data, 4), BitConverter.ToInt32(data, 8), !positive, scale);
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int maximum = reader.ReadUInt16();
                        if (type != 0xA5 && type != 0xAD)
                            reader.ReadBytes(5);
                        byte[] data = maximum == 0xFFFF ? ReadPlp(reader) : ReadLength(reader, reader.ReadUInt16(), 0xFFFF);
                        return Text(type, data);
                    }
                case 0x63: case 0x23: case 0x22:
                    {
                        reader.ReadInt32();
                        if (type != 0x22)
                            reader.ReadBytes(5);
                        return Text(type, ReadLength(reader, reader.ReadInt32(), -1));
                    }
                default:
                    // Parameters of type date, time, datetime2, datetimeoffset, xml or
                    // table-valued end here as an error, though SQL Server accepts them. DateTime
                    // values go through only as datetime (0x6F).
                    throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported.", type));
            }
        }

        private static object Fixed(byte type, byte[] data)
        {
            switch (type)
            {
                case 0x26:
                    return data.Length == 8 ? BitConverter.ToInt64(data, 0) : data.Length == 4 ? BitConverter.ToInt32(data, 0) : data.Length == 2 ? BitConverter.ToInt16(data, 0) : (object)data[0];
                case 0x68:
                    return data[0] != 0;
                case 0x6D:
                    return data.Length == 8 ? BitConverter.ToDouble(data, 0) : BitConverter.ToSingle(data, 0);
                case 0x6E:
                    return (data.Length == 8 ? ((long)BitConverter.ToInt32(data, 0) << 32) | BitConverter.ToUInt32(data, 4) : BitConverter.ToInt32(data, 0)) / 10000m;
                case 0x6F:
                    return data.Length == 8
                        ? Epoch.AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(BitConverter.ToUInt32(data, 4) / 0.3)
                        : Epoch.AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
                default:
                    return new Guid(data);
            }
        }

        private static object Text(byte type, byte[] data)
        {
            if (data == null)
                return DBNull.Value;
            if (type == 0xE7 || type == 0xEF || type == 0x63)
                return Encoding.Unicode.GetString(data);
            if (type == 0xA7 || type == 0xAF || type == 0x23)
                return Encoding.GetEncoding(1252).GetString(data);
            return data;
        }

        private static byte[] ReadLength(BinaryReader reader, int length, int nullLength)
        {
            return length == nullLength ? null : reader.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
                return null;
            MemoryStream data = new MemoryStream();
            for (int chunk; (chunk = reader.ReadInt32()) > 0; )
                data.Write(reader.ReadBytes(chunk), 0, chunk);
            return data.ToArray();
        }

        public static void WriteDateTime(BinaryWriter writer, DateTime value)
        {
            TimeSpan time = value.TimeOfDay;
            writer.Write((value.Date - Epoch).Days);
            writer.Write((uint)Math.Min(Math.Round(time.TotalMilliseconds * 0.3), 25919999));
        }
    }

    /// <summary>A result column's SQL Server type, from the SQLite column's declared type.</summary>
    public class ColumnType
    {
        private byte tds;
        private int size;
        private byte scale;

        public ColumnType(string declared)
        {
            string name = (declared ?? string.Empty).ToLowerInvariant().Trim();
            int open = name.IndexOf('(');
            this.size = -1;
            if (open >= 0)
            {
                int.TryParse(name.Substring(open + 1).TrimEnd(')', ' '), out this.size);
                name = name.Substring(0, open).Trim();
            }
            switch (name)
            {
                // smallint and tinyint columns go out as 4-byte ints, so the client reads Int32
                // where SQL Server would give Int16 or Byte.
                case "int": case "integer": case "smallint": case "tinyint": this.Fixed(0x26, 4); break;
                case "bigint": this.Fixed(0x26, 8); break;
                case "bit": this.Fixed(0x68, 1); break;
                case "float": case "double precision": case "real": case "double": this.Fixed(0x6D, 8); break;
                case "money": case "smallmoney": this.Fixed(0x6E, 8); break;
                // date, datetime2 and smalldatetime columns all go out as datetime, so the client
                // gets datetime's range and its rounding to 1/300 second, not the types that SQL
                // Server would send.
                case "datetime": case "date": case "datetime2": case "smalldatetime": this.Fixed(0x6F, 8); break;
                case "decimal": case "numeric":
                    // decimal(38, s), with s from the declared type: 17 bytes of sign and value.
                    this.Fixed(0x6A, 17);
                    string[] parts = declared.Split(',');
                    this.scale = parts.Length > 1 ? byte.Parse(parts[1].TrimEnd(')', ' ')) : (byte)0;
                    break;
                case "uniqueidentifier": this.Fixed(0x24, 16); break;
                case "varbinary": case "binary": case "image": case "blob": this.tds = 0xA5; break;
                default:
                    // nvarchar(n) keeps its length; text, nvarchar(max) and the rest are nvarchar(max).
                    this.tds = 0xE7;
                    // char, varchar, text and every unknown type go out as nvarchar, with a size
                    // only for char types of 1 to 4000. SQL Server would send varchar and char as
                    // single-byte types with their own code page.
                    this.size = name.EndsWith("char") && this.size > 0 && this.size <= 4000 ? this.size * 2 : -1;
                    break;
            }
            if (this.tds == 0xA5 && (this.size <= 0 || this.size > 8000))
                this.size = -1;
        }

        private void Fixed(byte tds, int size)
        {
            this.tds = tds;
            this.size = size;
        }

        public void WriteInfo(BinaryWriter writer)
        {
            writer.Write(this.tds);
            if (this.tds != 0xE7 && this.tds != 0xA5)
            {
                writer.Write((byte)this.size);
                if (this.tds == 0x6A)
                {
                    writer.Write((byte)38);
                    writer.Write(this.scale);
                }
                return;
            }
            writer.Write((ushort)(this.size < 0 ? 0xFFFF : this.size));
            if (this.tds == 0xE7)
                writer.Write(TokenWriter.Collation);
        }

        public void WriteValue(BinaryWriter writer, object value)
        {
            if (value == null || value is DBNull)
            {
                if (this.size < 0)
                    writer.Write(ulong.MaxValue);
                else if (this.tds == 0xE7 || this.tds == 0xA5)
                    writer.Write((ushort)0xFFFF);
                else
                    writer.Write((byte)0);
                return;
            }
            if (this.tds == 0xE7 || this.tds == 0xA5)
            {
                byte[] data = this.tds == 0xA5 ? (value as byte[] ?? Encoding.UTF8.GetBytes(value.ToString()))
                    : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                if (this.size >= 0)
                {
                    writer.Write((ushort)data.Length);
                    writer.Write(data);
                    return;
                }
                writer.Write((ulong)data.Length);
                if (data.Length > 0)
                {
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                writer.Write(0);
                return;
            }
            writer.Write((byte)this.size);
            switch (this.tds)
            {
                case 0x26:
                    if (this.size == 8)
                        writer.Write(Convert.ToInt64(value));
                    else
                        writer.Write(Convert.ToInt32(value));
                    break;
                case 0x68: writer.Write(Convert.ToBoolean(value)); break;
                case 0x6D: writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture)); break;
                case 0x6E:
                    long money = (long)Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture) * 10000m);
                    writer.Write((int)(money >> 32));
                    writer.Write((uint)money);
                    break;
                case 0x6A:
                    decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(number) * (decimal)Math.Pow(10, this.scale)));
                    writer.Write((byte)(number < 0 ? 0 : 1));
                    writer.Write(bits[0]);
                    writer.Write(bits[1]);
                    writer.Write(bits[2]);
                    writer.Write(0);
                    break;
                case 0x6F:
                    Parameters.WriteDateTime(writer, value is DateTime ? (DateTime)value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture));
                    break;
                default:
                    writer.Write((value is Guid ? (Guid)value : value is byte[] ? new Guid((byte[])value) : new Guid(value.ToString())).ToByteArray());
                    break;
            }
        }
    }
}
