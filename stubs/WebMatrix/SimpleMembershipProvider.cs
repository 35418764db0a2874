// Stand-in for WebMatrix.WebData (SimpleMembership, .NET Framework only): ValidateUser and the one
// initialisation call the service makes. Passwords are kept as PBKDF2 hashes in the table
// webpages_Membership of the service's own database, joined to the user table by user id.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;
using Microsoft.Data.Sqlite;

namespace WebMatrix.WebData
{
    public class SimpleMembershipProvider : MembershipProvider
    {
        private readonly string connectionString, userTableName, userIdColumn, userNameColumn;

        public SimpleMembershipProvider(string connectionString, string userTableName, string userIdColumn, string userNameColumn)
        {
            this.connectionString = connectionString;
            this.userTableName = userTableName;
            this.userIdColumn = userIdColumn;
            this.userNameColumn = userNameColumn;
        }

        /// <summary>Stored hash: base64 of a 16-byte salt followed by PBKDF2-SHA256 (10000 rounds, 32 bytes) of the password.</summary>
        public override bool ValidateUser(string username, string password)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = $"SELECT m.Password FROM webpages_Membership m JOIN {userTableName} u ON u.{userIdColumn} = m.UserId WHERE u.{userNameColumn} = $name";
            command.Parameters.AddWithValue("$name", username ?? string.Empty);
            if (password == null || command.ExecuteScalar() is not string stored)
            {
                return false;
            }
            byte[] hash = Convert.FromBase64String(stored);
            byte[] salt = hash[..16];
            byte[] computed = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10000, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(computed, hash[16..]);
        }
    }

    public static class WebSecurity
    {
        public static void InitializeDatabaseConnection(string connectionString, string userTableName, string userIdColumn, string userNameColumn, bool autoCreateTables)
        {
            if (autoCreateTables)
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "CREATE TABLE IF NOT EXISTS webpages_Membership (UserId INTEGER PRIMARY KEY, Password TEXT NOT NULL)";
                command.ExecuteNonQuery();
            }
            Membership.Provider = new SimpleMembershipProvider(connectionString, userTableName, userIdColumn, userNameColumn);
        }
    }
}
