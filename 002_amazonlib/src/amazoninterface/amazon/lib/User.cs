/*
 * Resolves the logged-in user from the current ticket and obtains temporary AWS session
 * credentials for a project, keeping the last such user in a static cache. GetUser reuses the
 * cached user when it is fresh and token, project and secret match. Otherwise it builds a new user
 * and calls UpdateCredentials, which sets projectId before projectGetAccess requests access data.
 * Failures return as ResultInfo, with detail often left in RevisionControl.ErrorMessage.
 */
using System;
using System.Collections.Generic;
using Amazon;
using LitJson;
using Amazon.Runtime;
using static amazon.lib.S3Sample;

namespace amazon.lib
{
    class User
    {
        public AWSCredentials   Credentials { get; private set; }
        public DateTime         Expired { get; private set; }

        public string           Name { get; private set; }
        public string           Token { get; private set; }
        /// <summary>
        /// Ticket secret, stored as an empty string when the ticket has none, so the reuse check in
        /// GetUser compares like with like.
        /// </summary>
        private string          secret = null;
        /// <summary>
        /// Single-slot cache shared by all callers; cleared before each rebuild so a failed
        /// credential fetch leaves nothing to reuse.
        /// </summary>
        private static User     _currentUser = null;
        /// <summary>
        /// Set by UpdateCredentials; projectGetAccess throws while it is null.
        /// </summary>
        private string          projectId = null;

        private User(string name)
        {
            Name = name;
        }

        internal static string GetUserName(ITicket ticket)
        {
            string name, token, message;
            // On failure the extractor's message goes to RevisionControl.ErrorMessage and null is
            // returned.
            if (!AccountDB.ExtractUserNameAndToken(ticket.Value, out name, out token, out message))
            {
                RevisionControl.ErrorMessage = message;
                return null;
            }
           
            return name;
        }

        internal static Result GetUser(ITicket ticket, out User user, bool bAllowAnonimous = false, string uniqProjectName = null)
        {
            return GetUser(out user, bAllowAnonimous, uniqProjectName).res;
        }

        internal static ResultInfo GetUser(out User user, bool bAllowAnonimous = false, string uniqProjectName = null)
        {
            bAllowAnonimous = false;           

            user = null;

            string name;

            ITicket ticket = null;
            if (ticket == null)
            {
                if (!vim.UserInfo.IsLogin)
                {
                    if (bAllowAnonimous)
                    {
                        return ResultInfo.Ok;                       
                    }

                    return new ResultInfo(Result.ErrorLogin, "no ticket");
                }

                ticket = vim.UserInfo.CurrentTicket;
            }

            string token, message;
            // Name and token come from the ticket value; the token is later matched against the
            // cached user.
            if (!AccountDB.ExtractUserNameAndToken(ticket.Value, out name, out token, out message))
            {
                return new ResultInfo(Result.ErrorLogin, message);
            }

            int tokenLifetime = S3Sample.settings.TokenLifeTimeMinutes;

            //use current unexpired user?
            if (_currentUser != null &&
                !String.IsNullOrEmpty(uniqProjectName))
            {
                // Expired is creation time plus the lifetime, so a user is reused only during its
                // first 20 minutes: with a 60-minute lifetime, more than 40 minutes must remain.
                if ((_currentUser.Expired - System.DateTime.Now).TotalMinutes > tokenLifetime - 20 && 
                        _currentUser.Token == token && _currentUser.projectId == uniqProjectName)
                {
                    if (_currentUser.secret == (ticket.Secret ?? ""))
                    {
                        Log.Write("reusing current user");
                        user = _currentUser;
                        return ResultInfo.Ok;
                    }
                }
            }

            user = new User(name);
            user.Token = token;
            user.secret = (ticket.Secret ?? "");
            _currentUser = null;

            //create user
            if (uniqProjectName != null)
            {
                ResultInfo res;
                try
                {
                    res = user.UpdateCredentials(token, uniqProjectName);
               
                    if (!res.IsSucceeded)
                    {
                        user = null;
                        return res;
                    }
                }
                catch (Exception e)
                {
                    Log.Write("user.UpdateCredentials exception : {0}", e.ToString());
                    RevisionControl.ErrorMessage = "Unexpected server error. Try again later (code 2)";
                    user = null;
                    // The exception is rethrown after logging, so callers see it instead of a
                    // ResultInfo.
                    throw;
                }

                user.Expired = DateTime.Now.AddMinutes(tokenLifetime);
                _currentUser = user;
            }

            return ResultInfo.Ok;
        }

