// Stand-in for SQL Server, for running and testing the sync client on a machine without SQL Server:
// speaks a small part of TDS 7.4 (what Mono's SqlClient and Entity Framework 6 send) on 127.0.0.1 only,
// and keeps each database as a SQLite file <data>/<database>.db, translating a small T-SQL subset to SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

#region Programa
static class Programa
{
	public static string Pasta = "data";
	public static bool Log;
	public static long Tx;

	static int Main(string[] a)
	{
		int porta = 1433, erros = 0; bool sair = false; var scripts = new List<string[]>();
		try
		{
			for (int i = 0; i < a.Length; i++)
				switch (a[i])
				{
					case "--port": porta = int.Parse(a[++i]); break;
					case "--data": Pasta = a[++i]; break;
					case "--run": scripts.Add(new[] { a[++i], a[++i] }); break;
					case "--exit": sair = true; break;
					case "--log": Log = true; break;
					default: throw new ArgumentException(a[i]);
				}
		}
		catch (Exception)
		{
			Console.Error.WriteLine("usage: mono SqlServerStandIn.exe [--port 1433] [--data <folder>] [--run <database> <script.sql>]... [--exit] [--log]");
			return 2;
		}
		Directory.CreateDirectory(Pasta);
		foreach (var s in scripts) erros += Sessao.Script(s[0], s[1]);
		if (sair) return erros == 0 ? 0 : 1;
		var l = new TcpListener(IPAddress.Loopback, porta);
		l.Start();
		Console.WriteLine("listening on 127.0.0.1:" + porta);
		while (true)
		{
			var c = l.AcceptTcpClient();
			new Thread(() => new Sessao(c).Rodar()) { IsBackground = true }.Start();
		}
	}
}

class Falha : Exception
{
	public int N;
	public Falha(int n, string m) : base(m) { N = n; }
}
#endregion

partial class Sessao
{
	#region Session: one client connection (TDS)
	const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
	readonly TcpClient cli;
	Stream ns;
	readonly MemoryStream m = new MemoryStream();
	readonly BinaryWriter w;
	SqliteConnection db;
	string nomeDb = "", ultimoErro, extra;
	bool emTx;
	int pacote = 4096;
	long txId, linhas;

	public Sessao(TcpClient c) { cli = c; w = new BinaryWriter(m); }

