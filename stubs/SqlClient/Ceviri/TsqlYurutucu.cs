// Stand-in for Microsoft.Data.SqlClient: the work goes to PostgreSQL through Npgsql.
// This file: runs a T-SQL batch. ScriptDom splits it into statements; the control flow
// (IF/ELSE, BEGIN/END, WHILE, DECLARE/SET @v, SELECT @v = ..., RETURN, BEGIN TRAN/COMMIT/ROLLBACK,
// EXEC, RAISERROR, CREATE/DROP PROCEDURE, CREATE DATABASE, USE, BACKUP DATABASE through pg_dump) runs
// here, and each plain statement goes to PostgreSQL, written by PgYazici, with the variables it uses
// as $n parameters. UPDATE/DELETE ... FROM are reshaped for PostgreSQL (UpdateYaz, DeleteYaz).
//
// Stored procedures: CREATE PROCEDURE keeps the batch's text in public.tsql_prosedur; a call
// (CommandType.StoredProcedure or EXEC) parses that text and runs its statements here, with the
// parameters as variables; result sets go to the caller, OUTPUT parameters and RETURN come back.
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient.Ceviri;

/// <summary>
/// Runs a parsed T-SQL batch or stored procedure against PostgreSQL. ScriptDom statements are
/// walked here, and control flow, variables, transactions and procedure or function calls are
/// interpreted in C#; every other statement is rewritten into PostgreSQL SQL, with the variables it
/// reads bound as $n parameters. A Kapsam holds one scope's variables, row count, identity and
/// return value, and each nested procedure, function or dynamic-SQL call gets a new one, one level
/// deeper. Statements go to PostgreSQL through Calistir, which wraps each one in a savepoint while
/// a transaction is open without XACT_ABORT. Result sets collect in Kumeler, and affected-row
/// counts collect in Etkilenen.
/// </summary>
internal sealed class Degisken
{
    public TurBilgisi? Tur;          // declared T-SQL type (null: a command parameter typed by its value)
    public NpgsqlDbType? PgTur;      // type sent to PostgreSQL (null: untyped, PostgreSQL infers it)
    public object? Deger;

    public void Ata(object? v)
    {
        if (Tur is not null) { Deger = Tur.Uydur(v); PgTur = Tur.PgTur; }
        else { var (t, d) = TurEslem.Degerden(v); Deger = d; PgTur = t; }
    }
}

internal sealed class Kapsam
{
    public readonly Dictionary<string, Degisken> Degiskenler = new(StringComparer.OrdinalIgnoreCase);
    public decimal? Kimlik;
    public int SatirSayisi;
    public bool NoCount;
    public int? Donus;
    public object? DonusDegeri;
    public bool Fonksiyon;
    public int Derinlik;
}

internal static class AyristirmaOnbellegi
{
    private static readonly Dictionary<string, TSqlScript> Onbellek = new(StringComparer.Ordinal);

    public static TSqlScript Ayristir(string sql)
    {
        lock (Onbellek) if (Onbellek.TryGetValue(sql, out var s)) return s;
        var p = new TSql160Parser(true);
        var f = p.Parse(new StringReader(sql), out IList<ParseError> hatalar);
        if (hatalar.Count > 0)
        {
            var h = hatalar[0];
            throw new SqlException($"Incorrect syntax: {h.Message} (line {h.Line}, column {h.Column})", 102);
        }
        var script = (TSqlScript)f;
        lock (Onbellek)
        {
            if (Onbellek.Count > 5000) Onbellek.Clear();
            Onbellek[sql] = script;
        }
        return script;
    }

    public static IEnumerable<TSqlStatement> Deyimler(TSqlScript s) => s.Batches.SelectMany(b => b.Statements);
}

internal sealed class TsqlYurutucu
{
    private enum Akis { Devam, Kir, Surdur, Don }

    private readonly SqlConnection _bag;
    private readonly int _zaman;
    public readonly List<SonucKumesi> Kumeler = new();
    public int Etkilenen = -1;

    public TsqlYurutucu(SqlConnection bag, int zamanAsimi)
    {
        _bag = bag;
        _zaman = zamanAsimi;
    }

    private NpgsqlConnection Pg => _bag.Pg;

    // ================= entry points =================

    /// <summary>CommandType.Text: the command's parameters are the batch's variables.</summary>
    public void Toplu(string sql, SqlParameterCollection p)
    {
        var k = new Kapsam();
        foreach (var sp in p.Liste)
        {
            if (sp.Direction == ParameterDirection.ReturnValue) continue;
            var (t, d) = TurEslem.Parametre(sp);
            k.Degiskenler[sp.DegiskenAdi] = new Degisken { PgTur = t, Deger = d };
        }
        var script = AyristirmaOnbellegi.Ayristir(sql);
        Liste(AyristirmaOnbellegi.Deyimler(script).ToList(), k);
        foreach (var sp in p.Liste)
            if (sp.Direction is ParameterDirection.Output or ParameterDirection.InputOutput
                && k.Degiskenler.TryGetValue(sp.DegiskenAdi, out var d))
                sp.Value = d.Deger ?? DBNull.Value;
    }

    /// <summary>CommandType.StoredProcedure.</summary>
    public void Prosedur(string ad, SqlParameterCollection p)
    {
        var arg = new List<Arguman>();
        foreach (var sp in p.Liste)
        {
            if (sp.Direction == ParameterDirection.ReturnValue) continue;
            var (_, d) = TurEslem.Parametre(sp);
            arg.Add(new Arguman(sp.DegiskenAdi, d, sp.Direction != ParameterDirection.Input, sp));
        }
        var (donus, ciktilar) = ProsedurCagir(ad, arg, 0);
        foreach (var sp in p.Liste)
        {
            if (sp.Direction == ParameterDirection.ReturnValue) sp.Value = donus;
            else if (sp.Direction != ParameterDirection.Input && ciktilar.TryGetValue(sp.DegiskenAdi, out var v)) sp.Value = v ?? DBNull.Value;
        }
    }

    // ================= statements =================

    private Akis Liste(IList<TSqlStatement> liste, Kapsam k)
    {
        foreach (var s in liste)
        {
            var a = Deyim(s, k);
            if (a != Akis.Devam) return a;
        }
        return Akis.Devam;
    }

