// Stand-in for Microsoft.Data.SqlClient: the work goes to PostgreSQL through Npgsql.
// This file: writes one parsed T-SQL statement (or expression) as PostgreSQL text.
//
// How it works: ScriptDom parses the T-SQL into fragments over a token stream. The visitor below
// marks the fragments PostgreSQL spells differently ("özel" ranges, each with a writer); Yaz()
// then walks the tokens, copying plain ones (keywords, operators, literals) and handing a marked
// range to its writer, which may in turn write its children with Yaz(child). No regular
// expression ever runs over the text. To support a new T-SQL construct, add an ExplicitVisit
// override that marks its fragment.
//
// Identifiers: every table, column and alias name is written lower-case and double-quoted
// ([KODU], KODU and Kodu all become "kodu"); the spelling the query used is kept in
// Baglam.Adlar, so result columns come back named as the query wrote them.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Microsoft.Data.SqlClient.Ceviri;

/// <summary>What one written statement needs from its executor: the variables behind $1, $2...
/// and the spelling of the names it used.</summary>
internal sealed class Baglam
{
    /// <summary>Entries: "@X" a variable, "@@ROWCOUNT" etc. a global, "?null:@X" whether @X is NULL, "@@SCOPE_IDENTITY".</summary>
    public readonly List<string> Parametreler = new();
    public readonly Dictionary<string, string> Adlar = new(StringComparer.Ordinal);

    public string Param(string ad)
    {
        int i = Parametreler.FindIndex(p => string.Equals(p, ad, StringComparison.OrdinalIgnoreCase));
        if (i < 0) { Parametreler.Add(ad); i = Parametreler.Count - 1; }
        return "$" + (i + 1).ToString(CultureInfo.InvariantCulture);
    }

    public string Tirnak(string ad)
    {
        string k = ad.ToLowerInvariant();
        if (!Adlar.ContainsKey(k)) Adlar[k] = ad;
        return "\"" + k.Replace("\"", "\"\"") + "\"";
    }
}

internal sealed class PgYazici : TSqlFragmentVisitor
{
    private sealed class Ozel
    {
        public int Bas, Son, Sira;
        public Func<string> Yaz = () => "";
    }

    private readonly IList<TSqlParserToken> _t;
    private readonly Baglam _b;
    private readonly Dictionary<int, List<Ozel>> _oz = new();
    private readonly HashSet<Ozel> _aktif = new();
    private readonly HashSet<TSqlFragment> _ustSeviye;
    private readonly HashSet<TSqlFragment> _isimsiz = new();
    private int _sira;
    private readonly Func<string, FunctionStatementBody?>? _fonksiyon;
    private readonly Dictionary<string, Func<string>>? _yerine;

    /// <param name="ustSeviye">Query specifications whose rows are the result set: their unnamed
    /// expressions come back without a name, as in SQL Server.</param>
    /// <param name="fonksiyon">Finds a user function (CREATE FUNCTION kept by the stand-in) by name.</param>
    /// <param name="yerine">Inside an inlined function body: its parameters, written as the call's arguments.</param>
    public PgYazici(TSqlFragment kok, Baglam b, IEnumerable<TSqlFragment>? ustSeviye = null,
        Func<string, FunctionStatementBody?>? fonksiyon = null, Dictionary<string, Func<string>>? yerine = null)
    {
        _t = kok.ScriptTokenStream;
        _b = b;
        _ustSeviye = new HashSet<TSqlFragment>(ustSeviye ?? Array.Empty<TSqlFragment>());
        _fonksiyon = fonksiyon;
        _yerine = yerine;
        kok.Accept(this);
    }

    public Baglam Baglam => _b;

    /// <summary>Marks a token range to be written by <paramref name="yaz"/> (first marked wins on equal ranges).</summary>
    public void Isaretle(int bas, int son, Func<string> yaz)
    {
        if (bas < 0 || son < bas) return;
        var o = new Ozel { Bas = bas, Son = son, Sira = _sira++, Yaz = yaz };
        if (!_oz.TryGetValue(bas, out var l)) _oz[bas] = l = new List<Ozel>();
        l.Add(o);
    }

