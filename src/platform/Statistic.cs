/*
 * Sends a one-off usage report as an HTTP GET. SendStatistic computes the device identifier on the
 * calling thread, then starts a new thread for the request. That thread fills the URL template
 * with the chosen host, the URL-encoded package and game names, the app version, the encoded
 * identifier and the SDK version, then writes the response body to the debug log.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using AppInfo = DalriNo.DalriNo.AppInfo;

namespace DalriNo.platform
{
    internal static class Statistic
    {
        internal const int SdkVersion = 1;

        private const string HostNormal = "metrics.example:8080";
        private const string HostTest = "metrics-staging.example:8080";
        /// <summary>
        /// Filled by string.Format in DoHttp, so any literal brace added to this template must be
        /// doubled.
        /// </summary>
        private const string Url = "http://" +
                                   "{0}" + // host
                                   "/PelvomexPropell/checkpushmessage" +
                                   "?packagename={1}" + // packageName
                                   "&classversion=1" +
                                   "&tag={2}" + // gameName
                                   "&lang=1" +
                                   "&windowsVersion={3}" + // version
                                   "&uid={4}" + // deviceIdent
                                   "&channel=N0000" +
                                   "&start=1" +
                                   "&platform=windows" +
                                   "&sdk_version={5}" //
            ;

        private static void DoHttp(AppInfo info, string uid)
        {
            try
            {
                // The names and identifier are encoded for use in a query string; Version goes
                // into the URL as it is.
                string encodedPackageName = HttpUtility.UrlEncode(info.PackageName, Encoding.UTF8);
                string encodedGameName = HttpUtility.UrlEncode(info.GameName, Encoding.UTF8);
                uid = HttpUtility.UrlEncode(uid, Encoding.UTF8);

                // DebugMode selects the test host.
                var request = WebRequest.Create( //
                    string.Format(Url, //
                        NDebug.DebugMode ? HostTest : HostNormal, //
                        encodedPackageName, //
                        encodedGameName, //
                        info.Version, //
                        uid, //
                        SdkVersion) //
                );
                request.Method = "GET";

                string result;
                using (var response = request.GetResponse())
                using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    result = sr.ReadToEnd();
                }

                NDebug.WriteLine(result);
            }
            catch (Exception e)
            {
                // Any failure, network or otherwise, is logged and swallowed, so nothing
                // propagates out of the request thread.
                NDebug.WriteLine(e);
            }
        }

        public static void SendStatistic(AppInfo info)
        {
            string uid = SoftKey.GetDeviceIdent();

            // The thread has default settings, so it is a foreground thread and can keep the
            // process alive until the request finishes or fails.
            new Thread(() => { DoHttp(info, uid); }).Start();
        }
    }
}
