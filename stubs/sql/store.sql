-- The store's SQL Server database on PostgreSQL (stubs/SqlServer/tds.py serves it over TDS): the tables
-- the store exchanges with the central side, and what tds.py's T-SQL translation needs.

-- information_schema.columns as SQL Server reports it (tds.py reads that name as ms_columns):
-- SQL Server's type words, table names compared without case
create collation ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);

create view ms_columns as
select table_catalog::text as table_catalog, 'dbo'::text as table_schema,
       cast(table_name as text) collate ci as table_name, column_name::text as column_name,
       ordinal_position::int as ordinal_position, is_nullable::text as is_nullable,
       case when data_type = 'integer' then 'int'
            when data_type in ('bigint', 'smallint', 'real') then data_type::text
            when data_type = 'numeric' then 'decimal'
            when data_type = 'double precision' then 'float'
            when data_type = 'boolean' then 'bit'
            when data_type = 'bytea' then 'varbinary'
            when data_type = 'date' or data_type like 'timestamp%' then 'datetime'
            when data_type = 'character' then 'nchar'
            else 'nvarchar' end as data_type,
       character_maximum_length::int as character_maximum_length,
       numeric_precision::int as numeric_precision, numeric_scale::int as numeric_scale
from information_schema.columns where table_schema = current_schema();

-- sys.sp_pkeys @table_name = 'T': the primary key columns of T, in key order
create function sp_pkeys(t text) returns table (table_qualifier text, table_owner text, table_name text,
    column_name text, key_seq int, pk_name text) language sql stable as $$
  select current_database()::text, 'dbo', c.relname::text, a.attname::text, k.n::int, x.conname::text
  from pg_constraint x join pg_class c on c.oid = x.conrelid
  cross join unnest(x.conkey) with ordinality as k(attnum, n)
  join pg_attribute a on a.attrelid = c.oid and a.attnum = k.attnum
  where x.contype = 'p' and c.relnamespace = current_schema()::regnamespace and lower(c.relname) = lower(t)
  order by k.n $$;

-- downloaded from the central side (rows of this store's shop only, so YPID alone is the key);
-- JLH is an identity the store fills itself: DownloadFile drops it from the data
create table ypdmk (
  jlh serial,
  shop_id int,
  ypid varchar(40) primary key,
  yp_online_flag int,
  yp_image varchar(200),
  tb_flag int default 0,
  tb_rq timestamp);

-- uploaded to the central side (rows with TB_FLAG=0)
create table hyk (
  hykbh varchar(40) primary key,
  hykh varchar(40),
  xyjf numeric(18,2),
  xfjf numeric(18,2),
  tybz varchar(4),
  tb_flag int default 0,
  tb_rq timestamp);
