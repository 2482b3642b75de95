-- Stand-in for Microsoft.Data.SqlClient: compatibility objects created once in every PostgreSQL
-- database the stand-in serves (Ceviri/UyumKurucu.cs runs this when tsql_uyum_surum() is missing
-- or older). They let the T-SQL the program sends run as it is written.

-- bit columns are boolean: 0/1 compare with them, and ISNULL(flag, 0) finds a common type.
UPDATE pg_type SET typcategory = 'N' WHERE oid = 'boolean'::regtype;
UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'int4'::regtype AND casttarget = 'boolean'::regtype;
UPDATE pg_cast SET castcontext = 'a' WHERE castsource = 'boolean'::regtype AND casttarget = 'int4'::regtype;

-- Stored procedures kept as their T-SQL text, run by the stand-in (CommandType.StoredProcedure / EXEC).
CREATE TABLE IF NOT EXISTS public.tsql_prosedur (
    ad text PRIMARY KEY,          -- lower-case name without schema
    metin text NOT NULL,          -- the CREATE PROCEDURE batch as sent
    nesne_id serial,
    olusturma timestamp NOT NULL DEFAULT localtimestamp
);
-- Identifiers as the scripts spelled them (PostgreSQL keeps them lower-case), for result column names.
CREATE TABLE IF NOT EXISTS public.tsql_ad (kucuk text PRIMARY KEY, ad text NOT NULL);

-- Identifier case folding as the stand-in does it (ToLowerInvariant): the database's tr-TR
-- collation would make lower('I') a dotless ı.
CREATE OR REPLACE FUNCTION public.tsql_kucuk(text) RETURNS text LANGUAGE sql IMMUTABLE AS
    'SELECT lower($1 COLLATE "und-x-icu")';
CREATE OR REPLACE FUNCTION public.isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
-- ISNULL(x, 'text'): SQL Server turns the string into the type of x ('' is 0 for a number, 1900-01-01
-- for a date), where PostgreSQL would reject ''::int. The stand-in writes it as tsql_isnull_metin.
-- (Version 5 had these as isnull overloads, which also typed untyped parameters as text.)
DROP FUNCTION IF EXISTS public.isnull(int, text), public.isnull(smallint, text), public.isnull(bigint, text),
    public.isnull(numeric, text), public.isnull(timestamp, text), public.isnull(date, text);
CREATE OR REPLACE FUNCTION public.tsql_isnull_metin(int, text) RETURNS int LANGUAGE sql IMMUTABLE AS
    $$SELECT COALESCE($1, CASE WHEN trim($2) = '' THEN 0 ELSE trim($2)::int END)$$;
CREATE OR REPLACE FUNCTION public.tsql_isnull_metin(smallint, text) RETURNS smallint LANGUAGE sql IMMUTABLE AS
    $$SELECT COALESCE($1, CASE WHEN trim($2) = '' THEN 0 ELSE trim($2)::smallint END)$$;
CREATE OR REPLACE FUNCTION public.tsql_isnull_metin(bigint, text) RETURNS bigint LANGUAGE sql IMMUTABLE AS
    $$SELECT COALESCE($1, CASE WHEN trim($2) = '' THEN 0 ELSE trim($2)::bigint END)$$;
CREATE OR REPLACE FUNCTION public.tsql_isnull_metin(numeric, text) RETURNS numeric LANGUAGE sql IMMUTABLE AS
    $$SELECT COALESCE($1, CASE WHEN trim($2) = '' THEN 0 ELSE trim($2)::numeric END)$$;
CREATE OR REPLACE FUNCTION public.tsql_isnull_metin(double precision, text) RETURNS double precision LANGUAGE sql IMMUTABLE AS
    $$SELECT COALESCE($1, CASE WHEN trim($2) = '' THEN 0 ELSE trim($2)::double precision END)$$;
