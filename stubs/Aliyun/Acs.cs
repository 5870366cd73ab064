// Replacement for the Aliyun SMS SDK (Aliyun.Acs.Core and Aliyun.Acs.Dysmsapi), which no registry
// serves. It holds only the members that DataRun's SendSms calls, written from that caller and
// from the service's public documentation (RPC signature mechanism, SendSms API 2017-05-25):
// the request is an HTTP GET of http://<domain>/?<query>, the query signed with HMAC-SHA1 over
// "GET&%2F&" + the percent-encoded canonical query, key AccessKeySecret + "&".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Profile;
using Aliyun.Acs.Dysmsapi.Model.V20170525;
using Newtonsoft.Json.Linq;

namespace Aliyun.Acs.Core.Profile
{
    /// <summary>Region and credentials a client signs with.</summary>
    public interface IClientProfile
    {
        string RegionId { get; }
        string AccessKeyId { get; }
        string AccessKeySecret { get; }
    }

    /// <summary>Profile of one region and key pair, plus the process-wide endpoint table.</summary>
    public class DefaultProfile : IClientProfile
    {
        static readonly Dictionary<string, string> endpoints = new Dictionary<string, string>();

        public string RegionId { get; private set; }
        public string AccessKeyId { get; private set; }
        public string AccessKeySecret { get; private set; }

        public static IClientProfile GetProfile(string regionId, string accessKeyId, string secret)
        {
            return new DefaultProfile { RegionId = regionId, AccessKeyId = accessKeyId, AccessKeySecret = secret };
        }

        /// <summary>Registers the domain that serves <paramref name="product"/> in <paramref name="regionId"/>
        /// (re-registering replaces it). The endpoint name is kept by the SDK only as a label.</summary>
        public static void AddEndpoint(string endpointName, string regionId, string product, string domain)
        {
            lock (endpoints) endpoints[Key(regionId, product)] = domain;
        }

        internal static string FindDomain(string regionId, string product)
        {
            string domain;
            lock (endpoints) return endpoints.TryGetValue(Key(regionId, product), out domain) ? domain : null;
        }

        static string Key(string regionId, string product)
        {
            return (regionId ?? "").ToLowerInvariant() + "|" + (product ?? "").ToLowerInvariant();
        }
    }
}

namespace Aliyun.Acs.Core.Exceptions
{
    /// <summary>A request the client could not make, or that the service refused with HTTP 4xx.</summary>
    public class ClientException : Exception
    {
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public string RequestId { get; set; }

        public ClientException(string errorCode, string errorMessage, Exception inner = null)
            : base(errorCode + " : " + errorMessage, inner)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }
    }

    /// <summary>The service failed on its side (HTTP 5xx).</summary>
    public class ServerException : ClientException
    {
        public ServerException(string errorCode, string errorMessage) : base(errorCode, errorMessage) { }
    }
}

namespace Aliyun.Acs.Core
{
    public interface IAcsClient
    {
        SendSmsResponse GetAcsResponse(SendSmsRequest request);
    }

    /// <summary>Signs RPC requests with the profile's key and sends them over HTTP.</summary>
    public class DefaultAcsClient : IAcsClient
    {
        readonly IClientProfile profile;

        public DefaultAcsClient(IClientProfile profile)
        {
            this.profile = profile;
        }

        public SendSmsResponse GetAcsResponse(SendSmsRequest request)
        {
            JObject body = Call(request.Product, request.Version, request.Action, request.QueryParameters());
            return new SendSmsResponse
            {
                Code = (string)body["Code"],
                Message = (string)body["Message"],
                RequestId = (string)body["RequestId"],
                BizId = (string)body["BizId"],
            };
        }

        JObject Call(string product, string version, string action, IDictionary<string, string> fields)
        {
            string domain = DefaultProfile.FindDomain(profile.RegionId, product);
            if (domain == null)
                throw new ClientException("SDK.InvalidRegionId", "Can not find endpoint to access.");

            var query = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var f in fields)
                if (f.Value != null) query[f.Key] = f.Value;
            query["Action"] = action;
            query["Version"] = version;
            query["RegionId"] = profile.RegionId;
            query["AccessKeyId"] = profile.AccessKeyId;
            query["Format"] = "JSON";
            query["SignatureMethod"] = "HMAC-SHA1";
            query["SignatureVersion"] = "1.0";
            query["SignatureNonce"] = Guid.NewGuid().ToString();
            query["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

            var canonical = new StringBuilder();
            foreach (var q in query)
                canonical.Append(canonical.Length == 0 ? "" : "&").Append(Encode(q.Key)).Append('=').Append(Encode(q.Value));
            string stringToSign = "GET&" + Encode("/") + "&" + Encode(canonical.ToString());
            string signature;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(profile.AccessKeySecret + "&")))
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));

            string url = "http://" + domain + "/?Signature=" + Encode(signature) + "&" + canonical;
            var http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "GET";
            http.Timeout = 10000;
            http.Accept = "application/json";
            int status;
            string text;
            try
            {
                using (var response = (HttpWebResponse)http.GetResponse())
                {
                    status = (int)response.StatusCode;
                    text = Read(response);
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                    throw new ClientException("SDK.ServerUnreachable", "Server unreachable: " + ex.Message, ex);
                using (response)
                {
                    status = (int)response.StatusCode;
                    text = Read(response);
                }
            }

            JObject body;
            try { body = JObject.Parse(text); }
            catch (Exception ex) { throw new ClientException("SDK.InvalidServerResponse", "HTTP " + status + ": " + text, ex); }
            if (status >= 500)
                throw new ServerException((string)body["Code"], (string)body["Message"]) { RequestId = (string)body["RequestId"] };
            if (status >= 400)
                throw new ClientException((string)body["Code"], (string)body["Message"]) { RequestId = (string)body["RequestId"] };
            return body;
        }

        static string Read(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>RFC 3986 percent-encoding of the UTF-8 bytes: A-Z a-z 0-9 - _ . ~ stay, all else %XY.</summary>
        internal static string Encode(string value)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
                    sb.Append(c);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}

namespace Aliyun.Acs.Dysmsapi.Model.V20170525
{
    /// <summary>SendSms of Dysmsapi 2017-05-25; fields left null are not sent.</summary>
    public class SendSmsRequest
    {
        internal readonly string Product = "Dysmsapi";
        internal readonly string Version = "2017-05-25";
        internal readonly string Action = "SendSms";

        public string PhoneNumbers { get; set; }
        public string SignName { get; set; }
        public string TemplateCode { get; set; }
        public string TemplateParam { get; set; }
        public string OutId { get; set; }

        internal IDictionary<string, string> QueryParameters()
        {
            return new Dictionary<string, string>
            {
                { "PhoneNumbers", PhoneNumbers },
                { "SignName", SignName },
                { "TemplateCode", TemplateCode },
                { "TemplateParam", TemplateParam },
                { "OutId", OutId },
            };
        }
    }

    /// <summary>The service's answer: Code "OK" when the message was accepted.</summary>
    public class SendSmsResponse
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string RequestId { get; set; }
        public string BizId { get; set; }
    }
}
