// Part of the SQL Server stand-in (stubs/SqlServer), not part of the product: the TDS packet
// reading and writing that Program.cs uses.
using System;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStub
{
    // Reads and writes whole TDS messages (one or more packets) on a client stream.
    class TdsStream
    {
        private readonly Stream stream;
        private readonly int spid;
        private byte packetId = 1;
        public int PacketSize = 4096;

        public TdsStream(Stream stream, int spid)
        {
            this.stream = stream;
            this.spid = spid;
        }

        // Reads packets until one has the EOM status bit; false when the client has gone.
        public bool ReadMessage(out byte type, out byte[] payload)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            payload = null;
            while (true)
            {
                if (!ReadFully(header))
                {
                    return false;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                var data = new byte[Math.Max(0, length - 8)];
                if (!ReadFully(data))
                {
                    return false;
                }
                body.Write(data, 0, data.Length);
                // Only the end-of-message bit is examined. SQL Server also acts on the other
                // status bits, such as the one asking it to reset the session state of the
                // connection.
                if ((header[1] & 0x01) != 0)
                {
                    break;
                }
            }
            payload = body.ToArray();
            return true;
        }

        private bool ReadFully(byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int n = stream.Read(buffer, done, buffer.Length - done);
                if (n <= 0)
                {
                    return false;
                }
                done += n;
            }
            return true;
        }

        // Sends a message split into packets of at most PacketSize bytes, the last one marked EOM.
        public void WriteMessage(byte type, byte[] data)
        {
            int max = PacketSize - 8;
            int offset = 0;
            do
            {
                int n = Math.Min(max, data.Length - offset);
                bool last = offset + n >= data.Length;
                var packet = new byte[n + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            }
            while (offset < data.Length);
            stream.Flush();
        }
    }

    // Builds a response: a little-endian byte buffer with helpers for TDS tokens.
    class TokenWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter w;

        public TokenWriter()
        {
            w = new BinaryWriter(buffer);
        }

        public byte[] ToArray()
        {
            w.Flush();
            return buffer.ToArray();
        }

        public void Byte(int b) { w.Write((byte)b); }
        public void UShort(int v) { w.Write((ushort)v); }
        public void Int(int v) { w.Write(v); }
        public void Long(long v) { w.Write(v); }
        public void Bytes(byte[] b) { w.Write(b); }

        public void BVarChar(string s)
        {
            Byte(s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            UShort(s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        // A token whose body starts with a 2-byte length.
        public void Token(byte token, TokenWriter body)
        {
            byte[] data = body.ToArray();
            Byte(token);
            UShort(data.Length);
            Bytes(data);
        }

        public void Done(byte token, int status, int curCmd, long count)
        {
            Byte(token);
            UShort(status);
            UShort(curCmd);
            Long(count);
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            var body = new TokenWriter();
            body.Byte(type);
            body.BVarChar(newValue);
            body.BVarChar(oldValue);
            Token(0xE3, body);
        }

        public void Error(string message)
        {
            // Every error goes out with the same number, state, severity and line, and with "KJA"
            // as the server name; only the message varies. SQL Server reports those of the actual
            // error.
            if (message.Length > 4000)
            {
                message = message.Substring(0, 4000);
            }
            var body = new TokenWriter();
            body.Int(50000);
            body.Byte(1);
            body.Byte(16);
            body.UsVarChar(message);
            body.BVarChar("KJA");
            body.BVarChar("");
            body.Int(1);
            Token(0xAA, body);
        }
    }

    // Reads request payloads (RPC parameters) from a byte array.
    class TdsReader
    {
        private static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
        private readonly byte[] data;
        public int Pos;

        public TdsReader(byte[] data, int pos)
        {
            this.data = data;
            Pos = pos;
        }

        public bool AtEnd { get { return Pos >= data.Length; } }
        public int Byte() { return data[Pos++]; }
        public int UShort() { Pos += 2; return BitConverter.ToUInt16(data, Pos - 2); }
        public int Int() { Pos += 4; return BitConverter.ToInt32(data, Pos - 4); }
        public long Long() { Pos += 8; return BitConverter.ToInt64(data, Pos - 8); }

        public byte[] Bytes(int n)
        {
            var b = new byte[n];
            Buffer.BlockCopy(data, Pos, b, 0, n);
            Pos += n;
            return b;
        }

        public string BVarChar()
        {
            int chars = Byte();
            return Encoding.Unicode.GetString(Bytes(chars * 2));
        }

        // Reads TYPE_INFO and value of one parameter; returns the value as a plain .NET object.
        public object TypedValue(out string typeInfo)
        {
            int type = Byte();
            typeInfo = "0x" + type.ToString("X2");
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:   // INTN, BITN, FLTN, DATETIMN
                {
                    typeInfo += "(" + Byte() + ")";
                    int len = Byte();
                    return len == 0 ? DBNull.Value : FixedValue(type, len);
                }
                case 0x6A: case 0x6C:   // DECIMALN, NUMERICN
                {
                    Byte();
                    int precision = Byte();
                    int scale = Byte();
                    typeInfo += "(" + precision + "," + scale + ")";
                    int len = Byte();
                    if (len == 0)
                    {
                        return DBNull.Value;
                    }
                    bool positive = Byte() == 1;
                    byte[] magnitude = Bytes(len - 1);
                    // A magnitude beyond the range of decimal (about 29 digits) throws
                    // OverflowException here, while SQL Server accepts DECIMAL and NUMERIC
                    // parameters up to precision 38.
                    decimal d = (decimal)new BigInteger(magnitude, true, false);
                    d /= (decimal)BigInteger.Pow(10, scale);
                    return positive ? d : -d;
                }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    int max = UShort();
                    typeInfo += "(" + (max == 0xFFFF ? "max" : max.ToString()) + ")";
                    bool isText = type != 0xA5 && type != 0xAD;
                    if (isText)
                    {
                        Pos += 5;
                    }
                    byte[] bytes;
                    if (max == 0xFFFF)
                    {
                        bytes = Plp();
                    }
                    else
                    {
                        int len = UShort();
                        bytes = len == 0xFFFF ? null : Bytes(len);
                    }
                    return Decode(type, bytes);
                }
                case 0x63: case 0x23: case 0x22:   // NTEXT, TEXT, IMAGE
                {
                    typeInfo += "(" + Int() + ")";
                    if (type != 0x22)
                    {
                        Pos += 5;
                    }
                    int len = Int();
                    return Decode(type, len < 0 ? null : Bytes(len));
                }
                case 0x28:   // DATEN
                {
                    int len = Byte();
                    return len == 0 ? DBNull.Value : (object)DateOnly.FromDayNumber(ThreeBytes());
                }
                case 0x2A:   // DATETIME2N: time in 10^-scale seconds (len - 3 bytes), then the date
                {
                    int scale = Byte();
                    int len = Byte();
                    if (len == 0)
                    {
                        return DBNull.Value;
                    }
                    var time = new byte[8];
                    Buffer.BlockCopy(Bytes(len - 3), 0, time, 0, len - 3);
                    long ticks = BitConverter.ToInt64(time, 0) * (long)Math.Pow(10, 7 - scale);
                    return new DateTime(ThreeBytes() * TimeSpan.TicksPerDay + ticks);
                }
                // SQL Server also accepts parameter types this switch lacks, such as MONEYN
                // (0x6E), uniqueidentifier (0x24), TIME (0x29) and DATETIMEOFFSET (0x2B); here
                // each of them throws.
                default:
                    throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2") + " is not supported by this stand-in");
            }
        }

        private int ThreeBytes()
        {
            byte[] b = Bytes(3);
            return b[0] | (b[1] << 8) | (b[2] << 16);
        }

        private object FixedValue(int type, int len)
        {
            byte[] b = Bytes(len);
            if (type == 0x26)
            {
                if (len == 1) return (short)b[0];
                if (len == 2) return BitConverter.ToInt16(b, 0);
                if (len == 4) return BitConverter.ToInt32(b, 0);
                return BitConverter.ToInt64(b, 0);
            }
            if (type == 0x6D)
            {
                if (len == 4) return BitConverter.ToSingle(b, 0);
                return BitConverter.ToDouble(b, 0);
            }
            if (type == 0x6F)
            {
                if (len == 4)
                {
                    return Base1900.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                }
                long ticks = (long)Math.Round(BitConverter.ToUInt32(b, 4) * (double)TimeSpan.TicksPerSecond / 300);
                return Base1900.AddDays(BitConverter.ToInt32(b, 0)).AddTicks(ticks);
            }
            return b[0] != 0;
        }

        // PLP value: 8-byte total length (all ones for null), chunks with 4-byte lengths, a 0 chunk at the end.
        private byte[] Plp()
        {
            long total = Long();
            if (total == -1)
            {
                return null;
            }
            var result = new MemoryStream();
            while (true)
            {
                int chunk = Int();
                if (chunk == 0)
                {
                    break;
                }
                result.Write(data, Pos, chunk);
                Pos += chunk;
            }
            return result.ToArray();
        }

        private static object Decode(int type, byte[] bytes)
        {
            if (bytes == null)
            {
                return DBNull.Value;
            }
            if (type == 0xA5 || type == 0xAD || type == 0x22)
            {
                return bytes;
            }
            if (type == 0xA7 || type == 0xAF || type == 0x23)
            {
                // Non-Unicode text is always decoded as Latin-1, and the collation bytes are
                // skipped unread. SQL Server converts such parameters by the code page of their
                // collation.
                return Encoding.Latin1.GetString(bytes);
            }
            return Encoding.Unicode.GetString(bytes);
        }
    }
}
