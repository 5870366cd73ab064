// DataRun's Oracle side (DBHelperOracle and the online jobs) over the stand-in: stubs/DDTek.Oracle and
// the PostgreSQL databases of stubs/sql. Each test clears and inserts the rows it needs.
using System.Collections.Generic;
using System.Data;
using DataRun;
using DDTek.Oracle;
using Xunit;

namespace DataRun.Tests
{
    [Collection("stand-ins")]
    public class OracleTests
    {
        // setting.ini's NST connection (in the test host, SettingManager would look beside the host)
        static DBHelperOracle Nst() => new DBHelperOracle("Host=127.0.0.1;Port=1521;User ID=datarun;Password=datarun;Service Name=nst");

        /// <summary>
        /// The first cell of the first row as text. It throws if the query returns no row.
        /// </summary>
        static string One(string sql) => Stand.Query("nst", sql).Rows[0][0].ToString();

        [Fact]
        public void FailingStatementRollsBackExecuteNonQueryNum()
        {
            Stand.Exec("nst", "delete from hyk");
            Stand.Exec("nst", "delete from hyk_finance");
            // K1 starts at 100/100.
            Stand.Exec("nst", "insert into hyk (hykbh, hykh, xyjf, xfjf, tybz) values ('K1', 'H1', 100, 100, '否')");
            // Parameters are listed in a different order from their placeholders, which works only
            // because the stub binds by name. In the third statement, "x" cannot be converted to a
            // number, so PostgreSQL rejects it.
            var sqls = new Dictionary<string, OracleParameter[]>
            {
                { "insert into HYK_FINANCE (SHOP_ID,HYKBH,JE,RQ) values (:SHOP_ID,:HYKBH,:JE,SYSDATE)", new[] {
                    new OracleParameter(":SHOP_ID", "1"), new OracleParameter(":HYKBH", "K1"), new OracleParameter(":JE", "5") } },
                { "update HYK set XYJF=XYJF-:JF where HYKBH=:HYKBH", new[] {
                    new OracleParameter(":HYKBH", "K1"), new OracleParameter(":JF", "10") } },
                { "update HYK set XFJF=XFJF-:JF where HYKBH=:HYKBH", new[] { // not a number: fails
                    new OracleParameter(":HYKBH", "K1"), new OracleParameter(":JF", "x") } },
            };

            // Had the first two statements been kept, hyk would read 90/100 and hyk_finance would
            // hold one row. The asserts below require both to be undone.
            Assert.Equal(0, Nst().ExecuteNonQueryNum(sqls));

            Assert.Equal("100/100", One("select xyjf || '/' || xfjf from hyk"));
            Assert.Equal("0", One("select count(*) from hyk_finance"));
        }

        [Fact]
        public void EcouponOverExpiresOnlyExpiredActiveCoupons()
        {
            Stand.Exec("nst", "delete from valnotro_ecoupon");
            // E1 is active (state 1) and expired, E2 is active and still valid, E3 is expired but
            // in state 2.
            Stand.Exec("nst", "insert into valnotro_ecoupon (ecoupon_id, flag_state, time_limit_end) values "
                + "('E1', 1, localtimestamp - interval '1 day'), ('E2', 1, localtimestamp + interval '1 day'), "
                + "('E3', 2, localtimestamp - interval '1 day')");
            // A snapshot of the error log. Comparing it after the run shows that nothing new was
            // logged.
            string log = Stand.ErrorLog();

            Assert.Equal(0, Stand.Run("EcouponOver"));

            // Each entry is id:state:flag_over:time_over-set. Only E1 moves to state 3 with
            // flag_over 1 and a time; E3 stays despite being expired.
            Assert.Equal("E1:3:1:true,E2:1::false,E3:2::false", One("select string_agg(ecoupon_id || ':' || flag_state || ':' "
                + "|| coalesce(flag_over::text, '') || ':' || (time_over is not null)::text, ',' order by ecoupon_id) from valnotro_ecoupon"));
            Assert.Equal(log, Stand.ErrorLog());
        }