CREATE OR REPLACE FUNCTION public.tsql_isnull_metin(boolean, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS
    $$SELECT COALESCE($1, CASE WHEN trim($2) = '' THEN false ELSE trim($2)::int <> 0 END)$$;
CREATE OR REPLACE FUNCTION public.tsql_isnull_metin(timestamp, text) RETURNS timestamp LANGUAGE sql STABLE AS
    $$SELECT COALESCE($1, CASE WHEN trim($2) = '' THEN timestamp '1900-01-01' ELSE $2::timestamp END)$$;
CREATE OR REPLACE FUNCTION public.tsql_isnull_metin(date, text) RETURNS date LANGUAGE sql STABLE AS
    $$SELECT COALESCE($1, CASE WHEN trim($2) = '' THEN date '1900-01-01' ELSE $2::date END)$$;
CREATE OR REPLACE FUNCTION public.tsql_isnull_metin(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS
    'SELECT COALESCE($1, $2)';
-- Other types (uuid, time...): the string is read as the first argument's type.
CREATE OR REPLACE FUNCTION public.tsql_isnull_metin(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION public.getdate() RETURNS timestamp(3)
    LANGUAGE sql STABLE AS 'SELECT statement_timestamp()::timestamp(3)';
CREATE OR REPLACE FUNCTION public.getutcdate() RETURNS timestamp(3)
    LANGUAGE sql STABLE AS $$SELECT (statement_timestamp() AT TIME ZONE 'UTC')::timestamp(3)$$;
CREATE OR REPLACE FUNCTION public.newid() RETURNS uuid LANGUAGE sql VOLATILE AS 'SELECT gen_random_uuid()';
CREATE OR REPLACE FUNCTION public.len(text) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';
CREATE OR REPLACE FUNCTION public.charindex(text, text) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT strpos($2, $1)';
CREATE OR REPLACE FUNCTION public.charindex(text, text, int) RETURNS int LANGUAGE sql IMMUTABLE AS
    $$SELECT CASE WHEN strpos(substr($2, greatest($3, 1)), $1) = 0 THEN 0
                  ELSE strpos(substr($2, greatest($3, 1)), $1) + greatest($3, 1) - 1 END$$;
CREATE OR REPLACE FUNCTION public.isnumeric(text) RETURNS int LANGUAGE sql IMMUTABLE AS
    $$SELECT CASE WHEN $1 ~ '^\s*[-+]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][-+]?[0-9]+)?\s*$' THEN 1 ELSE 0 END$$;
CREATE OR REPLACE FUNCTION public.tsql_stuff(text, int, int, text) RETURNS text LANGUAGE sql IMMUTABLE AS
    'SELECT overlay($1 placing $4 from $2 for $3)';
CREATE OR REPLACE FUNCTION public.round(double precision, int) RETURNS double precision LANGUAGE sql IMMUTABLE AS
    'SELECT round($1::numeric, $2)::double precision';
CREATE OR REPLACE FUNCTION public.tsql_round(numeric, int, int) RETURNS numeric LANGUAGE sql IMMUTABLE AS
    'SELECT CASE WHEN $3 = 0 THEN round($1, $2) ELSE trunc($1, $2) END';
CREATE OR REPLACE FUNCTION public.year(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT extract(year FROM $1)::int';
CREATE OR REPLACE FUNCTION public.month(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT extract(month FROM $1)::int';
CREATE OR REPLACE FUNCTION public.day(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT extract(day FROM $1)::int';

-- DATEADD / DATEDIFF / DATEPART: the stand-in passes the date part as a string ('day', 'mm'...).
CREATE OR REPLACE FUNCTION public.tsql_tarih_parca(text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
SELECT CASE public.tsql_kucuk($1)
    WHEN 'yy' THEN 'year' WHEN 'yyyy' THEN 'year' WHEN 'year' THEN 'year'
    WHEN 'qq' THEN 'quarter' WHEN 'q' THEN 'quarter' WHEN 'quarter' THEN 'quarter'
    WHEN 'mm' THEN 'month' WHEN 'm' THEN 'month' WHEN 'month' THEN 'month'
    WHEN 'dy' THEN 'dayofyear' WHEN 'y' THEN 'dayofyear' WHEN 'dayofyear' THEN 'dayofyear'
    WHEN 'dd' THEN 'day' WHEN 'd' THEN 'day' WHEN 'day' THEN 'day'
    WHEN 'wk' THEN 'week' WHEN 'ww' THEN 'week' WHEN 'week' THEN 'week'
    WHEN 'dw' THEN 'weekday' WHEN 'w' THEN 'weekday' WHEN 'weekday' THEN 'weekday'
    WHEN 'hh' THEN 'hour' WHEN 'hour' THEN 'hour'
    WHEN 'mi' THEN 'minute' WHEN 'n' THEN 'minute' WHEN 'minute' THEN 'minute'
    WHEN 'ss' THEN 'second' WHEN 's' THEN 'second' WHEN 'second' THEN 'second'
    WHEN 'ms' THEN 'millisecond' WHEN 'millisecond' THEN 'millisecond'
    ELSE public.tsql_kucuk($1) END $$;
CREATE OR REPLACE FUNCTION public.dateadd(text, numeric, timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
SELECT CASE tsql_tarih_parca($1)
    WHEN 'year' THEN $3 + make_interval(years => trunc($2)::int)
    WHEN 'quarter' THEN $3 + make_interval(months => 3 * trunc($2)::int)
    WHEN 'month' THEN $3 + make_interval(months => trunc($2)::int)
    WHEN 'week' THEN $3 + make_interval(days => 7 * trunc($2)::int)
    WHEN 'hour' THEN $3 + make_interval(hours => trunc($2)::int)
    WHEN 'minute' THEN $3 + make_interval(mins => trunc($2)::int)
    WHEN 'second' THEN $3 + make_interval(secs => trunc($2))
    WHEN 'millisecond' THEN $3 + make_interval(secs => trunc($2) / 1000)
    ELSE $3 + make_interval(days => trunc($2)::int) END $$;
CREATE OR REPLACE FUNCTION public.dateadd(text, numeric, date) RETURNS date LANGUAGE sql IMMUTABLE AS
    'SELECT public.dateadd($1, $2, $3::timestamp)::date';
-- DATEADD(day, 1, '2024-12-31'): a text (or untyped) date; PostgreSQL picks this one for an unknown-typed argument.
CREATE OR REPLACE FUNCTION public.dateadd(text, numeric, text) RETURNS timestamp LANGUAGE sql STABLE AS
    'SELECT public.dateadd($1, $2, $3::timestamp)';
CREATE OR REPLACE FUNCTION public.datediff(text, timestamp, timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
SELECT CASE tsql_tarih_parca($1)
    WHEN 'year' THEN extract(year FROM $3)::int - extract(year FROM $2)::int
    WHEN 'quarter' THEN (extract(year FROM $3)::int * 4 + extract(quarter FROM $3)::int)
                      - (extract(year FROM $2)::int * 4 + extract(quarter FROM $2)::int)
    WHEN 'month' THEN (extract(year FROM $3)::int * 12 + extract(month FROM $3)::int)
                    - (extract(year FROM $2)::int * 12 + extract(month FROM $2)::int)
    WHEN 'week' THEN ((($3::date - extract(dow FROM $3)::int) - ($2::date - extract(dow FROM $2)::int)) / 7)
    WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', $3) - date_trunc('hour', $2)) / 3600)::int
    WHEN 'minute' THEN (extract(epoch FROM date_trunc('minute', $3) - date_trunc('minute', $2)) / 60)::int
    WHEN 'second' THEN extract(epoch FROM date_trunc('second', $3) - date_trunc('second', $2))::int
    WHEN 'millisecond' THEN (extract(epoch FROM $3 - $2) * 1000)::int
    ELSE $3::date - $2::date END $$;
CREATE OR REPLACE FUNCTION public.datepart(text, timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
SELECT CASE tsql_tarih_parca($1)
    WHEN 'weekday' THEN extract(dow FROM $2)::int + 1
    WHEN 'dayofyear' THEN extract(doy FROM $2)::int
    WHEN 'week' THEN ((extract(doy FROM $2)::int + extract(dow FROM date_trunc('year', $2))::int - 1) / 7) + 1
    WHEN 'millisecond' THEN (extract(milliseconds FROM $2)::int % 1000)
    ELSE date_part(tsql_tarih_parca($1), $2)::int END $$;
CREATE OR REPLACE FUNCTION public.eomonth(timestamp) RETURNS date LANGUAGE sql IMMUTABLE AS
    $$SELECT (date_trunc('month', $1) + interval '1 month' - interval '1 day')::date$$;
CREATE OR REPLACE FUNCTION public.eomonth(timestamp, int) RETURNS date LANGUAGE sql IMMUTABLE AS
    $$SELECT (date_trunc('month', $1) + make_interval(months => $2 + 1) - interval '1 day')::date$$;
-- datetime + number of days, as T-SQL allows.
CREATE OR REPLACE FUNCTION public.tsql_ts_arti(timestamp, numeric) RETURNS timestamp LANGUAGE sql IMMUTABLE AS
    'SELECT $1 + $2 * interval ''1 day''';
CREATE OR REPLACE FUNCTION public.tsql_ts_eksi(timestamp, numeric) RETURNS timestamp LANGUAGE sql IMMUTABLE AS
    'SELECT $1 - $2 * interval ''1 day''';
CREATE OR REPLACE FUNCTION public.tsql_metin_arti(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1 || $2';
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
        CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.tsql_metin_arti);
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'timestamp'::regtype AND oprright = 'numeric'::regtype) THEN
        CREATE OPERATOR public.+ (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = public.tsql_ts_arti);
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '-' AND oprleft = 'timestamp'::regtype AND oprright = 'numeric'::regtype) THEN
        CREATE OPERATOR public.- (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = public.tsql_ts_eksi);
    END IF;
END $$;

-- SUM as SQL Server types it: SUM(int) is int, not bigint.
CREATE OR REPLACE FUNCTION public.tsql_topla_int(int, int) RETURNS int LANGUAGE sql IMMUTABLE AS
    'SELECT CASE WHEN $2 IS NULL THEN $1 ELSE COALESCE($1, 0) + $2 END';
CREATE OR REPLACE FUNCTION public.tsql_topla_int2(int, smallint) RETURNS int LANGUAGE sql IMMUTABLE AS
    'SELECT CASE WHEN $2 IS NULL THEN $1 ELSE COALESCE($1, 0) + $2 END';
DO $$
BEGIN
    IF to_regprocedure('public.tsql_sum(int)') IS NULL THEN
        CREATE AGGREGATE public.tsql_sum(int) (SFUNC = public.tsql_topla_int, STYPE = int);
        CREATE AGGREGATE public.tsql_sum(smallint) (SFUNC = public.tsql_topla_int2, STYPE = int);
        CREATE AGGREGATE public.tsql_sum(bigint) (SFUNC = int8pl, STYPE = bigint);
        CREATE AGGREGATE public.tsql_sum(numeric) (SFUNC = numeric_add, STYPE = numeric);
        CREATE AGGREGATE public.tsql_sum(double precision) (SFUNC = float8pl, STYPE = double precision);
        CREATE AGGREGATE public.tsql_sum(real) (SFUNC = float4pl, STYPE = real);
    END IF;
END $$;

-- CHECKSUM(a, b, ...) (the stand-in passes its arguments as text[]); CHECKSUM_AGG is bit_xor.
CREATE OR REPLACE FUNCTION public.tsql_checksum(text[]) RETURNS int LANGUAGE sql IMMUTABLE AS
    'SELECT hashtext(array_to_string($1, chr(31), chr(30)))';

-- TRY_CAST / TRY_CONVERT.
CREATE OR REPLACE FUNCTION public.tsql_try_numeric(text) RETURNS numeric LANGUAGE plpgsql IMMUTABLE AS
    $$BEGIN RETURN trim($1)::numeric; EXCEPTION WHEN others THEN RETURN NULL; END$$;
CREATE OR REPLACE FUNCTION public.tsql_try_int(text) RETURNS bigint LANGUAGE plpgsql IMMUTABLE AS
    $$BEGIN RETURN trim($1)::bigint; EXCEPTION WHEN others THEN RETURN NULL; END$$;
CREATE OR REPLACE FUNCTION public.tsql_try_float(text) RETURNS double precision LANGUAGE plpgsql IMMUTABLE AS
    $$BEGIN RETURN trim($1)::double precision; EXCEPTION WHEN others THEN RETURN NULL; END$$;
CREATE OR REPLACE FUNCTION public.tsql_try_timestamp(text) RETURNS timestamp LANGUAGE plpgsql STABLE AS
    $$BEGIN RETURN trim($1)::timestamp; EXCEPTION WHEN others THEN RETURN NULL; END$$;
CREATE OR REPLACE FUNCTION public.tsql_try_uuid(text) RETURNS uuid LANGUAGE plpgsql IMMUTABLE AS
    $$BEGIN RETURN trim($1)::uuid; EXCEPTION WHEN others THEN RETURN NULL; END$$;

-- CONVERT(varchar, date, style) and CONVERT(datetime, text, style).
CREATE OR REPLACE FUNCTION public.tsql_tarih_metin(timestamp, int) RETURNS text LANGUAGE sql STABLE AS $$
SELECT CASE $2
    WHEN 104 THEN to_char($1, 'DD.MM.YYYY') WHEN 4 THEN to_char($1, 'DD.MM.YY')
    WHEN 103 THEN to_char($1, 'DD/MM/YYYY') WHEN 3 THEN to_char($1, 'DD/MM/YY')
    WHEN 101 THEN to_char($1, 'MM/DD/YYYY') WHEN 105 THEN to_char($1, 'DD-MM-YYYY')
    WHEN 112 THEN to_char($1, 'YYYYMMDD') WHEN 111 THEN to_char($1, 'YYYY/MM/DD')
    WHEN 108 THEN to_char($1, 'HH24:MI:SS') WHEN 114 THEN to_char($1, 'HH24:MI:SS:MS')
    WHEN 23 THEN to_char($1, 'YYYY-MM-DD') WHEN 120 THEN to_char($1, 'YYYY-MM-DD HH24:MI:SS')
    WHEN 121 THEN to_char($1, 'YYYY-MM-DD HH24:MI:SS.MS') WHEN 126 THEN to_char($1, 'YYYY-MM-DD"T"HH24:MI:SS.MS')
    ELSE to_char($1, 'YYYY-MM-DD HH24:MI:SS') END $$;
CREATE OR REPLACE FUNCTION public.tsql_metin_tarih(text, int) RETURNS timestamp LANGUAGE sql STABLE AS $$
SELECT CASE $2
    WHEN 104 THEN to_timestamp($1, 'DD.MM.YYYY HH24:MI:SS')::timestamp
    WHEN 103 THEN to_timestamp($1, 'DD/MM/YYYY HH24:MI:SS')::timestamp
    WHEN 105 THEN to_timestamp($1, 'DD-MM-YYYY HH24:MI:SS')::timestamp
    WHEN 101 THEN to_timestamp($1, 'MM/DD/YYYY HH24:MI:SS')::timestamp
    WHEN 112 THEN to_timestamp($1, 'YYYYMMDD')::timestamp
    ELSE $1::timestamp END $$;

-- Catalog functions the program asks about.
CREATE OR REPLACE FUNCTION public.tsql_ad_coz(text) RETURNS regclass LANGUAGE sql STABLE AS $$
SELECT CASE
    WHEN $1 ILIKE 'tempdb..#%' THEN to_regclass('pg_temp.' || quote_ident(public.tsql_kucuk(substr($1, 9))))
    WHEN $1 LIKE '#%' THEN to_regclass('pg_temp.' || quote_ident(public.tsql_kucuk($1)))
    ELSE to_regclass(quote_ident(public.tsql_kucuk(regexp_replace(regexp_replace($1, '^(\[?dbo\]?\.)', '', 'i'), '[\[\]]', '', 'g'))))
    END $$;
CREATE OR REPLACE FUNCTION public.object_id(text, text DEFAULT NULL) RETURNS int LANGUAGE sql STABLE AS $$
SELECT COALESCE(
    (SELECT c.oid::int FROM pg_class c WHERE c.oid = public.tsql_ad_coz($1)
       AND ($2 IS NULL OR (upper(trim($2)) = 'U' AND c.relkind IN ('r', 'p')) OR (upper(trim($2)) = 'V' AND c.relkind = 'v'))),
    (SELECT -p.nesne_id FROM public.tsql_prosedur p
       WHERE p.ad = public.tsql_kucuk(regexp_replace(regexp_replace($1, '^(\[?dbo\]?\.)', '', 'i'), '[\[\]]', '', 'g'))
         AND ($2 IS NULL OR upper(trim($2)) IN ('P', 'PC')))) $$;
CREATE OR REPLACE FUNCTION public.col_length(text, text) RETURNS int LANGUAGE sql STABLE AS $$
SELECT CASE WHEN a.atttypmod > 4 AND t.typcategory = 'S' THEN (a.atttypmod - 4) * 2
            WHEN t.typcategory = 'S' OR t.typname = 'bytea' THEN -1
            ELSE a.attlen::int END
FROM pg_attribute a JOIN pg_type t ON t.oid = a.atttypid
WHERE a.attrelid = public.tsql_ad_coz($1) AND a.attname = public.tsql_kucuk($2) AND a.attnum > 0 AND NOT a.attisdropped $$;
CREATE OR REPLACE FUNCTION public.columnproperty(int, text, text) RETURNS int LANGUAGE sql STABLE AS $$
SELECT CASE public.tsql_kucuk($3)
    WHEN 'isidentity' THEN (a.attidentity <> '')::int
    WHEN 'allowsnull' THEN (NOT a.attnotnull)::int
    WHEN 'iscomputed' THEN (a.attgenerated <> '')::int
    ELSE NULL END
FROM pg_attribute a WHERE a.attrelid = $1::oid AND a.attname = public.tsql_kucuk($2) AND a.attnum > 0 AND NOT a.attisdropped $$;
CREATE OR REPLACE FUNCTION public.db_id(text DEFAULT NULL) RETURNS int LANGUAGE sql STABLE AS
    'SELECT oid::int FROM pg_database WHERE datname = public.tsql_kucuk(COALESCE($1, current_database()))';
CREATE OR REPLACE FUNCTION public.db_name() RETURNS text LANGUAGE sql STABLE AS 'SELECT current_database()::text';
CREATE OR REPLACE FUNCTION public.type_name(int) RETURNS text LANGUAGE sql STABLE AS $$
SELECT CASE t.typname WHEN 'int4' THEN 'int' WHEN 'int8' THEN 'bigint' WHEN 'int2' THEN 'smallint' WHEN 'bool' THEN 'bit'
    WHEN 'numeric' THEN 'decimal' WHEN 'varchar' THEN 'nvarchar' WHEN 'text' THEN 'nvarchar' WHEN 'bpchar' THEN 'nchar'
    WHEN 'timestamp' THEN 'datetime' WHEN 'uuid' THEN 'uniqueidentifier' WHEN 'bytea' THEN 'varbinary'
    WHEN 'float8' THEN 'float' WHEN 'float4' THEN 'real' ELSE t.typname::text END
FROM pg_type t WHERE t.oid = $1::oid $$;

DROP SCHEMA IF EXISTS sys CASCADE;
CREATE SCHEMA sys;
-- Names as the scripts spelled them (public.tsql_ad), so WHERE name = N'NOVAUSER' finds them.
CREATE OR REPLACE FUNCTION public.tsql_ad_yaz(name) RETURNS text LANGUAGE sql STABLE AS
    'SELECT COALESCE((SELECT a.ad FROM public.tsql_ad a WHERE a.kucuk = $1::text), $1::text)';
CREATE VIEW sys.tables AS
    SELECT c.oid::int AS object_id, public.tsql_ad_yaz(c.relname) AS name, 1 AS schema_id, 'U'::text AS type
    FROM pg_class c WHERE c.relkind IN ('r', 'p') AND c.relnamespace = 'public'::regnamespace
      AND c.relname NOT LIKE 'tsql\_%';
CREATE VIEW sys.columns AS
    SELECT a.attrelid::int AS object_id, public.tsql_ad_yaz(a.attname) AS name, a.attnum::int AS column_id,
           a.atttypid::int AS system_type_id, a.atttypid::int AS user_type_id,
           (a.attgenerated <> '') AS is_computed, (a.attidentity <> '') AS is_identity, (NOT a.attnotnull) AS is_nullable,
           CASE WHEN a.atttypmod > 4 THEN (a.atttypmod - 4) * 2 ELSE a.attlen::int END AS max_length
    FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid
    WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relkind IN ('r', 'p', 'v');
CREATE VIEW sys.objects AS
    SELECT c.oid::int AS object_id, public.tsql_ad_yaz(c.relname) AS name, CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END::text AS type
    FROM pg_class c WHERE c.relkind IN ('r', 'p', 'v') AND c.relnamespace = 'public'::regnamespace
    UNION ALL SELECT -p.nesne_id, p.ad, 'P' FROM public.tsql_prosedur p;
CREATE VIEW sys.indexes AS
    SELECT i.indrelid::int AS object_id, public.tsql_ad_yaz(c.relname) AS name, i.indisunique AS is_unique,
           i.indisprimary AS is_primary_key
    FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid
    WHERE c.relnamespace = 'public'::regnamespace;
-- SQL Server has some two thousand rows here; the program uses it as a source of row numbers.
CREATE VIEW sys.all_objects AS
    SELECT g AS object_id, 'o' || g AS name FROM generate_series(1, 4000) g;
CREATE VIEW sys.server_principals AS SELECT rolname::text AS name FROM pg_roles;
CREATE VIEW sys.database_principals AS SELECT rolname::text AS name FROM pg_roles;

CREATE OR REPLACE FUNCTION public.tsql_uyum_surum() RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT 7';
