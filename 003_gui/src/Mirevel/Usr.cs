/*
 * Keeps the current user's cloud sign-in in the current-user registry so that it can be brought
 * back on a later start. Login passes the credentials to RevisionControl.Login and keeps the
 * server node it returns. save then writes the login, email, region as JSON and the ticket under
 * subKey, and Logout ends the ticket before saving again. Restore reads those values back and
 * gives the stored ticket to RevisionControl.CreateTicket, and RequestRestore runs Restore on a
 * thread-pool thread. Strings are stored as UTF-8 binary with a trailing zero byte, and every
 * registry helper logs and swallows its own exceptions.
 */
using System;
using System.Threading;

using System.Text;

using Microsoft.Win32;
using amazon.lib;
using vim;
using System.Windows;
using System.IO.IsolatedStorage;
using Microsoft.Win32.TaskScheduler;
using LitJson;

namespace BribeRo
{
    public class Usr
    {
        public const string subKeyEnterprise = @"Software\Daltalia\Evvirel Viewer EP";
        public const string subKeyDefault = @"Software\Daltalia\Evvirel Viewer";

        public const string keyCloudLastLogin = "cloud.last.login_h3620003901";   // string
        public const string keyCloudLastEmail = "cloud.last.email_h3637004914";   // string
        public const string keyCloudLastRegion = "cloud.last.region_h3391946374"; //JSON string
        public const string keyCloudLastTicket = "cloud.last.ticket.v.4.0_h2572516742"; // string
        public const string keyRememberMe = "cloud.remember.me_h1233859995";            // DWORD
        public const string keySharedLocationPath = "NewProjectSharedLocationPathKey_h2087429506";
        public const string keyLanguage = "CurrentLanguage_h413354046";


        public string login { get; private set; } = null;
        public bool rememberMe = false;

        public ServerNode region { get; private set; } = null;

        /// <summary>
        /// HostApp.IsEnterprise picks the key, so values saved under one key are never seen by a
        /// host that uses the other.
        /// </summary>
        public static string subKey { get { if (HostApp.IsEnterprise) return subKeyEnterprise; return subKeyDefault; } }

        public bool IsLogin()
        {
            return UserInfo.IsLogin;
        }

        /// <summary>
        /// If a session already exists this returns Ok without touching any field. Otherwise login
        /// and rememberMe are set before the server call, so they keep the new values even if the
        /// call fails.
        /// </summary>
        public ResultInfo Login(Window parent, string _login, string pwd, ServerNode _region, bool _rememberMe)
        {
            if (IsLogin())
                return ResultInfo.Ok;
            login = _login.ToLowerInvariant();
            rememberMe = _rememberMe;

            string errorMessage;
            ResultInfo result;
            var _serverNode = _region;
            // The server may replace the node passed by ref; region and the registry are updated
            // only when the result is Ok.
            RevisionControl.Login(login, pwd.ToCharArray(), ref _serverNode, out result, out errorMessage);

            if (!result.IsOk)
                return result;

            region = _serverNode;
            save();

            return ResultInfo.Ok;
        }

        public void Logout()
        {
            if (!IsLogin())
                return;

            RevisionControl.Logout(UserInfo.CurrentTicket);

            save();
        }

        public bool Restore()
        {
            if (IsLogin())
                return true;

            var o = getRegistryValue(keyRememberMe);
            rememberMe = true;

            // Each value is read only when it is stored as binary; otherwise the field keeps what
            // it held before.
            o = getRegistryValue(keyCloudLastLogin);
            if (o is byte[])
                login = getUtf8String(o as byte[]);

            string email = "";
            o = getRegistryValue(keyCloudLastEmail);
            if (o is byte[])
                email = getUtf8String(o as byte[]);

            o = getRegistryValue(keyCloudLastRegion);
            if (o is byte[])
            {
                string sjson = getUtf8String(o as byte[]);
                // A stored region that will not parse is ignored, which leaves the previous region
                // in place.
                try
                {
                    region = JsonMapper.ToObject<ServerNode>(sjson);
                }
                catch { };
            }

            o = getRegistryValue(keyCloudLastTicket);
            if (o is byte[])
            {
                string ticket = getUtf8String(o as byte[]);

                // The email and region read above go along with the ticket, and the return value
                // comes only from IsLogin after this call.
                RevisionControl.CreateTicket(ticket, email, region);
            }


            return IsLogin();
        }

        /// <summary>
        /// answer is always called exactly once on a pool thread, not the caller's thread. An
        /// exception from Restore is logged and reported as false.
        /// </summary>
        public void RequestRestore(Action<bool> answer)
        {
            ThreadPool.QueueUserWorkItem(_state =>
            {
                try
                {
                    answer(Restore());
                }
                catch (Exception exc)
                {
                    DorviLin.SLog.Write(exc.ToString());
                    answer(false);
                }
            });
        }

