// The T-SQL subset: statements split and translated to SQLite, variables, stored procedures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using Vars = System.Collections.Generic.Dictionary<string, object>;

partial class Sessao
{
	#region Statements
	static Vars NovasVars() => new Vars(StringComparer.OrdinalIgnoreCase);

	static string Nome(string n) => Regex.Replace(n.Replace("[", "").Replace("]", ""), @"^dbo\.", "", I).ToUpperInvariant();

	// runs a batch (or a procedure body); writes the tokens of each statement; false after an error (already written)
	bool Executar(string sql, Vars vars, bool proc)
	{
		var lits = new List<string>();
		string mask = Mascarar(sql, lits);
		try
		{
			var cp = Regex.Match(mask, @"^\s*(?:CREATE|ALTER)\s+(?:OR\s+ALTER\s+)?PROC(?:EDURE)?\s+([^\s(]+)(.*?)\bAS\b\s*(?:BEGIN\b(.*)\bEND\s*;?\s*$|(.*))", I);
			if (cp.Success)
			{
				Sql("CREATE TABLE IF NOT EXISTS __procedimentos (nome TEXT PRIMARY KEY, params TEXT, corpo TEXT)");
				Sql("INSERT OR REPLACE INTO __procedimentos VALUES (@n, @p, @c)", new Vars
				{
					["n"] = Nome(cp.Groups[1].Value),
					["p"] = string.Join(",", Regex.Matches(cp.Groups[2].Value, @"@(\w+)").Cast<Match>().Select(x => x.Groups[1].Value)),
					["c"] = Desmascarar(cp.Groups[3].Value + cp.Groups[4].Value, lits)
				});
				return true;
			}
			foreach (var s in Dividir(mask)) if (!Comando(s, vars, lits, proc)) return false;
			return true;
		}
		catch (Exception e) { ErroDe(e); return false; }
	}

