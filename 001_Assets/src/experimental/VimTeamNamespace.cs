// The namespace RequestsService names (using vim.team): the team types it was to hold live in vim and vib
// (UserInfo, Project.TeamUser); nothing of it is used.
namespace vim.team
{
}
