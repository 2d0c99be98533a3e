// Stand-in for SQL Server: turns the T-SQL the module sends into SQLite statements, rewriting only
// what SQLite lacks (TOP, NOLOCK and UPDLOCK hints, schemas, #temp tables, SELECT INTO, OFFSET/FETCH,
// MERGE, IF EXISTS, OUTER APPLY, + on strings, keyword arguments of DATEADD/DATEPART/CONVERT, the
// database's own table-valued functions and procedures).
using System.Text;

namespace SqlServerStandIn;

public enum TokKind { Word, Quoted, Str, Num, Sym, Param }

public record Tok(TokKind Kind, string Text)
{
    public bool Is(string word) => (Kind == TokKind.Word || Kind == TokKind.Sym) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
}

/// <summary>One unit of work of a batch.</summary>
public abstract record Step;
/// <summary>SQLite statements run in order; the last one's rows (if any) go back, the counts add up.</summary>
public record SqlStep(List<string> Sqls, List<string> Params, bool Dml) : Step;
public record IfStep(SqlStep Condition, List<Step> Then, List<Step> Else) : Step;
public record ExecStep(string Procedure, List<(string? Name, List<Tok> Value)> Args) : Step;
public record UseStep(string Database) : Step;
public record NoOpStep : Step;

public record Routine(List<string> Params, List<Tok> Body);

public static class TSql
{
    static readonly HashSet<string> Schemas = new(StringComparer.OrdinalIgnoreCase) { "dbo", "WasteManagement" };
    static readonly HashSet<string> CharTypes = new(StringComparer.OrdinalIgnoreCase) { "char", "nchar", "varchar", "nvarchar", "text", "ntext", "uniqueidentifier" };

