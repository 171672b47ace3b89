using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BridaNix
{
    internal static class Api
    {
        private static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(ConfigurationManager.AppSettings["site"]) };

        // Users type the code with spaces, in lower case or without the hyphen; anything else is
        // left for MainForm's pattern to refuse.
        public static string NormalizeCode(string text)
        {
            var code = Regex.Replace(text, @"\s", "").ToUpperInvariant();
            return Regex.IsMatch(code, "^[A-Z0-9]{6}$") ? code.Insert(3, "-") : code;
        }

        // Null when the site accepts the code; a refusal comes as a 403 with the site's reason.
        public static async Task<string> CheckCode(string code)
        {
            using (var r = await Http.GetAsync("check?code=" + Uri.EscapeDataString(code)))
            {
                if (r.StatusCode != HttpStatusCode.Forbidden) { r.EnsureSuccessStatusCode(); return null; }
                return await r.Content.ReadAsStringAsync();
            }
        }

        // The site answers with the address of the report page, or with its reason for refusing.
        public static async Task<string> Upload(string code, List<CollectedFile> files)
        {
            var form = new MultipartFormDataContent { { new StringContent(code), "code" } };
            foreach (var f in files)
            {
                form.Add(new ByteArrayContent(File.ReadAllBytes(f.Path)), "files", f.Name);
            }
            using (var r = await Http.PostAsync("upload", form))
            {
                var text = await r.Content.ReadAsStringAsync();
                if (!r.IsSuccessStatusCode) { throw new Exception(text); }
                return text;
            }
        }
    }
}
