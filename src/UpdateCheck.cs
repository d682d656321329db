using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WinTweak {
    /// <summary>홈페이지의 version.json을 읽어 새 버전이 있는지 본다.</summary>
    static class UpdateCheck {
        /// <summary>
        /// 이 버전보다 새 버전이면 그 버전 문자열, 아니면 null. UpdateUrl이 비었거나 무엇이든 실패하면 null.
        /// </summary>
        public static async Task<string> NewerVersionAsync() {
            string url = AppInfo.UpdateUrl;
            if (url == "") return null;
            try {
                string json;
                using (var http = new HttpClient())
                    json = await http.GetStringAsync(url).ConfigureAwait(false);
                // {"version": "1.2.3.4"}
                var m = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]*)\"");
                if (!m.Success) return null;
                string v = m.Groups[1].Value;
                return new Version(v) > new Version(AppInfo.Version) ? v : null;
            } catch {
                return null;
            }
        }
    }
}
