/*
 * Holds the full team of the loaded cloud project, plus a lookup keyed by lowercase email. It
 * requests the team again through RevisionControl.Request_ProjectTeam each time the loaded project
 * changes, and it clears the team on unload (but not on app quit) or when no cloud project is
 * loaded. OnFullTeamChanged reports results, and so does an optional callback, which runs on every
 * path: success, failure, stale answer and exception.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using UnityEngine;
using vib;

namespace services
{
    /// <summary>
    /// Represents full team controller.
    /// </summary>
    public sealed class FullTeamController : MonoBehaviour
    {
        /// Occurs when team changed.
        public event Action<List<vib.Project.TeamUser>> OnFullTeamChanged;
        /// <summary>
        /// Keys are lowercased emails; UpdateTeam rebuilds it whenever the team list is replaced.
        /// </summary>
        readonly Dictionary<string, vib.Project.TeamUser> email2user = new Dictionary<string, vib.Project.TeamUser>();
        /// <summary>
        /// Replaced as a whole rather than changed in place, so a list got earlier from FullTeam
        /// keeps its old contents.
        /// </summary>
        List<vib.Project.TeamUser> team = new List<vib.Project.TeamUser>();

        #region [Methods]
        /// <summary>
        /// Get list of users common and full team 
        /// </summary>
        public List<vib.Project.TeamUser> FullTeam { get { return team; } }
        /// <summary>
        /// Current user email
        /// </summary>
        public string UserEmail { get { return vim.UserInfo.CurrentUser != null ? vim.UserInfo.CurrentUser.EMail : string.Empty; } }
        /// <summary>
        /// Local user
        /// </summary>
        public vib.Project.TeamUser LocalUser { get { return FindUser(UserEmail); } }

        private void Start()
        {
            // A change to no project also ends up here and clears the team.
            ProjectOpener.Instance.LoadedProjectChanged += (proj) => { UpdateFullTeam(); };
            ProjectOpener.Instance.BeforeUnload += (project, onAppQuit) => { if (!onAppQuit) { ClearUsers(); } };
        }


        /// <summary>
        /// Try to find user by email
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public vib.Project.TeamUser FindUser(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }
            vib.Project.TeamUser res;
            // Lowercases the input to match the stored keys.
            return email2user.TryGetValue(email.ToLower(), out res) ? res : null;
        }


        public void UpdateFullTeam(System.Action callback = null)
        {
            try
            {
                UpdateFullTeam(ProjectOpener.Instance.LoadedProject, callback);
            }
            catch (Exception e)
            {
                // Only exceptions thrown before the request is sent land here; the callback still
                // runs, so the caller learns the update ended.
                Debug.LogException(e);
                if (callback != null) { callback(); }
            }
        }

        void UpdateTeam(List<vib.Project.TeamUser> userlist)
        {
            // Keeps the given list by reference; the request's answer list becomes the team.
            team = userlist;
            email2user.Clear();
            team.ForEach(u => email2user[u.EMail.ToLower()] = u);
            if (OnFullTeamChanged != null)
            {
                OnFullTeamChanged(FullTeam);
            }
        }

        /// <summary>
        /// Update Full Team. Use callback or OnFullTeamChanged event to get result.
        /// </summary>
        /// <param name="proj"></param>
        /// <param name="callback"></param>
        void UpdateFullTeam(Project proj, System.Action callback)
        {
            if (proj == null)
            {
                // With no project, the team becomes empty and the callback runs at once.
                ClearUsers();
                if (callback != null) { callback(); }
                return;
            }
            var reference = proj.GetProjectReference();
            // A project that is not a cloud project gets an empty team.
            if (reference == null || !reference.IsCloudProject())
            {
                ClearUsers();
                if (callback != null) { callback(); }
                return;
            }

            var requestProject = reference;

            amazon.lib.RevisionControl.Request_ProjectTeam(requestProject, (Result res, ProjectReference answerProject, List<vib.Project.TeamUser> lst) =>
            {
                // An answer for a different bucket is ignored and the current team kept, which
                // covers a project switch while the request was pending.
                if (requestProject == null || answerProject == null || !string.Equals(requestProject.BucketName, answerProject.BucketName)) // possible we have changed project
                {
                    if (callback != null) { callback(); }
                    return;
                }
                // A failed request keeps the previous team; only the callback is told.
                if (res != Result.Ok)
                {
                    if (callback != null) { callback(); }
                    return;
                }

                UpdateTeam(lst);
                if (callback != null) { callback(); }
            }, true);
        }

        void ClearUsers()
        {
            // A new list each time, so older references to FullTeam are not emptied.
            UpdateTeam(new List<vib.Project.TeamUser>());
        }
        #endregion
    }
}