	bool Comando(string s, Vars vars, List<string> lits, bool proc)
	{
		Match x = null;
		Func<string, bool> e = re => (x = Regex.Match(s, re, I)).Success;
		Func<int, string> g = i => x.Groups[i].Value;
		// SET options other than variable assignment, USE, PRINT, GO and a bare BEGIN or END are
		// accepted and do nothing, whereas SQL Server applies the option, switches database on USE
		// and sends the PRINT text to the client as a message.
		if (e(@"^(SET\s+(?!@)|USE\b|PRINT\b|GO$|BEGIN$|END$)")) return true;
		if (e(@"^IF\s+(OBJECT_ID|DB_ID)\s*\(\s*N?\x01(\d+)\x01[^)]*\)\s+IS\s+(NOT\s+)?NULL\s+(.*?)(?:\s+ELSE\s+(?=(?:SELECT|INSERT|UPDATE|DELETE|SET|EXEC|DROP|CREATE|PRINT)\b)(.*))?$"))
		{
			string n = Nome(lits[int.Parse(g(2))].Trim('\''));
			bool existe = g(1).ToUpper() == "DB_ID" ? n == "MASTER" || Arquivo(n) != null : Existe(n);
			return existe == x.Groups[3].Success ? Comando(g(4), vars, lits, proc) : !x.Groups[5].Success || Comando(g(5), vars, lits, proc);
		}
		if (e(@"^DROP\s+PROC(?:EDURE)?\s+(?:IF\s+EXISTS\s+)?(\S+)"))
		{
			// A procedure that doesn't exist is dropped without error even without IF EXISTS,
			// whereas SQL Server raises an error.
			try { Sql("DELETE FROM __procedimentos WHERE nome = @n", new Vars { ["n"] = Nome(g(1)) }); } catch (SqliteException) { }
			return true;
		}
		if (e(@"^(?:SET|SELECT)\s+@(\w+)\s*=\s*(.*)$")) { vars[g(1)] = Escalar(g(2), lits, vars); return true; }
		if (e(@"^DECLARE\s+@(\w+)[^=]*?(?:=\s*(.*))?$"))
		{
			if (x.Groups[2].Success) vars[g(1)] = Escalar(g(2), lits, vars);
			else foreach (Match y in Regex.Matches(s, @"@(\w+)")) vars[y.Groups[1].Value] = null;
			return true;
		}
		if (e(@"^BEGIN\s+TRAN")) { Sql("BEGIN IMMEDIATE"); emTx = true; return true; }
		if (e(@"^(COMMIT|ROLLBACK)\b")) { Sql(g(1)); emTx = false; return true; }
		if (e(@"^EXEC(?:UTE)?\s+(\S+)\s*(.*)$"))
		{
			var pv = NovasVars(); var def = Proc(Desmascarar(g(1), lits), pv);
			var nomes = def[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			var saidas = new List<string[]>(); int i = 0;
			foreach (var arg in Virgulas(g(2)))
			{
				var y = Regex.Match(arg, @"^(?:@(\w+)\s*=\s*)?(.*?)(\s+OUT(?:PUT)?)?$", I);
				string nome = y.Groups[1].Success ? y.Groups[1].Value : nomes[i], v = y.Groups[2].Value;
				i++;
				pv[nome] = Escalar(v, lits, vars);
				if (y.Groups[3].Success && v.StartsWith("@")) saidas.Add(new[] { v.Substring(1), nome });
			}
			if (!Executar(def[1], pv, true)) return false;
			foreach (var o in saidas) vars[o[0]] = pv[o[1]];
			return true;
		}
		long pos = m.Length;
		try
		{
			string sql = Desmascarar(Traduzir(s), lits); byte fim = (byte)(proc ? 0xFF : 0xFD);
			using (var c = Cmd(sql, vars))
			using (var r = c.ExecuteReader())
			{
				if (r.FieldCount > 0) Resultado(r, fim);
				else if (Regex.IsMatch(s, @"^(INSERT|UPDATE|DELETE)\b", I)) Done(fim, 0x11, 0, linhas = r.RecordsAffected);
				else Done(fim, 1, 0, linhas = 0);
			}
			if (extra != null) Sql(extra);
			return true;
		}
		catch { m.SetLength(pos); throw; }
		finally { extra = null; }
	}

	// splits on ';' and at lines that start a new statement (both outside strings and parentheses)
	static List<string> Dividir(string m)
	{
		var r = new List<string>(); var cur = new StringBuilder(); int d = 0; bool corpoIf = false;
		var k = new Regex(@"\G[ \t]*(INSERT|UPDATE|DELETE|CREATE|DROP|ALTER|DECLARE|EXEC|EXECUTE|PRINT|SET|SELECT|IF|BEGIN|COMMIT|ROLLBACK|TRUNCATE|USE)\b", RegexOptions.IgnoreCase);
		Action fecha = () => { if (cur.ToString().Trim() != "") r.Add(cur.ToString().Trim()); cur.Clear(); corpoIf = false; };
		for (int i = 0; i < m.Length; i++)
		{
			Match x;
			if ((i == 0 || m[i - 1] == '\n') && d == 0 && (x = k.Match(m, i)).Success && cur.ToString().Trim() != "")
			{
				string c = cur.ToString().Trim(), kw = x.Groups[1].Value.ToUpperInvariant(), c0 = c.Split()[0].ToUpperInvariant();
				bool continua = Regex.IsMatch(c, @"\b(UNION|ALL|EXCEPT|INTERSECT|ELSE)$", I)
					|| kw == "SET" && c0 == "UPDATE" && !Regex.IsMatch(c, @"\bSET\b", I)
					|| kw == "SELECT" && (c0 == "CREATE" || c0 == "WITH" || c0 == "INSERT" && !Regex.IsMatch(c, @"\b(VALUES|SELECT)\b", I));
				if (c0 == "IF" && !corpoIf && !Regex.IsMatch(c, @"\)\s+IS\s+(NOT\s+)?NULL\s+\S", I)) corpoIf = true;
				else if (!continua) fecha();
			}
			if (m[i] == '(') d++;
			else if (m[i] == ')') d--;
			if (m[i] == ';' && d == 0) fecha(); else cur.Append(m[i]);
		}
		fecha();
		return r;
	}

	static IEnumerable<string> Virgulas(string s)
	{
		for (int i = 0, i0 = 0, d = 0; i <= s.Length; i++)
			if (i == s.Length || s[i] == ',' && d == 0) { if (s.Substring(i0, i - i0).Trim() != "") yield return s.Substring(i0, i - i0).Trim(); i0 = i + 1; }
			else if (s[i] == '(') d++;
			else if (s[i] == ')') d--;
	}
	#endregion

	#region Translation
	// string literals become \x01n\x01 (kept in lits) and comments are dropped, so the rest can be handled by regex
	static string Mascarar(string s, List<string> lits)
	{
		var b = new StringBuilder();
		for (int i = 0; i < s.Length; i++)
		{
			if (s[i] == '\'')
			{
				int j = i + 1;
				while (j < s.Length && !(s[j] == '\'' && (j + 1 == s.Length || s[j + 1] != '\''))) j += s[j] == '\'' ? 2 : 1;
				j = Math.Min(j, s.Length - 1);
				lits.Add(s.Substring(i, j - i + 1));
				b.Append('\x01').Append(lits.Count - 1).Append('\x01');
				i = j;
			}
			else if (s[i] == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i + 1 < s.Length && s[i + 1] != '\n') i++; }
			else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*') { int j = s.IndexOf("*/", i + 2); i = j < 0 ? s.Length : j + 1; b.Append(' '); }
			else b.Append(s[i]);
		}
		return b.ToString();
	}

