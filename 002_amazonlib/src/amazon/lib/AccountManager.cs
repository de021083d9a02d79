/*
 * Resolves user identity in two ways: it reads the name and avatar out of a session ticket, and it
 * fetches a user's profile by id through the userGet web method. The profile fetch can block
 * inside RevisionControl.Try, which reports failure text through RevisionControl.ErrorMessage. It
 * can also run with a callback that gets the result, the user and a completion flag on the main
 * thread via MainThreadActions.
 */
using System;
using DateTime = System.DateTime;
using vim;

namespace amazon.lib
{
    public class AccountManager
    {
        public static Result GetUserNameFromTicket(ITicket ticket, out string name, out string avatar)
        {
            // A null ticket falls back to UserInfo.CurrentTicket; if that is null too, the result
            // is Error and name and avatar stay null.
            if (ticket == null) ticket = UserInfo.CurrentTicket;
            name = avatar = null;
            string token, id, extraInfo;
            Result res = ticket != null && UserInfo.ExtractUserNameAndToken(ticket.Value, out name, out token, out avatar, out extraInfo, out id) ? Result.OK : Result.Error;
            return res;
        }

        public static UserInfo GetUserInfo(string userId, out Result res)
        {
			// An empty id is rejected before any request is made, giving KeyFieldIsNotExist and a
			// null user.
			if (string.IsNullOrEmpty(userId))
			{
				res = Result.KeyFieldIsNotExist;
				return null;
			}
            UserInfo user = null;
            res = RevisionControl.Try(() =>
			   {
				   Result wres;
				   var data = Web.Request(Web.Methods.userGet, out wres, "id", userId);
				   if (wres == Result.OK)
				   {
					   // The lambda captures user, so it stays null unless the request returned
					   // OK.
					   user = new UserInfo(data);
				   }
				   else if (data != null)
				   {
					   RevisionControl.ErrorMessage = data.ToString();
				   }
				   return wres;
			   }, "GetUserInfo", -1);
            return user;
        }

        public static void RequestGetUserInfo(string userId, Action<ResultInfo, UserInfo, bool> answer)
		{
			if (string.IsNullOrEmpty(userId))
			{
				if (answer != null) answer(new ResultInfo(Result.KeyFieldIsNotExist, null, null), null, true);
				return;
			}
			Web.RequestTry(Web.Methods.userGet, (resInfo, data, CompletedSynchronously) =>
			                {
			                	UserInfo user = null;
			                	try
			                	{
			                		if (resInfo.res == Result.OK)
			                		{
			                			user = new UserInfo(data);
			                		}
			                		else if (data != null)
			                		{
			                			resInfo.info = data.ToString();
			                		}
			                	}
			                	catch (Exception e)
			                	{
			                		resInfo = RevisionControl.ProcessAsyncExceptonInfo(e);
			                	}
			                	if (answer != null) MainThreadActions.Add(() => answer(resInfo, user, CompletedSynchronously));
			                }, "id", userId);
		}
    }
}
