// TDS data types: TYPE_INFO and values, read from RPC parameters and written in COLMETADATA/ROW/RETURNVALUE.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

class Tipo
{
	#region Type info
	/// <summary>
	/// Every text column and parameter is described with this one collation, whereas SQL Server
	/// sends each column's own.
	/// </summary>
	public static readonly byte[] Coll = { 9, 4, 0xD0, 0, 0x34 };  // SQL_Latin1_General_CP1_CI_AS
	static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	// fixed-length types and the nullable type + length they are read as
	static readonly byte[] Fixos = { 0x1F, 0x30, 0x34, 0x38, 0x7F, 0x32, 0x3B, 0x3E, 0x3D }, FixosN = { 0x26, 0x26, 0x26, 0x26, 0x26, 0x68, 0x6D, 0x6D, 0x6F };
	static readonly int[] FixosL = { 0, 1, 2, 4, 8, 1, 4, 8, 8 };

	public byte T, P, S;
	public int Len;
	bool fixo;

	public Tipo(byte t, int len, byte p = 0, byte s = 0) { T = t; Len = len; P = p; S = s; }

	bool Var => T == 0xE7 || T == 0xEF || T == 0xA7 || T == 0xAF || T == 0xA5 || T == 0xAD;
	bool Texto => Var && T != 0xA5 && T != 0xAD;
	bool Dec => T == 0x6A || T == 0x6C;

	static Tipo Decimal(int p, int s) => new Tipo(0x6A, p < 10 ? 5 : p < 20 ? 9 : p < 29 ? 13 : 17, (byte)p, (byte)s);
	static Tipo NVarcharMax() => new Tipo(0xE7, 0xFFFF);

	// from a column's declared SQLite type (kept as written in CREATE TABLE)
	public static Tipo DeDecl(string d)
	{
		d = (d ?? "").ToUpperInvariant(); Match m;
		if (d == "") return null;
		// A uniqueidentifier column is sent as nvarchar(max) rather than as SQL Server's GUID
		// type, and MONEY below goes out as decimal(19,4) rather than as money.
		if (Regex.IsMatch(d, "CHAR|TEXT|XML|UNIQUE")) return NVarcharMax();
		if (d.Contains("BIGINT")) return new Tipo(0x26, 8);
		if (d.Contains("INT")) return new Tipo(0x26, 4);
		if (d.Contains("BIT")) return new Tipo(0x68, 1);
		if (d.Contains("MONEY")) return Decimal(19, 4);
		if ((m = Regex.Match(d, @"DECIMAL|NUMERIC")).Success)
		{
			m = Regex.Match(d, @"\(\s*(\d+)\s*(?:,\s*(\d+))?");
			return Decimal(m.Success ? int.Parse(m.Groups[1].Value) : 18, m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0);
		}
		// Date, time and datetime2 columns all go out as 8-byte datetime, so values are rounded to
		// 1/300 s, unlike SQL Server, which sends each type as declared.
		if (d.Contains("DATE") || d.Contains("TIME")) return new Tipo(0x6F, 8);
		if (Regex.IsMatch(d, "FLOA|REAL|DOUB")) return new Tipo(0x6D, 8);
		if (Regex.IsMatch(d, "BINARY|BLOB|IMAGE")) return new Tipo(0xA5, 0xFFFF);
		return NVarcharMax();
	}

	// for an expression with no declared type, from its values (SQLite gives long, double, string or byte[])
	public static Tipo DeValor(List<object> vs)
	{
		var o = vs.FirstOrDefault();
		if (o is long) return new Tipo(0x26, vs.All(x => x is long l && l >= int.MinValue && l <= int.MaxValue) ? 4 : 8);
		if (o is double) return new Tipo(0x6D, 8);
		if (o is byte[]) return new Tipo(0xA5, 0xFFFF);
		return NVarcharMax();
	}

	public static Tipo Ler(BinaryReader r)
	{
		byte t = r.ReadByte(); int f = Array.IndexOf(Fixos, t);
		if (f >= 0) return new Tipo(FixosN[f], FixosL[f]) { fixo = true };
		var x = new Tipo(t, 0);
		if (x.Var) { x.Len = r.ReadUInt16(); if (x.Texto) r.ReadBytes(5); }
		else if (x.Dec) { x.Len = r.ReadByte(); x.P = r.ReadByte(); x.S = r.ReadByte(); }
		else if (t == 0x2A) x.S = r.ReadByte();
		else if (t == 0x26 || t == 0x68 || t == 0x6D || t == 0x6F || t == 0x24) x.Len = r.ReadByte();
		else if (t != 0x28) throw new NotSupportedException("TDS type 0x" + t.ToString("X2") + " is not supported");
		return x;
	}