	static string Desmascarar(string s, List<string> lits) => Regex.Replace(s, "\x01(\\d+)\x01", x => lits[int.Parse(x.Groups[1].Value)]);

	string Traduzir(string s)
	{
		s = Regex.Replace(s, @"\[dbo\]\.|\bdbo\.", "", I);
		s = Regex.Replace(s, @"\bN(?=\x01)", "");
		s = Regex.Replace(s, @"@@ROWCOUNT\b", linhas.ToString(), I);
		s = Regex.Replace(s, @"\b(GETDATE|SYSDATETIME)\s*\(\s*\)|\bCURRENT_TIMESTAMP\b", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", I);
		s = Regex.Replace(s, @"(?<=\x01)\s*\+\s*|\s*\+\s*(?=\x01)", " || ");  // '+' next to a string literal joins strings
		// SERVERPROPERTY gives the constant 3 whatever property is asked for, while SQL Server
		// returns the named property.
		s = Regex.Replace(s, @"\bSERVERPROPERTY\s*\([^)]*\)", "3", I);
		s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", I);
		s = Regex.Replace(s, @"\bLEN\s*\(", "LENGTH(", I);
		s = Regex.Replace(s, @"\bCAST\s*\(\s*(\x01\d+\x01)\s+AS\s+(SMALL)?DATE(TIME2?)?\s*\)", "strftime('%Y-%m-%d %H:%M:%f', $1)", I);
		s = Regex.Replace(s, @"^TRUNCATE\s+TABLE\b", "DELETE FROM", I);
		// sys.databases here has only a name column, listing master and the .db files in the data
		// folder, unlike SQL Server's many columns.
		s = Regex.Replace(s, @"\bsys\.databases\b", x => "(SELECT 'master' COLLATE NOCASE AS name" + string.Concat(Directory.GetFiles(Programa.Pasta, "*.db")
			.Select(f => " UNION ALL SELECT '" + Path.GetFileNameWithoutExtension(f).Replace("'", "''") + "'")) + ")", I);  // the databases held
		for (Match x; (x = Regex.Match(s, @"\bTOP\s*(?:\(([^)]+)\)|(\d+))", I)).Success;)
		{
			int d = 0, f = x.Index + x.Length;
			for (; f < s.Length; f++) if (s[f] == '(') d++; else if (s[f] == ')' && d-- == 0) break;
			s = s.Substring(0, x.Index) + s.Substring(x.Index + x.Length, f - x.Index - x.Length) + " LIMIT " + x.Groups[1].Value + x.Groups[2].Value + " " + s.Substring(f);
		}
		if (Regex.IsMatch(s, @"^CREATE\s+TABLE", I))
		{
			s = Regex.Replace(s, @"\]\s+\[(\w+)\]", "] $1");
			s = Regex.Replace(s, @"\(\s*max\s*\)|\b(NON)?CLUSTERED\b|\bWITH\s*\([^)]*\)|\b(TEXTIMAGE_)?ON\s+\[PRIMARY\]|\bCOLLATE\s+\w+", "", I);
			var id = Regex.Match(s, @"([\[\]\w]+)\s+(\w+(?:\s*\([\d\s,]*\))?)\s+IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(\s+NOT\s+NULL)?", I);
			if (id.Success)
			{   // IDENTITY: a trigger fills the column with MAX + 1 when an INSERT leaves it NULL
				// Seed and increment are matched but not used, and a value is reused once the row
				// holding the highest one is deleted; SQL Server starts at the seed, steps by the
				// increment and doesn't reuse values.
				string t = Regex.Match(s, @"TABLE\s+([^\s(]+)", I).Groups[1].Value, c = id.Groups[1].Value;
				s = s.Remove(id.Index, id.Length).Insert(id.Index, c + " " + id.Groups[2].Value);
				extra = $"CREATE TRIGGER [__identity_{t.Trim('[', ']')}] AFTER INSERT ON {t} WHEN NEW.{c} IS NULL BEGIN " +
					$"UPDATE {t} SET {c} = (SELECT IFNULL(MAX({c}), 0) + 1 FROM {t}) WHERE rowid = NEW.rowid; END";
			}
		}
		return s;
	}
	#endregion

	#region SQLite
	SqliteCommand Cmd(string sql, Vars vars)
	{
		var c = db.CreateCommand(); c.CommandText = sql;
		if (vars != null)
			foreach (var kv in vars)
			{
				object v = kv.Value;
				if (v is decimal d) v = d == decimal.Truncate(d) && Math.Abs(d) < 1e18m ? (object)(long)d : (double)d;
				else if (v is bool b) v = b ? 1L : 0L;
				else if (v is DateTime) v = Tipo.Str(v);
				c.Parameters.Add(new SqliteParameter("@" + kv.Key, v ?? DBNull.Value));
			}
		return c;
	}

	int Sql(string sql, Vars vars = null) { using (var c = Cmd(sql, vars)) return c.ExecuteNonQuery(); }

	object Escalar(string expr, List<string> lits, Vars vars)
	{
		using (var c = Cmd(Desmascarar(Traduzir("SELECT " + expr), lits), vars)) { var o = c.ExecuteScalar(); return o is DBNull ? null : o; }
	}

	// a stored procedure: [0] its parameter names (declared in vars as NULL), [1] its body
	string[] Proc(string nome, Vars vars)
	{
		string[] p = null;
		try
		{
			using (var c = Cmd("SELECT params, corpo FROM __procedimentos WHERE nome = @n", new Vars { ["n"] = Nome(nome) }))
			using (var r = c.ExecuteReader()) if (r.Read()) p = new[] { r.GetString(0), r.GetString(1) };
		}
		catch (SqliteException) { }
		if (p == null) throw new Falha(2812, $"Could not find stored procedure '{nome}'.");
		foreach (var n in p[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) vars[n] = null;
		return p;
	}

	bool Existe(string nome)
	{
		using (var c = Cmd("SELECT count(*) FROM sqlite_master WHERE upper(name) = @n", new Vars { ["n"] = nome }))
			if (Convert.ToInt64(c.ExecuteScalar()) > 0) return true;
		try { Proc(nome, NovasVars()); return true; } catch (Falha) { return false; }
	}
	#endregion
}