    public void Isaretle(TSqlFragment? f, Func<string> yaz)
    {
        if (f is not null) Isaretle(f.FirstTokenIndex, f.LastTokenIndex, yaz);
    }

    public void Sil(TSqlFragment? f) => Isaretle(f, () => "");

    public string Yaz(TSqlFragment? f) => f is null ? "" : Yaz(f.FirstTokenIndex, f.LastTokenIndex);

    public string Yaz(int bas, int son)
    {
        var sb = new StringBuilder();
        for (int i = bas; i <= son;)
        {
            var o = Sec(i, son);
            if (o is not null)
            {
                _aktif.Add(o);
                try { sb.Append(o.Yaz()); }
                finally { _aktif.Remove(o); }
                i = o.Son + 1;
                continue;
            }
            var t = _t[i];
            switch (t.TokenType)
            {
                case TSqlTokenType.SingleLineComment:
                case TSqlTokenType.MultilineComment:
                case TSqlTokenType.Semicolon:
                    sb.Append(' ');
                    break;
                case TSqlTokenType.UnicodeStringLiteral:
                    sb.Append(t.Text.Substring(1));
                    break;
                case TSqlTokenType.Variable:
                    sb.Append(_b.Param(t.Text));
                    break;
                case TSqlTokenType.QuotedIdentifier:
                    sb.Append(_b.Tirnak(t.Text.Substring(1, t.Text.Length - 2).Replace("]]", "]").Replace("\"\"", "\"")));
                    break;
                case TSqlTokenType.Collate:
                    // COLLATE Turkish_CI_AS: the database's own (ICU tr-TR) collation stands for it.
                    int j = i + 1;
                    while (j <= son && _t[j].TokenType == TSqlTokenType.WhiteSpace) j++;
                    var oz2 = j <= son ? Sec(j, son) : null;
                    i = oz2 is not null ? oz2.Son + 1 : j + 1;
                    continue;
                case TSqlTokenType.HexLiteral:
                    sb.Append("'\\x").Append(t.Text.Substring(2)).Append("'::bytea");
                    break;
                case TSqlTokenType.Money:
                    sb.Append(t.Text.TrimStart('$', '£', '€', '¥'));
                    break;
                default:
                    sb.Append(t.Text);
                    break;
            }
            i++;
        }
        return sb.ToString();
    }

    private Ozel? Sec(int i, int son)
    {
        if (!_oz.TryGetValue(i, out var l)) return null;
        Ozel? sec = null;
        foreach (var o in l)
        {
            if (o.Son > son || _aktif.Contains(o)) continue;
            if (sec is null || o.Son > sec.Son || (o.Son == sec.Son && o.Sira < sec.Sira)) sec = o;
        }
        return sec;
    }

    private int Onceki(int i, TSqlTokenType tur)
    {
        for (int k = i - 1; k >= 0; k--)
        {
            if (_t[k].TokenType == tur) return k;
            if (_t[k].TokenType is not (TSqlTokenType.WhiteSpace or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment)) return -1;
        }
        return -1;
    }

    // ---------------- names ----------------

    public override void ExplicitVisit(Identifier node)
    {
        Isaretle(node, () => _b.Tirnak(node.Value));
        base.ExplicitVisit(node);
    }

    /// <summary>dbo. and database prefixes go: the database is the connection's, the schema public.</summary>
    public override void ExplicitVisit(SchemaObjectName node)
    {
        Isaretle(node, () => SemaAdi(node));
        base.ExplicitVisit(node);
    }

    public string SemaAdi(SchemaObjectName node)
    {
        var sema = node.SchemaIdentifier;
        string ad = Yaz(node.BaseIdentifier);
        return sema is null || sema.Value.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? ad : Yaz(sema) + "." + ad;
    }

    public override void ExplicitVisit(ColumnReferenceExpression node)
    {
        var ids = node.MultiPartIdentifier?.Identifiers;
        if (ids is { Count: >= 3 })
            Isaretle(node, () => Yaz(ids[ids.Count - 2]) + "." + Yaz(ids[ids.Count - 1]));
        base.ExplicitVisit(node);
    }

