/*
 * Exposes a team user through IGotName, reading the name from FullName each time it is requested.
 */
using UnityEngine;
using static vib.Project;

    public class UserNameWrapper : IGotName {
        public UserNameWrapper(vib.Project.TeamUser user){
            this.user = user;
        }
        public vib.Project.TeamUser user { get; private set;}
        public string nameStr { get { return user.FullName; } }
    }
