/*
 * Sends JSON POST, GET and DELETE requests over HTTPS to a state API endpoint, with an API key, a
 * UTC timestamp and a random cache id, and for POST an AWS Signature Version 4 style Authorization
 * header. The static constructor runs once before first use. It forces TLS 1.2 and turns off HTTP
 * caching, then reads optional test host and key overrides from the registry. Next it fetches a
 * host and SecureString key through a service-manager call, falling back to a signature-checked
 * local assembly loaded by reflection. WebPost hashes the body, stores its length in shared static
 * state and calls Sign, which builds the canonical request, the string to sign and a derived HMAC
 * key from the helpers at the end. Each public request method catches exceptions and returns an
 * empty string on failure, so an empty result can mean either a failure or an empty body.
 */
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;
using SelvoNia.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SelvoNia.AWS
{
    /// <summary>
    /// All configuration lives in static fields, which the type initializer fills the first time
    /// any member is touched.
    /// </summary>
    public static class AWS
    {
        /// <summary>
        /// Region and service feed both the credential scope string and the HMAC key derivation
        /// chain, so changing either one changes every signature.
        /// </summary>
        private const string RegionName = "us-west-2";
        private const string ServiceName = "apigateway";
        private const string ContentType = "application/json";
        /// <summary>
        /// The algorithm name opens both the string to sign and the Authorization header.
        /// </summary>
        private const string Algorithm = "AWS4-HMAC-SHA256";
        /// <summary>
        /// Fixed, lowercase and alphabetically ordered; it is copied verbatim into the canonical
        /// request and into the SignedHeaders field of the Authorization header.
        /// </summary>
        private const string SignedHeaders = "content-type;host;x-amz-date;x-api-key";
        /// <summary>
        /// Cache for the reflected local assembly; it stays null until LoadCommonAssembly succeeds,
        /// and SecureStringToString uses that null to choose between DynamicInvoke and direct
        /// reflection.
        /// </summary>
        private static Assembly commonLoaded;
        public static string WebHost;
        /// <summary>
        /// Production API key, held as a SecureString and converted to plain text only when a
        /// header or signature needs it.
        /// </summary>
        internal static SecureString APIKey;
        /// <summary>
        /// Default host and path prefix for requests; the registry test override can replace it
        /// before any request is built.
        /// </summary>
        internal static string StateAPIHost = "api.devicecheck.example/svl";
        /// <summary>
        /// When non-empty, this registry-supplied key replaces APIKey both in the x-api-key header
        /// and in the signed header values.
        /// </summary>
        internal static string testStateAPIKey;
        /// <summary>
        /// Shared between WebPost and Sign: WebPost must set it before calling Sign, which reads it
        /// into the canonical headers. Being static, it is one value for all posts in the process.
        /// </summary>
        private static string ContentLength;
        /// <summary>
        /// Each stage has its own try block, so a failure only leaves the affected fields at their
        /// defaults, and the outer catch keeps the initializer itself from throwing.
        /// </summary>
        static AWS()
        {
            try
            {
                // This sets the process-wide protocol to TLS 1.2 alone, which affects every
                // ServicePointManager-based request in the process, not just this class.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The default cache policy for every HttpWebRequest in the AppDomain becomes
                // no-cache-no-store, so responses are never served from a local cache.
                HttpWebRequest.DefaultCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                // Registry overrides are read first so the test host is in place before any
                // request; absent or empty values leave the defaults untouched.
                GetStateAPITestHostAndApiKey(ref StateAPIHost, ref testStateAPIKey);
                try
                {
                    // First source of host and key: get a service instance, then call
                    // GetSpecificHostAndKey on it with an empty string argument.
                    object serviceInterface = DynamicInvoke.Invoke(CommonUtils.ServiceManagerDll, CommonUtils.ServiceInterfaceClass, "Instance", null, null, false, false);
                    object result = DynamicInvoke.Invoke(CommonUtils.ServiceManagerDll, CommonUtils.ServiceInterfaceClass, "GetSpecificHostAndKey", new object[] { string.Empty }, serviceInterface, true, false);
                    // A null result means no pair came back; WebHost is then still empty, so the
                    // fallback below runs.
                    if (result != null)
                    {
                        // The unboxing cast throws InvalidCastException for any other type; the
                        // catch logs it and the fallback runs.
                        KeyValuePair<String, SecureString> pair = (KeyValuePair<String, SecureString>)result;
                        WebHost = pair.Key;
                        APIKey = pair.Value;
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("AWS - AWS() - Exception when DynamicInvoke GetSpecificHostAndKey(): " + ex.Message, DebugLog.IndentType.None);
                    }
                }
                // The fallback runs when either value is missing, not only when both are.
                if (string.IsNullOrEmpty(WebHost) || APIKey == null)
                {
                    try
                    {
                        // If the assembly could not be loaded, commonLoaded remains null and the
                        // next line throws; this catch handles that and leaves the fields unset.
                        LoadCommonAssembly();
                        // With throwOnError true, a missing type throws instead of returning null;
                        // Invoke with a null target works only if the method is static.
                        MethodInfo getHostAndKeyMethod = commonLoaded.GetType("HP.SupportFramework.Common.Security.DataProvider", true).GetMethod("GetSpecificHostAndKey");
                        object[] parameters = new object[] { "" };
                        KeyValuePair<String, SecureString> localPair = (KeyValuePair<String, SecureString>)getHostAndKeyMethod.Invoke(null, parameters);
                        WebHost = localPair.Key;
                        APIKey = localPair.Value;
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("AWS - AWS() - Exception when Invoke GetSpecificHostAndKey() from local Common: " + ex.Message, DebugLog.IndentType.None);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(WebHost))
                {
                    if (WebHost.Contains("https://"))
                    {
                        WebHost = WebHost.Replace("https://", "");
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AWS - AWS() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Returns the cached assembly, or loads it from the fixed install path only after the
        /// WinTrust signature check passes; returns null when the check fails or throws.
        /// </summary>
        private static Assembly LoadCommonAssembly()
        {
            if (commonLoaded != null) //once assembly is loaded, subsequent calls will just return this call.
                return commonLoaded;
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // On a 64-bit system the path is rebuilt from the system drive root, e.g.
            // C:\Windows\system32 gives C:\ and then C:\Program Files (x86).
            if (CommonUtils.Is64BitSystem())
            {
                programFiles = Path.GetPathRoot(Environment.SystemDirectory) + "Program Files (x86)";
            }
            String path = programFiles + @"\HP\HP Support Framework\Resources\HP.SupportFramework.Common.dll";
            try
            {
                // LoadFile runs only when verification returns true; otherwise commonLoaded stays
                // null and that null is returned.
                if (WinTrust.VerifyHPSignature(path))
                {
                    commonLoaded = Assembly.LoadFile(path);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("LoadCommonAssembly: " + ex.Message, DebugLog.IndentType.None);
                }
                // Returning null leaves the cache empty, so a later call retries the check and the
                // load.
                return null;
            }
            return commonLoaded;
        }

        /// <summary>
        /// Reads optional StateApiHost and StateApiKey values from an HKLM test key and writes each
        /// into its ref argument only when it is non-empty; a missing key or missing values leave
        /// the caller's defaults as they are.
        /// </summary>
        private static void GetStateAPITestHostAndApiKey(ref string testStateApiHost, ref string testStateApiKey)
        {
            RegistryKey key = null;
            string registryPathHive = @"Software\" + CommonUtils.Set64BitPath() + "MellaDor" + @"\HPSATest";
            try
            {
                // OpenSubKey opens the key read-only and returns null when it does not exist,
                // which is the normal non-test case.
                key = Registry.LocalMachine.OpenSubKey(registryPathHive);
                if (key != null)
                {
                    // A default of empty string avoids null for missing values, and ToString also
                    // converts non-string registry types.
                    String apiHost = key.GetValue("StateApiHost", string.Empty).ToString();
                    String apiKey = key.GetValue("StateApiKey", string.Empty).ToString();
                    if (!string.IsNullOrEmpty(apiHost))
                    {
                        testStateApiHost = apiHost;
                    }
                    if (!string.IsNullOrEmpty(apiKey))
                    {
                        testStateApiKey = apiKey;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception when get Registry value: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            finally
            {
                // The key is closed in finally so its handle is released even when reading a value
                // throws.
                if (key != null)
                {
                    key.Close();
                }
            }
        }
        public static string WebPost(String requestData, String apiName, bool isNewStateAPI = true, String host = "")
        {
            HttpWebResponse response = null;
            Stream stream = null;
            try
            {
                String httpAddr = StateAPIHost;
                if (!string.IsNullOrEmpty(host))
                {
                    httpAddr = host;
                }

                // SHA-256 of the body as 64 lowercase hex characters; it goes both into the
                // signature and into the x-amz-content-sha256 header.
                var hashedRequestPayload = CreateRequestPayload(requestData);
                // Character count stored for Sign; for ASCII bodies it equals the byte count, but
                // a body of "é" has length 1 and 2 UTF-8 bytes.
                ContentLength = requestData.Length.ToString();

                // Build the URL: host + api name
                DateTime webRequestStart = System.DateTime.UtcNow;
                // Basic ISO 8601 UTC timestamp of 15 characters plus Z, sent as X-Amz-date.
                string webRequestStartStr = webRequestStart.ToString("yyyyMMddTHHmmss") + "Z";

                String url = "https://" + httpAddr + "/" + apiName;

                // Check valid url prefix
                if (!FieldValidator.IsValidURL(url) && !FieldValidator.IsValidURLWithQuery(url))
                {
                    return string.Empty;
                }

                // Signed with the POST method, an empty query string and the same host used in the
                // URL; this must come after ContentLength is set above.
                var signature = Sign(hashedRequestPayload, "POST", apiName, "", httpAddr);

                HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
                // Each request gets its own callback that creates a fresh
                // ServerCertificateValidationScope, and the connection is accepted only if its
                // ValidateSSLCertificate returns true.
                webRequest.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors)
                    => new ServerCertificateValidationScope().ValidateSSLCertificate(sender, certificate, chain, sslPolicyErrors);
                // Without keep-alive, each call opens and closes its own connection.
                webRequest.KeepAlive = false;
                webRequest.Proxy = WebRequest.DefaultWebProxy;
                webRequest.Method = "POST";
                webRequest.Timeout = 60000;
                webRequest.ContentType = "application/json; charset=utf-8";
                webRequest.Headers.Add("X-Amz-date", webRequestStartStr);
                // The test key wins when present; otherwise the SecureString key is converted to
                // plain text for the header.
                if (String.IsNullOrEmpty(testStateAPIKey))
                {
                    webRequest.Headers.Add("x-api-key", SecureStringToString(APIKey));
                }
                else
                {
                    webRequest.Headers.Add("x-api-key", testStateAPIKey);
                }

                webRequest.Headers.Add("Authorization", signature);
                webRequest.Headers.Add("x-amz-content-sha256", hashedRequestPayload);

                // A random GUID gives each call a distinct cache id.
                webRequest.Headers.Add("x-api-cacheId", Guid.NewGuid().ToString());
                // While use new stateAPI, user should add sessionId on header
                if (isNewStateAPI)
                {
                    // SessionId comes from the parsed command line; WebGet and WebDelete always
                    // send it.
                    webRequest.Headers.Add("SessionId", CommandLineParser.SessionId);
                }
                webRequest.ContentLength = requestData.Length;

                var requestBytes = Encoding.UTF8.GetBytes(requestData);
                // This second assignment replaces the character count above with the UTF-8 byte
                // count, which must match the bytes written to the request stream.
                webRequest.ContentLength = requestBytes.Length;

                // Closing the request stream finishes the body; GetResponse has to come after it.
                using (var requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }

                // GetResponse throws a WebException for error status codes, so those end in the
                // catch and return an empty string instead of the error body.
                response = webRequest.GetResponse() as HttpWebResponse;

                if (DebugLog.IsDebug && response == null)
                {
                    DebugLog.LogDebugMessage("In AWSUtil.cs WebPost, the response of webrequest is null", DebugLog.IndentType.None);
                }

                stream = response.GetResponseStream();
                if (DebugLog.IsDebug && stream == null)
                {
                    DebugLog.LogDebugMessage("In AWSUtil.cs WebPost, the response's stream is null", DebugLog.IndentType.None);
                }

                StreamReader sr = new StreamReader(stream);

                if (DebugLog.IsDebug && sr == null)
                {
                    DebugLog.LogDebugMessage("In AWSUtil.cs WebPost, the streamreader is null", DebugLog.IndentType.None);
                }
                // The reader is not disposed itself; the finally block closes the underlying
                // stream and the response.
                return sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("In AWSUtil.cs, Exception in WebPost: " + ex.Message, DebugLog.IndentType.None);
                    DebugLog.LogDebugMessage("In AWSUtil.cs, Exception in WebPost: " + ex.StackTrace, DebugLog.IndentType.None);
                }
                // Any failure, including the 60000 ms (60 second) timeout, yields an empty string.
                return string.Empty;
            }
            finally
            {
                // Cleanup runs on both success and failure, closing the stream before the response
                // that owns it.
                if (stream != null)
                {
                    stream.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("====================" + "In AWSUtil.cs, The request end time:" + DateTime.Now.ToString(), DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Sends a GET to StateAPIHost plus apiName with the API key, SessionId and cache id; a
        /// non-empty authorization is passed through as the Authorization header. Returns the body,
        /// or an empty string on failure.
        /// </summary>
        public static String WebGet(string authorization, String apiName)
        {
            try
            {
                // Build the URL: host + api name
                String url = "https://" + AWS.StateAPIHost + "/" + apiName;

                DateTime webRequestStart = System.DateTime.UtcNow;
                string webRequestStartStr = webRequestStart.ToString("yyyyMMddTHHmmss") + "Z";
                // Only the plain URL check is used here, while WebPost also accepts the
                // query-string form.
                if (!FieldValidator.IsValidURL(url))
                {
                    return string.Empty;
                }
                HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
                webRequest.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors)
                    => new ServerCertificateValidationScope().ValidateSSLCertificate(sender, certificate, chain, sslPolicyErrors);
                webRequest.KeepAlive = false;
                webRequest.Proxy = WebRequest.DefaultWebProxy;
                webRequest.Method = "GET";

                webRequest.Headers.Add("X-Amz-date", webRequestStartStr);
                if (String.IsNullOrEmpty(testStateAPIKey))
                {
                    webRequest.Headers.Add("x-api-key", SecureStringToString(APIKey));
                }
                else
                {
                    webRequest.Headers.Add("x-api-key", testStateAPIKey);
                }

                // There is no Sign call here; the caller supplies any signature.
                if (!String.IsNullOrEmpty(authorization))
                {
                    webRequest.Headers.Add("Authorization", authorization);
                    // This content hash is the SHA-256 hex of the authorization string, not of a
                    // body.
                    webRequest.Headers.Add("x-amz-content-sha256", CreateRequestPayload(authorization));
                }

                webRequest.Headers.Add("x-api-cacheId", Guid.NewGuid().ToString());
                webRequest.Headers.Add("SessionId", CommandLineParser.SessionId);

                String responseResult = String.Empty;
                // The nested usings dispose reader, stream and response in reverse order even when
                // reading throws; the exception still reaches the catch below.
                using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            responseResult = sr.ReadToEnd();
                        }
                    }
                }
                return responseResult;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AWS - WebGet() - Exception:" + ex.Message, DebugLog.IndentType.None);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends an unsigned DELETE to StateAPIHost plus apiName with only the date, API key, cache
        /// id and SessionId headers; returns the body, or an empty string on any failure.
        /// </summary>
        public static String WebDelete(String apiName)
        {
            try
            {
                // Build the URL: host + api name
                String url = "https://" + AWS.StateAPIHost + "/" + apiName;

                DateTime webRequestStart = System.DateTime.UtcNow;
                string webRequestStartStr = webRequestStart.ToString("yyyyMMddTHHmmss") + "Z";
                if (!FieldValidator.IsValidURL(url))
                {
                    return string.Empty;
                }
                HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
                webRequest.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors)
                    => new ServerCertificateValidationScope().ValidateSSLCertificate(sender, certificate, chain, sslPolicyErrors);
                webRequest.KeepAlive = false;
                webRequest.Proxy = WebRequest.DefaultWebProxy;
                webRequest.Method = "DELETE";

                webRequest.Headers.Add("X-Amz-date", webRequestStartStr);
                if (String.IsNullOrEmpty(testStateAPIKey))
                {
                    webRequest.Headers.Add("x-api-key", SecureStringToString(APIKey));
                }
                else
                {
                    webRequest.Headers.Add("x-api-key", testStateAPIKey);
                }
                webRequest.Headers.Add("x-api-cacheId", Guid.NewGuid().ToString());
                webRequest.Headers.Add("SessionId", CommandLineParser.SessionId);

                String responseResult = String.Empty;
                using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            responseResult = sr.ReadToEnd();
                        }
                    }
                }
                return responseResult;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AWS - WebGet() - Exception:" + ex.Message, DebugLog.IndentType.None);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets plain text for APIKey from a SecureStringToString method in the shared assembly:
        /// through DynamicInvoke when no local assembly was loaded, otherwise through reflection on
        /// commonLoaded. Returns an empty string on failure.
        /// </summary>
        private static string SecureStringToString(SecureString secureStringVal)
        {
            try
            {
                // commonLoaded is set only by the constructor's fallback path, so this branch
                // follows which source supplied the key.
                if (commonLoaded == null)
                {
                    // ToString on a null result throws, and the catch turns that into an empty
                    // string.
                    return DynamicInvoke.Invoke("HP.SupportFramework.Common", "HP.SupportFramework.Common.AppProperties.SharedCommon", "SecureStringToString", new object[] { APIKey }, null, true, true).ToString();
                }
                else
                {
                    MethodInfo secureStringToStringMethod = commonLoaded.GetType("HP.SupportFramework.Common.AppProperties.SharedCommon", true).GetMethod("SecureStringToString");
                    object[] parameters = new object[] { APIKey };
                    return (string)secureStringToStringMethod.Invoke(null, parameters);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AWS - SecureStringToString() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return string.Empty;
        }

        #region AWSSignV4
        /// <summary>
        /// Hashes a string: UTF-8 bytes, then SHA-256, then lowercase hex, so the 32 digest bytes
        /// become 64 characters.
        /// </summary>
        private static string CreateRequestPayload(String jsonString)
        {
            return HexEncode(Hash(ToBytes(jsonString)));
        }

        /// <summary>
        /// Builds the Authorization value in SigV4 order: canonical headers, canonical request, its
        /// hash, string to sign, derived key, HMAC signature. Returns null if any step throws, such
        /// as the key conversion.
        /// </summary>
        private static string Sign(String hashedRequestPayload, string requestMethod, string apiName, string canonicalQueryString, String Host)
        {
            try
            {
                var now = DateTime.UtcNow;

                // The date stamp and request date come from one UtcNow reading, so the scope and
                // the string to sign agree on the day.
                var dateStamp = now.ToString("yyyyMMdd");
                var requestDate = now.ToString("yyyyMMddTHHmmss") + "Z";
                // Produces e.g. {yyyyMMdd}/us-west-2/apigateway/aws4_request.
                var credentialScope = string.Format("{0}/{1}/{2}/aws4_request", dateStamp, RegionName, ServiceName);
                // SortedDictionary keeps the keys in alphabetical order: content-length,
                // content-type, host, x-amz-date, x-api-key.
                var headers = new SortedDictionary<string, string> { { "content-length", ContentLength },
                                                                     { "content-type", ContentType },
                                                                     { "host", Host },
                                                                     { "x-amz-date", requestDate },
                                                                     { "x-api-key", testStateAPIKey }
                                                                   };

                // Without a test key the dictionary is rebuilt with the real key, so the x-api-key
                // entry matches the value WebPost sends.
                if (String.IsNullOrEmpty(testStateAPIKey))
                {
                    headers = new SortedDictionary<string, string> { { "content-length", ContentLength },
                                                                     { "content-type", ContentType },
                                                                     { "host", Host },
                                                                     { "x-amz-date", requestDate },
                                                                     { "x-api-key", SecureStringToString(APIKey) }
                                                                   };
                }

                // Each entry becomes key:value with its value trimmed, one per line, and a final
                // newline ends the block; a null value would throw on Trim.
                var canonicalHeaders = string.Join("\n", headers.Select(x => x.Key.ToLowerInvariant() + ":" + x.Value.Trim())) + "\n";

                // The block's own trailing newline plus the separator here leave an empty line
                // before the signed header list, as the canonical request format expects.
                var canonicalRequest = requestMethod + "\n" + apiName + "\n" + canonicalQueryString + "\n" + canonicalHeaders + "\n" + SignedHeaders + "\n" + hashedRequestPayload;
                var hashedCanonicalRequest = HexEncode(Hash(ToBytes(canonicalRequest)));

                var stringToSign = Algorithm + '\n' + requestDate + '\n' + credentialScope + '\n' + hashedCanonicalRequest;

                // Derives the signing key scoped to day, region and service; it must use the same
                // dateStamp as the credential scope.
                var signingKey = GetSignatureKey(string.Empty, dateStamp, RegionName, ServiceName);

                // HMAC-SHA256 of the string to sign, hex-encoded into 64 lowercase characters.
                var signature = HexEncode(HmacSha256(stringToSign, signingKey));

                // Nothing comes before the first slash of Credential, so the header reads
                // Credential=/{date}/us-west-2/apigateway/aws4_request.
                var authorization = string.Format("{0} Credential=/{1}/{2}/{3}/aws4_request, SignedHeaders={4}, Signature={5}", Algorithm, dateStamp, RegionName, ServiceName, SignedHeaders, signature);
                return authorization;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Sign method of WebPost in AWSUtil.cs: " + ex.Message, DebugLog.IndentType.None);
                }
                return null;
            }
        }

        /// <summary>
        /// Chains four HMACs, each output keying the next: the secret prefixed with AWS4, then
        /// date, region, service and the fixed aws4_request terminator. The result is 32 bytes.
        /// </summary>
        private static byte[] GetSignatureKey(string key, string dateStamp, string regionName, string serviceName)
        {
            var kDate = HmacSha256(dateStamp, ToBytes("AWS4" + key));
            var kRegion = HmacSha256(regionName, kDate);
            var kService = HmacSha256(serviceName, kRegion);
            return HmacSha256("aws4_request", kService);
        }

        /// <summary>
        /// Encodes the characters as UTF-8; ToCharArray throws on null input, so callers must pass
        /// non-null strings.
        /// </summary>
        private static byte[] ToBytes(string str)
        {
            return Encoding.UTF8.GetBytes(str.ToCharArray());
        }

        private static string HexEncode(byte[] bytes)
        {
            // BitConverter gives uppercase pairs joined by dashes, e.g. {0xAB, 0x01} gives AB-01,
            // which becomes ab01.
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static byte[] Hash(byte[] bytes)
        {
            // Each call creates a new SHA256 instance.
            return SHA256.Create().ComputeHash(bytes);
        }

        private static byte[] HmacSha256(string data, byte[] key)
        {
            // HMACSHA256 accepts a key of any length; the data is UTF-8 encoded first.
            return new HMACSHA256(key).ComputeHash(ToBytes(data));
        }
        #endregion

    }
}