    /// <summary>Table hints (NOLOCK, UPDLOCK, HOLDLOCK, ROWLOCK...) are dropped: PostgreSQL readers never block.</summary>
    public override void ExplicitVisit(NamedTableReference node)
    {
        Isaretle(node, () => Yaz(node.SchemaObject) + (node.Alias is null ? "" : " AS " + Yaz(node.Alias)));
        base.ExplicitVisit(node);
    }

    // ---------------- queries ----------------

    public override void ExplicitVisit(QuerySpecification node)
    {
        if (node.TopRowFilter is { } top)
        {
            Sil(top);
            Isaretle(node, () => Yaz(node) + " LIMIT " + Yaz(top.Expression));
        }
        if (_ustSeviye.Contains(node))
            foreach (var e in node.SelectElements)
                if (e is SelectScalarExpression s && s.ColumnName is null && s.Expression is not ColumnReferenceExpression)
                    _isimsiz.Add(s);
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(SelectScalarExpression node)
    {
        if (node.ColumnName is { } ad)
        {
            string deger = ad.Identifier?.Value ?? ad.ValueExpression switch
            {
                StringLiteral sl => sl.Value,
                _ => ad.Value,
            };
            Isaretle(node, () => Yaz(node.Expression) + " AS " + _b.Tirnak(deger));
        }
        else if (_isimsiz.Contains(node))
            Isaretle(node, () => Yaz(node.Expression) + " AS \"?column?\"");
        base.ExplicitVisit(node);
    }

    /// <summary>SELECT @v = expr: the executor reads the value; here only the expression is written.</summary>
    public override void ExplicitVisit(SelectSetVariable node)
    {
        Isaretle(node, () => Yaz(node.Expression));
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(WithCtesAndXmlNamespaces node)
    {
        bool ozyineli = node.CommonTableExpressions.Any(c => new AdArayici(c.ExpressionName.Value).Bul(c.QueryExpression));
        if (ozyineli && _t[node.FirstTokenIndex].TokenType == TSqlTokenType.With)
            Isaretle(node.FirstTokenIndex, node.FirstTokenIndex, () => "WITH RECURSIVE");
        base.ExplicitVisit(node);
    }

    private sealed class AdArayici : TSqlFragmentVisitor
    {
        private readonly string _ad;
        private bool _var;
        public AdArayici(string ad) => _ad = ad;
        public bool Bul(TSqlFragment f) { f.Accept(this); return _var; }
        public override void ExplicitVisit(NamedTableReference node)
        {
            if (string.Equals(node.SchemaObject.BaseIdentifier.Value, _ad, StringComparison.OrdinalIgnoreCase)) _var = true;
            base.ExplicitVisit(node);
        }
    }

    /// <summary>The string-aggregation idiom (SELECT ', ' + X FROM ... ORDER BY ... FOR XML PATH('')[, TYPE]),
    /// and its .value('.', 'nvarchar(max)'), as string_agg over the subquery's rows in their order: NULL for no
    /// rows; without TYPE, &amp; &lt; &gt; come escaped as in XML text.</summary>
    public override void ExplicitVisit(ScalarSubquery node)
    {
        if (XmlBirlestirme(node) is { } x)
        {
            int f = x.FirstTokenIndex;
            while (f > node.FirstTokenIndex && _t[f].TokenType != TSqlTokenType.For) f--;
            Isaretle(f, x.LastTokenIndex, () => "");
            bool tip = x.Options.Any(o => o.OptionKind == XmlForClauseOptions.Type);
            string v = tip ? "CAST(v AS text)" : "replace(replace(replace(CAST(v AS text), '&', '&amp;'), '<', '&lt;'), '>', '&gt;')";
            Isaretle(node, () => "(SELECT string_agg(" + v + ", '' ORDER BY n) FROM unnest(ARRAY(" + Yaz(node.QueryExpression)
                + ")) WITH ORDINALITY AS tsql_xml(v, n))");
        }
        base.ExplicitVisit(node);
    }

    /// <summary>The FOR XML PATH('') clause of a subquery of one unnamed expression (the idiom above), or null.</summary>
    private static XmlForClause? XmlBirlestirme(ScalarSubquery sq) =>
        sq.QueryExpression is QuerySpecification { ForClause: XmlForClause x } q
        && x.Options.Any(o => o.OptionKind == XmlForClauseOptions.Path && o.Value is StringLiteral { Value: "" })
        && x.Options.All(o => o.OptionKind is XmlForClauseOptions.Path or XmlForClauseOptions.Type)
        && q.SelectElements is [SelectScalarExpression { ColumnName: null, Expression: not ColumnReferenceExpression }]
            ? x : null;

    public override void ExplicitVisit(UnqualifiedJoin node)
    {
        if (node.UnqualifiedJoinType == UnqualifiedJoinType.CrossApply)
            Isaretle(node, () => Yaz(node.FirstTableReference) + " CROSS JOIN LATERAL " + Yaz(node.SecondTableReference));
        else if (node.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply)
            Isaretle(node, () => Yaz(node.FirstTableReference) + " LEFT JOIN LATERAL " + Yaz(node.SecondTableReference) + " ON TRUE");
        base.ExplicitVisit(node);
    }

    /// <summary>UPDATE ... SET T.X = v: PostgreSQL takes the bare column; X += v becomes X = X + v.</summary>
    public override void ExplicitVisit(AssignmentSetClause node)
    {
        if (node.Column is { } kol)
        {
            var ids = kol.MultiPartIdentifier.Identifiers;
            Isaretle(node, () =>
            {
                string k = Yaz(ids[ids.Count - 1]);
                string op = Islec(node.AssignmentKind);
                return op.Length == 0 ? k + " = " + Yaz(node.NewValue) : k + " = " + k + " " + op + " (" + Yaz(node.NewValue) + ")";
            });
        }
        base.ExplicitVisit(node);
    }

    public static string Islec(AssignmentKind k) => k switch
    {
        AssignmentKind.AddEquals => "+", AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*",
        AssignmentKind.DivideEquals => "/", AssignmentKind.ModEquals => "%", _ => "",
    };

    // ---------------- expressions ----------------

    public override void ExplicitVisit(VariableReference node)
    {
        if (_yerine is not null && _yerine.TryGetValue(node.Name, out var arg)) Isaretle(node, () => "(" + arg() + ")");
        else Isaretle(node, () => _b.Param(node.Name));
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(GlobalVariableExpression node)
    {
        Isaretle(node, () => _b.Param(node.Name.ToUpperInvariant()));
        base.ExplicitVisit(node);
    }

    /// <summary>@P IS NULL is answered by the executor (a bool parameter), so an untyped NULL never has to be typed.</summary>
    public override void ExplicitVisit(BooleanIsNullExpression node)
    {
        if (node.Expression is VariableReference v && _yerine?.ContainsKey(v.Name) != true)
            Isaretle(node, () => (node.IsNot ? "NOT " : "") + _b.Param("?null:" + v.Name));
        base.ExplicitVisit(node);
    }

    /// <summary>LIKE compares case-insensitively (Turkish_CI_AS), with no escape character unless one is given.</summary>
    public override void ExplicitVisit(LikePredicate node)
    {
        Isaretle(node, () => "CAST(" + Yaz(node.FirstExpression) + " AS text)" + (node.NotDefined ? " NOT" : "") + " ILIKE "
            + Yaz(node.SecondExpression) + " ESCAPE " + (node.EscapeExpression is null ? "''" : Yaz(node.EscapeExpression)));
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(SqlDataTypeReference node)
    {
        Isaretle(node, () => TurEslem.Bul(node, cast: true).PgAd);
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(UserDataTypeReference node)
    {
        Isaretle(node, () => TurEslem.Bul(node, cast: true).PgAd);
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(XmlDataTypeReference node)
    {
        Isaretle(node, () => "xml");
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(ConvertCall node)
    {
        Isaretle(node, () => Donustur(node.DataType, node.Parameter, node.Style, dene: false));
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(TryConvertCall node)
    {
        Isaretle(node, () => Donustur(node.DataType, node.Parameter, node.Style, dene: true));
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(TryCastCall node)
    {
        Isaretle(node, () => Donustur(node.DataType, node.Parameter, null, dene: true));
        base.ExplicitVisit(node);
    }

    private string Donustur(DataTypeReference tur, ScalarExpression deger, ScalarExpression? stil, bool dene)
    {
        var tb = TurEslem.Bul(tur, cast: true);
        string d = Yaz(deger);
        if (stil is not null)
        {
            if (tb.ClrTur == typeof(string)) return $"CAST(tsql_tarih_metin(CAST({d} AS timestamp), {Yaz(stil)}) AS {tb.PgAd})";
            if (tb.ClrTur == typeof(DateTime)) return $"CAST(tsql_metin_tarih(CAST({d} AS text), {Yaz(stil)}) AS {tb.PgAd})";
        }
        if (!dene) return $"CAST({d} AS {tb.PgAd})";
        string? f = tb.ClrTur == typeof(int) || tb.ClrTur == typeof(long) || tb.ClrTur == typeof(short) ? "tsql_try_int"
            : tb.ClrTur == typeof(decimal) ? "tsql_try_numeric"
            : tb.ClrTur == typeof(double) || tb.ClrTur == typeof(float) ? "tsql_try_float"
            : tb.ClrTur == typeof(DateTime) ? "tsql_try_timestamp"
            : tb.ClrTur == typeof(Guid) ? "tsql_try_uuid" : null;
        return f is null ? $"CAST({d} AS {tb.PgAd})" : $"CAST({f}(CAST({d} AS text)) AS {tb.PgAd})";
    }

    public override void ExplicitVisit(IIfCall node)
    {
        Isaretle(node, () => "CASE WHEN " + Yaz(node.Predicate) + " THEN " + Yaz(node.ThenExpression) + " ELSE " + Yaz(node.ElseExpression) + " END");
        base.ExplicitVisit(node);
    }

    /// <summary>Functions PostgreSQL names or types differently; the rest keep their name (UyumNesneleri.sql adds the missing ones).</summary>
    public override void ExplicitVisit(FunctionCall node)
    {
        string ad = node.FunctionName.Value.ToUpperInvariant();
        var p = node.Parameters;
        string Args(int bas = 0) => string.Join(", ", p.Skip(bas).Select(x => Yaz(x)));
        string Ek() => (node.OverClause is null ? "" : " " + Yaz(node.OverClause));
        string Distinct() => node.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        Func<string>? yaz = ad switch
        {
            "GETDATE" or "SYSDATETIME" or "CURRENT_TIMESTAMP" => () => "getdate()",
            "GETUTCDATE" or "SYSUTCDATETIME" => () => "getutcdate()",
            "SCOPE_IDENTITY" => () => _b.Param("@@SCOPE_IDENTITY"),
            "DATEADD" or "DATEDIFF" or "DATEPART" when p.Count > 0 =>
                () => ad.ToLowerInvariant() + "('" + Parca(p[0]) + "'" + (p.Count > 1 ? ", " + Args(1) : "") + ")",
            "DATENAME" when p.Count == 2 => () => "CAST(datepart('" + Parca(p[0]) + "', " + Yaz(p[1]) + ") AS text)",
            "COUNT" => () => "CAST(count(" + Distinct() + Args() + ")" + Ek() + " AS int)",
            "COUNT_BIG" => () => "count(" + Distinct() + Args() + ")" + Ek(),
            "SUM" => () => "tsql_sum(" + Distinct() + Args() + ")" + Ek(),
            "STRING_AGG" when p.Count == 2 => () => "string_agg(CAST(" + Yaz(p[0]) + " AS text), " + Yaz(p[1])
                + (node.WithinGroupClause is null ? "" : " " + Yaz(node.WithinGroupClause.OrderByClause)) + ")" + Ek(),
            "ISNULL" when p.Count == 2 && p[1] is StringLiteral => () => "tsql_isnull_metin(" + Args() + ")",
            "CHECKSUM" when p.Count > 0 => () => "tsql_checksum(ARRAY[" + string.Join(", ", p.Select(x => "CAST(" + Yaz(x) + " AS text)")) + "]::text[])",
            "CHECKSUM_AGG" => () => "bit_xor(" + Distinct() + Args() + ")" + Ek(),
            "CHAR" or "NCHAR" => () => "chr(" + Args() + ")",
            "ASCII" or "UNICODE" => () => "ascii(" + Args() + ")",
            "SPACE" => () => "repeat(' ', " + Args() + ")",
            "REPLICATE" => () => "repeat(" + Args() + ")",
            "STUFF" => () => "tsql_stuff(" + Args() + ")",
            "VALUE" when node.CallTarget is ExpressionCallTarget { Expression: ScalarSubquery sq } && XmlBirlestirme(sq) is not null
                => () => Yaz(sq),
            "VALUE" when p.Count == 2 && node.CallTarget is MultiPartIdentifierCallTarget hedefX && p[0] is StringLiteral yol && p[1] is StringLiteral tur
                => () => "(SELECT v FROM xmltable('/*' PASSING " + string.Join(".", hedefX.MultiPartIdentifier.Identifiers.Select(i => Yaz(i)))
                    + " COLUMNS v " + XmlTur(tur.Value) + " PATH " + Metin(yol.Value) + "))",
            "DATALENGTH" => () => "octet_length(" + Args() + ")",
            "LOG" when p.Count == 1 => () => "ln(" + Args() + ")",
            "LOG10" => () => "log(" + Args() + ")",
            "RAND" => () => "random()",
            "ROUND" when p.Count == 3 => () => "tsql_round(" + Args() + ")",
            "SQUARE" => () => "power(" + Args() + ", 2)",
            "DATEFROMPARTS" => () => "make_date(" + Args() + ")",
            "SUSER_SNAME" or "SUSER_NAME" or "USER_NAME" => () => "current_user",
            "HOST_NAME" => () => "inet_client_addr()::text",
            "APP_NAME" => () => "current_setting('application_name')",
            "ERROR_MESSAGE" => () => _b.Param("@@ERROR_MESSAGE"),
            _ => null,
        };
        if (yaz is null && node.OverClause is null && node.CallTarget is not null && Kullanici(node.FunctionName.Value) is { } uf && uf.ReturnType is ScalarFunctionReturnType sr
            && TekDonus(uf) is { } donus)
        {
            // A scalar function whose body is one RETURN is written in place.
            yaz = () => "CAST((" + Icerik(uf, p, donus) + ") AS " + TurEslem.Bul(sr.DataType).PgAd + ")";
        }
        if (yaz is not null) Isaretle(node, yaz);
        else
        {
            // Other functions keep their name (lower-case, unquoted: PostgreSQL has or gets them).
            Isaretle(node.FunctionName, () => node.FunctionName.Value.ToLowerInvariant());
            if (node.CallTarget is { } hedef)
            {
                int nokta = Sonraki(hedef.LastTokenIndex, TSqlTokenType.Dot);
                Isaretle(hedef.FirstTokenIndex, nokta < 0 ? hedef.LastTokenIndex : nokta, () => "");
            }
        }
        base.ExplicitVisit(node);
    }

    /// <summary>@X.nodes('/r/s') T(x): one row an element, each a document of its own, whose root x.value reads its path from.</summary>
    public override void ExplicitVisit(VariableMethodCallTableReference node)
    {
        if (node.MethodName.Value.Equals("nodes", StringComparison.OrdinalIgnoreCase) && node.Parameters.Count == 1)
            Isaretle(node, () => "unnest(xpath(" + Yaz(node.Parameters[0]) + ", CAST(" + Yaz(node.Variable) + " AS xml))) AS "
                + Yaz(node.Alias) + (node.Columns.Count > 0 ? " (" + string.Join(", ", node.Columns.Select(c => Yaz(c))) + ")" : ""));
        base.ExplicitVisit(node);
    }

    /// <summary>x.value's type name ('int', 'decimal(18,4)', 'nvarchar(200)') in PostgreSQL.</summary>
    private static string XmlTur(string tur)
    {
        var dt = new TSql160Parser(true).ParseScalarDataType(new StringReader(tur), out var hatalar);
        return hatalar.Count == 0 ? TurEslem.Bul(dt).PgAd : "text";
    }

    private static string Metin(string s) => "'" + s.Replace("'", "''") + "'";

    private FunctionStatementBody? Kullanici(string ad) => _fonksiyon?.Invoke(ad);

    /// <summary>The expression of a scalar function whose body is a single RETURN (inside BEGIN/END or not).</summary>
    public static ScalarExpression? TekDonus(FunctionStatementBody f)
    {
        IList<TSqlStatement>? l = f.StatementList?.Statements;
        while (l is { Count: 1 } && l[0] is BeginEndBlockStatement b) l = b.StatementList.Statements;
        return l is { Count: 1 } && l[0] is ReturnStatement { Expression: { } e } ? e : null;
    }

    /// <summary>A function body written with its parameters replaced by the call's arguments.</summary>
    private string Icerik(FunctionStatementBody f, IList<ScalarExpression> argumanlar, TSqlFragment govde)
    {
        var yerine = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < f.Parameters.Count; i++)
        {
            var p = f.Parameters[i];
            var tur = TurEslem.Bul(p.DataType).PgAd;
            if (i < argumanlar.Count && argumanlar[i] is not DefaultLiteral)
            {
                var a = argumanlar[i];
                yerine[p.VariableName.Value] = () => "CAST(" + Yaz(a) + " AS " + tur + ")";
            }
            else if (p.Value is { } vars)
                // The default is written from the function's own text.
                yerine[p.VariableName.Value] = () => "CAST(" + new PgYazici(vars, _b).Yaz(vars) + " AS " + tur + ")";
            else yerine[p.VariableName.Value] = () => "NULL";
        }
        var ic = new PgYazici(govde, _b, null, _fonksiyon, yerine);
        return ic.Yaz(govde);
    }

    /// <summary>FROM dbo.F(@a, @b) X: an inline table-valued function (RETURNS TABLE AS RETURN SELECT ...) as a derived table.</summary>
    public override void ExplicitVisit(SchemaObjectFunctionTableReference node)
    {
        if (Kullanici(node.SchemaObject.BaseIdentifier.Value) is { ReturnType: SelectFunctionReturnType sf } uf)
        {
            Isaretle(node, () => "(" + Icerik(uf, node.Parameters, sf.SelectStatement) + ") AS "
                + (node.Alias is null ? _b.Tirnak(node.SchemaObject.BaseIdentifier.Value) : Yaz(node.Alias))
                + (node.Columns.Count > 0 ? " (" + string.Join(", ", node.Columns.Select(c => Yaz(c))) + ")" : ""));
        }
        base.ExplicitVisit(node);
    }

    private int Sonraki(int i, TSqlTokenType tur)
    {
        for (int k = i + 1; k < _t.Count; k++)
        {
            if (_t[k].TokenType == tur) return k;
            if (_t[k].TokenType != TSqlTokenType.WhiteSpace) return -1;
        }
        return -1;
    }

    /// <summary>The date part of DATEADD(day, ...) as written (day, dd, mm, yyyy...).</summary>
    private static string Parca(ScalarExpression e) => e switch
    {
        ColumnReferenceExpression c when c.MultiPartIdentifier?.Identifiers.Count == 1 => c.MultiPartIdentifier.Identifiers[0].Value,
        StringLiteral s => s.Value,
        _ => string.Concat(Enumerable.Range(e.FirstTokenIndex, e.LastTokenIndex - e.FirstTokenIndex + 1)
                .Select(i => e.ScriptTokenStream[i].Text)),
    };

    public override void ExplicitVisit(LeftFunctionCall node)
    {
        Isaretle(node, () => "left(" + string.Join(", ", node.Parameters.Select(x => Yaz(x))) + ")");
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(RightFunctionCall node)
    {
        Isaretle(node, () => "right(" + string.Join(", ", node.Parameters.Select(x => Yaz(x))) + ")");
        base.ExplicitVisit(node);
    }

    /// <summary>INTO in SELECT ... INTO #T: the executor writes CREATE TEMP TABLE ... AS around it.</summary>
    public void IntoSil(SchemaObjectName into)
    {
        int k = Onceki(into.FirstTokenIndex, TSqlTokenType.Into);
        Isaretle(k < 0 ? into.FirstTokenIndex : k, into.LastTokenIndex, () => "");
    }
}