	public static int Script(string banco, string arquivo)
	{
		var s = new Sessao(null); s.Abrir(banco, true);
		int lotes = 0, erros = 0;
		foreach (var lote in Regex.Split(File.ReadAllText(arquivo), @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
		{
			if (lote.Trim() == "") continue;
			lotes++;
			if (!s.Executar(lote, NovasVars(), false)) { erros++; Console.Error.WriteLine($"{arquivo}: batch {lotes}: {s.ultimoErro}"); }
			s.m.SetLength(0);
		}
		s.db.Dispose();
		Console.WriteLine($"ran {arquivo} on {banco}: {lotes} batch(es), {erros} error(s)");
		return erros;
	}

	static string Arquivo(string nome) =>
		Directory.GetFiles(Programa.Pasta, "*.db").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(nome, StringComparison.OrdinalIgnoreCase));

	bool Abrir(string nome, bool criar)
	{
		var arq = Arquivo(nome);
		bool master = nome.Equals("master", StringComparison.OrdinalIgnoreCase);
		if (arq == null && !master && !criar) return false;
		// master lives in memory, so anything created there is lost when the session ends, unlike
		// SQL Server's persistent master database.
		db = new SqliteConnection("Data Source=" + (master ? ":memory:" : arq ?? Path.Combine(Programa.Pasta, nome + ".db")));
		db.Open();
		nomeDb = nome;
		return true;
	}

	public void Rodar()
	{
		try
		{
			ns = cli.GetStream();
			byte tipo, st; byte[] p;
			while ((p = Ler(out tipo, out st)) != null)
			{
				// Only an open transaction is undone on reset; SQL Server's reset also clears
				// session state such as temporary tables and SET options.
				if ((st & 0x08) != 0 && emTx) Desfazer();  // reset-connection flag: a pooled connection comes back
				switch (tipo)
				{
					case 0x12: w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0x0B, 0xB8, 0, 0, 2, 0, 0 }); break;
					case 0x10: if (!Login(p)) { Enviar(); return; } break;
					case 0x01: Lote(p); break;
					case 0x03: Rpc(p); break;
					case 0x0E: Tm(p); break;
					case 0x06: Done(0xFD, 0x20, 0, 0); break;
					default: Erro(50000, 16, "TDS message type " + tipo + " is not supported"); Done(0xFD, 2, 0, 0); break;
				}
				Enviar();
			}
		}
		catch (Exception e) { Logar("connection", e.Message); }
		finally { cli.Close(); db?.Dispose(); }
	}

	byte[] Ler(out byte tipo, out byte st)
	{
		var r = new MemoryStream(); var h = new byte[8]; tipo = st = 0;
		do
		{
			if (!LerTudo(h)) return null;
			tipo = h[0]; st |= h[1];
			var b = new byte[(h[2] << 8 | h[3]) - 8];
			if (!LerTudo(b)) return null;
			r.Write(b, 0, b.Length);
		} while ((h[1] & 1) == 0);
		return r.ToArray();
	}

	bool LerTudo(byte[] b)
	{
		for (int o = 0, n; o < b.Length; o += n) if ((n = ns.Read(b, o, b.Length - o)) <= 0) return false;
		return true;
	}

	void Enviar()
	{
		var d = m.ToArray(); m.SetLength(0);
		int o = 0, id = 1;
		do
		{
			int n = Math.Min(pacote - 8, d.Length - o);
			ns.Write(new byte[] { 4, (byte)(o + n >= d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 }, 0, 8);
			ns.Write(d, o, n); o += n;
		} while (o < d.Length);
	}

	bool Login(byte[] p)
	{
		// Only the user and database fields are read, so any password is accepted, where SQL
		// Server would authenticate the login.
		Func<int, string> campo = o => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, o), BitConverter.ToUInt16(p, o + 2) * 2);
		string user = campo(40), banco = campo(68);
		if (banco == "") banco = "master";
		int pk = BitConverter.ToInt32(p, 8);
		Logar("login", user + " -> " + banco);
		if (!Abrir(banco, false))
		{
			Erro(4060, 11, $"Cannot open database \"{banco}\" requested by the login. The login failed.");
			Erro(18456, 14, $"Login failed for user '{user}'.");
			Done(0xFD, 2, 0, 0);
			return false;
		}
		Env(1, banco, "master");
		Tok(0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Tipo.Coll); b.Write((byte)0); });
		Env(2, "us_english", "");
		Tok(0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); Bv(b, "Microsoft SQL Server"); b.Write(new byte[] { 11, 0, 0x0B, 0xB8 }); });
		Env(4, pk.ToString(), "4096");
		Done(0xFD, 0, 0, 0);
		// Responses are split into packets of at most 4096 bytes whatever size the client asked
		// for, while SQL Server accepts up to 32767.
		pacote = Math.Max(512, Math.Min(pk, 4096));
		return true;
	}

	void Lote(byte[] p)
	{
		int o = BitConverter.ToInt32(p, 0);
		string sql = Encoding.Unicode.GetString(p, o, p.Length - o);
		Logar("batch", sql);
		Done(0xFD, (ushort)(Executar(sql, NovasVars(), false) ? 0 : 2), 0, 0);
	}

	class Param { public string Nome; public bool Saida; public Tipo T; public object V; }

	void Rpc(byte[] p)
	{
		var r = new BinaryReader(new MemoryStream(p));
		r.ReadBytes(r.ReadInt32() - 4);
		int n = r.ReadUInt16();
		// Of the procedure ids only 10, sp_executesql, is recognized, unlike SQL Server, which
		// also runs the other well-known procedures by id.
		string proc = n == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(n * 2));
		r.ReadUInt16();
		var ps = new List<Param>(); var vars = NovasVars(); bool ok;
		try
		{
			while (r.BaseStream.Position < p.Length)
			{
				var x = new Param { Nome = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), Saida = (r.ReadByte() & 1) != 0, T = Tipo.Ler(r) };
				x.V = x.T.LerValor(r); ps.Add(x);
			}
			string corpo; int i0 = 0;
			if (Nome(proc) == "SP_EXECUTESQL")
			{
				corpo = (string)ps[0].V; i0 = Math.Min(2, ps.Count);
				if (ps.Count > 1) foreach (Match x in Regex.Matches(ps[1].V as string ?? "", @"@(\w+)")) vars[x.Groups[1].Value] = null;
			}
			else corpo = Proc(proc, vars)[1];
			for (int i = i0; i < ps.Count; i++) vars[ps[i].Nome.TrimStart('@')] = ps[i].V;
			Logar("rpc " + proc, string.Join(", ", ps.Skip(i0).Select(x => x.Nome + "=" + x.V)) + (i0 > 0 ? "\n" + corpo : ""));
			ok = Executar(corpo, vars, true);
		}
		catch (Exception e) { ErroDe(e); ok = false; }
		w.Write((byte)0x79); w.Write(0);
		for (int i = 0; i < ps.Count; i++)
			if (ps[i].Saida)
			{
				w.Write((byte)0xAC); w.Write((ushort)i); Bv(w, ps[i].Nome); w.Write((byte)1); w.Write(0); w.Write((ushort)1);
				object v; vars.TryGetValue(ps[i].Nome.TrimStart('@'), out v);
				ps[i].T.Escrever(w);
				try { ps[i].T.Valor(w, v); } catch (Exception) { ps[i].T.Valor(w, null); }
			}
		Done(0xFE, (ushort)(ok ? 0 : 2), 0, 0);
	}

	void Tm(byte[] p)
	{
		int tipo = BitConverter.ToUInt16(p, BitConverter.ToInt32(p, 0));
		Logar("transaction", tipo == 5 ? "begin" : tipo == 7 ? "commit" : tipo == 8 ? "rollback" : tipo.ToString());
		try
		{
			if (tipo == 5)
			{
				// BEGIN IMMEDIATE takes SQLite's write lock on the whole database file, so another
				// session beginning a transaction on the same database is blocked or fails.
				Sql("BEGIN IMMEDIATE"); emTx = true; txId = Interlocked.Increment(ref Programa.Tx);
				EnvB(8, BitConverter.GetBytes(txId), new byte[0]);
			}
			else if (tipo == 7 || tipo == 8)
			{
				if (tipo == 7) Sql("COMMIT"); else Desfazer();
				emTx = false;
				EnvB((byte)(tipo + 2), new byte[0], BitConverter.GetBytes(txId));
			}
			else throw new NotSupportedException("transaction request " + tipo + " is not supported");
			Done(0xFD, 0, 0, 0);
		}
		catch (Exception e) { ErroDe(e); Done(0xFD, 2, 0, 0); }
	}

	void Desfazer()
	{
		emTx = false;
		try { Sql("ROLLBACK"); } catch (SqliteException) { }
	}
	#endregion

	#region Tokens and result sets
	static void Bv(BinaryWriter b, string s) { b.Write((byte)s.Length); b.Write(Encoding.Unicode.GetBytes(s)); }

	void Tok(byte t, Action<BinaryWriter> corpo)
	{
		var ms = new MemoryStream(); corpo(new BinaryWriter(ms));
		w.Write(t); w.Write((ushort)ms.Length); w.Write(ms.ToArray());
	}

	void Env(byte tipo, string novo, string velho) => Tok(0xE3, b => { b.Write(tipo); Bv(b, novo); Bv(b, velho); });

	void EnvB(byte tipo, byte[] novo, byte[] velho) =>
		Tok(0xE3, b => { b.Write(tipo); b.Write((byte)novo.Length); b.Write(novo); b.Write((byte)velho.Length); b.Write(velho); });

	void Erro(int num, byte classe, string msg) => Tok(0xAA, b =>
	{
		b.Write(num); b.Write((byte)1); b.Write(classe);
		b.Write((ushort)msg.Length); b.Write(Encoding.Unicode.GetBytes(msg));
		Bv(b, "SqlServerStandIn"); Bv(b, ""); b.Write(1);
	});

	void Done(byte tok, ushort st, ushort cmd, long n) { w.Write(tok); w.Write(st); w.Write(cmd); w.Write(n); }

	void ErroDe(Exception e)
	{
		string msg = e.Message.Split('\n').Last().Trim(); Match x;
		int n = (e as Falha)?.N ?? 50000;
		// Only missing tables and columns get SQL Server's numbers 208 and 207; any other failure
		// is reported as 50000 with the SQLite message text.
		if ((x = Regex.Match(msg, "^no such table: (.+)")).Success) { n = 208; msg = $"Invalid object name '{x.Groups[1].Value}'."; }
		else if ((x = Regex.Match(msg, "^no such column: (.+)")).Success) { n = 207; msg = $"Invalid column name '{x.Groups[1].Value}'."; }
		ultimoErro = msg;
		Logar("error " + n, msg);
		Erro(n, 16, msg);
	}

	void Logar(string o, string s) { if (Programa.Log) Console.WriteLine($"[{nomeDb}] {o}: {s}"); }

	void Resultado(SqliteDataReader r, byte fim)
	{
		int n = r.FieldCount;
		var tipos = Enumerable.Range(0, n).Select(i => Tipo.DeDecl(r.GetDataTypeName(i))).ToArray();
		var rows = new List<object[]>();
		while (r.Read())
		{
			var v = new object[n];
			for (int i = 0; i < n; i++) try { v[i] = r.GetValue(i); if (v[i] is DBNull) v[i] = null; } catch (FormatException) { }
			rows.Add(v);
		}
		w.Write((byte)0x81); w.Write((ushort)n);
		for (int i = 0; i < n; i++)
		{
			tipos[i] = tipos[i] ?? Tipo.DeValor(rows.Select(x => x[i]).Where(x => x != null).ToList());
			w.Write(0); w.Write((ushort)1); tipos[i].Escrever(w); Bv(w, r.GetName(i));
		}
		foreach (var v in rows)
		{
			w.Write((byte)0xD1);
			for (int i = 0; i < n; i++) tipos[i].Valor(w, v[i]);
		}
		Done(fim, 0x11, 0xC1, linhas = rows.Count);
	}
	#endregion
}
