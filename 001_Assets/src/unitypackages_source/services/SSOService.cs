/*
 * Gets SSO credentials by running an external sso.exe with the configured SSO URL as its argument,
 * reading its whole standard output as JSON, and taking the "name" and "sign" fields. The sign
 * value is Base64-decoded into a UTF-8 string. It returns false when a field is missing or
 * anything throws, and name may already be set when sign is missing.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using LitJson;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace services {
    public static class SSO {
        public static bool Auth(out string name, out string sign) {
            name = null;
            sign = null;

            string url = aux.Singleton<SettingsService>.Instance.CurrentSettings.ServerSSOUrl;
            try {
                Process p = new Process();
                // The Windows player resolves the helper under its data folder; other platforms
                // use a path relative to the working directory.
                string exePath = Application.platform == RuntimePlatform.WindowsPlayer ? Path.Combine(Application.dataPath, "plugins/sso.exe") : "assets/plugins/x86/sso.exe";
                ProcessStartInfo pi = new ProcessStartInfo(exePath, url);
                pi.RedirectStandardOutput = true;
                pi.UseShellExecute = false;
                p.StartInfo = pi;
                p.Start();
                string data = null;
                // Reads until the process closes its output, so this blocks until the helper exits
                // or closes standard output.
                using (StreamReader sr = p.StandardOutput) {
                    data = sr.ReadToEnd();
                }
                
                JsonData jd = JsonMapper.ToObject(data);
                
                if (!jd.TryGetValue("name", out name))
                    return false;
                if (!jd.TryGetValue("sign", out sign))
                    return false;
                sign = Encoding.UTF8.GetString(Convert.FromBase64String(sign));

                Debug.Log(String.Format("SSO.Auth: name: {0}", name));
                return true;
            } catch(Exception e) {
                Debug.Log(String.Format("SSO.Auth: {0}", e.ToString()));
                return false;
            }
        }
    }
}