    private Akis Deyim(TSqlStatement s, Kapsam k)
    {
        switch (s)
        {
            case BeginEndBlockStatement b:
                return Liste(b.StatementList.Statements, k);
            case IfStatement i:
                if (Kosul(i.Predicate, k)) return Deyim(i.ThenStatement, k);
                return i.ElseStatement is null ? Akis.Devam : Deyim(i.ElseStatement, k);
            case WhileStatement w:
                while (Kosul(w.Predicate, k))
                {
                    var a = Deyim(w.Statement, k);
                    if (a == Akis.Kir) break;
                    if (a == Akis.Don) return a;
                }
                return Akis.Devam;
            case BreakStatement:
                return Akis.Kir;
            case ContinueStatement:
                return Akis.Surdur;
            case ReturnStatement r:
                if (r.Expression is not null)
                {
                    k.DonusDegeri = Deger(r.Expression, k);
                    if (!k.Fonksiyon) k.Donus = Convert.ToInt32(k.DonusDegeri ?? 0, CultureInfo.InvariantCulture);
                }
                return Akis.Don;
            case DeclareVariableStatement d:
                foreach (var e in d.Declarations)
                {
                    var v = new Degisken { Tur = TurEslem.Bul(e.DataType) };
                    v.Ata(e.Value is null ? null : Deger(e.Value, k));
                    k.Degiskenler[e.VariableName.Value] = v;
                }
                return Akis.Devam;
            case SetVariableStatement sv:
                DegiskenAta(sv.Variable.Name, sv.AssignmentKind, sv.Expression, k);
                return Akis.Devam;
            case PredicateSetStatement ps:
                if ((ps.Options & SetOptions.NoCount) != 0) k.NoCount = ps.IsOn;
                if ((ps.Options & SetOptions.XactAbort) != 0) _bag.XactAbort = ps.IsOn;
                return Akis.Devam;
            case SetIdentityInsertStatement:
            // SET TRANSACTION ISOLATION LEVEL changes nothing here, so every transaction begins at
            // READ COMMITTED, whereas SQL Server applies the chosen level to later transactions.
            // PRINT also sends nothing here, whereas SQL Server delivers the text to the client as
            // an informational message.
            case SetTransactionIsolationLevelStatement:
            case PrintStatement:
            case CreateLoginStatement:
            case CreateUserStatement:
            case AlterRoleStatement:
                // Explicit identity values need no switch in PostgreSQL (identity BY DEFAULT);
                // logins and roles: the server trusts local connections.
                return Akis.Devam;
            case BeginTransactionStatement:
                if (_bag.TranSayac == 0) _bag.PgTran = Pg.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                _bag.TranSayac++;
                return Akis.Devam;
            case CommitTransactionStatement:
                if (_bag.TranSayac == 0) throw new SqlException("The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.", 3902);
                if (_bag.TranSayac == 1 && _bag.DisTran is null) _bag.TranBitir(true);
                else _bag.TranSayac--;
                return Akis.Devam;
            case RollbackTransactionStatement:
                if (_bag.TranSayac == 0) throw new SqlException("The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.", 3903);
                _bag.TranBitir(false);
                return Akis.Devam;
            case RaiseErrorStatement re:
                Yukselt(re, k);
                return Akis.Devam;
            case ThrowStatement th:
                if (th.Message is null) throw new SqlException("THROW without arguments is only allowed inside a CATCH block.", 10704);
                // An error number below 50000 is passed through here unchanged, whereas SQL
                // Server's THROW rejects any number under 50000.
                throw new SqlException(Convert.ToString(Deger(th.Message, k), CultureInfo.InvariantCulture) ?? "",
                    Convert.ToInt32(Deger(th.ErrorNumber, k), CultureInfo.InvariantCulture));
            case ExecuteStatement ex:
                Calistir(ex.ExecuteSpecification, k);
                return Akis.Devam;
            case ProcedureStatementBody p:
                NesneSakla(p, p.ProcedureReference.Name.BaseIdentifier.Value, p is CreateProcedureStatement, p is AlterProcedureStatement);
                return Akis.Devam;
            case DropProcedureStatement dp:
                foreach (var o in dp.Objects)
                {
                    int n = Basit("DELETE FROM public.tsql_prosedur WHERE ad = $1", o.BaseIdentifier.Value.ToLowerInvariant());
                    if (n == 0 && !dp.IsIfExists)
                        throw new SqlException($"Cannot drop the procedure '{o.BaseIdentifier.Value}', because it does not exist or you do not have permission.", 3701);
                }
                return Akis.Devam;
            case CreateDatabaseStatement cd:
                VeritabaniOlustur(cd.DatabaseName.Value);
                return Akis.Devam;
            case DropDatabaseStatement dd:
                // Idle sessions the stand-in's pool keeps would stop PostgreSQL from dropping it.
                NpgsqlConnection.ClearAllPools();
                foreach (var d in dd.Databases)
                {
                    UyumKurucu.Unut(SqlConnection.PgVeritabani(d.Value));
                    Calistir("DROP DATABASE " + (dd.IsIfExists ? "IF EXISTS \"" : "\"") + SqlConnection.PgVeritabani(d.Value).Replace("\"", "\"\"") + "\"",
                        new List<NpgsqlParameter>(), null);
                }
                return Akis.Devam;
            case UseStatement u:
                _bag.ChangeDatabase(u.DatabaseName.Value);
                return Akis.Devam;
            case BackupDatabaseStatement bd:
                Yedekle(bd, k);
                return Akis.Devam;
            case DbccStatement db:
                Dbcc(db, k);
                return Akis.Devam;
            case FunctionStatementBody f:
                if (f.ReturnType is TableValuedFunctionReturnType)
                    throw new SqlException("Multi-statement table-valued functions are not run by the SQL Server stand-in (stubs/SqlClient/Ceviri).", 50000);
                NesneSakla(f, f.Name.BaseIdentifier.Value, f is CreateFunctionStatement, f is AlterFunctionStatement);
                return Akis.Devam;
            case DropFunctionStatement df:
                foreach (var o in df.Objects)
                {
                    int n = Basit("DELETE FROM public.tsql_prosedur WHERE ad = $1", o.BaseIdentifier.Value.ToLowerInvariant());
                    if (n == 0 && !df.IsIfExists)
                        throw new SqlException($"Cannot drop the function '{o.BaseIdentifier.Value}', because it does not exist or you do not have permission.", 3701);
                }
                Fonksiyonlar.Clear();
                return Akis.Devam;
            case CreateTriggerStatement:
                throw new SqlException("The SQL Server stand-in does not run CREATE TRIGGER (stubs/SqlClient/Ceviri).", 50000);
            default:
                Duz(s, k);
                return Akis.Devam;
        }
    }

    private void VeritabaniOlustur(string ad)
    {
        string pgAd = SqlConnection.PgVeritabani(ad);
        if (Basit("SELECT 1 FROM pg_database WHERE datname = $1", pgAd, sonucSay: true) > 0)
            throw new SqlException($"Database '{ad}' already exists. Choose a different database name.", 1801);
        Calistir("CREATE DATABASE \"" + pgAd.Replace("\"", "\"\"") + "\"", new List<NpgsqlParameter>(), null);
        UyumKurucu.Unut(pgAd);
    }

