// Stand-in for System.Web.Security.Membership (ASP.NET membership, .NET Framework only):
// only the Provider that the cubes read.
namespace System.Web.Security
{
    public abstract class MembershipProvider
    {
        public abstract bool ValidateUser(string username, string password);
    }

    public static class Membership
    {
        public static MembershipProvider Provider { get; set; }
    }
}