    public static List<Tok> Tokenize(string sql)
    {
        var toks = new List<Tok>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                continue;
            }
            if ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'')
            {
                var sb = new StringBuilder();
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == '\'') { if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                    sb.Append(sql[i++]);
                }
                toks.Add(new Tok(TokKind.Str, sb.ToString()));
                continue;
            }
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                var sb = new StringBuilder();
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == close) { if (i + 1 < sql.Length && sql[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
                    sb.Append(sql[i++]);
                }
                toks.Add(new Tok(TokKind.Quoted, sb.ToString()));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
            {
                int start = i;
                // A 0x literal stays a Num token, which SQLite reads as a hexadecimal integer,
                // while SQL Server reads it as binary.
                if (c == '0' && i + 1 < sql.Length && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    i += 2;
                    while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                }
                else
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < sql.Length && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+'))
                    {
                        i += 2;
                        while (i < sql.Length && char.IsDigit(sql[i])) i++;
                    }
                }
                toks.Add(new Tok(TokKind.Num, sql[start..i]));
                continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                int start = i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '@' || sql[i] == '$')) i++;
                var text = sql[start..i];
                toks.Add(new Tok(c == '@' && !text.StartsWith("@@") ? TokKind.Param : TokKind.Word, text));
                continue;
            }
            var two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
            if (two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "||")
            {
                toks.Add(new Tok(TokKind.Sym, two));
                i += 2;
                continue;
            }
            toks.Add(new Tok(TokKind.Sym, c.ToString()));
            i++;
        }
        return toks;
    }

    /// <summary>Splits a token list at the semicolons outside parentheses and BEGIN ... END blocks.</summary>
    public static List<List<Tok>> SplitStatements(List<Tok> toks)
    {
        var result = new List<List<Tok>>();
        var cur = new List<Tok>();
        int depth = 0, blocks = 0;
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i];
            if (t.Is("(")) depth++;
            else if (t.Is(")")) depth--;
            else if (t.Is("BEGIN") && !(i + 1 < toks.Count && (toks[i + 1].Is("TRAN") || toks[i + 1].Is("TRANSACTION")))) blocks++;
            else if (t.Is("END") && blocks > 0 && !IsCaseEnd(toks, i)) blocks--;
            if (t.Is(";") && depth == 0 && blocks == 0)
            {
                if (cur.Count > 0) result.Add(cur);
                cur = new List<Tok>();
                continue;
            }
            cur.Add(t);
        }
        if (cur.Count > 0) result.Add(cur);
        return result;
    }

    static bool IsCaseEnd(List<Tok> toks, int endIndex)
    {
        int cases = 0;
        for (int i = endIndex - 1; i >= 0; i--)
        {
            if (toks[i].Is("END")) cases--;
            else if (toks[i].Is("CASE")) { cases++; if (cases > 0) return true; }
            else if (toks[i].Is("BEGIN")) return false;
        }
        return false;
    }

    public static string Render(IEnumerable<Tok> toks)
    {
        var sb = new StringBuilder();
        Tok? prev = null;
        foreach (var t in toks)
        {
            if (prev != null && !prev.Is(".") && !t.Is(".")) sb.Append(' ');
            sb.Append(t.Kind switch
            {
                TokKind.Str => "'" + t.Text.Replace("'", "''") + "'",
                TokKind.Quoted => "\"" + t.Text.Replace("\"", "\"\"") + "\"",
                _ => t.Text
            });
            prev = t;
        }
        return sb.ToString();
    }

    /// <summary>Compiles a batch into steps for the database whose routines are given.</summary>
    public static List<Step> Compile(string batch, Func<string, Routine?> function, Func<string, bool> isProcedure)
    {
        return SplitStatements(Tokenize(batch)).SelectMany(s => CompileStatement(s, function, isProcedure)).ToList();
    }

    static IEnumerable<Step> CompileStatement(List<Tok> s, Func<string, Routine?> function, Func<string, bool> isProcedure)
    {
        if (s.Count == 0) return [];
        var first = s[0];
        if (first.Is("USE")) return [new UseStep(s[1].Text)];
        // SET statements of every kind, including SET @var = ... assignments and session options,
        // do nothing here, while SQL Server applies them; CREATE SCHEMA likewise creates nothing.
        if (first.Is("SET") || first.Is("GO") || (first.Is("CREATE") && s[1].Is("SCHEMA"))) return [new NoOpStep()];
        if (first.Is("BEGIN") && s.Count > 1 && !s[1].Is("TRAN") && !s[1].Is("TRANSACTION"))
        {
            // A BEGIN ... END block: its statements in order.
            return SplitStatements(s.GetRange(1, s.Count - 2)).SelectMany(x => CompileStatement(x, function, isProcedure)).ToList();
        }
        if (first.Is("IF")) return [CompileIf(s, function, isProcedure)];
        if (first.Is("EXEC") || first.Is("EXECUTE")) return [CompileExec(s.Skip(1).ToList())];
        if (first.Kind == TokKind.Word && s.Count == 1 && isProcedure(first.Text)) return [new ExecStep(first.Text, [])];
        if (first.Is("MERGE")) return [CompileMerge(s, function)];
        if (first.Is("CREATE") && s.Count > 1 && s[1].Is("TABLE"))
        {
            var table = Rewrite(s, function);
            return [new SqlStep([Render(table), .. DateTriggers(table)], [], false)];
        }
        return [Sql(Rewrite(s, function), IsDml(s))];
    }

    static bool IsDml(List<Tok> s) => s[0].Is("INSERT") || s[0].Is("UPDATE") || s[0].Is("DELETE") || s[0].Is("MERGE");

    static SqlStep Sql(List<Tok> toks, bool dml) => new([Render(toks)], ParamsOf(toks), dml);

    static List<string> ParamsOf(IEnumerable<Tok> toks) => toks.Where(t => t.Kind == TokKind.Param).Select(t => t.Text).Distinct().ToList();

    static Step CompileIf(List<Tok> s, Func<string, Routine?> function, Func<string, bool> isProcedure)
    {
        // IF <condition> <statement> [ELSE <statement>]: the condition ends where the statement starts.
        int i = 1, depth = 0;
        for (; i < s.Count; i++)
        {
            if (s[i].Is("(")) depth++;
            else if (s[i].Is(")")) { depth--; if (depth == 0 && i + 1 < s.Count && !IsOperator(s[i + 1])) { i++; break; } }
            else if (depth == 0 && i > 1 && (s[i].Is("SELECT") || s[i].Is("INSERT") || s[i].Is("UPDATE") || s[i].Is("DELETE") || s[i].Is("DROP") || s[i].Is("BEGIN") || s[i].Is("EXEC"))) break;
        }
        var condition = new List<Tok> { new(TokKind.Word, "SELECT"), new(TokKind.Word, "CASE"), new(TokKind.Word, "WHEN") };
        condition.AddRange(s.GetRange(1, i - 1));
        condition.AddRange(Tokenize("THEN 1 ELSE 0 END"));
        var rest = s.Skip(i).ToList();
        int elseAt = FindTopLevel(rest, "ELSE");
        var thenPart = elseAt < 0 ? rest : rest.Take(elseAt).ToList();
        var elsePart = elseAt < 0 ? [] : rest.Skip(elseAt + 1).ToList();
        return new IfStep(Sql(Rewrite(condition, function), false),
            CompileStatement(thenPart, function, isProcedure).ToList(),
            CompileStatement(elsePart, function, isProcedure).ToList());
    }

    static bool IsOperator(Tok t) => t.Is("AND") || t.Is("OR") || t.Is("=") || t.Is("<") || t.Is(">") || t.Is("<>") || t.Is("IS") || t.Is("+") || t.Is("-");

    static int FindTopLevel(List<Tok> s, string word, int from = 0)
    {
        int depth = 0, cases = 0;
        for (int i = from; i < s.Count; i++)
        {
            if (s[i].Is("(")) depth++;
            else if (s[i].Is(")")) depth--;
            else if (s[i].Is("CASE")) cases++;
            else if (s[i].Is("END") && cases > 0) cases--;
            else if (depth == 0 && cases == 0 && s[i].Is(word)) return i;
        }
        return -1;
    }

    static List<List<Tok>> SplitCommas(List<Tok> s)
    {
        var parts = new List<List<Tok>>();
        var cur = new List<Tok>();
        int depth = 0;
        foreach (var t in s)
        {
            if (t.Is("(")) depth++;
            else if (t.Is(")")) depth--;
            if (t.Is(",") && depth == 0) { parts.Add(cur); cur = new List<Tok>(); continue; }
            cur.Add(t);
        }
        if (cur.Count > 0) parts.Add(cur);
        return parts;
    }

    static int MatchingParen(List<Tok> s, int open)
    {
        int depth = 0;
        for (int i = open; i < s.Count; i++)
        {
            if (s[i].Is("(")) depth++;
            else if (s[i].Is(")") && --depth == 0) return i;
        }
        return s.Count - 1;
    }

    static ExecStep CompileExec(List<Tok> s)
    {
        var name = s[0].Text;
        var args = SplitCommas(s.Skip(1).ToList()).Where(a => a.Count > 0).Select(a =>
            a.Count > 2 && a[0].Kind == TokKind.Param && a[1].Is("=") ? ((string?)a[0].Text, a.Skip(2).ToList()) : ((string?)null, a)).ToList();
        return new ExecStep(name, args);
    }

    /// <summary>CREATE PROCEDURE / CREATE FUNCTION: the name, the parameter names and the body.</summary>
    public static (string Name, Routine Routine, bool IsFunction)? ParseRoutine(string batch)
    {
        var s = StripSchemas(Tokenize(batch));
        if (s.Count < 3 || !s[0].Is("CREATE") && !(s[0].Is("ALTER"))) return null;
        bool isFunction = s[1].Is("FUNCTION");
        if (!isFunction && !s[1].Is("PROC") && !s[1].Is("PROCEDURE")) return null;
        var name = s[2].Text;
        int asAt = FindTopLevel(s, "AS", 3);
        if (isFunction) asAt = FindTopLevel(s, "RETURNS", 3);
        var head = s.GetRange(3, asAt - 3);
        var parameters = head.Where(t => t.Kind == TokKind.Param).Select(t => t.Text).ToList();
        List<Tok> body;
        if (isFunction)
        {
            // Only what follows RETURN becomes the body, so declarations or statements a function
            // runs before it are dropped, while SQL Server runs the whole body.
            int ret = FindTopLevel(s, "RETURN", asAt);
            body = s.Skip(ret + 1).ToList();
            if (body.Count > 0 && body[0].Is("(")) body = body.GetRange(1, MatchingParen(body, 0) - 1);
        }
        else
        {
            body = s.Skip(asAt + 1).ToList();
        }
        return (name, new Routine(parameters, body), isFunction);
    }

    public static List<Tok> StripSchemas(List<Tok> s)
    {
        var r = new List<Tok>();
        for (int i = 0; i < s.Count; i++)
        {
            // Only dbo and WasteManagement are folded away. A name under any other schema keeps
            // its dotted prefix, which SQLite reads as an attached database name rather than a
            // schema.
            if ((s[i].Kind == TokKind.Word || s[i].Kind == TokKind.Quoted) && Schemas.Contains(s[i].Text) && i + 2 < s.Count && s[i + 1].Is(".")
                && (s[i + 2].Kind == TokKind.Word || s[i + 2].Kind == TokKind.Quoted) && (i == 0 || !s[i - 1].Is(".")))
            {
                // dbo.X is X; any other schema becomes part of the table's name.
                r.Add(s[i].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? s[i + 2] : new Tok(TokKind.Quoted, s[i].Text + "." + s[i + 2].Text));
                i += 2;
                continue;
            }
            r.Add(s[i]);
        }
        return r;
    }

    /// <summary>The token rewrites one statement needs.</summary>
    public static List<Tok> Rewrite(List<Tok> input, Func<string, Routine?> function)
    {
        var s = StripSchemas(input);
        s = InlineFunctions(s, function);
        var r = new List<Tok>();
        for (int i = 0; i < s.Count; i++)
        {
            var t = s[i];
            // WITH (NOLOCK), WITH (UPDLOCK, ...) and OPTION (RECOMPILE): hints SQLite has no use for.
            if ((t.Is("WITH") && i + 3 < s.Count && s[i + 1].Is("(") && (s[i + 2].Is("NOLOCK") || s[i + 2].Is("UPDLOCK")))
                || (t.Is("OPTION") && i + 1 < s.Count && s[i + 1].Is("(")))
            {
                // The hint and its parentheses vanish, so UPDLOCK holds no update locks and NOLOCK
                // reads nothing uncommitted, unlike SQL Server.
                i = MatchingParen(s, i + 1);
                continue;
            }
            if (t.Kind == TokKind.Word && t.Text.StartsWith('#')) { r.Add(new Tok(TokKind.Quoted, t.Text)); continue; }
            if (t.Is("information_schema") && i + 2 < s.Count && s[i + 2].Is("tables"))
            {
                r.AddRange(Tokenize("(SELECT name AS table_name FROM sqlite_master WHERE type IN ('table', 'view'))"));
                i += 2;
                continue;
            }
            bool call = i + 1 < s.Count && s[i + 1].Is("(") && t.Kind == TokKind.Word && (i == 0 || !s[i - 1].Is("."));
            if (call && (t.Is("LEFT") || t.Is("RIGHT"))) { r.Add(new Tok(TokKind.Word, "SQL_" + t.Text.ToUpperInvariant())); continue; }
            if (call && t.Is("ISNULL")) { r.Add(new Tok(TokKind.Word, "IFNULL")); continue; }
            if (call && (t.Is("DATEADD") || t.Is("DATEPART") || t.Is("DATEDIFF") || t.Is("DATENAME")))
            {
                r.Add(t); r.Add(s[i + 1]);
                r.Add(new Tok(TokKind.Str, s[i + 2].Text));
                i += 2;
                continue;
            }
            if (call && t.Is("CONVERT"))
            {
                // CONVERT(type, value[, style]): the type becomes a string argument.
                int close = MatchingParen(s, i + 1);
                var args = SplitCommas(s.GetRange(i + 2, close - i - 2));
                r.Add(t); r.Add(s[i + 1]);
                r.Add(new Tok(TokKind.Str, Render(args[0])));
                foreach (var a in args.Skip(1)) { r.Add(new Tok(TokKind.Sym, ",")); r.AddRange(Rewrite(a, function)); }
                r.Add(s[close]);
                i = close;
                continue;
            }
            // The + only becomes || when a string literal sits on one side of it. SQL Server
            // concatenates two string columns joined by +, but here such a + stays numeric
            // addition in SQLite.
            if (t.Is("+") && ((r.Count > 0 && r[^1].Kind == TokKind.Str) || (i + 1 < s.Count && s[i + 1].Kind == TokKind.Str)))
            {
                r.Add(new Tok(TokKind.Sym, "||"));
                continue;
            }
            r.Add(t);
        }
        r = RewriteOffsetFetch(r);
        r = RewriteTop(r);
        r = RewriteOuterApply(r);
        r = RewriteSelectInto(r);
        r = NameColumnsAsWritten(r);
        if (r.Count > 1 && r[0].Is("CREATE") && r[1].Is("TABLE")) r = RewriteCreateTable(r);
        return r;
    }

    static List<Tok> InlineFunctions(List<Tok> s, Func<string, Routine?> function)
    {
        var r = new List<Tok>();
        for (int i = 0; i < s.Count; i++)
        {
            Routine? f = s[i].Kind == TokKind.Word && i + 1 < s.Count && s[i + 1].Is("(") ? function(s[i].Text) : null;
            if (f == null) { r.Add(s[i]); continue; }
            int close = MatchingParen(s, i + 1);
            var args = SplitCommas(s.GetRange(i + 2, close - i - 2));
            r.Add(new Tok(TokKind.Sym, "("));
            foreach (var t in f.Body)
            {
                // The argument's tokens are pasted in wherever the parameter appears, so an
                // argument expression is evaluated once per use in the body rather than bound once
                // as a SQL Server function call would.
                int p = t.Kind == TokKind.Param ? f.Params.FindIndex(n => n.Equals(t.Text, StringComparison.OrdinalIgnoreCase)) : -1;
                if (p < 0) { r.Add(t); continue; }
                r.Add(new Tok(TokKind.Sym, "("));
                r.AddRange(args[p]);
                r.Add(new Tok(TokKind.Sym, ")"));
            }
            r.Add(new Tok(TokKind.Sym, ")"));
            i = close;
        }
        return r;
    }

    /// <summary>End of the query that starts at index start: the parenthesis that closes it, or the end.</summary>
    static int QueryEnd(List<Tok> s, int start)
    {
        int depth = 0;
        for (int i = start; i < s.Count; i++)
        {
            if (s[i].Is("(")) depth++;
            else if (s[i].Is(")")) { if (depth == 0) return i; depth--; }
        }
        return s.Count;
    }

    static List<Tok> RewriteTop(List<Tok> s)
    {
        for (int i = 0; i < s.Count; i++)
        {
            if (!s[i].Is("SELECT")) continue;
            int at = i + 1;
            if (at < s.Count && (s[at].Is("DISTINCT") || s[at].Is("ALL"))) at++;
            if (at >= s.Count || !s[at].Is("TOP")) continue;
            List<Tok> limit;
            int after;
            // TOP becomes a LIMIT at the end of its query. PERCENT and WITH TIES get no handling,
            // so TOP 10 PERCENT does not limit to a fraction of the rows as in SQL Server.
            if (s[at + 1].Is("(")) { int close = MatchingParen(s, at + 1); limit = s.GetRange(at + 2, close - at - 2); after = close + 1; }
            else { limit = [s[at + 1]]; after = at + 2; }
            s.RemoveRange(at, after - at);
            int end = QueryEnd(s, at);
            var insert = new List<Tok> { new(TokKind.Word, "LIMIT") };
            insert.AddRange(limit);
            s.InsertRange(end, insert);
        }
        return s;
    }

    static List<Tok> RewriteOffsetFetch(List<Tok> s)
    {
        for (int i = 0; i < s.Count; i++)
        {
            if (!s[i].Is("OFFSET")) continue;
            int rows = i + 1;
            while (rows < s.Count && !s[rows].Is("ROWS") && !s[rows].Is("ROW")) rows++;
            if (rows >= s.Count) continue;
            var offset = s.GetRange(i + 1, rows - i - 1);
            var limit = Tokenize("-1");
            int end = rows + 1;
            if (end < s.Count && s[end].Is("FETCH"))
            {
                int only = end + 2;
                while (only < s.Count && !s[only].Is("ROWS") && !s[only].Is("ROW")) only++;
                limit = s.GetRange(end + 2, only - end - 2);
                end = only + 2;
            }
            var repl = new List<Tok> { new(TokKind.Word, "LIMIT") };
            repl.AddRange(limit);
            repl.Add(new Tok(TokKind.Word, "OFFSET"));
            repl.AddRange(offset);
            s.RemoveRange(i, end - i);
            s.InsertRange(i, repl);
            i += repl.Count - 1;
        }
        return s;
    }

    /// <summary>
    /// OUTER APPLY (SELECT [TOP 1] e AS a, ... FROM ... WHERE ...) X: every X.a of the query becomes the
    /// scalar subquery (SELECT e FROM ... WHERE ... LIMIT 1).
    /// </summary>
    static List<Tok> RewriteOuterApply(List<Tok> s)
    {
        for (int i = 0; i + 2 < s.Count; i++)
        {
            // Each applied column becomes a scalar subquery limited to one row, so an outer row is
            // never repeated for several applied rows, as SQL Server's OUTER APPLY would do. A
            // subquery with no match still gives NULL, as OUTER APPLY does.
            if (!(s[i].Is("OUTER") && s[i + 1].Is("APPLY") && s[i + 2].Is("("))) continue;
            int close = MatchingParen(s, i + 2);
            var inner = s.GetRange(i + 3, close - i - 3);
            int aliasAt = close + 1 < s.Count && s[close + 1].Is("AS") ? close + 2 : close + 1;
            var alias = s[aliasAt].Text;
            int from = FindTopLevel(inner, "FROM");
            var tail = inner.Skip(from).ToList();
            var limitAt = FindTopLevel(tail, "LIMIT");
            if (limitAt < 0) tail.AddRange(Tokenize("LIMIT 1"));
            var columns = new Dictionary<string, List<Tok>>(StringComparer.OrdinalIgnoreCase);
            foreach (var col in SplitCommas(inner.GetRange(1, from - 1)))
            {
                var name = col[^1].Text;
                var expr = col.Count > 1 ? col.Take(col.Count - (col.Count > 2 && col[^2].Is("AS") ? 2 : 1)).ToList() : col;
                columns[name] = expr;
            }
            s.RemoveRange(i, aliasAt + 1 - i);
            for (int j = 0; j + 2 < s.Count; j++)
            {
                if (!(s[j].Text.Equals(alias, StringComparison.OrdinalIgnoreCase) && s[j + 1].Is(".") && columns.TryGetValue(s[j + 2].Text, out var expr))) continue;
                var sub = new List<Tok> { new(TokKind.Sym, "("), new(TokKind.Word, "SELECT") };
                sub.AddRange(expr);
                sub.AddRange(tail);
                sub.Add(new Tok(TokKind.Sym, ")"));
                s.RemoveRange(j, 3);
                s.InsertRange(j, sub);
                j += sub.Count - 1;
            }
            i--;
        }
        return s;
    }

    /// <summary>
    /// SQL Server names a result column as the query writes it (SELECT acid gives "acid"); SQLite
    /// gives the table's spelling, so bare column references of the outer select list get an alias.
    /// </summary>
    static List<Tok> NameColumnsAsWritten(List<Tok> s)
    {
        int select = s[0].Is("SELECT") ? 0 : s[0].Is("WITH") || (s[0].Is("CREATE") && s.Count > 1 && s[1].Is("VIEW")) ? FindTopLevel(s, "SELECT") : -1;
        if (select < 0) return s;
        int from = FindTopLevel(s, "FROM", select);
        int end = from < 0 ? s.Count : from;
        int start = select + 1;
        if (start < end && (s[start].Is("DISTINCT") || s[start].Is("ALL"))) start++;
        var items = SplitCommas(s.GetRange(start, end - start));
        var r = s.Take(start).ToList();
        for (int i = 0; i < items.Count; i++)
        {
            if (i > 0) r.Add(new Tok(TokKind.Sym, ","));
            var item = items[i];
            r.AddRange(item);
            bool bare = (item.Count == 1 || (item.Count == 3 && item[1].Is("."))) && item[^1].Kind == TokKind.Word && !item[^1].Is("*");
            if (bare) { r.Add(new Tok(TokKind.Word, "AS")); r.Add(new Tok(TokKind.Quoted, item[^1].Text)); }
        }
        r.AddRange(s.Skip(end));
        return r;
    }

    /// <summary>[WITH ...] SELECT ... INTO t FROM ...: CREATE [TEMP] TABLE t AS [WITH ...] SELECT ... FROM ...</summary>
    static List<Tok> RewriteSelectInto(List<Tok> s)
    {
        if (!(s[0].Is("SELECT") || s[0].Is("WITH"))) return s;
        int select = s[0].Is("SELECT") ? 0 : FindTopLevel(s, "SELECT");
        if (select < 0) return s;
        int into = FindTopLevel(s, "INTO", select);
        int from = FindTopLevel(s, "FROM", select);
        if (into < 0 || (from >= 0 && into > from)) return s;
        var table = s[into + 1];
        s.RemoveRange(into, 2);
        var head = table.Text.StartsWith('#') ? "CREATE TEMP TABLE" : "CREATE TABLE";
        var r = Tokenize(head);
        r.Add(table);
        r.Add(new Tok(TokKind.Word, "AS"));
        r.AddRange(s);
        return r;
    }

    static List<Tok> RewriteCreateTable(List<Tok> s)
    {
        int open = s.FindIndex(t => t.Is("("));
        if (open < 0) return s;
        int close = MatchingParen(s, open);
        var r = s.Take(open + 1).ToList();
        var defs = SplitCommas(s.GetRange(open + 1, close - open - 1));
        for (int d = 0; d < defs.Count; d++)
        {
            var def = defs[d];
            if (d > 0) r.Add(new Tok(TokKind.Sym, ","));
            if (def.Count < 2 || def[0].Is("CONSTRAINT") || def[0].Is("PRIMARY") || def[0].Is("UNIQUE") || def[0].Is("FOREIGN"))
            {
                r.AddRange(def.Where(t => !t.Is("CLUSTERED") && !t.Is("NONCLUSTERED")));
                continue;
            }
            var col = new List<Tok> { def[0] };
            int i = 1;
            var type = def[i++];
            bool identity = def.Any(t => t.Is("IDENTITY"));
            // The seed and increment of IDENTITY(seed, step) are skipped below, so keys start at 1
            // and go up by 1 whatever values SQL Server would have used.
            if (identity) { col.AddRange(Tokenize("INTEGER PRIMARY KEY AUTOINCREMENT")); }
            else col.Add(type);
            if (i < def.Count && def[i].Is("("))
            {
                int pc = MatchingParen(def, i);
                if (!identity)
                    col.AddRange(def.GetRange(i, pc - i + 1).Select(t => t.Is("max") ? new Tok(TokKind.Num, "-1") : t));
                i = pc + 1;
            }
            // SQLite's NOCASE folds only ASCII letters, so case-insensitive comparison covers
            // fewer characters here than a SQL Server case-insensitive collation does.
            if (CharTypes.Contains(type.Text)) col.AddRange(Tokenize("COLLATE NOCASE"));
            for (; i < def.Count; i++)
            {
                var t = def[i];
                if (t.Is("IDENTITY")) { if (i + 1 < def.Count && def[i + 1].Is("(")) i = MatchingParen(def, i + 1); continue; }
                if (identity && (t.Is("PRIMARY") || t.Is("KEY") || t.Is("NOT") || t.Is("NULL"))) continue;
                if (t.Is("CLUSTERED") || t.Is("NONCLUSTERED")) continue;
                if (t.Is("DEFAULT") && i + 2 < def.Count && def[i + 1].Kind == TokKind.Word && def[i + 2].Is("("))
                {
                    int pc = MatchingParen(def, i + 2);
                    col.Add(t);
                    col.Add(new Tok(TokKind.Sym, "("));
                    col.AddRange(def.GetRange(i + 1, pc - i));
                    col.Add(new Tok(TokKind.Sym, ")"));
                    i = pc;
                    continue;
                }
                col.Add(t);
            }
            r.AddRange(col);
        }
        r.AddRange(s.Skip(close));
        return r;
    }

    /// <summary>
    /// SQL Server stores a datetime, whatever text it was given; SQLite keeps the text. Triggers bring
    /// every value written to a date column to one form, so equal dates compare equal.
    /// </summary>
    static IEnumerable<string> DateTriggers(List<Tok> table)
    {
        int open = table.FindIndex(t => t.Is("("));
        var name = Render([table[open - 1]]);
        foreach (var def in SplitCommas(table.GetRange(open + 1, MatchingParen(table, open) - open - 1)))
        {
            if (def.Count < 2 || !(def[1].Is("DATETIME") || def[1].Is("DATE") || def[1].Is("SMALLDATETIME") || def[1].Is("DATETIME2"))) continue;
            var col = Render([def[0]]);
            var set = $"BEGIN UPDATE {name} SET {col} = CONVERT('{def[1].Text}', NEW.{col}) WHERE rowid = NEW.rowid; END";
            foreach (var (when, on) in new[] { ("insert", "INSERT"), ("update", $"UPDATE OF {col}") })
            {
                var trigger = Render([new Tok(TokKind.Quoted, $"{table[open - 1].Text}.{def[0].Text}.{when}")]);
                yield return $"CREATE TRIGGER {trigger} AFTER {on} ON {name} FOR EACH ROW WHEN NEW.{col} IS NOT NULL {set}";
            }
        }
    }

    /// <summary>
    /// MERGE target USING source ON cond WHEN MATCHED THEN UPDATE SET ... WHEN NOT MATCHED THEN INSERT ...:
    /// the source into a temp table, then an UPDATE ... FROM and an INSERT ... WHERE NOT EXISTS.
    /// </summary>
    static SqlStep CompileMerge(List<Tok> input, Func<string, Routine?> function)
    {
        var s = Rewrite(input, function);
        int i = 1;
        if (s[i].Is("INTO")) i++;
        var table = s[i++];
        if (s[i].Is("AS")) i++;
        var targetAlias = s[i].Is("USING") ? table : s[i++];
        i++; // USING
        List<Tok> source;
        if (s[i].Is("("))
        {
            int close = MatchingParen(s, i);
            source = s.GetRange(i + 1, close - i - 1);
            i = close + 1;
        }
        else source = [new Tok(TokKind.Word, "SELECT"), new Tok(TokKind.Sym, "*"), new Tok(TokKind.Word, "FROM"), s[i++]];
        if (s[i].Is("AS")) i++;
        var sourceAlias = s[i++];
        if (s[i].Is("("))
        {
            // (VALUES (...)) AS source (a, b): name SQLite's column1, column2 ...
            int close = MatchingParen(s, i);
            var names = SplitCommas(s.GetRange(i + 1, close - i - 1));
            var sel = new List<Tok> { new(TokKind.Word, "SELECT") };
            for (int n = 0; n < names.Count; n++)
            {
                if (n > 0) sel.Add(new Tok(TokKind.Sym, ","));
                sel.AddRange(Tokenize($"column{n + 1} AS"));
                sel.AddRange(names[n]);
            }
            sel.AddRange(Tokenize("FROM ("));
            sel.AddRange(source);
            sel.Add(new Tok(TokKind.Sym, ")"));
            source = sel;
            i = close + 1;
        }
        i++; // ON
        int when = FindTopLevel(s, "WHEN", i);
        var cond = s.GetRange(i, when - i);
        var temp = new Tok(TokKind.Quoted, "#merge_source");
        // Unlike SQL Server's single MERGE statement, this runs several statements over a
        // temporary copy of the source. The INSERT therefore sees the rows as the UPDATE left
        // them, so changing a column used in the ON condition can cause extra inserts.
        var sqls = new List<string> { "DROP TABLE IF EXISTS \"#merge_source\"", Render(Tokenize("CREATE TEMP TABLE").Append(temp).Append(new Tok(TokKind.Word, "AS")).Concat(source)) };
        while (when >= 0)
        {
            int next = FindTopLevel(s, "WHEN", when + 1);
            var clause = s.GetRange(when, (next < 0 ? s.Count : next) - when);
            bool matched = clause[1].Is("MATCHED");
            int then = FindTopLevel(clause, "THEN");
            var action = clause.Skip(then + 1).ToList();
            // An AND condition on a WHEN clause is never applied. DELETE actions and NOT MATCHED
            // BY SOURCE clauses produce no statement at all, though SQL Server carries out every
            // one of them.
            if (matched && action[0].Is("UPDATE"))
            {
                var sets = SplitCommas(action.Skip(2).ToList()).Select(a => a.Count > 2 && a[1].Is(".") ? a.Skip(2).ToList() : a);
                var upd = new List<Tok> { new(TokKind.Word, "UPDATE"), table, new(TokKind.Word, "AS"), targetAlias, new(TokKind.Word, "SET") };
                upd.AddRange(Join(sets));
                upd.AddRange(new[] { new Tok(TokKind.Word, "FROM"), temp, new Tok(TokKind.Word, "AS"), sourceAlias, new Tok(TokKind.Word, "WHERE") });
                upd.AddRange(cond);
                sqls.Add(Render(upd));
            }
            else if (!matched && action[0].Is("INSERT"))
            {
                int values = FindTopLevel(action, "VALUES");
                var ins = action.Take(values).ToList();
                ins.InsertRange(1, [new Tok(TokKind.Word, "INTO"), table]);
                if (ins.Count > 3 && ins[3].Is("INTO")) ins.RemoveAt(3);
                ins.Add(new Tok(TokKind.Word, "SELECT"));
                int vclose = MatchingParen(action, values + 1);
                ins.AddRange(action.GetRange(values + 2, vclose - values - 2));
                ins.AddRange(new[] { new Tok(TokKind.Word, "FROM"), temp, new Tok(TokKind.Word, "AS"), sourceAlias });
                ins.AddRange(Tokenize("WHERE NOT EXISTS ( SELECT 1 FROM"));
                ins.AddRange(new[] { table, new Tok(TokKind.Word, "AS"), targetAlias, new Tok(TokKind.Word, "WHERE") });
                ins.AddRange(cond);
                ins.Add(new Tok(TokKind.Sym, ")"));
                sqls.Add(Render(ins));
            }
            when = next;
        }
        sqls.Add("DROP TABLE IF EXISTS \"#merge_source\"");
        return new SqlStep(sqls, ParamsOf(s), true);
    }

    static List<Tok> Join(IEnumerable<List<Tok>> parts)
    {
        var r = new List<Tok>();
        foreach (var p in parts)
        {
            if (r.Count > 0) r.Add(new Tok(TokKind.Sym, ","));
            r.AddRange(p);
        }
        return r;
    }
}