        [Fact]
        public void EcouponReSetFreesCouponsOfUnpaidWeChatOrders()
        {
            Stand.Exec("nst", "delete from sale_online");
            Stand.Exec("nst", "delete from valnotro_ecoupon");
            // P1 has fee type '微支付', order_flag 0 and coupon E1. P2 has the same fee type but
            // order_flag 1. P3 has another fee type. P4 has no coupon.
            Stand.Exec("nst", "insert into sale_online (ph, fee_type, ecoupon_id, order_flag) values "
                + "('P1', '微支付', 'E1', 0), ('P2', '微支付', 'E2', 1), ('P3', '现金', 'E3', 0), ('P4', '微支付', null, 0)");
            Stand.Exec("nst", "insert into valnotro_ecoupon (ecoupon_id, flag_state, flag_used, ph, time_use) values "
                + "('E1', 2, 1, 'P1', localtimestamp), ('E2', 2, 1, 'P2', localtimestamp), ('E3', 2, 1, 'P3', localtimestamp)");
            string log = Stand.ErrorLog();

            Assert.Equal(0, Stand.Run("EcouponReSet"));

            // Each entry is id:state:flag_used:ph:time_use-set. E1 returns to state 1 with
            // flag_used, ph and time_use cleared; E2 and E3 keep theirs.
            Assert.Equal("E1:1:::false,E2:2:1:P2:true,E3:2:1:P3:true", One("select string_agg(ecoupon_id || ':' || flag_state || ':' "
                + "|| coalesce(flag_used::text, '') || ':' || coalesce(ph, '') || ':' || (time_use is not null)::text, ',' "
                + "order by ecoupon_id) from valnotro_ecoupon"));
            Assert.Equal(log, Stand.ErrorLog());
        }

        [Fact]
        public void PublickPrivateKeyLogsAFailedQueryAndTheNextJobStillRuns()
        {
            Stand.Exec("nst", "delete from valnotro_ecoupon");
            // An expired active coupon, so the second job has a visible effect.
            Stand.Exec("nst", "insert into valnotro_ecoupon (ecoupon_id, flag_state, time_limit_end) values ('E1', 1, localtimestamp - interval '1 day')");
            // With rydab renamed, the first job's query fails. The finally block restores the name
            // even if the run throws.
            Stand.Exec("nst", "alter table rydab rename to rydab_away");
            try
            {
                // Two jobs in one run. A 0 result and E1 reaching state 3 show the second job ran
                // after the first failed.
                Assert.Equal(0, Stand.Run("PublickPrivate_Key", "EcouponOver"));
            }
            finally
            {
                Stand.Exec("nst", "alter table rydab_away rename to rydab");
            }
            Assert.Equal("3", One("select flag_state from valnotro_ecoupon"));
            Assert.Contains("ExecuteSelectCommand", Stand.ErrorLog());
        }

        [Fact]
        public void PublickPrivateKeyFillsOnlyUsersWithoutKey()
        {
            Stand.Exec("nst", "delete from rydab");
            // U1 has no keys. U2 already has keys, which must stay.
            Stand.Exec("nst", "insert into rydab (shop_id, ryid, name, private_key, public_key) values "
                + "(1, 'U1', '张三', null, null), (1, 'U2', '李四', 'KEEP', 'KEEPPUB')");
            string log = Stand.ErrorLog();

            Assert.Equal(0, Stand.Run("PublickPrivate_Key"));

            DataTable t = Stand.Query("nst", "select private_key, public_key from rydab order by ryid");
            Assert.False(string.IsNullOrEmpty(t.Rows[0][0] as string));
            Assert.False(string.IsNullOrEmpty(t.Rows[0][1] as string));
            // the pair's formats round-trip: the public body encrypts, the PKCS#8 private key decrypts
            string cipher = SecurityManager.RSAEncrypt("k3Y8abcd", SecurityManager.RSAPublicKeyFormat((string)t.Rows[0][1]));
            // Pkcs1Encoding over RsaEngine is PKCS#1 v1.5 RSA. Init with false sets it to decrypt,
            // using the private key parsed from the stored base64 PKCS#8 bytes.
            var rsa = new Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding(new Org.BouncyCastle.Crypto.Engines.RsaEngine());
            rsa.Init(false, Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(System.Convert.FromBase64String((string)t.Rows[0][0])));
            byte[] c = System.Convert.FromBase64String(cipher);
            Assert.Equal("k3Y8abcd", System.Text.Encoding.UTF8.GetString(rsa.ProcessBlock(c, 0, c.Length)));
            Assert.Equal("KEEP", t.Rows[1][0]);
            Assert.Equal("KEEPPUB", t.Rows[1][1]);
            Assert.Equal(log, Stand.ErrorLog());
        }
    }
}