	public void Escrever(BinaryWriter w)
	{
		w.Write(T);
		if (Var) { w.Write((ushort)Len); if (Texto) w.Write(Coll); }
		else if (Dec) { w.Write((byte)Len); w.Write(P); w.Write(S); }
		else if (T == 0x2A) w.Write(S);
		else if (T != 0x28) w.Write((byte)Len);
	}
	#endregion

	#region Values
	static decimal Pot(int s) { decimal p = 1; while (s-- > 0) p *= 10; return p; }

	public static string Str(object v) =>
		v is DateTime t ? t.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv) : v is bool b ? (b ? "1" : "0") : Convert.ToString(v, Inv);

	static DateTime Data(object v) => v is DateTime t ? t : DateTime.Parse(Str(v), Inv);

	public object LerValor(BinaryReader r)
	{
		byte[] b;
		if (Var)
		{
			if (Len == 0xFFFF)
			{
				if (r.ReadUInt64() == ulong.MaxValue) return null;
				var ms = new MemoryStream();
				for (int c; (c = r.ReadInt32()) > 0;) ms.Write(r.ReadBytes(c), 0, c);
				b = ms.ToArray();
			}
			else { int c = r.ReadUInt16(); if (c == 0xFFFF) return null; b = r.ReadBytes(c); }
			return !Texto ? b : (object)(T == 0xE7 || T == 0xEF ? Encoding.Unicode : Latin1).GetString(b);
		}
		int n = fixo ? Len : r.ReadByte();
		if (n == 0) return null;
		b = r.ReadBytes(n);
		switch (T)
		{
			case 0x26: return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b, 0) : n == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
			case 0x68: return b[0] != 0;
			case 0x6D: return n == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
			case 0x6F: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds((BitConverter.ToUInt32(b, 4) * 10L + 1) / 3);  // 1/300 s, to the ms
			case 0x24: return new Guid(b).ToString().ToUpperInvariant();
			case 0x6A: case 0x6C:
				var d = (decimal)new BigInteger(b.Skip(1).Concat(new byte[1]).ToArray()) / Pot(S);
				return b[0] == 1 ? d : -d;
			default: // DATE, DATETIME2: time (10^-S s units) then 3 bytes of days since 0001-01-01
				var dt = new DateTime((b[n - 3] | b[n - 2] << 8 | b[n - 1] << 16) * TimeSpan.TicksPerDay);
				long t = 0;
				for (int i = n - 4; i >= 0; i--) t = t << 8 | b[i];
				return dt.AddTicks(t * (long)Math.Pow(10, 7 - S));
		}
	}

	public void Valor(BinaryWriter w, object v)
	{
		if (Var)
		{
			if (v == null) { if (Len == 0xFFFF) w.Write(ulong.MaxValue); else w.Write((ushort)0xFFFF); return; }
			var b = v as byte[] ?? (T == 0xE7 || T == 0xEF ? Encoding.Unicode : Latin1).GetBytes(Str(v));
			if (Len != 0xFFFF) { w.Write((ushort)b.Length); w.Write(b); return; }
			w.Write((long)b.Length);
			if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
			w.Write(0);
			return;
		}
		if (v == null) { w.Write((byte)0); return; }
		byte[] x; DateTime d;
		switch (T)
		{
			case 0x26: x = BitConverter.GetBytes(Convert.ToInt64(v, Inv)); Array.Resize(ref x, Len); break;
			case 0x68: x = new[] { (byte)(Convert.ToBoolean(v, Inv) ? 1 : 0) }; break;
			case 0x6D: x = Len == 4 ? BitConverter.GetBytes(Convert.ToSingle(v, Inv)) : BitConverter.GetBytes(Convert.ToDouble(v, Inv)); break;
			case 0x24: x = Guid.Parse(Str(v)).ToByteArray(); break;
			case 0x6F:
				d = Data(v);
				x = BitConverter.GetBytes((d.Date - new DateTime(1900, 1, 1)).Days).Concat(BitConverter.GetBytes((uint)((d.TimeOfDay.Ticks * 3 + 50000) / 100000))).ToArray();
				break;
			case 0x6A: case 0x6C:
				var m = new BigInteger(Math.Round(Convert.ToDecimal(v, Inv) * Pot(S), MidpointRounding.AwayFromZero));
				var a = BigInteger.Abs(m).ToByteArray();
				x = new byte[Len]; x[0] = (byte)(m.Sign < 0 ? 0 : 1);
				Array.Copy(a, 0, x, 1, Math.Min(a.Length, Len - 1));
				break;
			default:
				d = Data(v);
				var tempo = T == 0x28 ? new byte[0] : BitConverter.GetBytes(d.TimeOfDay.Ticks / (long)Math.Pow(10, 7 - S)).Take(S < 3 ? 3 : S < 5 ? 4 : 5);
				x = tempo.Concat(BitConverter.GetBytes((int)(d.Ticks / TimeSpan.TicksPerDay)).Take(3)).ToArray();
				break;
		}
		w.Write((byte)x.Length); w.Write(x);
	}
	#endregion
}
