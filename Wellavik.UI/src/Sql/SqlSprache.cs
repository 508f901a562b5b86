/*
 * Tokenizes SQL one line at a time for four dialects, and uses the same per-dialect word sets to
 * build fold ranges, completion words and function signatures. Zerlege takes the state left by the
 * previous line and returns the state for the next one. In that state, the low byte names an open
 * construct (block comment, string, quoted identifier or dollar string), and the higher bits hold
 * a comment's nesting depth or a dollar-quote label number. Weiter finishes such a construct.
 * Faltbereiche replays Zerlege over every line of a document to pair BEGIN/CASE/END, parentheses,
 * region comments and multi-line comments. Dollar-quote labels live in a static list that all four
 * instances share, guarded by a lock.
 */
using System.Collections.Frozen;
using System.Runtime.InteropServices;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Eine hersteller-abhängige Code-Sprache für SQL.
    /// </summary>
    public sealed class SqlSprache : ICodeSprache, ICodeKommentar, ICodeFaltung, ICodeVorschlaege, ICodeParameterhilfe
    {
        /// <summary>Verschachtelter Block-Kommentar.</summary>
        private const int Kommentar = 1;

        /// <summary>Einfache Zeichenkette.</summary>
        private const int Text = 2;

        /// <summary>Doppelte Zeichenkette.</summary>
        private const int Doppelt = 3;

        /// <summary>PostgreSQLs dollar-gequotete Zeichenkette.</summary>
        private const int Dollar = 4;

        /// <summary>T-SQLs eckig eingefasster Bezeichner.</summary>
        private const int Klammer = 5;

        /// <summary>C-artig escapte Zeichenkette.</summary>
        private const int EText = 6;

        /// <summary>MySQLs Backtick-Bezeichner.</summary>
        private const int Rueckstrich = 7;

        /// <summary>Die Etiketten dollar-gequoteter Zeichenketten, über Anwendungen geteilt.</summary>
        private static readonly System.Collections.Generic.List<string> Etiketten = [""];

        /// <summary>Die Etiketten für schnelle Zugriffe.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> EtikettNummern = new(StringComparer.Ordinal) { [""] = 0 };

        /// <summary>Die längste erkannte Etiketten-Liste.</summary>
        private const int MaxEtiketten = 4096;

        /// <summary>Die Schlüsselwörter.</summary>
        private readonly HashSet<string> _schluessel;

        /// <summary>Die Datentypen.</summary>
        private readonly HashSet<string> _typen;

        /// <summary>Die Funktionen mit einheitlichem Namen.</summary>
        private readonly HashSet<string> _funktionen;

        /// <summary>Die längste erkannte Verschachtelung.</summary>
        private const int MaxTiefe = 4096;

        /// <summary>Alle Vorschläge.</summary>
        private CodeVorschlag[]? _vorschlaege;

        /// <summary>Signaturen, die in jedem Dialekt gelten.</summary>
        private static readonly CodeSignatur[] Gemeinsame =
        [
            S("COALESCE", "value1", "value2", "…"),
            S("NULLIF", "expression1", "expression2"),
            S("REPLACE", "string", "pattern", "replacement"),
            S("ROUND", "numeric", "length"),
            S("UPPER", "string"),
            S("LOWER", "string"),
            S("ABS", "numeric"),
            S("COUNT", "expression"),
            S("SUM", "expression"),
            S("AVG", "expression"),
            S("MIN", "expression"),
            S("MAX", "expression"),
        ];

        /// <summary>Signaturen, die nur in T-SQL gelten.</summary>
        private static readonly CodeSignatur[] TSqlSignaturen =
        [
            S("SUBSTRING", "expression", "start", "length"),
            S("DATEADD", "datepart", "number", "date"),
            S("DATEDIFF", "datepart", "startdate", "enddate"),
            S("DATEPART", "datepart", "date"),
            S("CONVERT", "data_type", "expression"),
            S("CONVERT", "data_type", "expression", "style"),
            S("ISNULL", "check_expression", "replacement_value"),
            S("CHARINDEX", "expressionToFind", "expressionToSearch"),
            S("CHARINDEX", "expressionToFind", "expressionToSearch", "start_location"),
            S("LEFT", "character_expression", "integer_expression"),
            S("RIGHT", "character_expression", "integer_expression"),
            S("LEN", "string_expression"),
            S("FORMAT", "value", "format"),
            S("FORMAT", "value", "format", "culture"),
            S("IIF", "boolean_expression", "true_value", "false_value"),
        ];

        /// <summary>Signaturen, die nur in PostgreSQL gelten.</summary>
        private static readonly CodeSignatur[] PostgreSqlSignaturen =
        [
            S("SUBSTRING", "string", "start", "count"),
            S("TO_CHAR", "value", "format"),
            S("DATE_TRUNC", "field", "source"),
            S("LEFT", "string", "n"),
            S("RIGHT", "string", "n"),
            S("LENGTH", "string"),
        ];

        /// <summary>Signaturen, die nur in MySQL gelten.</summary>
        private static readonly CodeSignatur[] MySqlSignaturen =
        [
            S("SUBSTRING", "str", "pos", "len"),
            S("IFNULL", "expr1", "expr2"),
            S("DATE_FORMAT", "date", "format"),
            S("CONCAT", "str1", "str2", "…"),
            S("LEFT", "str", "len"),
            S("RIGHT", "str", "len"),
            S("LENGTH", "str"),
        ];

        /// <summary>Signaturen, die nur in SQLite gelten.</summary>
        private static readonly CodeSignatur[] SqliteSignaturen =
        [
            S("SUBSTR", "X", "Y", "Z"),
            S("IFNULL", "X", "Y"),
            S("LENGTH", "X"),
            S("STRFTIME", "format", "time-value"),
        ];

        /// <summary>T-SQL.</summary>
        public static SqlSprache TSql { get; } = new(SqlDialekt.TSql);

        /// <summary>PostgreSQL.</summary>
        public static SqlSprache PostgreSql { get; } = new(SqlDialekt.PostgreSql);

        /// <summary>MySQL.</summary>
        public static SqlSprache MySql { get; } = new(SqlDialekt.MySql);

        /// <summary>SQLite.</summary>
        public static SqlSprache Sqlite { get; } = new(SqlDialekt.Sqlite);

        /// <summary>
        /// Builds the keyword, type and function sets from a shared base list plus a dialect word
        /// list. One switch per set picks the dialect list, and any value other than the first
        /// three gets the SQLite words.
        /// </summary>
        private SqlSprache(SqlDialekt dialekt)
        {
            Dialekt = dialekt;

            // Schlüsselwörter, die nur der Dialekt kennt.
            var zusatz = dialekt switch
            {
                SqlDialekt.TSql =>
                    "BACKUP BREAK BROWSE BULK CATCH CHECKPOINT CLOSE CLUSTERED COALESCE COLLATE COMPUTE " +
                    "CONTAINS CONTAINSTABLE CONTINUE CONVERT CURSOR DBCC DEALLOCATE DENY DISK DISTRIBUTED " +
                    "DOUBLE DUMP ERRLVL EXEC EXECUTE EXIT EXTERNAL FILE FILLFACTOR FOR FREETEXT FREETEXTTABLE " +
                    "GOTO HOLDLOCK IDENTITY IDENTITY_INSERT IDENTITYCOL KILL LINENO LOAD MERGE NATIONAL " +
                    "NOCHECK NOCOUNT NONCLUSTERED OF OFF OFFSETS OPEN OPENDATASOURCE OPENQUERY OPENROWSET " +
                    "OPENXML OPTION OUTPUT PERCENT PIVOT PLAN PRINT PROC PUBLIC RAISERROR READ READTEXT " +
                    "RECONFIGURE REPLICATION RESTORE RESTRICT REVERT ROWCOUNT ROWGUIDCOL RULE SAVE " +
                    "SECURITYAUDIT SEMANTICKEYPHRASETABLE SESSION_USER SETUSER SHUTDOWN SOME STATISTICS " +
                    "SYSTEM_USER TABLESAMPLE TEXTSIZE THROW TOP TRAN TRUNCATE TRY TRY_CONVERT TSEQUAL " +
                    "UNPIVOT UPDATETEXT USE USER VARYING WAITFOR WHILE WITHIN WRITETEXT " +
                    "GO NOLOCK READUNCOMMITTED ROWLOCK TABLOCK UPDLOCK XLOCK APPLY MATCHED SOURCE TARGET " +
                    "ISOLATION LEVEL COMMITTED SNAPSHOT SERIALIZABLE REPEATABLE RETURNS ENCRYPTION " +
                    "SCHEMABINDING RECOMPILE NOEXEC QUOTED_IDENTIFIER ANSI_NULLS XACT_ABORT LOGIN",
                SqlDialekt.PostgreSql =>
                    "ANALYZE ARRAY ASYMMETRIC AUTHORIZATION BOTH CAST COLLATE CONCURRENTLY DEFERRABLE DO FOR " +
                    "FREEZE ILIKE INITIALLY ISNULL LATERAL LEADING LOCALTIME LOCALTIMESTAMP NOTNULL " +
                    "PLACING RETURNING SIMILAR SOME SYMMETRIC TABLESAMPLE TRAILING VARIADIC VERBOSE " +
                    "WINDOW LANGUAGE PLPGSQL DECLARE EXCEPTION PERFORM RAISE NOTICE LOOP WHILE " +
                    "EXIT CONTINUE FOREACH ELSIF EXTENSION SEQUENCE OWNER REPLACE CONFLICT NOTHING " +
                    "VACUUM TEMP TEMPORARY UNLOGGED MATERIALIZED REFRESH COPY STDIN STDOUT " +
                    "IMMUTABLE STABLE VOLATILE STRICT SECURITY DEFINER INVOKER COST",
                SqlDialekt.MySql =>
                    "ACCESSIBLE ANALYZE AUTO_INCREMENT BEFORE BOTH CALL CHANGE CHARACTER COLLATE CONDITION " +
                    "CONTINUE CONVERT CURSOR DATABASES DAY_HOUR DELAYED DESCRIBE DETERMINISTIC DIV DUAL " +
                    "EACH ELSEIF ENCLOSED ENGINE ESCAPED EXIT EXPLAIN FORCE FULLTEXT HANDLER HIGH_PRIORITY " +
                    "IGNORE INFILE INOUT ITERATE KEYS KILL LEADING LEAVE LINES LOAD LOCK LOOP LOW_PRIORITY " +
                    "MODIFIES NATURAL OPTIMIZE OPTION OPTIONALLY OUT OUTFILE PURGE READS REGEXP RENAME " +
                    "REPEAT REPLACE REQUIRE RESIGNAL RLIKE SCHEMAS SEPARATOR SHOW SIGNAL SPATIAL " +
                    "SQL_CALC_FOUND_ROWS STARTING STRAIGHT_JOIN TERMINATED TRAILING UNDO UNLOCK " +
                    "UNSIGNED USAGE UTC_DATE UTC_TIME UTC_TIMESTAMP WHILE XOR ZEROFILL DELIMITER CHARSET",
                _ =>
                    "ABORT ACTION AFTER ANALYZE ATTACH AUTOINCREMENT BEFORE CAST COLLATE CONFLICT " +
                    "DEFERRABLE DEFERRED DETACH DO EACH EXCLUSIVE EXPLAIN FAIL FOR GLOB IGNORE IMMEDIATE " +
                    "INDEXED INITIALLY INSTEAD ISNULL MATCH NATURAL NO NOTHING NOTNULL OF PLAN PRAGMA " +
                    "QUERY RAISE REGEXP REINDEX RELEASE RENAME REPLACE RESTRICT RETURNING SAVEPOINT " +
                    "TEMP TEMPORARY VACUUM VIRTUAL WITHOUT ROWID STRICT",
            };

            // Keywords win over the other sets in both Zerlege and Vorschlaege. So LEFT and RIGHT,
            // which are base keywords here, show as keywords even in dialects whose function list
            // also contains them.
            _schluessel = Menge(
                "ADD ALL ALTER AND ANY AS ASC BETWEEN BY CASCADE CASE CHECK COLUMN COMMIT CONSTRAINT CREATE " +
                "CROSS CURRENT_DATE CURRENT_TIME CURRENT_TIMESTAMP DATABASE DEFAULT DELETE DESC DISTINCT " +
                "DROP ELSE END ESCAPE EXCEPT EXISTS FALSE FOREIGN FROM FULL GRANT GROUP HAVING IF IN " +
                "INDEX INNER INSERT INTERSECT INTO IS JOIN KEY LEFT LIKE LIMIT NOT NULL OFFSET ON OR " +
                "ORDER OUTER PRIMARY REFERENCES REVOKE RIGHT ROLLBACK SCHEMA SELECT SET TABLE THEN TO " +
                "TRANSACTION TRIGGER TRUE UNION UNIQUE UPDATE USING VALUES VIEW WHEN WHERE WITH RECURSIVE " +
                "OVER PARTITION ROWS RANGE PRECEDING FOLLOWING UNBOUNDED CURRENT ROW FETCH NEXT FIRST LAST " +
                "ONLY BEGIN RETURN RETURNS FUNCTION PROCEDURE DECLARE " + zusatz);

            // SQLite adds no types of its own, so its type set is only the base list below.
            zusatz = dialekt switch
            {
                SqlDialekt.TSql => "TINYINT BIT MONEY SMALLMONEY NCHAR NVARCHAR NTEXT IMAGE DATETIME DATETIME2 " +
                    "SMALLDATETIME DATETIMEOFFSET UNIQUEIDENTIFIER XML SQL_VARIANT HIERARCHYID GEOGRAPHY GEOMETRY " +
                    "ROWVERSION SYSNAME SYSDATETIME",
                SqlDialekt.PostgreSql => "SERIAL BIGSERIAL SMALLSERIAL BYTEA JSON JSONB UUID INTERVAL INET CIDR " +
                    "MACADDR MONEY TIMESTAMPTZ TIMETZ BOOL INT2 INT4 INT8 FLOAT4 FLOAT8 TSVECTOR TSQUERY POINT " +
                    "LINE POLYGON BOX CIRCLE HSTORE REGCLASS OID VOID RECORD SETOF",
                SqlDialekt.MySql => "TINYINT MEDIUMINT DOUBLE DATETIME YEAR TINYTEXT MEDIUMTEXT LONGTEXT " +
                    "TINYBLOB MEDIUMBLOB LONGBLOB ENUM JSON BIT GEOMETRY POINT",
                _ => "",
            };

            // The type set is case-insensitive like the others. The ExceptWith after the function
            // set still removes words from it.
            _typen = Menge(
                "INT INTEGER SMALLINT BIGINT DECIMAL NUMERIC REAL FLOAT CHAR VARCHAR TEXT DATE TIME " +
                "TIMESTAMP BOOLEAN BLOB BINARY VARBINARY " + zusatz);

            // Funktionen, mit denen Bezeichner unterscheidbar sind.
            zusatz = dialekt switch
            {
                SqlDialekt.TSql => "GETDATE GETUTCDATE SYSDATETIME SYSUTCDATETIME DATEADD DATEDIFF DATEDIFF_BIG " +
                    "DATENAME DATEPART DAY MONTH YEAR EOMONTH ISNULL ISNUMERIC LEN CHARINDEX PATINDEX LEFT " +
                    "RIGHT REPLICATE REVERSE STUFF STR STRING_AGG STRING_SPLIT CONCAT CONCAT_WS FORMAT IIF " +
                    "CHOOSE NEWID NEWSEQUENTIALID SCOPE_IDENTITY IDENT_CURRENT OBJECT_ID OBJECT_NAME DB_ID " +
                    "DB_NAME SCHEMA_NAME SUSER_SNAME USER_NAME HOST_NAME APP_NAME ERROR_MESSAGE ERROR_NUMBER " +
                    "ERROR_LINE ERROR_SEVERITY ERROR_STATE ERROR_PROCEDURE TRY_CAST TRY_PARSE PARSE JSON_VALUE " +
                    "JSON_QUERY JSON_MODIFY OPENJSON ISJSON COUNT_BIG CHECKSUM BINARY_CHECKSUM HASHBYTES " +
                    "QUOTENAME SPACE SOUNDEX DIFFERENCE TRANSLATE",
                SqlDialekt.PostgreSql => "NOW CURRENT_USER DATE_TRUNC DATE_PART EXTRACT AGE TO_CHAR TO_DATE " +
                    "TO_TIMESTAMP TO_NUMBER STRING_AGG ARRAY_AGG JSON_AGG JSONB_AGG JSON_BUILD_OBJECT " +
                    "JSONB_BUILD_OBJECT GENERATE_SERIES UNNEST CONCAT CONCAT_WS POSITION STRPOS SPLIT_PART " +
                    "REGEXP_REPLACE REGEXP_MATCHES LEFT RIGHT LPAD RPAD MD5 RANDOM GEN_RANDOM_UUID NEXTVAL " +
                    "CURRVAL SETVAL GREATEST LEAST FORMAT",
                SqlDialekt.MySql => "NOW CURDATE CURTIME SYSDATE DATE_ADD DATE_SUB DATEDIFF DATE_FORMAT " +
                    "STR_TO_DATE IFNULL IF CONCAT CONCAT_WS GROUP_CONCAT INSTR LOCATE LPAD RPAD LEFT RIGHT " +
                    "CHAR_LENGTH LAST_INSERT_ID FOUND_ROWS UUID MD5 SHA1 SHA2 RAND GREATEST LEAST JSON_EXTRACT " +
                    "JSON_OBJECT JSON_ARRAY",
                _ => "DATE TIME DATETIME JULIANDAY STRFTIME IFNULL IIF INSTR PRINTF HEX QUOTE RANDOM " +
                    "RANDOMBLOB TYPEOF UNICODE CHANGES LAST_INSERT_ROWID TOTAL_CHANGES GROUP_CONCAT JSON " +
                    "JSON_EXTRACT JSON_OBJECT JSON_ARRAY ZEROBLOB SQLITE_VERSION",
            };

            // SUBSTRING and LENGTH are in this base list for every dialect. The ExceptWith that
            // follows removes every function name from the types: in SQLite, DATE and TIME come
            // from the base type list but are also in the SQLite function list, so they end up
            // classified as functions.
            _funktionen = Menge("COUNT SUM AVG MIN MAX COALESCE NULLIF ABS ROUND FLOOR CEILING UPPER LOWER " +
                "LENGTH SUBSTRING TRIM LTRIM RTRIM REPLACE CAST ROW_NUMBER RANK DENSE_RANK NTILE LAG LEAD " +
                "FIRST_VALUE LAST_VALUE " + zusatz);

            // Wörter, die auch Funktionen sind, gelten als Funktionen.
            _typen.ExceptWith(_funktionen);
        }

        /// <summary>Der Dialekt.</summary>
        public SqlDialekt Dialekt { get; }

        /// <summary>Der Zeilenkommentar.</summary>
        public string Zeilenkommentar => "--";

        /// <summary>Der Name.</summary>
        public string Name => Dialekt switch
        {
            SqlDialekt.TSql => "T-SQL",
            SqlDialekt.PostgreSql => "PostgreSQL",
            SqlDialekt.MySql => "MySQL",
            _ => "SQLite",
        };

        /// <inheritdoc/>
        public bool IstSchluesselwort(string wort) => _schluessel.Contains(wort);

        /// <summary>Ob Blockkommentare ineinander geschachtelt werden.</summary>
        private bool Verschachtelt => Dialekt is SqlDialekt.TSql or SqlDialekt.PostgreSql;

        /// <inheritdoc/>
        public int Zerlege(ReadOnlySpan<char> z, int zustand, List<CodeAbschnitt> abschnitte)
        {
            // i walks the line, and every token found is appended to abschnitte with its start,
            // length and kind. Characters that match no rule are skipped without a token.
            var i = 0;

            // Einen begonnenen Quelltext-Abschnitt mitnehmen.
            if (zustand != 0)
            {
                // A nonzero start state means a construct from the previous line is still open.
                // Its kind is read first because Weiter resets zustand to 0 once the construct
                // closes.
                var art = Art(zustand);
                // Weiter scans from column 0. It returns the index just past the closing
                // delimiter, or the line length if the construct stays open, and leaves zustand
                // set for the next line.
                i = Weiter(z, 0, ref zustand);
                // An empty line gives i == 0 and adds no token, but the open state still passes on
                // to the following line.
                if (i > 0)
                    abschnitte.Add(new(0, i, ArtVon(art)));
            }

            while (i < z.Length)
            {
                var c = z[i];
                // At the last character the lookahead is '\0', so every two-character test below
                // fails there.
                var d = i + 1 < z.Length ? z[i + 1] : '\0';

                if (char.IsWhiteSpace(c)) { i++; continue; }

                var anfang = i;

                // --- Kommentare ---------------------------------------------
                if ((c == '-' && d == '-') || (c == '#' && Dialekt == SqlDialekt.MySql))
                {
                    // A line comment (--, or # in MySQL) takes the rest of the line. The line
                    // always ends with state 0 here, so nothing carries over from it.
                    abschnitte.Add(new(i, z.Length - i, CodeArt.Kommentar));
                    return 0;
                }
                if (c == '/' && d == '*')
                {
                    zustand = Kommentar;
                    i = Weiter(z, i + 2, ref zustand);
                    abschnitte.Add(new(anfang, i - anfang, CodeArt.Kommentar));
                    continue;
                }

                // --- Zeichenketten ------------------------------------------
                if ((c switch
                    {
                        '\'' => Text,
                        'N' or 'n' when d == '\'' && Dialekt == SqlDialekt.TSql => Text,
                        'E' or 'e' when d == '\'' && Dialekt == SqlDialekt.PostgreSql => EText,
                        _ => 0,
                    }) is var z1 and not 0)
                {
                    zustand = z1;
                    // N'…' in T-SQL and E'…' in PostgreSQL skip a two-character prefix, while a
                    // plain quote skips one. The prefix is still part of the string token.
                    i = Weiter(z, i + (c == '\'' ? 1 : 2), ref zustand);
                    abschnitte.Add(new(anfang, i - anfang, CodeArt.Zeichenkette));
                    continue;
                }
                // In PostgreSQL, a $ starts a dollar string only when Etikett finds a complete
                // $label$ or $$. Otherwise $ falls through, which lets $1 reach Variable as a
                // parameter.
                if (c == '$' && Dialekt == SqlDialekt.PostgreSql && Etikett(z, i) is var e and > 0)
                {
                    // The label text between the two dollars is interned to a number stored above
                    // the low byte. For $fn$ at i, Etikett returns 4, the slice is z[i+1..i+3] =
                    // "fn", and the state becomes Dollar | n << 8. For $$ the slice is empty and n
                    // is 0.
                    zustand = Dollar | EtikettNummer(z[(i + 1)..(i + e - 1)]) << 8;
                    // Scanning resumes after the whole opener, so the opening $label$ can't be
                    // taken for its own closer.
                    i = Weiter(z, i + e, ref zustand);
                    abschnitte.Add(new(anfang, i - anfang, CodeArt.Zeichenkette));
                    continue;
                }
                // Double quotes apply in every dialect, brackets only in T-SQL and backticks only
                // in MySQL. ArtVon then decides whether the token is shown as a string or as an
                // identifier.
                if ((c switch
                    {
                        '"' => Doppelt,
                        '[' when Dialekt == SqlDialekt.TSql => Klammer,
                        '`' when Dialekt == SqlDialekt.MySql => Rueckstrich,
                        _ => 0,
                    }) is var b1 and not 0)
                {
                    zustand = b1;
                    i = Weiter(z, i + 1, ref zustand);
                    abschnitte.Add(new(anfang, i - anfang, ArtVon(b1)));
                    continue;
                }

                // --- Variablen ----------------------------------------------
                var (vl, vart) = Variable(z, i);
                // Variable returns length 0 when nothing matches, which lets the character fall
                // through to the number, word and operator rules.
                if (vl > 0)
                {
                    abschnitte.Add(new(i, vl, vart));
                    i += vl;
                    continue;
                }

                // --- Zahlen -------------------------------------------------
                if (char.IsAsciiDigit(c) || (c == '.' && char.IsAsciiDigit(d)))
                {
                    // Zahl returns the index just past the number, so the token may be shorter
                    // than the run of letters and digits that follows.
                    i = Zahl(z, i);
                    abschnitte.Add(new(anfang, i - anfang, CodeArt.Zahl));
                    continue;
                }

                // --- Bezeichner und Wörter ----------------------------------
                if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    // After the first character, words may contain letters, digits, #, $ and _. A
                    // leading # only reaches this rule outside MySQL, because in MySQL the comment
                    // rule has already taken it.
                    while (i < z.Length && (char.IsLetterOrDigit(z[i]) || z[i] is '#' or '$' or '_'))
                        i++;
                    var wort = new string(z[anfang..i]);

                    // The set lookups ignore case, so the token keeps its original casing.
                    // Overlaps are settled by order: keyword, then type, then function, and
                    // anything else is an identifier.
                    var art = _schluessel.Contains(wort) ? CodeArt.Schluesselwort
                        : _typen.Contains(wort) ? CodeArt.Typ
                        : _funktionen.Contains(wort) ? CodeArt.Funktion
                        : CodeArt.Bezeichner;
                    abschnitte.Add(new(anfang, i - anfang, art));
                    continue;
                }

                // --- Operatoren ---------------------------------------------
                if (IstOperator(c))
                {
                    while (i < z.Length && IstOperator(z[i])
                        && !(z[i] == '-' && i + 1 < z.Length && z[i + 1] == '-')
                        && !(z[i] == '/' && i + 1 < z.Length && z[i + 1] == '*'))
                        i++;
                    // This guarantees progress by at least one character even if the run came out
                    // empty.
                    if (i == anfang) i++;
                    abschnitte.Add(new(anfang, i - anfang, CodeArt.Operator));
                    continue;
                }

                // Any other character, such as } or a $ outside PostgreSQL, is skipped without a
                // token.
                i++;
            }

            // Returns 0 when the line ends outside any construct, otherwise the state of the
            // construct still open.
            return zustand;
        }

        /// <summary>Die Art eines Zustands.</summary>
        private static int Art(int zustand) => zustand & 0xff;

        /// <summary>Die Art eines Abschnitts zu einem Zustand.</summary>
        private CodeArt ArtVon(int art) => art switch
        {
            Kommentar => CodeArt.Kommentar,
            Text or Dollar or EText => CodeArt.Zeichenkette,
            Doppelt when Dialekt == SqlDialekt.MySql => CodeArt.Zeichenkette,
            _ => CodeArt.Bezeichner,
        };

        /// <summary>
        /// Sucht das Ende eines im Zustand begonnenen Abschnitts und meldet, wie es weitergeht.
        /// </summary>
        private int Weiter(ReadOnlySpan<char> z, int i, ref int zustand)
        {
            // Only the low byte selects the case; each case reads the high bits itself.
            var art = Art(zustand);

            switch (art)
            {
                case Kommentar:
                    {
                        // A fresh state from Zerlege has no depth bits and counts as depth 1.
                        var tiefe = Math.Max(1, zustand >> 8);
                        while (i < z.Length)
                        {
                            if (z[i] == '*' && i + 1 < z.Length && z[i + 1] == '/')
                            {
                                i += 2;
                                if (--tiefe == 0)
                                {
                                    zustand = 0;
                                    return i;
                                }
                            }
                            else if (Verschachtelt && z[i] == '/' && i + 1 < z.Length && z[i + 1] == '*')
                            {
                                i += 2;
                                // Depth is capped at 0xffff, so openers beyond that are not
                                // counted.
                                tiefe = Math.Min(tiefe + 1, 0xffff);
                            }
                            else i++;
                        }

                        // When the comment is still open at the line end, its depth is stored
                        // above the low byte for the next line.
                        zustand = Kommentar | tiefe << 8;
                        return i;
                    }

                case Text or Doppelt or Klammer or EText or Rueckstrich:
                    {
                        // The closing character matches the opener; Text and EText both close on a
                        // single quote.
                        var k = art switch { Doppelt => '"', Klammer => ']', Rueckstrich => '`', _ => '\'' };
                        // Backslash escapes apply to E strings, and to single- and double-quoted
                        // text in MySQL. Everywhere else a backslash is ordinary text.
                        var schraeg = art == EText
                            || art == Text && Dialekt == SqlDialekt.MySql
                            || art == Doppelt && Dialekt == SqlDialekt.MySql;

                        while (i < z.Length)
                        {
                            // A backslash skips itself and the next character, so an escaped quote
                            // can't close the string. The result is clamped to the line length, so
                            // a trailing backslash leaves the string open.
                            if (schraeg && z[i] == '\\')
                                i = Math.Min(z.Length, i + 2);
                            else if (z[i] == k)
                            {
                                // A doubled delimiter ('' or ]] or "") stands for one delimiter
                                // and the scan goes on. A single delimiter closes the construct,
                                // and the returned index lies just past it.
                                if (i + 1 < z.Length && z[i + 1] == k) i += 2;
                                else { zustand = 0; return i + 1; }
                            }
                            else i++;
                        }

                        // Reaching the line end leaves zustand unchanged, so the same string or
                        // identifier continues on the next line.
                        return i;
                    }

                case Dollar:
                    {
                        // A number outside the list falls back to entry 0, the label of $$.
                        var nummer = zustand >> 8;
                        string etikett;
                        // The shared list is read under the same lock that EtikettNummer holds
                        // while appending.
                        lock (Etiketten)
                            etikett = nummer >= 0 && nummer < Etiketten.Count ? Etiketten[nummer] : "";

                        while (i < z.Length)
                        {
                            // A closer is a $, the label, then another $. For label fn at i, this
                            // matches $fn$ at z[i..i+3], and the scan resumes at i + 4.
                            if (z[i] == '$' && z[(i + 1)..].StartsWith(etikett.AsSpan())
                                && i + 1 + etikett.Length < z.Length && z[i + 1 + etikett.Length] == '$')
                            {
                                zustand = 0;
                                return i + etikett.Length + 2;
                            }
                            i++;
                        }
                        // An unclosed dollar string keeps both its kind and its label number in
                        // zustand.
                        return i;
                    }

                default:
                    // Any other kind clears the state and returns i without consuming text.
                    zustand = 0;
                    return i;
            }
        }

        /// <summary>Die Länge einer Etikette am Anfang, 0 wenn es keine ist.</summary>
        private static int Etikett(ReadOnlySpan<char> z, int i)
        {
            // Returns the opener length including both dollars: $$ gives 2 and $body$ gives 6. A $
            // at the line end, or a $ before a digit, gives 0.
            var j = i + 1;
            if (j < z.Length && z[j] == '$') return 2;
            // A label must begin with a letter or underscore; digits may follow.
            if (j >= z.Length || !(char.IsLetter(z[j]) || z[j] == '_')) return 0;
            while (j < z.Length && (char.IsLetterOrDigit(z[j]) || z[j] == '_')) j++;
            // Without a second dollar before the line end, there is no opener.
            return j < z.Length && z[j] == '$' ? j - i + 1 : 0;
        }

        /// <summary>Trägt eine Etikette ein und liefert ihre Nummer.</summary>
        private static int EtikettNummer(ReadOnlySpan<char> etikett)
        {
            // Labels are interned into the static list that all instances share, so a number
            // stored in a line state means the same label for any instance or document.
            var name = new string(etikett);
            lock (Etiketten)
            {
                // A known label returns its existing number. Entries are only ever appended, so a
                // label keeps its number.
                if (EtikettNummern.TryGetValue(name, out var nummer)) return nummer;
                // Once 4096 labels are stored, new labels get number 0. Such a string is then
                // closed by $$ rather than by its own label.
                if (Etiketten.Count >= MaxEtiketten) return 0;
                // The number is the list index, and it is recorded in both structures so that
                // lookup by name and by number agree.
                EtikettNummern[name] = Etiketten.Count;
                Etiketten.Add(name);
                return Etiketten.Count - 1;
            }
        }

        /// <summary>Eine Variable oder ein Parameter am Anfang.</summary>
        private (int Laenge, CodeArt Art) Variable(ReadOnlySpan<char> z, int i)
        {
            // Returns the token length and kind, or length 0 when no variable or parameter begins
            // at i.
            var c = z[i];
            var d = i + 1;

            switch (c)
            {
                // In PostgreSQL an @ is not handled here; it falls through to the operator rule.
                case '@' when Dialekt != SqlDialekt.PostgreSql:
                    {
                        // @@version ist in T-SQL kein Parameter, sondern eine Funktion.
                        var doppelt = d < z.Length && z[d] == '@';
                        if (doppelt) d++;
                        // Ende scans the name characters after the prefix. With none there, as in
                        // a bare @ or @@, length 0 is returned and the @ becomes an operator.
                        var ende = Ende(z, d);
                        if (ende == d) return (0, default);
                        // The length includes the @ or @@ prefix. Outside T-SQL, @@name is still a
                        // variable.
                        return (ende - i, doppelt && Dialekt == SqlDialekt.TSql ? CodeArt.Funktion : CodeArt.Variable);
                    }
                // PostgreSQL $1, $2 and so on. Zerlege has already ruled out a dollar string here,
                // because Etikett rejects a digit after $.
                case '$' when Dialekt == SqlDialekt.PostgreSql && d < z.Length && char.IsAsciiDigit(z[d]):
                    while (d < z.Length && char.IsAsciiDigit(z[d])) d++;
                    return (d - i, CodeArt.Parameter);
                // A SQLite :name parameter. A colon alone, or a colon before a digit, falls
                // through to the operator rule.
                case ':' when Dialekt == SqlDialekt.Sqlite && d < z.Length && (char.IsLetter(z[d]) || z[d] == '_'):
                    return (Ende(z, d) - i, CodeArt.Parameter);
                // In SQLite, ? with or without digits is a parameter, so even a lone ? gives
                // length 1.
                case '?' when Dialekt == SqlDialekt.Sqlite:
                    while (d < z.Length && char.IsAsciiDigit(z[d])) d++;
                    return (d - i, CodeArt.Parameter);
                default:
                    return (0, default);
            }
        }

        /// <summary>Das Ende einer Zahl.</summary>
        private int Zahl(ReadOnlySpan<char> z, int i)
        {
            // 0x…  (nicht in PostgreSQL)
            if (z[i] == '0' && i + 1 < z.Length && (z[i + 1] is 'x' or 'X') && Dialekt != SqlDialekt.PostgreSql)
            {
                // Skips 0x and any hex digits, so 0x with no digits is still a number of length 2.
                // In PostgreSQL, 0x1F is read as the number 0 followed by the word x1F.
                i += 2;
                while (i < z.Length && char.IsAsciiHexDigit(z[i])) i++;
                return i;
            }

            while (i < z.Length && char.IsAsciiDigit(z[i])) i++;
            // A number that starts with '.' reaches this branch with no integer digits. A trailing
            // dot, as in 1., is part of the number.
            if (i < z.Length && z[i] == '.')
            {
                i++;
                while (i < z.Length && char.IsAsciiDigit(z[i])) i++;
            }
            if (i < z.Length && z[i] is 'e' or 'E')
            {
                var a = i + 1;
                if (a < z.Length && (z[a] == '+' || z[a] == '-')) a++;
                // The exponent is taken only if a digit follows the e and its optional sign. In
                // 2e+ the number ends at 2, then e starts a word and + becomes an operator.
                if (a < z.Length && char.IsAsciiDigit(z[a]))
                {
                    i = a;
                    while (i < z.Length && char.IsAsciiDigit(z[i])) i++;
                }
            }
            return i;
        }

        /// <summary>Ob ein Zeichen ein Operator ist.</summary>
        private static bool IstOperator(char c) => c is '+' or '-' or '*' or '/' or '%' or '=' or '<'
            or '>' or '!' or '^' or '&' or '|' or '~' or '(' or ')' or ',' or ';' or '.' or ':' or '?' or '@';

        /// <summary>Eine Menge der Wörter, unabhängig von der Groß- und Kleinschreibung.</summary>
        private static HashSet<string> Menge(string woerter) =>
            new(woerter.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

        /// <inheritdoc/>
        public void Faltbereiche(CodeDokument dokument, List<CodeFaltbereich> ziel)
        {
            ArgumentNullException.ThrowIfNull(dokument);
            ArgumentNullException.ThrowIfNull(ziel);

            // abschnitte is reused for every line. The three stacks hold the line numbers of open
            // BEGIN/CASE blocks, parentheses and regions, and keeping them apart means an
            // unbalanced parenthesis can't close a BEGIN block.
            var abschnitte = new List<CodeAbschnitt>();
            List<int> blöcke = [], klammern = [], bereiche = [];
            // zustand carries the tokenizer state from line to line. kommentar is the line where
            // the current multi-line comment began, or -1.
            var zustand = 0;
            var kommentar = -1;

            for (var zeile = 0; zeile < dokument.ZeilenAnzahl; zeile++)
            {
                ReadOnlySpan<char> text = dokument.Zeile(zeile);

                abschnitte.Clear();
                // Each line is tokenized with the previous line's end state, so strings and
                // comments that span lines hide their contents from the block matching below.
                var endstand = Zerlege(text, zustand, abschnitte);

                // A line that ends inside a block comment after starting outside one opens a
                // comment range. The first later line that leaves comment state closes it, and the
                // range covers both lines.
                if (Art(zustand) != Kommentar && Art(endstand) == Kommentar)
                    kommentar = zeile;
                else if (Art(zustand) == Kommentar && Art(endstand) != Kommentar && kommentar >= 0)
                {
                    Neu(ziel, kommentar, zeile);
                    kommentar = -1;
                }
                // This must come after the comparison above, which needs both the old and the new
                // state.
                zustand = endstand;

                for (var j = 0; j < abschnitte.Count; j++)
                {
                    var a = abschnitte[j];
                    var wort = text.Slice(a.Anfang, a.Laenge);

                    switch (a.Art)
                    {
                        case CodeArt.Schluesselwort:
                            // BEGIN opens a block unless the word right after it on the same line
                            // is one of the listed ones. Folgewort doesn't look at the next line.
                            if (Ist(wort, "BEGIN")
                                && !Ist(Folgewort(text, abschnitte, j), "TRAN", "TRANSACTION", "DISTRIBUTED",
                                    "DIALOG", "CONVERSATION"))
                            {
                                Lege(blöcke, zeile);
                                break;
                            }
                            // A CASE preceded by END is the tail of END CASE and opens nothing;
                            // the END before it has already closed the block.
                            if (Ist(wort, "CASE")
                                && !(j > 0 && Ist(Wort(text, abschnitte[j - 1]), "END")))
                            {
                                Lege(blöcke, zeile);
                                break;
                            }
                            // END closes the innermost open BEGIN or CASE, unless it is followed
                            // by IF, LOOP, WHILE or REPEAT, none of which opened a block here.
                            if (Ist(wort, "END"))
                            {
                                if (!Ist(Folgewort(text, abschnitte, j), "IF", "LOOP", "WHILE", "REPEAT"))
                                    Schliesse(blöcke, zeile, ziel);
                                break;
                            }
                            break;
                        case CodeArt.Operator:
                            // One operator token can hold several parentheses, such as ()), so
                            // each character is handled in turn.
                            foreach (var c in wort)
                                if (c == '(') Lege(klammern, zeile);
                                else if (c == ')') Schliesse(klammern, zeile, ziel);
                            break;
                        // Region markers are line comments beginning with --#endregion or
                        // --#region, in any case. A MySQL comment written as #region doesn't
                        // match.
                        case CodeArt.Kommentar when text[a.Anfang..].StartsWith("--#endregion", StringComparison.OrdinalIgnoreCase):
                            Schliesse(bereiche, zeile, ziel);
                            break;
                        case CodeArt.Kommentar when text[a.Anfang..].StartsWith("--#region", StringComparison.OrdinalIgnoreCase):
                            Lege(bereiche, zeile);
                            break;
                    }
                }
            }

            // Sorts by first line ascending and, for equal first lines, by last line descending,
            // so an enclosing range comes before one it contains. The sort also covers entries the
            // caller already had in ziel.
            ziel.Sort((a, b) => a.ErsteZeile == b.ErsteZeile ? b.LetzteZeile.CompareTo(a.LetzteZeile) : a.ErsteZeile.CompareTo(b.ErsteZeile));
            // Walking backwards, each entry equal under == to its predecessor is removed. After
            // the sort, this drops repeated ranges.
            for (var i = ziel.Count - 1; i > 0; i--)
                if (ziel[i] == ziel[i - 1]) ziel.RemoveAt(i);
        }

        /// <summary>Ob das Wort eines der angegebenen ist, unabhängig von der Groß- und Kleinschreibung.</summary>
        private static bool Ist(ReadOnlySpan<char> wort, params ReadOnlySpan<string> moegliche)
        {
            // Compares ordinally and ignores case. An empty word matches none of the non-empty
            // candidates.
            foreach (var m in moegliche)
                if (wort.Equals(m.AsSpan(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Der Text eines Abschnitts.</summary>
        private static ReadOnlySpan<char> Wort(ReadOnlySpan<char> zeile, CodeAbschnitt a) => zeile.Slice(a.Anfang, a.Laenge);

        /// <summary>Das erste Wort nach dem Abschnitt in seiner Zeile.</summary>
        private static ReadOnlySpan<char> Folgewort(ReadOnlySpan<char> zeile, System.Collections.Generic.List<CodeAbschnitt> abschnitte, int i)
        {
            // Starts right after the token, skips whitespace, then takes letters, digits and
            // underscores. If punctuation or the line end follows, the result is empty.
            var j = abschnitte[i].Anfang + abschnitte[i].Laenge;
            while (j < zeile.Length && char.IsWhiteSpace(zeile[j])) j++;
            var k = j;
            while (k < zeile.Length && (char.IsLetterOrDigit(zeile[k]) || zeile[k] == '_')) k++;
            return zeile[j..k];
        }

        /// <summary>Öffnet einen Block.</summary>
        private static void Lege(List<int> stapel, int zeile)
        {
            // Once MaxTiefe entries are open, further openings are dropped, so their closes pair
            // with older entries instead.
            if (stapel.Count < MaxTiefe) stapel.Add(zeile);
        }

        /// <summary>Beendet einen Block.</summary>
        private static void Schliesse(List<int> stapel, int zeile, List<CodeFaltbereich> ziel)
        {
            // A close with nothing open is ignored.
            if (stapel.Count == 0) return;
            var offen = stapel[^1];
            stapel.RemoveAt(stapel.Count - 1);
            // The innermost open line pairs with this closing line.
            Neu(ziel, offen, zeile);
        }

        /// <summary>Trägt einen Bereich ein, der über mehrere Zeilen geht.</summary>
        private static void Neu(List<CodeFaltbereich> ziel, int erste, int letzte)
        {
            // Ranges that start and end on the same line can't be folded and are dropped.
            if (letzte > erste) ziel.Add(new(erste, letzte));
        }

        /// <inheritdoc/>
        public bool IstAusloeser(char zeichen) => false;

        /// <inheritdoc/>
        public void Vorschlaege(CodeDokument dokument, int index, List<CodeVorschlag> ziel)
        {
            // dokument and index aren't used: the whole word list is offered at any position.
            ArgumentNullException.ThrowIfNull(ziel);

            // The list is built on first use and kept for this instance. DistinctBy keeps the
            // first occurrence, so a word in several sets is offered as a keyword before a type
            // before a function. The result is sorted ignoring case.
            _vorschlaege ??=
            [
                .. _schluessel.Select(w => new CodeVorschlag(w, CodeVorschlagArt.Schluesselwort))
                    .Concat(_typen.Select(w => new CodeVorschlag(w, CodeVorschlagArt.Typ)))
                    .Concat(_funktionen.Select(w => new CodeVorschlag(w, CodeVorschlagArt.Funktion)))
                    .DistinctBy(v => v.Text, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(v => v.Text, StringComparer.OrdinalIgnoreCase),
            ];

            // Appends to ziel without clearing it.
            ziel.AddRange(_vorschlaege);
        }

        /// <inheritdoc/>
        public void Signaturen(string funktion, List<CodeSignatur> ziel)
        {
            ArgumentNullException.ThrowIfNull(funktion);
            ArgumentNullException.ThrowIfNull(ziel);

            // Common signatures come before the dialect's own, and every entry whose name matches
            // ignoring case is added. So CONVERT in T-SQL yields both of its entries, and an
            // unknown name adds nothing.
            foreach (var s in Gemeinsame.Concat(Dialekt switch
            {
                SqlDialekt.TSql => TSqlSignaturen,
                SqlDialekt.PostgreSql => PostgreSqlSignaturen,
                SqlDialekt.MySql => MySqlSignaturen,
                _ => SqliteSignaturen,
            }))
                if (s.Name.Equals(funktion, StringComparison.OrdinalIgnoreCase)) ziel.Add(s);
        }

        /// <summary>
        /// Shorthand for building a signature from a name and its parameter names.
        /// </summary>
        private static CodeSignatur S(string name, params string[] parameter) => new(name, parameter);

        /// <summary>Das Ende eines Namens.</summary>
        internal static int Ende(ReadOnlySpan<char> z, int k)
        {
            while (k < z.Length && (char.IsLetterOrDigit(z[k]) || z[k] is '#' or '$' or '_')) k++;
            // When no name character is at k, k itself is returned, which Variable treats as no
            // name.
            return k;
        }
    }
}