        public void save()
        {
            // The flag is written on every save. When it is 0, the login and ticket are deleted,
            // but any stored email and region stay.
            setRegistryValue(keyRememberMe, rememberMe ? 1 : 0);

            if (rememberMe)
            {
                if (!string.IsNullOrEmpty(login))
                    setRegistryValue(keyCloudLastLogin, login);
                else
                    deleteRegistryValue(keyCloudLastLogin);

                string email = UserInfo.CurrentUserEMail;
                if (!string.IsNullOrEmpty(email))
                    setRegistryValue(keyCloudLastEmail, email);
                else
                    deleteRegistryValue(keyCloudLastEmail);

                if (region != null)
                {
                    string sjson = JsonMapper.ToJson(region);
                    setRegistryValue(keyCloudLastRegion, sjson);
                }
                else
                    deleteRegistryValue(keyCloudLastRegion);

                // A ticket is kept only if it has a value and the current user is not pending, so
                // a pending sign-in is never restored.
                var ticket = UserInfo.CurrentTicket;
                if (ticket != null && !string.IsNullOrEmpty(ticket.Value) && UserInfo.CurrentUser != null && !UserInfo.CurrentUser.pending)
                    setRegistryValue(keyCloudLastTicket, ticket.Value);
                else
                    deleteRegistryValue(keyCloudLastTicket);
            }
            else
            {
                deleteRegistryValue(keyCloudLastLogin);
                deleteRegistryValue(keyCloudLastTicket);
            }

        }

        /// <summary>
        /// Returns null when the key or the value is missing, or when reading throws.
        /// </summary>
        public static object getRegistryValue(string keyName)
        {
            try
            {
                using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(subKey))
                    if (subkey != null)
                        return subkey.GetValue(keyName);
            }
            catch (Exception exc)
            {
                Log.Write("{0}", exc.ToString());
            }
            return null;
        }

        /// <summary>
        /// Same as the one-argument form, but it reads from the given key path instead of subKey.
        /// </summary>
        public static object getRegistryValue(string _subKey, string keyName)
        {
            try
            {
                using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(_subKey))
                    if (subkey != null)
                        return subkey.GetValue(keyName);
            }
            catch (Exception exc)
            {
                Log.Write("{0}", exc.ToString());
            }
            return null;
        }


        /// <summary>
        /// Undoes getUtf8Bytes: one trailing NUL character is removed if present, so "ab" plus a
        /// zero byte gives "ab". Only one is removed.
        /// </summary>
        public static string getUtf8String(byte[] buf)
        {
            string res = Encoding.UTF8.GetString(buf);
            if (string.IsNullOrEmpty(res))
                return res;
            if (res[res.Length - 1] == 0)
                res = res.Substring(0, res.Length - 1);
            return res;
        }

        /// <summary>
        /// Adds a single zero byte after the encoded text, so "ab" becomes three bytes. A null
        /// string throws from Encoding.GetBytes.
        /// </summary>
        public static byte[] getUtf8Bytes(string buf)
        {
            byte[] noZeroBuf = Encoding.UTF8.GetBytes(buf);
            byte[] res = new byte[noZeroBuf.Length + 1];
            Array.Copy(noZeroBuf, res, noZeroBuf.Length);
            res[res.Length - 1] = 0;

            return res;
        }

        public static void setRegistryValue(string valueName, string value)
        {
            try
            {
                // CreateSubKey makes the key if it does not exist. Storing the value as Binary is
                // what lets Restore's byte[] checks match.
                using (RegistryKey subkey = Registry.CurrentUser.CreateSubKey(subKey))
                    if (subkey != null)
                        subkey.SetValue(valueName, getUtf8Bytes(value), RegistryValueKind.Binary);
            }
            catch (Exception exc)
            {
                Log.Write("{0}", exc.ToString());
            }
        }

        void setRegistryValue(string valueName, int value)
        {
            try
            {
                using (RegistryKey subkey = Registry.CurrentUser.CreateSubKey(subKey))
                    if (subkey != null)
                        subkey.SetValue(valueName, value, RegistryValueKind.DWord);
            }
            catch (Exception exc)
            {
                Log.Write("{0}", exc.ToString());
            }
        }

        void deleteRegistryValue(string valueName)
        {
            try
            {
                // The key is opened writable. DeleteValue throws when the value does not exist, so
                // deleting an absent value only produces a log entry.
                using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(subKey, true))
                    if (subkey != null)
                        subkey.DeleteValue(valueName);
            }
            catch (Exception exc)
            {
                Log.Write("{0}", exc.ToString());
            }
        }
    }
}
