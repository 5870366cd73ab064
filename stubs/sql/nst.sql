-- Stand-in for the Oracle database NST on PostgreSQL (stubs/DDTek.Oracle talks to it through Npgsql):
-- Oracle's dictionary views and PRO_TB that DBHelperOracle.BatchInsertUpdate uses, and empty tables with
-- the columns that VALNOTRODataBaseOnline names. Numbers numeric, dates timestamp, texts varchar.

-- dictionary views of the current schema, names upper case as Oracle keeps unquoted names
create view user_tab_columns as
select upper(table_name) as table_name, upper(column_name) as column_name,
       case when data_type in ('numeric', 'integer', 'bigint', 'smallint', 'real', 'double precision') then 'NUMBER'
            when data_type like 'timestamp%' or data_type = 'date' then 'DATE'
            when data_type = 'bytea' then 'BLOB'
            else 'VARCHAR2' end as data_type
from information_schema.columns where table_schema = current_schema();

create view user_constraints as
select upper(t.relname) as table_name, upper(c.conname) as constraint_name,
       translate(c.contype::text, 'pufc', 'PURC') as constraint_type
from pg_constraint c join pg_class t on t.oid = c.conrelid
where t.relnamespace = current_schema()::regnamespace;

create view user_cons_columns as
select upper(t.relname) as table_name, upper(c.conname) as constraint_name,
       upper(a.attname) as column_name, k.n as position
from pg_constraint c join pg_class t on t.oid = c.conrelid
cross join unnest(c.conkey) with ordinality as k(attnum, n)
join pg_attribute a on a.attrelid = c.conrelid and a.attnum = k.attnum
where t.relnamespace = current_schema()::regnamespace;

-- drops the table named tableNameTemp when it exists
create procedure pro_tb(tablenametemp varchar) language plpgsql as $$
begin
  execute format('drop table if exists %I', lower(tablenametemp));
end $$;

create table valnotro_shop (shop_id numeric, online_to_offline varchar(200));

create table ypdmk (shop_id numeric, ypid varchar(40), yp_online_flag numeric, yp_image varchar(200),
  tb_flag numeric default 0, tb_rq timestamp, primary key (shop_id, ypid));

create table sale_online (ph varchar(40), order_flag numeric, code_url varchar(200), fee_type varchar(20),
  ecoupon_id varchar(40), shop_id numeric, jf numeric, refund_fee numeric, refund_time timestamp, refund_flag numeric);

create table rydab (shop_id numeric, ryid varchar(40), name varchar(60), private_key text, public_key text);

create table sale_online_bill_refund (refund_id varchar(40), refund_fee numeric, ph varchar(40),
  transaction_id varchar(64), total_fee numeric, hykbh varchar(40), flag_confirm numeric,
  refund_transaction_id varchar(64), time_refund timestamp);

create table hyk (hykbh varchar(40) primary key, hykh varchar(40), xyjf numeric, xfjf numeric, tybz varchar(4),
  shop_id numeric, tb_flag numeric default 0, tb_rq timestamp);

create table hyk_finance (shop_id numeric, info varchar(60), ph varchar(40), je numeric, hykbh varchar(40),
  hykh varchar(40), rq timestamp, czy varchar(40), zsje numeric, beizhu varchar(200), tb_flag numeric);

create table hyk_jfjl (shop_id numeric, hykbh varchar(40), hykh varchar(40), info varchar(60), ph varchar(40),
  rq timestamp, czy varchar(40), jf numeric, syjf numeric, beizhu varchar(200), tb_flag numeric);

create table valnotro_ecoupon (ecoupon_id varchar(40), flag_state numeric, flag_over numeric, flag_used numeric,
  ph varchar(40), time_use timestamp, time_over timestamp, time_limit_end timestamp);
