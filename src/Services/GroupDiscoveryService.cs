/*
 * Builds the list of tunnel groups to offer. FetchServerGroupsAsync downloads the gateway login
 * page and turns each option element into a group; if the request fails, times out or finds none,
 * it returns the fixed list from GetDefaultGroups, so callers always get a non-empty list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VpnClient.Models;

namespace VpnClient.Services
{
    public static class GroupDiscoveryService
    {
        public static List<TunnelGroup> GetDefaultGroups()
        {
            // Value is what gets sent as the group and may differ from the label:
            // "CGN-Sistemas-AIT" is shown, but "CGN-AIT" is sent.
            return new List<TunnelGroup>
            {
                new TunnelGroup { DisplayName = "MELSARIX", Value = "MELSARIX" },
                new TunnelGroup { DisplayName = "CGN", Value = "CGN" },
                new TunnelGroup { DisplayName = "CGN-SGA", Value = "CGN-SGA" },
                new TunnelGroup { DisplayName = "CGN-Sistemas", Value = "CGN-Sistemas" },
                new TunnelGroup { DisplayName = "CGN-Sistemas-AIT", Value = "CGN-AIT" },
                new TunnelGroup { DisplayName = "TGN", Value = "TGN" },
                new TunnelGroup { DisplayName = "Externos", Value = "Externos" },
                new TunnelGroup { DisplayName = "ISP", Value = "ISP" },
                new TunnelGroup { DisplayName = "SVC", Value = "SVC" },
                new TunnelGroup { DisplayName = "UDECO", Value = "UDECO" }
            };
        }

        public static async Task<List<TunnelGroup>> FetchServerGroupsAsync()
        {
            try
            {
                using var handler = new HttpClientHandler();

                // A request that takes longer than four seconds throws, and the catch below turns
                // that into the default list.
                using var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(4)
                };

                // Intentar obtener la página de login de Cisco AnyConnect
                var html = await client.GetStringAsync("https://access-gateway.example/+CSCOE+/logon.html");

                // Extraer dinámicamente los valores de las opciones del dropdown
                var optionRegex = new Regex(@"<option\s+value=""([^""]+)""[^>]*>(.*?)</option>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // The pattern needs value to be the first attribute, in double quotes. Singleline
                // lets the label span lines. For <option value="CGN-AIT"
                // selected>CGN-Sistemas-AIT</option> it yields Value "CGN-AIT" and label
                // "CGN-Sistemas-AIT".
                var matches = optionRegex.Matches(html);

                var groups = new List<TunnelGroup>();
                foreach (Match m in matches)
                {
                    var val = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
                    var disp = WebUtility.HtmlDecode(m.Groups[2].Value).Trim();

                    // A value that is only whitespace is empty after trimming and is skipped. An
                    // empty label falls back to the value.
                    if (string.IsNullOrEmpty(val)) continue;

                    groups.Add(new TunnelGroup
                    {
                        DisplayName = string.IsNullOrEmpty(disp) ? val : disp,
                        Value = val
                    });
                }

                // A page with no matching options also ends in the default list.
                if (groups.Count > 0)
                {
                    return groups;
                }
            }
            catch
            {
                // Ante cualquier error de red o de formato,
                // retornar silenciosamente los grupos estáticos.
            }

            return GetDefaultGroups();
        }
    }
}
