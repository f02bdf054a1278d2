/*
 * Kinds of security window, numbered Login 0, Auth 1, then UsersAndGroups 3 through SessionViewer
 * 8.
 */
namespace talnoza.Login
{
    public enum EnumSecurityWindowType
    {
        Login,
        Auth,
        UsersAndGroups = 3,
        User,
        Group,
        Permissions,
        Permission,
        SessionViewer
    }
}
