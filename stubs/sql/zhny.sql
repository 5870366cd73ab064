-- Stand-in for the Oracle database ZHNY on PostgreSQL (reached through stubs/DDTek.Oracle): the WeChat Pay
-- settings that VALNOTRODataBaseOnline.GetWxData reads. Empty; nothing here is synced, so no dictionary views.
create table wx_param (app_id varchar(40), app_secret varchar(64), mch_id varchar(40), mch_key varchar(64),
  sslcert bytea, sslcert_password varchar(64), notify_url varchar(200), flag_payment varchar(20), flag numeric);
