/*
 * Sends a templated SMS through the Alibaba Cloud Dysmsapi SDK and makes four-digit numeric codes
 * with a cryptographic random generator. sendSms builds a new profile and client on every call,
 * fills a SendSmsRequest from its arguments and reports the outcome as a bool. It does not throw
 * for the SDK's server or client exceptions. RandomCreate is independent of sendSms and keeps no
 * state.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Profile;
using Aliyun.Acs.Dysmsapi.Model.V20170525;

namespace DataRun
{
    public class SendSms
    {
        // 产品名称:云通信短信API产品,开发者无需替换
        const string product = "Dysmsapi"; //短信API产品名称（短信产品名固定，无需修改）
        const string domain = "dysmsapi.aliyuncs.com";   //短信API产品域名（接口地址固定，无需修改）
        const string accessKeyId = "YOUR_ACCESS_KEY_ID";   //你的accessKeyId
        const string accessKeySecret = "YOUR_ACCESS_KEY_SECRET";//你的accessKeySecret

        /// <summary>
        /// 发送短信
        /// </summary>
        /// <param name="recNum">手机号</param>
        /// <param name="paramString">模板中的变量替换JSON串</param>
        /// <param name="signName">短信签名</param>
        /// <param name="templateCode">短信模板</param>
        public static bool sendSms(string recNum, string paramString, string signName, string templateCode)
        {
            
            // The profile and the endpoint use the same region. Both are set up again on every
            // call, so nothing is cached between sends.
            IClientProfile profile = DefaultProfile.GetProfile("cn-hangzhou", accessKeyId, accessKeySecret);
            DefaultProfile.AddEndpoint("cn-hangzhou", "cn-hangzhou", product, domain);
            IAcsClient client = new DefaultAcsClient(profile);
            SendSmsRequest request = new SendSmsRequest();
            SendSmsResponse response = null;
            bool success = false ;
            try
            {
                //必填:待发送手机号
                request.PhoneNumbers = recNum;   
                //必填:短信签名-可在短信控制台中找到
                request.SignName = signName;
                //必填:短信模板-可在短信控制台中找到
                request.TemplateCode = templateCode;

                //必填:模板中的变量替换JSON串
                if (!string.IsNullOrEmpty(paramString))
                {
                // A null or empty paramString leaves TemplateParam unset, which suits templates
                // that have no variables.
                request.TemplateParam = paramString;
                }
                request.OutId = "绿野优选";

                response = client.GetAcsResponse(request);
                // Only a response whose Code is exactly "OK" counts as sent. Any other code
                // returns false and gives no detail.
                if (response.Code != null && response.Code == "OK")
                {
                    success = true;
                }


            }
            catch (ServerException)
            {
                // SDK server and client failures both become false. Exceptions of any other type
                // still reach the caller.
                success = false;
            }
            catch (ClientException)
            {
                success = false;
            }

            return success;
        }



        /// <summary>
        /// 生成四位验证码
        /// </summary>
        /// <returns>返回随机数的字符串</returns>
        public static String RandomCreate()
        {
            String RndNum;
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] bytes = new byte[4];
                rng.GetBytes(bytes);
                uint value = BitConverter.ToUInt32(bytes, 0);
                // value % 9000 lies in 0..8999, so the result is always in 1000..9999. For
                // example, value 12345 gives 3345 and the code "4345".
                RndNum = (1000 + value % 9000).ToString();
            }
                return RndNum;  

          
        }
    }


}