        internal static ProjectAccess readAccessLevel(JsonData data, string key = "accessLevel")
        {
            try
            {
                // A numeric value maps directly, so 2 becomes (ProjectAccess)2; a string is parsed
                // by member name, and an unknown name throws from Enum.Parse.
                return (ProjectAccess)(int)data[key];
            }
            catch (InvalidCastException)//can be not int but string
            {
                return (ProjectAccess)Enum.Parse(typeof(ProjectAccess), (string)data[key]);
            }
            catch (KeyNotFoundException)
            {
                return ProjectAccess.EDIT; //as for now when user is not found this will trigger this
            }
        }

        internal ResultInfo projectGetAccess(ref LitJson.JsonData data)
        {
            if (projectId == null)
            { throw new ArgumentNullException("uniqProjectName"); }

            // A ref parameter cannot be captured by a lambda, so the response passes through this
            // local and is copied to data afterwards, even when the request failed.
            LitJson.JsonData data_ = null;
            ResultInfo ret = Web.TryWithHandle500(
                () =>
                {
                    ResultInfo res;
                    data_ = Web.Request(Web.Methods.projectGetAccess, out res, Web.PROJECT_ID_TAG, projectId, "secret", secret);
                    if (!res.IsSucceeded && data_ != null)
                    {
                        Log.Write("{0}", data_.ToString());
                    }

                    return res;
                }
                ,"");
            data = data_;

            return ret;
        }

        public ResultInfo UpdateCredentials(string token, string uniqProjectName = null, LitJson.JsonData data = null)
        {
            projectId = uniqProjectName;

            // Fetched here, the credential keys sit at the top level of the response; supplied
            // data keeps them under "credentials".
            if (data == null)
            {
                ResultInfo res0 = projectGetAccess(ref data);
                
                if (!res0.IsSucceeded)
                {
                    RevisionControl.ErrorMessage = "Request 'amazon.getAccess' failed" + (string.IsNullOrEmpty(RevisionControl.ErrorMessage) ? "" : " : " + RevisionControl.ErrorMessage);
                    return res0;
                }

                bool isLocal;
                if (data.TryGetValue("isLocal", out isLocal))
                {
                    // A true isLocal flag returns success with Credentials left unset.
                    if (isLocal)
                    {
                        return ResultInfo.Ok;
                    }
                }

            } else {
                data = data["credentials"];
            }

            string key = (string)data["AccessKeyId"];
            // This local hides the field of the same name, so the stored ticket secret is
            // unchanged.
            string secret = (string)data["SecretAccessKey"];
            string session = (string)data["SessionToken"];

            string encRegion;
            // Region is optional; when present the endpoint is applied before the credentials are
            // built.
            if (data.TryGetValue("Region", out encRegion))
            {
                RevisionControl.ApplyEndpoint_v4(encRegion, data);
            }

            DateTime expire = DateTime.UtcNow.AddMinutes(S3Sample.settings.TokenLifeTimeMinutes);
            Credentials = new RefreshingSessionAWSCredentials(this, key, secret, session, expire);

            return ResultInfo.Ok;
        }
      
        public static string GetFullName(LitJson.JsonData userData)
        {
            LitJson.JsonData val;
            // A fullname entry wins; otherwise the first and last names are joined, with a space
            // only when a first name is present and a lastname entry exists: "A" and "B" give "A
            // B", last alone gives "B", and neither gives an empty string.
            if (userData.TryGetValue("fullname", out val))
            {
                return (string)val;
            }
            else
            {
                string fullName = "";
                if (userData.TryGetValue("firstname", out val))
                {
                    fullName = (string)val;
                }

                if (userData.TryGetValue("lastname", out val))
                {
                    if (fullName.Length > 0)
                            fullName += ' ';
                    fullName += (string)val;
                }

                return fullName;
            }
        }

        public bool IsWriteLog
        {
           get  { return true; }
        }
      
    }




}