    /// <summary>BACKUP DATABASE [db] TO DISK = @YOL: PostgreSQL's pg_dump (custom format) writes the
    /// database to that file; the options (INIT, COPY_ONLY...) need nothing more, the file is always
    /// written anew.</summary>
    private void Yedekle(BackupDatabaseStatement bd, Kapsam k)
    {
        string db = bd.DatabaseName.Identifier?.Value ?? Convert.ToString(Deger(bd.DatabaseName.ValueExpression, k), CultureInfo.InvariantCulture) ?? "";
        var aygit = bd.Devices.FirstOrDefault(d => d.DeviceType == DeviceType.Disk || d.DeviceType == DeviceType.None)
            ?? throw new SqlException("The SQL Server stand-in backs up only TO DISK.", 3201);
        string yol = Convert.ToString(Deger(aygit.PhysicalDevice, k), CultureInfo.InvariantCulture) ?? "";
        string? klasor = Path.GetDirectoryName(Path.GetFullPath(yol));
        if (yol.Length == 0 || klasor is null || !Directory.Exists(klasor))
            throw new SqlException($"Cannot open backup device '{yol}'. Operating system error 3(The system cannot find the path specified.).", 3201);
        string pgBin = Environment.GetEnvironmentVariable("PG_BIN") is { Length: > 0 } b ? b : "/usr/lib/postgresql/15/bin";
        string dump = File.Exists(Path.Combine(pgBin, "pg_dump")) ? Path.Combine(pgBin, "pg_dump") : "pg_dump";
        var psi = new System.Diagnostics.ProcessStartInfo(dump,
            $"--format=custom --no-password --host={Pg.Host} --port={Pg.Port} --username=postgres --file=\"{yol.Replace("\"", "\\\"")}\" "
            + $"--dbname=\"{SqlConnection.PgVeritabani(db)}\"")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        System.Diagnostics.Process p;
        try { p = System.Diagnostics.Process.Start(psi)!; }
        catch (Exception ex) { throw new SqlException("BACKUP DATABASE is terminating abnormally. (pg_dump: " + ex.Message + ")", 3013, 16, ex); }
        using (p)
        {
            var hata = p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(_zaman > 0 ? _zaman * 1000 : int.MaxValue))
            {
                try { p.Kill(); } catch { }
                throw new SqlException("Execution Timeout Expired. The timeout period elapsed prior to completion of the operation or the server is not responding.", -2, 11);
            }
            if (p.ExitCode != 0)
                throw new SqlException("BACKUP DATABASE is terminating abnormally. (pg_dump: " + hata.Result.Trim() + ")", 3013);
        }
    }

    private void Dbcc(DbccStatement db, Kapsam k)
    {
        // Every DBCC command other than CHECKIDENT is accepted here and does nothing, whereas SQL
        // Server runs it.
        if (db.Command != DbccCommand.CheckIdent || db.Literals.Count == 0) return;
        string tablo = Convert.ToString(Deger(db.Literals[0].Value, k), CultureInfo.InvariantCulture) ?? "";
        var yeni = db.Literals.Count >= 3 ? Deger(db.Literals[2].Value, k) : null;
        var y = new Baglam();
        string pgAd = TabloAdi(tablo, y);
        var bilgi = TabloKatalogu.Bul(Pg, pgAd, tablo.Contains('#'));
        if (bilgi?.Kimlik is null) throw new SqlException($"'{tablo}' does not contain an identity column.", 7997);
        string seq = "pg_get_serial_sequence(" + Metin(pgAd) + ", " + Metin(bilgi.Kimlik) + ")";
        string sql = yeni is null
            ? $"SELECT setval({seq}, COALESCE((SELECT max(\"{bilgi.Kimlik}\") FROM {pgAd}), 0) + 1, false)"
            : $"SELECT setval({seq}, {Convert.ToInt64(yeni, CultureInfo.InvariantCulture) + 1}, false)";
        Calistir(sql, new List<NpgsqlParameter>(), null);
    }

    private static string Metin(string s) => "'" + s.Replace("'", "''") + "'";

    private static string TabloAdi(string tsqlAd, Baglam b)
    {
        var parca = tsqlAd.Split('.').Select(p => p.Trim().Trim('[', ']')).Where(p => p.Length > 0).ToList();
        string ad = parca.Count == 0 ? tsqlAd : parca[parca.Count - 1];
        return b.Tirnak(ad);
    }

    private void Yukselt(RaiseErrorStatement re, Kapsam k)
    {
        object? ilk = Deger(re.FirstParameter, k);
        int siddet = Convert.ToInt32(Deger(re.SecondParameter, k) ?? 16, CultureInfo.InvariantCulture);
        string mesaj = ilk is string m ? m : "Error " + ilk;
        if (ilk is string)
        {
            var argumanlar = re.OptionalParameters.Select(p => Deger(p, k)).ToList();
            int ai = 0;
            var sb = new StringBuilder();
            for (int i = 0; i < mesaj.Length; i++)
            {
                if (mesaj[i] == '%' && i + 1 < mesaj.Length)
                {
                    if (mesaj[i + 1] == '%') { sb.Append('%'); i++; continue; }
                    int j = i + 1;
                    while (j < mesaj.Length && !char.IsLetter(mesaj[j])) j++;
                    if (j < mesaj.Length)
                    {
                        sb.Append(ai < argumanlar.Count ? Convert.ToString(argumanlar[ai++], CultureInfo.InvariantCulture) : "");
                        i = j;
                        continue;
                    }
                }
                sb.Append(mesaj[i]);
            }
            mesaj = sb.ToString();
        }
        // A severity of 10 or less returns silently here, whereas SQL Server sends the formatted
        // text as an informational message. Severities above 25 are capped at 25 before the
        // exception is built.
        if (siddet > 10) throw new SqlException(mesaj, ilk is string ? 50000 : Convert.ToInt32(ilk, CultureInfo.InvariantCulture), (byte)Math.Min(siddet, 25));
    }

    private void DegiskenAta(string ad, AssignmentKind tur, ScalarExpression ifade, Kapsam k)
    {
        if (!k.Degiskenler.TryGetValue(ad, out var v)) throw new SqlException($"Must declare the scalar variable \"{ad}\".", 137);
        object? yeni = Deger(ifade, k);
        string op = PgYazici.Islec(tur);
        if (op.Length > 0) yeni = IfadeHesapla($"SELECT $1 {op} $2", k, (v.Deger, v.PgTur), yeni);
        v.Ata(yeni);
    }

    private object? IfadeHesapla(string sql, Kapsam k, (object? deger, NpgsqlDbType? tur) a, object? b)
    {
        var pars = new List<NpgsqlParameter> { Param(a.tur, a.deger) };
        var (bt, bd) = TurEslem.Degerden(b);
        pars.Add(Param(bt, bd));
        object? sonuc = null;
        Calistir(sql, pars, r => { if (r.Read()) sonuc = Oku(r, 0); });
        return sonuc;
    }

    // ================= expressions =================

    /// <summary>A scalar's value: literals and variables here, anything else through PostgreSQL.</summary>
    private object? Deger(ScalarExpression? e, Kapsam k)
    {
        switch (e)
        {
            case null: return null;
            case NullLiteral: return null;
            case IntegerLiteral i: return int.TryParse(i.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : (object)decimal.Parse(i.Value, CultureInfo.InvariantCulture);
            case StringLiteral s: return s.Value;
            case NumericLiteral d: return decimal.Parse(d.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            case VariableReference v:
                return k.Degiskenler.TryGetValue(v.Name, out var dv) ? dv.Deger : throw new SqlException($"Must declare the scalar variable \"{v.Name}\".", 137);
            case UnaryExpression { UnaryExpressionType: UnaryExpressionType.Negative, Expression: IntegerLiteral or NumericLiteral } u:
                // A negative literal (a parameter's default = -1): int, or decimal when it does not fit.
                return Deger(u.Expression, k) is int sayi ? -sayi : (object)-Convert.ToDecimal(Deger(u.Expression, k), CultureInfo.InvariantCulture);
            case ParenthesisExpression p:
                return Deger(p.Expression, k);
        }
        var b = new Baglam();
        var y = Yazici(e, b);
        string sql = "SELECT " + y.Yaz(e);
        object? sonuc = null;
        Calistir(sql, Bagla(b, k), r => { if (r.Read()) sonuc = Oku(r, 0); });
        return sonuc;
    }

    private bool Kosul(BooleanExpression e, Kapsam k)
    {
        var b = new Baglam();
        var y = Yazici(e, b);
        bool sonuc = false;
        Calistir("SELECT CASE WHEN " + y.Yaz(e) + " THEN 1 ELSE 0 END", Bagla(b, k), r => { if (r.Read()) sonuc = r.GetInt32(0) == 1; });
        return sonuc;
    }

    // ================= plain statements =================

    private void Duz(TSqlStatement s, Kapsam k)
    {
        var b = new Baglam();
        switch (s)
        {
            case SelectStatement sel:
                Secim(sel, b, k);
                return;
            case InsertStatement ins:
                Ekle(ins, b, k);
                return;
            case UpdateStatement up:
                Dml(UpdateYaz(up, b), b, k);
                return;
            case DeleteStatement del:
                Dml(DeleteYaz(del, b), b, k);
                return;
            case CreateTableStatement ct:
                TabloOlustur(ct, b);
                return;
            case AlterTableAddTableElementStatement or AlterTableAlterColumnStatement or AlterTableDropTableElementStatement
                or DropTableStatement or CreateIndexStatement or DropIndexStatement or CreateViewStatement or AlterViewStatement
                or CreateOrAlterViewStatement or DropViewStatement or TruncateTableStatement:
                Ddl(s, b, k);
                return;
            default:
                var y = Yazici(s, b);
                Dml(y.Yaz(s), b, k);
                return;
        }
    }

    private static IEnumerable<TSqlFragment> UstSorgular(QueryExpression q)
    {
        switch (q)
        {
            case QuerySpecification qs: yield return qs; break;
            case BinaryQueryExpression bq:
                foreach (var x in UstSorgular(bq.FirstQueryExpression)) yield return x;
                foreach (var x in UstSorgular(bq.SecondQueryExpression)) yield return x;
                break;
            case QueryParenthesisExpression qp:
                foreach (var x in UstSorgular(qp.QueryExpression)) yield return x;
                break;
        }
    }

    private void Secim(SelectStatement sel, Baglam b, Kapsam k)
    {
        var atamalar = sel.QueryExpression is QuerySpecification qs ? qs.SelectElements.OfType<SelectSetVariable>().ToList() : new();
        if (atamalar.Count == 0 && FonksiyonSecimi(sel, k)) return;
        var y = Yazici(sel, b, atamalar.Count == 0 ? UstSorgular(sel.QueryExpression) : null);
        if (sel.Into is { } into)
        {
            y.IntoSil(into);
            bool gecici = into.BaseIdentifier.Value.StartsWith("#", StringComparison.Ordinal);
            string sql = (gecici ? "CREATE TEMP TABLE " : "CREATE TABLE ") + y.Yaz(into) + " AS " + y.Yaz(sel);
            k.SatirSayisi = Calistir(sql, Bagla(b, k), null);
            TabloKatalogu.Unut();
            return;
        }
        string metin = y.Yaz(sel);
        if (atamalar.Count > 0)
        {
            // SELECT @a = x, @b = y ...: the last row's values, as SQL Server assigns row by row.
            object?[]? son = null;
            int n = 0;
            Calistir(metin, Bagla(b, k), r =>
            {
                while (r.Read())
                {
                    n++;
                    son = new object?[r.FieldCount];
                    for (int i = 0; i < r.FieldCount; i++) son[i] = Oku(r, i);
                }
            });
            if (son is not null)
                for (int i = 0; i < atamalar.Count; i++)
                {
                    var a = atamalar[i];
                    if (!k.Degiskenler.TryGetValue(a.Variable.Name, out var v)) throw new SqlException($"Must declare the scalar variable \"{a.Variable.Name}\".", 137);
                    string op = PgYazici.Islec(a.AssignmentKind);
                    // A compound operator such as += is applied once, to the last row's value,
                    // whereas SQL Server applies the assignment to each row in turn. With rows 1,
                    // 2 and 3 and @s starting at 0, @s += x gives 3 here but 6 in SQL Server.
                    v.Ata(op.Length == 0 ? son[i] : IfadeHesapla($"SELECT $1 {op} $2", k, (v.Deger, v.PgTur), son[i]));
                }
            k.SatirSayisi = n;
            return;
        }
        SonucKumesi? kume = null;
        Calistir(metin, Bagla(b, k), r => kume = KumeOku(r, b));
        Kumeler.Add(kume!);
        k.SatirSayisi = kume!.Satirlar.Count;
    }

    private void Ekle(InsertStatement ins, Baglam b, Kapsam k)
    {
        var spec = ins.InsertSpecification;
        if (spec.InsertSource is ExecuteInsertSource)
            throw new SqlException("INSERT ... EXEC is not run by the SQL Server stand-in.", 50000);
        TabloBilgisi? bilgi = null;
        string? pgAd = null;
        bool gecici = false;
        if (spec.Target is NamedTableReference hedef)
        {
            var ad = hedef.SchemaObject.BaseIdentifier.Value;
            gecici = ad.StartsWith("#", StringComparison.Ordinal);
            pgAd = b.Tirnak(ad);
            bilgi = TabloKatalogu.Bul(Pg, pgAd, gecici);
        }
        var y = Yazici(ins, b);
        if (bilgi is not null && spec.Columns.Count == 0 && bilgi.Kimlik is not null && spec.Target is NamedTableReference h2)
        {
            // INSERT INTO T VALUES (...) skips the identity column in SQL Server.
            string kolonlar = string.Join(", ", bilgi.Kolonlar.Select(c => "\"" + c + "\""));
            y.Isaretle(h2, () => y.Yaz(h2) + " (" + kolonlar + ")");
        }
        string sql = y.Yaz(ins);
        // Because identity columns are created BY DEFAULT, an explicit identity value is always
        // accepted here. SQL Server rejects it with error 544 unless IDENTITY_INSERT is on for
        // that table.
        bool acikKimlik = bilgi?.Kimlik is not null
            && spec.Columns.Any(c => c.MultiPartIdentifier.Identifiers.Last().Value.Equals(bilgi.Kimlik, StringComparison.OrdinalIgnoreCase));
        if (bilgi?.Kimlik is not null && !acikKimlik)
        {
            sql += " RETURNING \"" + bilgi.Kimlik + "\"";
            int n = 0;
            object? son = null;
            Calistir(sql, Bagla(b, k), r => { while (r.Read()) { n++; son = r.GetValue(0); } });
            if (n > 0)
            {
                k.Kimlik = Convert.ToDecimal(son, CultureInfo.InvariantCulture);
                _bag.SonKimlik = k.Kimlik;
            }
            SayiYaz(n, k);
            return;
        }
        int adet = Calistir(sql, Bagla(b, k), null);
        SayiYaz(adet, k);
        if (acikKimlik && pgAd is not null)
            // Explicit identity values (IDENTITY_INSERT / KeepIdentity): the next one follows the largest.
            Calistir($"SELECT setval(pg_get_serial_sequence({Metin(pgAd)}, {Metin(bilgi!.Kimlik!)}), "
                + $"COALESCE((SELECT max(\"{bilgi.Kimlik}\") FROM {pgAd}), 0) + 1, false)", new List<NpgsqlParameter>(), null);
    }

    private void Dml(string sql, Baglam b, Kapsam k) => SayiYaz(Calistir(sql, Bagla(b, k), null), k);

    private void SayiYaz(int n, Kapsam k)
    {
        k.SatirSayisi = Math.Max(n, 0);
        if (!k.NoCount && n >= 0) Etkilenen = (Etkilenen < 0 ? 0 : Etkilenen) + n;
    }

    // ---- UPDATE / DELETE with FROM: T-SQL names the target inside FROM; PostgreSQL must not ----

    private sealed class Duzlesik
    {
        public readonly List<TableReference> Tablolar = new();
        public readonly List<BooleanExpression> Kosullar = new();
    }

    private static void Duzlestir(TableReference t, Duzlesik d)
    {
        switch (t)
        {
            case QualifiedJoin { QualifiedJoinType: QualifiedJoinType.Inner } j:
                Duzlestir(j.FirstTableReference, d);
                Duzlestir(j.SecondTableReference, d);
                d.Kosullar.Add(j.SearchCondition);
                break;
            case UnqualifiedJoin { UnqualifiedJoinType: UnqualifiedJoinType.CrossJoin } u:
                Duzlestir(u.FirstTableReference, d);
                Duzlestir(u.SecondTableReference, d);
                break;
            case JoinParenthesisTableReference p:
                Duzlestir(p.Join, d);
                break;
            default:
                d.Tablolar.Add(t);
                break;
        }
    }

    private static NamedTableReference? HedefBul(IEnumerable<TableReference> tablolar, string ad) =>
        tablolar.OfType<NamedTableReference>().FirstOrDefault(n =>
            n.Alias is not null ? n.Alias.Value.Equals(ad, StringComparison.OrdinalIgnoreCase)
                                : n.SchemaObject.BaseIdentifier.Value.Equals(ad, StringComparison.OrdinalIgnoreCase));

    /// <summary>The target of UPDATE/DELETE anywhere in a FROM (inside outer joins and APPLYs too).</summary>
    private static NamedTableReference? AgactaBul(TableReference t, string ad) => t switch
    {
        JoinTableReference j => AgactaBul(j.FirstTableReference, ad) ?? AgactaBul(j.SecondTableReference, ad),
        JoinParenthesisTableReference p => AgactaBul(p.Join, ad),
        NamedTableReference n => HedefBul(new[] { n }, ad),
        _ => null,
    };

    /// <summary>"FROM-list WHERE tsql_hedef.ctid = T.ctid AND (where)": the target joined to its own row in the FROM.</summary>
    private static string CtidKosulu(NamedTableReference hedef, FromClause from, WhereClause? where, PgYazici y) =>
        string.Join(", ", from.TableReferences.Select(t => y.Yaz(t)))
        + " WHERE tsql_hedef.ctid = " + (hedef.Alias is null ? y.Yaz(hedef.SchemaObject.BaseIdentifier) : y.Yaz(hedef.Alias)) + ".ctid"
        + (where is null ? "" : " AND (" + y.Yaz(where.SearchCondition) + ")");

    private string UpdateYaz(UpdateStatement up, Baglam b)
    {
        var y = Yazici(up, b);
        var spec = up.UpdateSpecification;
        if (spec.FromClause is null || spec.Target is not NamedTableReference hedef || hedef.Alias is not null)
            return y.Yaz(up);
        var d = new Duzlesik();
        foreach (var t in spec.FromClause.TableReferences) Duzlestir(t, d);
        var bulunan = HedefBul(d.Tablolar, hedef.SchemaObject.BaseIdentifier.Value);
        string setler = string.Join(", ", spec.SetClauses.Select(c => y.Yaz(c)));
        if (bulunan is null)
        {
            // The target sits in an outer join or beside an APPLY, which PostgreSQL's UPDATE ... FROM
            // can't take: the FROM goes as written and the target row is matched by its ctid.
            var agacta = spec.FromClause.TableReferences.Select(t => AgactaBul(t, hedef.SchemaObject.BaseIdentifier.Value)).FirstOrDefault(t => t is not null);
            if (agacta is null) return y.Yaz(up);
            return "UPDATE " + y.Yaz(agacta.SchemaObject) + " AS tsql_hedef SET " + setler + " FROM " + CtidKosulu(agacta, spec.FromClause, spec.WhereClause, y);
        }
        var digerleri = d.Tablolar.Where(t => t != bulunan).Select(t => y.Yaz(t)).ToList();
        var kosullar = d.Kosullar.Select(c => "(" + y.Yaz(c) + ")").ToList();
        if (spec.WhereClause is not null) kosullar.Add("(" + y.Yaz(spec.WhereClause.SearchCondition) + ")");
        return "UPDATE " + y.Yaz(bulunan) + " SET " + setler
            + (digerleri.Count > 0 ? " FROM " + string.Join(", ", digerleri) : "")
            + (kosullar.Count > 0 ? " WHERE " + string.Join(" AND ", kosullar) : "");
    }

    private string DeleteYaz(DeleteStatement del, Baglam b)
    {
        var y = Yazici(del, b);
        var spec = del.DeleteSpecification;
        if (spec.FromClause is null || spec.Target is not NamedTableReference hedef)
            return y.Yaz(del);
        var d = new Duzlesik();
        foreach (var t in spec.FromClause.TableReferences) Duzlestir(t, d);
        if (HedefBul(d.Tablolar, hedef.SchemaObject.BaseIdentifier.Value) is null
            && spec.FromClause.TableReferences.Select(t => AgactaBul(t, hedef.SchemaObject.BaseIdentifier.Value)).FirstOrDefault(t => t is not null) is { } agacta)
            return "DELETE FROM " + y.Yaz(agacta.SchemaObject) + " AS tsql_hedef USING " + CtidKosulu(agacta, spec.FromClause, spec.WhereClause, y);
        var bulunan = HedefBul(d.Tablolar, hedef.SchemaObject.BaseIdentifier.Value) ?? hedef;
        var digerleri = d.Tablolar.Where(t => t != bulunan).Select(t => y.Yaz(t)).ToList();
        var kosullar = d.Kosullar.Select(c => "(" + y.Yaz(c) + ")").ToList();
        if (spec.WhereClause is not null) kosullar.Add("(" + y.Yaz(spec.WhereClause.SearchCondition) + ")");
        return "DELETE FROM " + y.Yaz(bulunan)
            + (digerleri.Count > 0 ? " USING " + string.Join(", ", digerleri) : "")
            + (kosullar.Count > 0 ? " WHERE " + string.Join(" AND ", kosullar) : "");
    }

    // ---- DDL ----

    private void TabloOlustur(CreateTableStatement ct, Baglam b)
    {
        var y = Yazici(ct, b);
        var ad = ct.SchemaObjectName.BaseIdentifier.Value;
        bool gecici = ad.StartsWith("#", StringComparison.Ordinal);
        var parcalar = new List<string>();
        var ekIndeksler = new List<string>();
        foreach (var c in ct.Definition.ColumnDefinitions)
        {
            parcalar.Add(KolonTanimi(c, y));
            if (c.Index is { } ix) ekIndeksler.Add(IndeksYaz(ix.Unique, ix.Name, ct.SchemaObjectName, ix.Columns, y));
        }
        foreach (var kisit in ct.Definition.TableConstraints) parcalar.Add(KisitTanimi(kisit, y));
        foreach (var ix in ct.Definition.Indexes) ekIndeksler.Add(IndeksYaz(ix.Unique, ix.Name, ct.SchemaObjectName, ix.Columns, y));
        string sql = (gecici ? "CREATE TEMP TABLE " : "CREATE TABLE ") + y.Yaz(ct.SchemaObjectName) + " (\n    "
            + string.Join(",\n    ", parcalar) + "\n)";
        Calistir(sql, Bagla(b, new Kapsam()), null);
        foreach (var i in ekIndeksler) Calistir(i, new List<NpgsqlParameter>(), null);
        TabloKatalogu.Unut();
        AdSozlugu.Ekle(Pg, new[] { ad }.Concat(ct.Definition.ColumnDefinitions.Select(c => c.ColumnIdentifier.Value))
                .Concat(ct.Definition.TableConstraints.Where(c => c.ConstraintIdentifier is not null).Select(c => c.ConstraintIdentifier.Value)));
    }

    private string KolonTanimi(ColumnDefinition c, PgYazici y)
    {
        if (c.ComputedColumnExpression is not null)
            throw new SqlException("Computed columns are not run by the SQL Server stand-in.", 50000);
        var sb = new StringBuilder(y.Yaz(c.ColumnIdentifier)).Append(' ').Append(TurEslem.Bul(c.DataType).PgAd);
        if (c.IdentityOptions is { } io)
        {
            sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
            if (io.IdentitySeed is not null || io.IdentityIncrement is not null)
                sb.Append(" (START WITH ").Append(io.IdentitySeed is null ? "1" : y.Yaz(io.IdentitySeed))
                  .Append(" INCREMENT BY ").Append(io.IdentityIncrement is null ? "1" : y.Yaz(io.IdentityIncrement)).Append(')');
        }
        if (c.DefaultConstraint is { } df) sb.Append(" DEFAULT ").Append(y.Yaz(df.Expression));
        foreach (var k in c.Constraints)
        {
            switch (k)
            {
                case NullableConstraintDefinition n: sb.Append(n.Nullable ? " NULL" : " NOT NULL"); break;
                case UniqueConstraintDefinition u:
                    if (u.ConstraintIdentifier is not null) sb.Append(" CONSTRAINT ").Append(y.Yaz(u.ConstraintIdentifier));
                    sb.Append(u.IsPrimaryKey ? " PRIMARY KEY" : " UNIQUE");
                    break;
                case CheckConstraintDefinition ch: sb.Append(" CHECK (").Append(y.Yaz(ch.CheckCondition)).Append(')'); break;
                case ForeignKeyConstraintDefinition fk:
                    if (fk.ConstraintIdentifier is not null) sb.Append(" CONSTRAINT ").Append(y.Yaz(fk.ConstraintIdentifier));
                    sb.Append(" REFERENCES ").Append(y.Yaz(fk.ReferenceTableName));
                    if (fk.ReferencedTableColumns.Count > 0) sb.Append(" (").Append(string.Join(", ", fk.ReferencedTableColumns.Select(x => y.Yaz(x)))).Append(')');
                    sb.Append(FkEylem(fk));
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only CASCADE and SET NULL are written. A SET DEFAULT action is left out, so PostgreSQL
    /// applies its default of NO ACTION, whereas SQL Server would set the referencing column to its
    /// default.
    /// </summary>
    private static string FkEylem(ForeignKeyConstraintDefinition fk) =>
        (fk.DeleteAction == DeleteUpdateAction.Cascade ? " ON DELETE CASCADE" : fk.DeleteAction == DeleteUpdateAction.SetNull ? " ON DELETE SET NULL" : "")
        + (fk.UpdateAction == DeleteUpdateAction.Cascade ? " ON UPDATE CASCADE" : fk.UpdateAction == DeleteUpdateAction.SetNull ? " ON UPDATE SET NULL" : "");

    private string KisitTanimi(ConstraintDefinition k, PgYazici y)
    {
        string ad = k.ConstraintIdentifier is null ? "" : "CONSTRAINT " + y.Yaz(k.ConstraintIdentifier) + " ";
        return k switch
        {
            UniqueConstraintDefinition u => ad + (u.IsPrimaryKey ? "PRIMARY KEY (" : "UNIQUE (")
                + string.Join(", ", u.Columns.Select(c => y.Yaz(c.Column))) + ")",
            ForeignKeyConstraintDefinition fk => ad + "FOREIGN KEY (" + string.Join(", ", fk.Columns.Select(c => y.Yaz(c))) + ") REFERENCES "
                + y.Yaz(fk.ReferenceTableName)
                + (fk.ReferencedTableColumns.Count > 0 ? " (" + string.Join(", ", fk.ReferencedTableColumns.Select(c => y.Yaz(c))) + ")" : "")
                + FkEylem(fk),
            CheckConstraintDefinition ch => ad + "CHECK (" + y.Yaz(ch.CheckCondition) + ")",
            _ => throw new SqlException("This table constraint is not run by the SQL Server stand-in: " + k.GetType().Name, 50000),
        };
    }

    private static string IndeksYaz(bool tekil, Identifier ad, SchemaObjectName tablo, IList<ColumnWithSortOrder> kolonlar, PgYazici y,
        IList<ColumnReferenceExpression>? dahil = null, BooleanExpression? suzgec = null) =>
        (tekil ? "CREATE UNIQUE INDEX " : "CREATE INDEX ") + y.Yaz(ad) + " ON " + y.Yaz(tablo) + " ("
        + string.Join(", ", kolonlar.Select(c => y.Yaz(c.Column) + (c.SortOrder == SortOrder.Descending ? " DESC" : ""))) + ")"
        + (dahil is { Count: > 0 } ? " INCLUDE (" + string.Join(", ", dahil.Select(c => y.Yaz(c))) + ")" : "")
        + (suzgec is null ? "" : " WHERE " + y.Yaz(suzgec));

    private void Ddl(TSqlStatement s, Baglam b, Kapsam k)
    {
        var y = Yazici(s, b);
        string sql;
        var adlar = new List<string>();
        switch (s)
        {
            case AlterTableAddTableElementStatement a:
                var ekler = a.Definition.ColumnDefinitions.Select(c => "ADD COLUMN " + KolonTanimi(c, y))
                    .Concat(a.Definition.TableConstraints.Select(c => c is DefaultConstraintDefinition dc
                        ? "ALTER COLUMN " + y.Yaz(dc.Column) + " SET DEFAULT " + y.Yaz(dc.Expression)
                        : "ADD " + KisitTanimi(c, y)));
                sql = "ALTER TABLE " + y.Yaz(a.SchemaObjectName) + " " + string.Join(", ", ekler);
                adlar.AddRange(a.Definition.ColumnDefinitions.Select(c => c.ColumnIdentifier.Value));
                break;
            case AlterTableAlterColumnStatement ac:
                string kol = y.Yaz(ac.ColumnIdentifier);
                var isler = new List<string>();
                if (ac.DataType is not null)
                {
                    string tur = TurEslem.Bul(ac.DataType).PgAd;
                    isler.Add($"ALTER COLUMN {kol} TYPE {tur} USING {kol}::{tur}");
                    isler.Add(ac.AlterTableAlterColumnOption == AlterTableAlterColumnOption.NotNull ? $"ALTER COLUMN {kol} SET NOT NULL" : $"ALTER COLUMN {kol} DROP NOT NULL");
                }
                sql = "ALTER TABLE " + y.Yaz(ac.SchemaObjectName) + " " + string.Join(", ", isler);
                break;
            case AlterTableDropTableElementStatement ad:
                sql = "ALTER TABLE " + y.Yaz(ad.SchemaObjectName) + " " + string.Join(", ", ad.AlterTableDropTableElements.Select(e =>
                    (e.TableElementType == TableElementType.Column ? "DROP COLUMN " : "DROP CONSTRAINT ") + (e.IsIfExists ? "IF EXISTS " : "") + y.Yaz(e.Name)));
                break;
            case CreateIndexStatement ci:
                sql = IndeksYaz(ci.Unique, ci.Name, ci.OnName, ci.Columns, y, ci.IncludeColumns, ci.FilterPredicate);
                adlar.Add(ci.Name.Value);
                break;
            case DropIndexStatement di:
                sql = "DROP INDEX " + (di.IsIfExists ? "IF EXISTS " : "") + string.Join(", ", di.DropIndexClauses.OfType<DropIndexClause>().Select(c => y.Yaz(c.Index)));
                break;
            case ViewStatementBody v:
                sql = (v is CreateViewStatement ? "CREATE VIEW " : "CREATE OR REPLACE VIEW ") + y.Yaz(v.SchemaObjectName)
                    + (v.Columns.Count > 0 ? " (" + string.Join(", ", v.Columns.Select(c => y.Yaz(c))) + ")" : "")
                    + " AS " + y.Yaz(v.SelectStatement);
                adlar.Add(v.SchemaObjectName.BaseIdentifier.Value);
                break;
            default:
                sql = y.Yaz(s);
                break;
        }
        Calistir(sql, Bagla(b, k), null);
        TabloKatalogu.Unut();
        if (adlar.Count > 0) AdSozlugu.Ekle(Pg, adlar);
    }

    // ================= procedures =================

    private sealed class Arguman
    {
        public Arguman(string? ad, object? deger, bool cikti, object? kaynak) { Ad = ad; Deger = deger; Cikti = cikti; Kaynak = kaynak; }
        public readonly string? Ad;
        public readonly object? Deger;
        public readonly bool Cikti;
        public readonly object? Kaynak;
    }

    /// <summary>CREATE PROCEDURE / CREATE FUNCTION: the statement's text goes to public.tsql_prosedur.</summary>
    private void NesneSakla(TSqlStatement p, string ad, bool olustur, bool degistir)
    {
        var tokenler = p.ScriptTokenStream;
        var sb = new StringBuilder();
        for (int i = p.FirstTokenIndex; i <= p.LastTokenIndex; i++) sb.Append(tokenler[i].Text);
        string metin = sb.ToString();
        string kucuk = ad.ToLowerInvariant();
        bool var = Basit("SELECT 1 FROM public.tsql_prosedur WHERE ad = $1", kucuk, sonucSay: true) > 0;
        if (olustur && var)
            throw new SqlException($"There is already an object named '{ad}' in the database.", 2714);
        if (degistir && !var)
            throw new SqlException($"Cannot alter '{ad}' because it does not exist.", 208);
        var pars = new List<NpgsqlParameter> { Param(null, kucuk), Param(null, metin) };
        Calistir("INSERT INTO public.tsql_prosedur (ad, metin) VALUES ($1, $2) ON CONFLICT (ad) DO UPDATE SET metin = EXCLUDED.metin, olusturma = localtimestamp",
            pars, null);
        AdSozlugu.Ekle(Pg, new[] { ad });
        Fonksiyonlar.Clear();
    }

    // ---- user functions ----

    private readonly Dictionary<string, FunctionStatementBody?> Fonksiyonlar = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A CREATE FUNCTION kept in this database, or null (also for built-in names).</summary>
    private FunctionStatementBody? Fonksiyon(string ad)
    {
        if (Fonksiyonlar.TryGetValue(ad, out var f)) return f;
        string? metin = null;
        Calistir("SELECT metin FROM public.tsql_prosedur WHERE ad = $1", new List<NpgsqlParameter> { Param(null, ad.ToLowerInvariant()) },
            r => { if (r.Read()) metin = r.GetString(0); });
        f = metin is null ? null : AyristirmaOnbellegi.Deyimler(AyristirmaOnbellegi.Ayristir(metin)).OfType<FunctionStatementBody>().FirstOrDefault();
        Fonksiyonlar[ad] = f;
        return f;
    }

    private PgYazici Yazici(TSqlFragment f, Baglam b, IEnumerable<TSqlFragment>? ustSeviye = null) => new(f, b, ustSeviye, Fonksiyon);

    /// <summary>SELECT dbo.F(@a, ...) [, dbo.G(...)] with no FROM, where F's body is more than one RETURN:
    /// the stand-in runs the body itself, as for a procedure, and gives one row.</summary>
    private bool FonksiyonSecimi(SelectStatement sel, Kapsam k)
    {
        if (sel.Into is not null || sel.QueryExpression is not QuerySpecification { FromClause: null, WhereClause: null } qs) return false;
        var ogeler = qs.SelectElements.OfType<SelectScalarExpression>().ToList();
        if (ogeler.Count != qs.SelectElements.Count || ogeler.Count == 0) return false;
        var cagrilar = new List<(SelectScalarExpression oge, FunctionCall cagri, FunctionStatementBody f)>();
        foreach (var o in ogeler)
        {
            if (o.Expression is not FunctionCall { CallTarget: not null } fc || Fonksiyon(fc.FunctionName.Value) is not { ReturnType: ScalarFunctionReturnType } f) return false;
            if (PgYazici.TekDonus(f) is not null) return false;
            cagrilar.Add((o, fc, f));
        }
        var kume = new SonucKumesi { Adlar = new string[cagrilar.Count], Turler = new Type[cagrilar.Count], TurAdlari = new string[cagrilar.Count] };
        var satir = new object[cagrilar.Count];
        for (int i = 0; i < cagrilar.Count; i++)
        {
            var (oge, cagri, f) = cagrilar[i];
            var fk = new Kapsam { Derinlik = k.Derinlik + 1, Fonksiyon = true };
            for (int j = 0; j < f.Parameters.Count; j++)
            {
                var p = f.Parameters[j];
                var v = new Degisken { Tur = TurEslem.Bul(p.DataType) };
                var arg = j < cagri.Parameters.Count && cagri.Parameters[j] is not DefaultLiteral ? cagri.Parameters[j] : p.Value;
                v.Ata(arg is null ? null : Deger(arg, k));
                fk.Degiskenler[p.VariableName.Value] = v;
            }
            Liste(f.StatementList?.Statements ?? (IList<TSqlStatement>)Array.Empty<TSqlStatement>(), fk);
            var tur = TurEslem.Bul(((ScalarFunctionReturnType)f.ReturnType).DataType);
            satir[i] = tur.Uydur(fk.DonusDegeri) ?? DBNull.Value;
            kume.Adlar[i] = oge.ColumnName?.Value ?? "";
            kume.Turler[i] = tur.ClrTur;
            kume.TurAdlari[i] = tur.PgAd;
        }
        kume.Satirlar.Add(satir);
        Kumeler.Add(kume);
        k.SatirSayisi = 1;
        return true;
    }

    private (int donus, Dictionary<string, object?> ciktilar) ProsedurCagir(string tamAd, List<Arguman> argumanlar, int derinlik)
    {
        if (derinlik > 32) throw new SqlException("Maximum stored procedure nesting level exceeded (limit 32).", 217);
        var parca = tamAd.Split('.').Select(x => x.Trim().Trim('[', ']')).Where(x => x.Length > 0).ToList();
        string ad = parca.Count == 0 ? tamAd : parca[parca.Count - 1];
        // sp_executesql always returns 0 here and hands back no OUTPUT values. SQL Server writes
        // the OUTPUT parameters declared in the definition string back to the caller's variables.
        if (ad.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) return (SpExecuteSql(argumanlar, derinlik), new());

        string? metin = null;
        Calistir("SELECT metin FROM public.tsql_prosedur WHERE ad = $1", new List<NpgsqlParameter> { Param(null, ad.ToLowerInvariant()) },
            r => { if (r.Read()) metin = r.GetString(0); });
        if (metin is null) throw new SqlException($"Could not find stored procedure '{ad}'.", 2812);
        var govde = AyristirmaOnbellegi.Deyimler(AyristirmaOnbellegi.Ayristir(metin)).OfType<ProcedureStatementBody>().First();

        var k = new Kapsam { Derinlik = derinlik + 1 };
        var kullanilan = new HashSet<Arguman>();
        for (int i = 0; i < govde.Parameters.Count; i++)
        {
            var p = govde.Parameters[i];
            string pAd = p.VariableName.Value;
            var arg = argumanlar.FirstOrDefault(a => a.Ad is not null && a.Ad.Equals(pAd, StringComparison.OrdinalIgnoreCase))
                      ?? (i < argumanlar.Count && argumanlar[i].Ad is null ? argumanlar[i] : null);
            var v = new Degisken { Tur = TurEslem.Bul(p.DataType) };
            if (arg is not null)
            {
                kullanilan.Add(arg);
                v.Ata(arg.Deger is DBNull ? null : arg.Deger);
            }
            else if (p.Value is not null) v.Ata(Deger(p.Value, k));
            else throw new SqlException($"Procedure or function '{ad}' expects parameter '{pAd}', which was not supplied.", 201);
            k.Degiskenler[pAd] = v;
        }
        var fazla = argumanlar.FirstOrDefault(a => !kullanilan.Contains(a));
        if (fazla is not null)
            throw new SqlException($"{ad} has no parameter {fazla.Ad ?? "(positional)"}, or too many arguments were specified.", 8144);

        Liste(govde.StatementList?.Statements ?? (IList<TSqlStatement>)Array.Empty<TSqlStatement>(), k);

        var ciktilar = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in govde.Parameters)
            if (p.Modifier == ParameterModifier.Output) ciktilar[p.VariableName.Value] = k.Degiskenler[p.VariableName.Value].Deger;
        return (k.Donus ?? 0, ciktilar);
    }

    /// <summary>EXEC sp_executesql N'sql', N'@A INT, @B NVARCHAR(10) OUTPUT', @A = 1, ...</summary>
    private int SpExecuteSql(List<Arguman> argumanlar, int derinlik)
    {
        if (argumanlar.Count == 0) throw new SqlException("Procedure expects parameter '@statement'.", 201);
        string sql = Convert.ToString(argumanlar[0].Deger, CultureInfo.InvariantCulture) ?? "";
        var k = new Kapsam { Derinlik = derinlik + 1 };
        if (argumanlar.Count > 1 && argumanlar[1].Deger is string tanim && tanim.Trim().Length > 0)
        {
            var govde = AyristirmaOnbellegi.Deyimler(AyristirmaOnbellegi.Ayristir("CREATE PROCEDURE tsql_sp_executesql " + tanim + " AS RETURN"))
                .OfType<ProcedureStatementBody>().First();
            var kalan = argumanlar.Skip(2).ToList();
            for (int i = 0; i < govde.Parameters.Count; i++)
            {
                var p = govde.Parameters[i];
                var arg = kalan.FirstOrDefault(a => a.Ad is not null && a.Ad.Equals(p.VariableName.Value, StringComparison.OrdinalIgnoreCase))
                          ?? (i < kalan.Count && kalan[i].Ad is null ? kalan[i] : null);
                var v = new Degisken { Tur = TurEslem.Bul(p.DataType) };
                // A declared parameter with no matching argument becomes null here. SQL Server
                // instead raises an error saying the parameterized query expects a parameter that
                // was not supplied.
                v.Ata(arg?.Deger);
                k.Degiskenler[p.VariableName.Value] = v;
            }
        }
        Liste(AyristirmaOnbellegi.Deyimler(AyristirmaOnbellegi.Ayristir(sql)).ToList(), k);
        return 0;
    }

    private void Calistir(ExecuteSpecification es, Kapsam k)
    {
        switch (es.ExecutableEntity)
        {
            case ExecutableStringList sl:
                // EXEC('...' + @x): dynamic SQL runs in its own scope, without the caller's variables.
                string sql = string.Concat(sl.Strings.Select(s => Convert.ToString(Deger(s, k), CultureInfo.InvariantCulture)));
                Liste(AyristirmaOnbellegi.Deyimler(AyristirmaOnbellegi.Ayristir(sql)).ToList(), new Kapsam { Derinlik = k.Derinlik + 1 });
                return;
            case ExecutableProcedureReference pr:
                string ad;
                if (pr.ProcedureReference.ProcedureReference is { } r) ad = r.Name.BaseIdentifier.Value;
                else ad = Convert.ToString(Deger(pr.ProcedureReference.ProcedureVariable, k), CultureInfo.InvariantCulture) ?? "";
                var argumanlar = pr.Parameters.Select(p => new Arguman(p.Variable?.Name,
                    p.ParameterValue is ColumnReferenceExpression c && c.ColumnType == ColumnType.Regular && c.MultiPartIdentifier.Count == 1
                        ? c.MultiPartIdentifier.Identifiers[0].Value   // EXEC P @A = literal word: a string in T-SQL
                        : p.ParameterValue is DefaultLiteral ? null : Deger(p.ParameterValue, k),
                    p.IsOutput, p.ParameterValue)).ToList();
                var (donus, ciktilar) = ProsedurCagir(ad, argumanlar, k.Derinlik);
                // Only OUTPUT arguments written as @name = @var get a value back, because the
                // lookup in ciktilar is by name. A positional OUTPUT argument is left unchanged
                // here, whereas SQL Server maps it to the parameter in the same position.
                foreach (var a in argumanlar.Where(a => a.Cikti && a.Kaynak is VariableReference))
                {
                    var hedef = (VariableReference)a.Kaynak!;
                    string? pAd = a.Ad;
                    if (pAd is not null && ciktilar.TryGetValue(pAd, out var v) && k.Degiskenler.TryGetValue(hedef.Name, out var dv)) dv.Ata(v);
                }
                if (es.Variable is { } rv && k.Degiskenler.TryGetValue(rv.Name, out var rd)) rd.Ata(donus);
                return;
            default:
                throw new SqlException("This EXEC form is not run by the SQL Server stand-in.", 50000);
        }
    }

    // ================= PostgreSQL =================

    private static NpgsqlParameter Param(NpgsqlDbType? tur, object? deger)
    {
        var p = new NpgsqlParameter { Value = deger ?? DBNull.Value };
        if (tur is { } t) p.NpgsqlDbType = t;
        else p.NpgsqlDbType = NpgsqlDbType.Unknown;
        return p;
    }

    /// <summary>Values for $1, $2... of a written statement, from the scope's variables.</summary>
    private List<NpgsqlParameter> Bagla(Baglam b, Kapsam k)
    {
        var l = new List<NpgsqlParameter>(b.Parametreler.Count);
        foreach (var ad in b.Parametreler)
        {
            if (ad.StartsWith("?null:", StringComparison.Ordinal))
            {
                string v = ad.Substring(6);
                if (!k.Degiskenler.TryGetValue(v, out var d)) throw new SqlException($"Must declare the scalar variable \"{v}\".", 137);
                l.Add(Param(NpgsqlDbType.Boolean, d.Deger is null));
                continue;
            }
            if (ad.StartsWith("@@", StringComparison.Ordinal))
            {
                // @@ERROR is always 0 here, whereas SQL Server gives the error number of the last
                // statement. @@VERSION and @@SERVERNAME report the PostgreSQL server's version and
                // host rather than SQL Server values.
                l.Add(ad switch
                {
                    "@@ROWCOUNT" => Param(NpgsqlDbType.Integer, k.SatirSayisi),
                    "@@SCOPE_IDENTITY" => Param(NpgsqlDbType.Numeric, k.Kimlik),
                    "@@IDENTITY" => Param(NpgsqlDbType.Numeric, _bag.SonKimlik),
                    "@@TRANCOUNT" => Param(NpgsqlDbType.Integer, _bag.TranSayac),
                    "@@ERROR" => Param(NpgsqlDbType.Integer, 0),
                    "@@SPID" => Param(NpgsqlDbType.Integer, Pg.ProcessID),
                    "@@VERSION" => Param(NpgsqlDbType.Text, "Microsoft SQL Server stand-in on " + Pg.PostgreSqlVersion),
                    "@@SERVERNAME" => Param(NpgsqlDbType.Text, Pg.Host ?? ""),
                    _ => throw new SqlException($"The global variable {ad} is not provided by the SQL Server stand-in.", 50000),
                });
                continue;
            }
            if (!k.Degiskenler.TryGetValue(ad, out var dg)) throw new SqlException($"Must declare the scalar variable \"{ad}\".", 137);
            l.Add(Param(dg.PgTur, dg.Deger));
        }
        return l;
    }

    private int Basit(string sql, string arg, bool sonucSay = false)
    {
        int n = 0;
        var pars = new List<NpgsqlParameter> { Param(null, arg) };
        if (sonucSay) { Calistir(sql, pars, r => { while (r.Read()) n++; }); return n; }
        return Calistir(sql, pars, null);
    }

    /// <summary>Runs one PostgreSQL statement. Inside a transaction without XACT_ABORT a failing
    /// statement is undone alone (a savepoint), as SQL Server does; with XACT_ABORT, or in a
    /// transaction the batch began, the whole transaction goes.</summary>
    private int Calistir(string sql, List<NpgsqlParameter> pars, Action<NpgsqlDataReader>? oku)
    {
        bool kayitNoktasi = _bag.PgTran is not null && !_bag.XactAbort;
        if (kayitNoktasi) using (var s = new NpgsqlCommand("SAVEPOINT tsql_sp", Pg)) s.ExecuteNonQuery();
        try
        {
            using var cmd = new NpgsqlCommand(sql, Pg) { CommandTimeout = _zaman };
            foreach (var p in pars) cmd.Parameters.Add(p);
            if (oku is null) return cmd.ExecuteNonQuery();
            using var r = cmd.ExecuteReader();
            oku(r);
            while (r.NextResult()) { }
            return r.RecordsAffected;
        }
        catch (Exception ex) when (ex is not SqlException)
        {
            if (kayitNoktasi)
            {
                try { using var s = new NpgsqlCommand("ROLLBACK TO SAVEPOINT tsql_sp", Pg); s.ExecuteNonQuery(); } catch { }
            }
            else if (_bag.PgTran is not null && (_bag.DisTran is null || _bag.XactAbort))
            {
                try { _bag.TranBitir(false); } catch { }
            }
            var hata = HataCevirici.Cevir(ex);
            if (Environment.GetEnvironmentVariable("TSQL_IZ") == "1")
                Console.Error.WriteLine("[tsql] " + hata.Message + "\n  " + sql);
            throw hata;
        }
    }

    private static object? Oku(NpgsqlDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        object v;
        try { v = r.GetValue(i); }
        // PostgreSQL keeps every digit of a chain of numeric products and quotients; SQL Server caps them at 38
        // and rounds the scale. A value too wide for decimal is read from its binary form, to decimal's 28 digits.
        catch (OverflowException) when (r.GetDataTypeName(i) == "numeric") { v = GenisNumeric(r, i); }
        return v switch { uint u => (int)u, char c => c.ToString(), _ => v };
    }

    /// <summary>A numeric's binary form: digit count, weight, sign, scale, then base-10000 digits, the first at 10000^weight.</summary>
    private static decimal GenisNumeric(NpgsqlDataReader r, int i)
    {
        var m = new MemoryStream();
        using (var s = r.GetStream(i)) s.CopyTo(m);
        byte[] b = m.ToArray();
        int Al(int k) => (b[k] << 8) | b[k + 1];
        int agirlik = (short)Al(2);
        decimal v = 0m;
        for (int k = 0; k < Al(0); k++)
        {
            decimal d = Al(8 + 2 * k);
            for (int j = agirlik - k; j > 0; j--) d *= 10000m;
            for (int j = agirlik - k; j < 0; j++) d /= 10000m;
            v += d;
        }
        return Al(4) == 0x4000 ? -v : v;
    }

    private SonucKumesi KumeOku(NpgsqlDataReader r, Baglam b)
    {
        int n = r.FieldCount;
        var kume = new SonucKumesi { Adlar = new string[n], Turler = new Type[n], TurAdlari = new string[n] };
        for (int i = 0; i < n; i++)
        {
            string ad = r.GetName(i);
            kume.Adlar[i] = ad == "?column?" ? "" : b.Adlar.TryGetValue(ad, out var a) ? a : AdSozlugu.Bul(Pg, ad) ?? ad;
            var t = r.GetFieldType(i);
            kume.Turler[i] = t == typeof(uint) ? typeof(int) : t == typeof(char) ? typeof(string) : t;
            kume.TurAdlari[i] = r.GetDataTypeName(i) switch
            {
                "integer" => "int", "bigint" => "bigint", "smallint" => "smallint", "boolean" => "bit", "numeric" => "decimal",
                "double precision" => "float", "real" => "real", "text" or "character varying" => "nvarchar", "character" => "nchar",
                "uuid" => "uniqueidentifier", "bytea" => "varbinary", "date" => "date",
                string s when s.StartsWith("timestamp", StringComparison.Ordinal) => "datetime",
                string s => s,
            };
        }
        while (r.Read())
        {
            var satir = new object[n];
            for (int i = 0; i < n; i++) satir[i] = Oku(r, i) ?? DBNull.Value;
            kume.Satirlar.Add(satir);
        }
        return kume;
    }
}
